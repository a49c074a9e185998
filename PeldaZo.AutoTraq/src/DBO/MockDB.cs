using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using PeldaZo.DBO;
using PeldaZo.DBO.Time;
using PeldaZo.AutoTraq.DBO;

namespace PeldaZo.AutoTraq.DBO
{
    
    /// <summary>
    /// A mock database just mirrors what would happen on a remote database, but does not ACTUALLY execute the stored procedures with
    /// a remote DB. For cases where a actual remote database is not available (directly hitting a site, but still need to advertise in the database)
    /// Because a mock is in use, the remote settings should NOT be overridden, otherwise AutoTraq will receive commands to uninstall when it
    /// otherwise should not.
    /// </summary>
    internal partial class MockDB
    {
        /// <summary>
        /// Sets the time the station last synchronized all of its fob categories with
        /// the remote database. This value is applied to all stations that are registered with
        /// a specific database.
        /// </summary>
        /// <remarks>This method updates the 'Last Synch Fob Categories' for all stations registered
        /// in a specific database instance.</remarks>
        /// <param name="time">The date/time that the station performed its last synchronization with the remote database. The time
        /// should be in terms of the server - NOT local time for the station.</param>
        /// <exception cref="RemoteDatabaseException">Thrown if the remote database encountered an error.</exception>
        public void SetTimeLastSyncFobCategories(DateTimeOffset time)
        {
            LogMessageVerbose("Set time last sync fob categories");

            // Ensure that we are able to communicate with the remote database.
            EnsureInitialized();

            Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();
            {
                // Spin to acquire a lock. We need to make sure no other thread is calling our database connection at the same time.
                // if there is another thread - we need to try and wait for it to finish first.
                bool gotLock = false;
                int retries = 0;
                try
                {
                    do
                    {
                        // Each attempt waits up to _SYNC_WAIT_TIME for the lock. After three
                        // failed attempts the method gives up, and _SPIN_WAIT_TIME spins sit
                        // between them.
                        if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                        {
                            gotLock = true;
                            using (IDbConnection dbConn = this.GetDBConnection())
                            {
                                dbConn.Open();
                                // If Open() returns without reaching Open state, the body is
                                // skipped silently and the method still counts as having
                                // succeeded.
                                if (dbConn.State == ConnectionState.Open)
                                {
                                    {
                                        using (var commandObj = dbConn.CreateCommand())
                                        {
                                            commandObj.CommandType = CommandType.StoredProcedure;
                                            commandObj.CommandText = "TT_AT_setTimeLastSyncFobCategories";
                                            IDataParameter dbInstanceIDParam = CreateParameter(commandObj, "DBInstanceID", DbType.Guid, false);
                                            IDataParameter timeLastSyncFobCategoriesParam = CreateParameter(commandObj, "LastSyncFobCategories", DbType.Int32, false);
                                            // Prepare is called before any values are assigned.
                                            // The values are set afterwards, just before
                                            // execution.
                                            commandObj.Prepare();
                                            dbInstanceIDParam.Value = dbInstanceID;
                                            // The time is sent as whole seconds in the Seconds2K
                                            // UTC form, which the Int32 parameter type requires.
                                            timeLastSyncFobCategoriesParam.Value = TimeProvider.ConvertToSeconds2KUTC(time);
                                            commandObj.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                            // maybe we have hit a dead lock scenario. Log the failure and try again.
                            Thread.SpinWait(_SPIN_WAIT_TIME);
                            LogFailure("Lock contention detected - potential deadlock!", false);
                        }

                    } while (!gotLock && ++retries < 3);
                }
                catch (Exception)
                {
                    // Rethrowing with a bare throw keeps the original stack trace. The finally
                    // still releases the lock first.
                    throw;
                }
                finally
                {
                    // release the lock.
                    if (gotLock)
                    {
                        // The lock is released only when this thread took it. Calling Monitor.Exit
                        // without owning it would throw SynchronizationLockException.
                        Monitor.Exit(_SYNC_OBJ);
                    }
                    else
                    {
                        // Reached only when all three TryEnter calls failed. The method then
                        // returns without touching the database and without throwing, unless
                        // LogFailure's second argument makes it throw.
                        LogFailure("Unable to acquire lock!", true);
                    }
                }
            }
        }

        /// <summary>
        /// Obtains information about all stations that are active for a specific database.
        /// </summary>
        /// <returns>A list of StationInformation containing information about activated remote stations.</returns>
        public IList<IStationInfo> GetRemoteStations()
        {
            LogMessageVerbose("Get remote stations.");

            IList<IStationInfo> remoteStations = new List<IStationInfo>();

            // Ensure that we are able to communicate with the remote database.
            EnsureInitialized();
            {
                Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

                // Spin to acquire a lock. We need to make sure no other thread is calling our database connection at the same time.
                // if there is another thread - we need to try and wait for it to finish first.
                bool gotLock = false;
                int retries = 0;
                try
                {
                    do
                    {
                        if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                        {
                            gotLock = true;
                            using (IDbConnection dbConn = this.GetDBConnection())
                            {
                                dbConn.Open();
                                if (dbConn.State == ConnectionState.Open)
                                {
                                    using (var commandObj = dbConn.CreateCommand())
                                    {
                                        commandObj.CommandType = CommandType.StoredProcedure;
                                        commandObj.CommandText = "TT_AT_getStations";
                                        IDataParameter dbInstanceIDParam = CreateParameter(commandObj, "DBInstanceID", DbType.Guid, false);
                                        commandObj.Prepare();
                                        dbInstanceIDParam.Value = dbInstanceID;
                                        using (var dr = commandObj.ExecuteReader())
                                        {
                                            while (dr.Read())
                                            {
                                                // These direct casts throw InvalidCastException on a
                                                // DBNull column. That aborts the whole list, and the
                                                // lock is still released in the finally.
                                                var stationID = (Guid)dr["StationID"];
                                                var stationName = (string)dr["StationName"];
                                                var machineID = (string)dr["MachineID"];
                                                var cradleLabel = (string)dr["CradleLabel"];
                                                var softwareLabel = (string)dr["SoftwareLabel"];
                                                var os = (string)dr["OS"];
                                                var softwareVersion = (string)dr["SoftwareVersion"];

                                                string timeZone = (string)dr["TimeZone"];
                                                TimeZoneInfo tzone = TimeZoneInfo.Local;
                                                // An empty TimeZone column means no override was
                                                // stored, so the station is treated as being in this
                                                // machine's local zone.
                                                if (timeZone != string.Empty) 
                                                {
                                                    try 
                                                    {
                                                        // A bad serialized time zone is logged and the
                                                        // station falls back to TimeZoneInfo.Local, so one
                                                        // corrupt row cannot abort the whole station list.
                                                        tzone = TimeZoneInfo.FromSerializedString(timeZone);
                                                    }
                                                    catch (Exception e) 
                                                    {
                                                        LogFailure("Could not obtain time zone information for station: " + stationID + " (" + e.Message + ")", false);
                                                    }
                                                }

                                                // Flags are stored as integers, and any positive
                                                // value counts as true. Negative values read as
                                                // false.
                                                bool unattended = Convert.ToInt32(dr["Unattended"]) > 0;
                                                bool autoPrint = Convert.ToInt32(dr["AutoPrint"]) > 0;


                                                bool purgeStation = Convert.ToInt32(dr["IsPurgeStation"]) > 0;
                                                int daysToPurge = Convert.ToInt32(dr["DaysToPurge"]);

                                                int disableDate = Convert.ToInt32(dr["DisableDate"]);
                                                // MaxValue is the fallback from
                                                // GetLocalTimeFromSeconds2KUTC. It is compared
                                                // against below, so a station with no disable date
                                                // keeps MaxValue and is not shifted into its own
                                                // zone.
                                                DateTimeOffset disableDateLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(disableDate, DateTimeOffset.MaxValue);
                                                // Converting MaxValue into a zone ahead of UTC would
                                                // overflow DateTimeOffset, so the sentinel is
                                                // skipped.
                                                if (disableDateLocal != DateTimeOffset.MaxValue)
                                                {
                                                    // Convert it to into the specific time (overriden) time zone for that station.
                                                    disableDateLocal = TimeZoneInfo.ConvertTime(disableDateLocal, tzone);
                                                }

                                                int timeLastSeenUTC = Convert.ToInt32(dr["TimeLastSeenUTC"]);
                                                // MinValue is the fallback here, so a station that
                                                // has never been seen sorts as the oldest. It is
                                                // left in the local zone, unlike the disable date.
                                                DateTimeOffset timeLastSeenLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeLastSeenUTC, DateTimeOffset.MinValue);



                                                int logLevel = Convert.ToInt32(dr["LogLevel"]);
                                                int cradleLogLevel = Convert.ToInt32(dr["CradleLogLevel"]);
                                                int isolatedRestartsAllowed = Convert.ToInt32(dr["IsolatedRestartsAllowed"]);

                                                StationInfoBuilder builder = new StationInfoBuilder();
                                                builder.SetStationID(stationID);
                                                builder.SetStationName(stationName);
                                                builder.SetMachineID(machineID);
                                                builder.SetCradleLabel(cradleLabel);
                                                builder.SetSoftwareLabel(softwareLabel);
                                                builder.SetOperatingSystem(os);
                                                builder.SetSoftwareVersion(softwareVersion);
                                                builder.SetExecuteUnattended(unattended);
                                                builder.SetAutoPrint(autoPrint);
                                                builder.SetIsPurgeStation(purgeStation);
                                                builder.SetDaysToPurge(daysToPurge);
                                                builder.SetDisableDate(disableDateLocal);
                                                builder.SetLastSeen(timeLastSeenLocal);
                                                builder.SetTimezone(tzone);
                                                builder.SetLogLevelOverride(logLevel);
                                                builder.SetCradleLogLevelOverride(cradleLogLevel);
                                                builder.SetIsolatedRestartsAllowed(isolatedRestartsAllowed);
                                                IStationInfo info = builder.Build();
                                                remoteStations.Add(info);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                            // maybe we have hit a dead lock scenario. Log the failure and try again.
                            Thread.SpinWait(_SPIN_WAIT_TIME);
                            LogFailure("Lock contention detected - potential deadlock!", false);
                        }
                        retries++;
                        // GetRemoteStations counts retries here rather than in the loop condition,
                        // so it gets three attempts with a 3000 ms sleep after the second one,
                        // even when that attempt held the lock and ran the query. The loop still
                        // stops as soon as gotLock is true.
                        if (retries == 2) { Thread.Sleep(3000); }
                    } while (!gotLock && retries < 3);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // release the lock.
                    if (gotLock)
                    {
                        Monitor.Exit(_SYNC_OBJ);
                    }
                    else
                    {
                        LogFailure("Unable to acquire lock!", true);
                    }
                }
            }
            // This may be an empty list when the lock was not obtained, so an empty result does
            // not prove that no stations exist.
            return remoteStations;
        }

        /// <summary>
        /// Updates the settings for a remote station.
        /// </summary>
        /// <param name="stationID">The station application unique id.</param>
        /// <param name="settings">The settings to update with.</param>
        /// <returns>True if some station record was updated - false otherwise..</returns>
        public bool UpdateRemoteStation(Guid stationID, IStationSettings settings)
        {
            LogMessageVerbose("Update remote station settings.");
            // Ensure that we are able to communicate with the remote database.
            EnsureInitialized();
            {
                Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

                // Spin to acquire a lock. We need to make sure no other thread is calling our database connection at the same time.
                // if there is another thread - we need to try and wait for it to finish first.
                bool gotLock = false;
                int retries = 0;
                try
                {
                    do
                    {
                        if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                        {
                            gotLock = true;
                            using (IDbConnection dbConn = this.GetDBConnection())
                            {
                                dbConn.Open();
                                if (dbConn.State == ConnectionState.Open)
                                {
                                    using (var commandObj = dbConn.CreateCommand())
                                    {
                                        commandObj.CommandType = CommandType.StoredProcedure;
                                        commandObj.CommandText = "TT_AT_updateStation";
                                        IDataParameter dbInstanceIDParam = CreateParameter(commandObj, "DBInstanceID", DbType.Guid, false);
                                        IDataParameter stationIDParam = CreateParameter(commandObj, "StationID", DbType.Guid, false);
                                        IDataParameter unattendedParam = CreateParameter(commandObj, "Unattended", DbType.Int32, false);
                                        IDataParameter autoPrintParam = CreateParameter(commandObj, "AutoPrint", DbType.Int32, false);
                                        IDataParameter disableDateParam = CreateParameter(commandObj, "DisableDate", DbType.Int32, false);
                                        IDataParameter timeZoneParam = CreateParameter(commandObj, "TimeZone", DbType.String, false, 512);
                                        IDataParameter logLevelOverrideParam = CreateParameter(commandObj, "LogLevel", DbType.Int32, false);
                                        IDataParameter cradleLogLevelOverrideParam = CreateParameter(commandObj, "CradleLogLevel", DbType.Int32, false);
                                        IDataParameter isolatedRestartsAllowedParam = CreateParameter(commandObj, "IsolatedRestartsAllowed", DbType.Int32, false);
                                        commandObj.Prepare();
                                        dbInstanceIDParam.Value = dbInstanceID;
                                        stationIDParam.Value = stationID;
                                        unattendedParam.Value = settings.ExecuteUnattended ? 1 : 0;
                                        autoPrintParam.Value = settings.AutoPrint ? 1 : 0;
                                        // The disable date is stored as Seconds2K UTC seconds.
                                        // GetRemoteStations maps the conversion-failure value back
                                        // to DateTimeOffset.MaxValue.
                                        disableDateParam.Value = TimeProvider.ConvertToSeconds2KUTC(settings.DisableDate);
                                        // This requires settings.TimeZone to be non-null. The
                                        // serialized form is the same one read back through
                                        // FromSerializedString.
                                        timeZoneParam.Value = settings.TimeZone.ToSerializedString();
                                        logLevelOverrideParam.Value = settings.LogLevelOverride;
                                        cradleLogLevelOverrideParam.Value = settings.CradleLogLevelOverride;
                                        isolatedRestartsAllowedParam.Value = settings.IsolatedRestartsAllowed;
                                        commandObj.ExecuteNonQuery();

                                        // Returning here exits the using blocks and then the
                                        // finally, so the lock is released after the connection is
                                        // disposed. True means the procedure ran without throwing,
                                        // not that a row changed.
                                        return true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                            // maybe we have hit a dead lock scenario. Log the failure and try again.
                            Thread.SpinWait(_SPIN_WAIT_TIME);
                            LogFailure("Lock contention detected - potential deadlock!", false);
                        }
                    } while (!gotLock && ++retries < 3);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // release the lock.
                    if (gotLock)
                    {
                        Monitor.Exit(_SYNC_OBJ);
                    }
                    else
                    {
                        LogFailure("Unable to acquire lock!", true);
                    }
                }
            }

            // Reached only when the lock was never taken or the connection did not report Open
            // after Open(). A successful execute leaves from inside the using block and returns
            // true.
            return false;
        }

        /// <summary>
        /// Registers the specified station if it is unknown. Otherwise if known, no action is performed. The station
        /// information is updated with the database on successful registration. False is returned if there was a problem
        /// telemtered with the remote database.
        /// </summary>
        /// <remarks>If the method is called successfully, the returned IStationInformation object is created with the
        /// information that exists on the server (remote database) for the specified station. This allows
        /// synchronizing the station with settings that were applied on the remote database before the station was
        /// registered.</remarks>
        /// <param name="stationInfo">The station information describing the station that is being registered.</param>
        /// <returns>The resulting IStationInfo object originally passed into the method, updated with information from
        /// the remote database, or null if the station cannot be registered.</returns>
        public IStationInfo RegisterStation(IStationInfo stationInfo)
        {
            LogMessageVerbose("Register station remotely.");

            IStationInfo result = null;



            // Ensure that we are able to communicate with the remote database.
            EnsureInitialized();
            {
                Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

                // Spin to acquire a lock. We need to make sure no other thread is calling our database connection at the same time.
                // if there is another thread - we need to try and wait for it to finish first.
                bool gotLock = false;
                int retries = 0;
                try
                {
                    do
                    {
                        if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                        {
                            gotLock = true;
                            using (IDbConnection dbConn = this.GetDBConnection())
                            {
                                dbConn.Open();
                                if (dbConn.State == ConnectionState.Open)
                                {
                                    using (var commandObj = dbConn.CreateCommand())
                                    {
                                        commandObj.CommandType = CommandType.StoredProcedure;
                                        commandObj.CommandText = "TT_AT_registerStation";
                                        IDataParameter dbInstanceIDParam = CreateParameter(commandObj, "DBInstanceID", DbType.Guid, false);
                                        IDataParameter stationIDParam = CreateParameter(commandObj, "StationID", DbType.Guid, false);

                                        /// Update specific parameters on reigster (per comments) - not in the database.
                                        IDataParameter stationNameParam = CreateParameter(commandObj, "StationName", DbType.String, false, 512);
                                        IDataParameter cradleLabelParam = CreateParameter(commandObj, "CradleLabel", DbType.String, false, 128);
                                        IDataParameter softwareLabelParam = CreateParameter(commandObj, "SoftwareLabel", DbType.String, false, 128);
                                        IDataParameter machineIDParam = CreateParameter(commandObj, "MachineID", DbType.String, false, 128);
                                        IDataParameter osParam = CreateParameter(commandObj, "OS", DbType.String, false, 128);
                                        IDataParameter softwareVersionParam = CreateParameter(commandObj, "SoftwareVersion", DbType.String, false, 128);
                                        /** The time zon eis what we are GOING to report - not what is stored on the database. */
                                        IDataParameter timeZoneParam = CreateParameter(commandObj, "ReportedTimeZone", DbType.String, false, 512);
                                        IDataParameter logLevelOverrideParam = CreateParameter(commandObj, "ReportedLogLevel", DbType.Int32, false);
                                        IDataParameter cradleLogLevelOverrideParam = CreateParameter(commandObj, "ReportedCradleLogLevel", DbType.Int32, false);
                                        commandObj.Prepare();
                                        dbInstanceIDParam.Value = dbInstanceID;
                                        stationIDParam.Value = stationInfo.StationID;
                                        stationNameParam.Value = stationInfo.StationName;
                                        cradleLabelParam.Value = stationInfo.CradleLabel;
                                        softwareLabelParam.Value = stationInfo.SoftwareLabel;
                                        machineIDParam.Value = stationInfo.MachineID;
                                        osParam.Value = stationInfo.OperatingSystem;
                                        softwareVersionParam.Value = stationInfo.SoftwareVersion;
                                        // The zone reported on registration is always this
                                        // machine's local zone, never stationInfo's timezone. The
                                        // database decides whether to keep its stored value, which
                                        // is read back below.
                                        timeZoneParam.Value = TimeZoneInfo.Local.ToSerializedString(); /** on a reg, we report to it what we know it as. */
                                        logLevelOverrideParam.Value = stationInfo.LogLevelOverride;
                                        cradleLogLevelOverrideParam.Value = stationInfo.CradleLogLevelOverride;

                                        using (var reader = commandObj.ExecuteReader())
                                        {
                                            // Only the first row is read. If the procedure returns
                                            // no row, result stays null, and the caller cannot
                                            // tell that from a lock failure.
                                            if (reader.Read())
                                            {
                                                bool unattended = Convert.ToInt32(reader["Unattended"]) > 0;
                                                bool autoPrint = Convert.ToInt32(reader["AutoPrint"]) > 0;

                                                bool purgeStation = Convert.ToInt32(reader["IsPurgeStation"]) > 0;
                                                int daysToPurge = Convert.ToInt32(reader["DaysToPurge"]);
                                                int disableDate = Convert.ToInt32(reader["DisableDate"]);
                                                // Unlike GetRemoteStations, the disable date is not
                                                // converted into the station's reported zone. The
                                                // built info holds it in local time.
                                                DateTimeOffset disableDateLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(disableDate, DateTimeOffset.MaxValue);

                                                string tzone = (string)reader["TimeZone"];
                                                TimeZoneInfo timezone = TimeZoneInfo.Local;
                                                if (tzone != string.Empty) 
                                                {
                                                    // Unlike GetRemoteStations, a malformed serialized
                                                    // time zone is not caught here. It propagates out of
                                                    // RegisterStation after the finally has released the
                                                    // lock.
                                                    timezone = TimeZoneInfo.FromSerializedString(tzone);
                                                }

                                                int logLevel = Convert.ToInt32(reader["LogLevel"]);
                                                int cradleLogLevel = Convert.ToInt32(reader["CradleLogLevel"]);
                                                int isolatedRestartsAllowed = Convert.ToInt32(reader["IsolatedRestartsAllowed"]);

                                                StationInfoBuilder builder = new StationInfoBuilder();
                                                // The identity fields come from the caller's
                                                // stationInfo rather than the database. Only the
                                                // settings columns read above come from the server.
                                                builder.SetStationID(stationInfo.StationID);
                                                builder.SetStationName(stationInfo.StationName);
                                                builder.SetMachineID(stationInfo.MachineID);
                                                builder.SetCradleLabel(stationInfo.CradleLabel);
                                                builder.SetSoftwareLabel(stationInfo.SoftwareLabel);
                                                builder.SetOperatingSystem(stationInfo.OperatingSystem);
                                                builder.SetSoftwareVersion(stationInfo.SoftwareVersion);
                                                builder.SetExecuteUnattended(unattended);
                                                builder.SetAutoPrint(autoPrint);
                                                builder.SetIsPurgeStation(purgeStation);
                                                builder.SetDaysToPurge(daysToPurge);
                                                builder.SetDisableDate(disableDateLocal);
                                                builder.SetTimezone(timezone);
                                                builder.SetLogLevelOverride(logLevel);
                                                builder.SetCradleLogLevelOverride(cradleLogLevel);
                                                builder.SetIsolatedRestartsAllowed(isolatedRestartsAllowed);
                                                result = builder.Build();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                            // maybe we have hit a dead lock scenario. Log the failure and try again.
                            Thread.SpinWait(_SPIN_WAIT_TIME);
                            LogFailure("Lock contention detected - potential deadlock!", false);
                        }
                    } while (!gotLock && ++retries < 3);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // release the lock.
                    if (gotLock)
                    {
                        Monitor.Exit(_SYNC_OBJ);
                    }
                    else
                    {
                        LogFailure("Unable to acquire lock!", true);
                    }
                }
            }
            return result;

        }


        public bool InsertOrUpdateDistributor(int distributorID, string name)
        {
            bool result = false;

            LogMessageVerbose("Insert or update distributor: {0} = {1}", distributorID, name);

            // Ensure that we are able to communicate with the remote database.
            EnsureInitialized();
            {
                Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

                bool gotLock = false;
                int retries = 0;
                try
                {
                    do
                    {
                        if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                        {
                            gotLock = true;
                            using (var conn = GetDBConnection())
                            {
                                conn.Open();
                                using (var command = conn.CreateCommand())
                                {
                                    command.CommandType = CommandType.StoredProcedure;
                                    command.CommandText = "TT_AT_insertOrUpdateDistributor";
                                    CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                                    CreateParameter(command, "DistributorID", DbType.Int32, false);
                                    CreateParameter(command, "Name", DbType.String, false, 512);
                                    command.Prepare();
                                    ((IDataParameter)command.Parameters[0]).Value = dbInstanceID;
                                    ((IDataParameter)command.Parameters[1]).Value = distributorID;
                                    ((IDataParameter)command.Parameters[2]).Value = name;

                                    using (var reader = command.ExecuteReader())
                                    {
                                        if (reader.Read())
                                        {
                                            // Success means the row the procedure returned carries
                                            // exactly the name passed in, compared ordinal and
                                            // case-sensitive. A null name never matches here, and
                                            // the cast throws if the column is DBNull.
                                            result = (string)reader["Name"] == name;
                                        }
                                        else
                                        {
                                            // No row returned is logged but does not throw. The
                                            // method returns false.
                                            LogFailure("Failed to insert or update the distributor with id " + distributorID, false);
                                        }
                                    }
                                }
                                // Close is redundant with the using disposal but harmless. It runs
                                // only if the reader completed without throwing.
                                conn.Close();
                            }
                        }
                        else
                        {
                            // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                            // maybe we have hit a dead lock scenario. Log the failure and try again.
                            Thread.SpinWait(_SPIN_WAIT_TIME);
                            LogFailure("Lock contention detected - potential deadlock!", false);
                        }
                    } while (!gotLock && ++retries < 3);
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    // release the lock.
                    if (gotLock)
                    {
                        Monitor.Exit(_SYNC_OBJ);
                    }
                    else
                    {
                        LogFailure("Unable to acquire lock!", true);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Updates the "Last Seen" timing information for all stations in the database. The timing information for the currently
        /// signed in user is also updated. It is possible that there is NO currently signed in user, in which the update is for
        /// "None".
        /// </summary>
        /// <remarks>Basically, just brands the remote database as another station time in the records, allowing all stations to
        /// know the last time another station ACTUALY talked to the DB in a record that is accessible to all.</remarks>
        /// <exception cref="RemoteDatabaseException">An remote database error occurred while trying to update the "last seen" information.</exception>
        /// <returns>The actual time that was registered as the last seen - in local time for the station (not server / DB time).</returns>
        public DateTimeOffset UpdateLastSeen()
        {
            // MinValue stays the result when the procedure returns null or DBNull, which tells
            // callers that no server time was obtained.
            DateTimeOffset result = DateTimeOffset.MinValue; /** initial value is invalid. This to ensure stations know it is bogus if not returned... */

            var currSettings = Providers.StationSettings.CurrentSettings;

            Guid stationID = currSettings.StationID;

            var currUser = Providers.UsersInfoProvider.Current.AuthenticatedUser;

            LogMessageVerbose("Updating \"Last Seen\" timing information..");

            // Ensure that we are able to communicate with the remote database.
            EnsureInitialized();

            {
                Guid dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

                // UpdateLastSeen takes no _SYNC_OBJ lock and does not retry, unlike the other
                // methods here. Any failure is logged and rethrown.
                try
                {
                    using (var dbConn = this.GetDBConnection())
                    {
                        dbConn.Open();
                        using (var command = dbConn.CreateCommand())
                        {
                            command.CommandType = CommandType.StoredProcedure;
                            command.CommandText = "TT_AT_updateLastSeen";

                            CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                            CreateParameter(command, "StationID", DbType.Guid, false);

                            /** This one is potenttially null as well. it just means set to NULL in the last seen. */
                            CreateParameter(command, "AuthUserID", DbType.Guid, true);

                            /** Only the station itself can know what its true log level is. So it is reported every single time to the database, and
                              * the database updates itself to reflect that. 
                              */
                            CreateParameter(command, "ReportedLogLevel", DbType.Int32, true);
                            CreateParameter(command, "ReportedCradleLogLevel", DbType.Int32, true);

                            command.Prepare();
                            ((IDataParameter)command.Parameters[0]).Value = dbInstanceID;
                            ((IDataParameter)command.Parameters[1]).Value = stationID;
                            ((IDataParameter)command.Parameters[2]).Value = currUser == null ? DBNull.Value : currUser.UserID;
                            ((IDataParameter)command.Parameters[3]).Value = currSettings.LogLevelOverride;
                            ((IDataParameter)command.Parameters[4]).Value = currSettings.CradleLogLevelOverride;

                            // ExecuteScalar reads only the first column of the first row. Any
                            // other result sets are ignored.
                            object resultObj = command.ExecuteScalar();

                            if (resultObj != null && (!(resultObj is DBNull)))
                            {
                                // The scalar is taken as seconds in the Seconds2K UTC form that
                                // ConvertToSeconds2KUTC produces. It is converted back to local
                                // time here.
                                result = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(resultObj), DateTimeOffset.MinValue);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    LogFailure("Unable to update \"Last Seen\" infromation for this station. Reason: " + e.Message, false);

                    throw;
                }
            }

            return result;
        }


        private SimpleTimingInfo GetSimpleTimingInfo(IDataReader dr)
        {
            int timeCreated = Convert.ToInt32(dr["TimeCreated"]);
            int timeLastUpdated = Convert.ToInt32(dr["TimeLastUpdated"]);

            // MinValue is used when the stored seconds cannot be converted, so missing times sort
            // as the earliest.
            DateTimeOffset dateTimeCreated = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeCreated, DateTimeOffset.MinValue);
            DateTimeOffset dateTimeLastUpdated = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeLastUpdated, DateTimeOffset.MinValue);


            return new SimpleTimingInfo(dateTimeCreated, dateTimeLastUpdated);
        }

        public ComparableTuple<int, int> GetFobCategoriesCRCFromDatabase()
        {
            LogMessageVerbose("Getting fob categories CRC from database.");
            EnsureInitialized();


            // (0, 0) is returned when the lock cannot be taken or no row comes back. A caller
            // comparing against a real CRC and count will treat that as out of sync.
            ComparableTuple<int, int> result = new ComparableTuple<Int32, Int32>(0, 0);

            // Spin to acquire a lock. We need to make sure no other thread is calling our database connection at the same time.
            // if there is another thread - we need to try and wait for it to finish first.
            bool gotLock = false;
            int retries = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        gotLock = true;
                        using (IDbConnection dbConn = this.GetDBConnection())
                        {
                            dbConn.Open();
                            using (var commandObj = dbConn.CreateCommand())
                            {
                                commandObj.CommandType = CommandType.StoredProcedure;
                                commandObj.CommandText = "TT_AT_getFobCategoriesCRC";
                                // This creates a parameter object that is never added to the
                                // command. Only DBInstanceID is sent.
                                commandObj.CreateParameter();
                                IDataParameter dbInstanceIDParam = CreateParameter(commandObj, "DBInstanceID", DbType.Guid, false);
                                commandObj.Prepare();
                                dbInstanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                                using (var dr = commandObj.ExecuteReader())
                                {
                                    if (dr.Read())
                                    {
                                        var crc = Convert.ToInt32(dr["FobCategoriesCRC"]);
                                        var count = Convert.ToInt32(dr["FobCategoriesCount"]);
                                        result = ComparableTuple.Create(crc, count);
                                    }
                                }
                            }
                            dbConn.Close();
                        }
                    }
                    else
                    {
                        // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                        // maybe we have hit a dead lock scenario. Try again.
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                    }
                } while (!gotLock && ++retries < 3);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // release the lock.
                if (gotLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            return result;
        }




        /// <summary>
        /// Validates that the CRC/Count values for all fob categories on the remote database, matches what was read into
        /// the current data table. If the values do not match; i.e the data table is NOT up to date with the remote database,
        /// this method will update the fob categories CRC/Count - which still means return false, but also ensure that it is synchronized for next time
        /// we check again.
        /// </summary>
        /// <returns>True if the values were synchronized, false otherwise.</returns>
        public bool EnsureFobCategoriesCRCInSyncWithTableData()
        {
            LogMessageVerbose("Ensuring fob categories CRC is synchronized with database table data.");
            EnsureInitialized();

            bool result = false;

            // Spin to acquire a lock. We need to make sure no other thread is calling our database connection at the same time.
            // if there is another thread - we need to try and wait for it to finish first.
            bool gotLock = false;
            int retries = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        gotLock = true;
                        using (IDbConnection dbConn = this.GetDBConnection())
                        {
                            dbConn.Open();
                            using (var commandObj = dbConn.CreateCommand())
                            {
                                commandObj.CommandType = CommandType.StoredProcedure;
                                commandObj.CommandText = "TT_AT_computeAndUpdateFobCategoriesCRC";
                                IDataParameter dbInstanceIDParam = CreateParameter(commandObj, "DBInstanceID", DbType.Guid, false);
                                commandObj.Prepare();
                                dbInstanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                                using (var dr = commandObj.ExecuteReader())
                                {
                                    // Any returned row means the procedure found a mismatch and
                                    // recomputed the values, so the result is false even though
                                    // the data is now in sync. No row means the values already
                                    // matched.
                                    if (dr.Read())
                                    {
                                        result = false;
                                        // This writes to the console as well as the log, so the
                                        // message appears on any attached console.
                                        Console.WriteLine("     Fob categories table CRC/Count were not in synch with database instance settings. Synchronized and retrieved most recent values..");
                                        LogMessageVerbose("The Fob Categories CRC/Count were not in synch. Synchronized and retrievied the most recent values.");
                                    }
                                    else
                                    {
                                        // True is the only value that confirms the stored CRC and
                                        // count already matched the table data.
                                        result = true;
                                        Console.WriteLine("     Verified Fob Categories in synch on the remote database: Success!");
                                        LogMessageVerbose("Verified Fob Categories CRC/Count. Table data was in synch with instance settings!");
                                    }
                                }
                            }
                            dbConn.Close();
                        }
                    }
                    else
                    {
                        // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                        // maybe we have hit a dead lock scenario. Log the failure and try again.
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                } while (!gotLock && ++retries < 3);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // release the lock.
                if (gotLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            return result;
        }



        /// <summary>
        /// Obtains a read only list of fob categories known to the remote database.
        /// </summary>
        public IList<IFobCategory> GetFobCategories()
        {
            LogMessageVerbose("Getting all fob categories.");
            EnsureInitialized();

            List<IFobCategory> fobCategories = new List<IFobCategory>();

            // Spin to acquire a lock. We need to make sure no other thread is calling our database connection at the same time.
            // if there is another thread - we need to try and wait for it to finish first.
            bool gotLock = false;
            int retries = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        gotLock = true;

                        // The command is created before Open(). That is allowed, since only
                        // execution needs an open connection.
                        using (var dbConn = this.GetDBConnection())
                        using (var commandObj = dbConn.CreateCommand())
                        {
                            dbConn.Open();
                            commandObj.CommandType = CommandType.StoredProcedure;
                            commandObj.CommandText = "TT_AT_getFobCategories";
                            IDataParameter dbInstanceIDParam = CreateParameter(commandObj, "DBInstanceID", DbType.Guid, false);
                            commandObj.Prepare();
                            dbInstanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                            using (var dr = commandObj.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    int id = Convert.ToInt32(dr["FobCategoryID"]);
                                    string name = (string)dr["FobCategoryName"];
                                    string description = (string)dr["FobCategoryDescription"];
                                    bool isUserCreated = (Convert.ToInt32(dr["IsUserCreated"]) != 0);
                                    // GetSimpleTimingInfo reads TimeCreated and TimeLastUpdated
                                    // from the current row, so it must be called before dr.Read()
                                    // advances.
                                    SimpleTimingInfo timeInfo = GetSimpleTimingInfo(dr);
                                    // Deleted holds Seconds2K UTC seconds. MinValue is the
                                    // fallback for zero or invalid values, and MarkCategoryDeleted
                                    // is called for every category, so it receives MinValue for
                                    // one that was never deleted.
                                    int deleted = Convert.ToInt32(dr["Deleted"]);
                                    IFobCategory category = FobCategoryFactory.CreateCategory(id, name, description, isUserCreated, timeInfo);
                                    DateTimeOffset deletedLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(deleted, DateTimeOffset.MinValue);
                                    FobCategoryFactory.MarkCategoryDeleted(category, deletedLocal);

                                    fobCategories.Add(category);
                                }
                            }
                            dbConn.Close();
                        }
                    }
                    else
                    {
                        // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                        // maybe we have hit a dead lock scenario. Log the failure and try again.
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                } while (!gotLock && ++retries < 3);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // release the lock.
                if (gotLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            return fobCategories;
        }

        /// <summary>
        /// Creates a new user created fob category in the remote database. The name of the fob category must not already exist in the name of any existing and active category
        /// known to the remote database.
        /// </summary>
        /// <param name="name">The name of the fob category to create.</param>
        /// <param name="timeWhenCreated">The time this category was created that was already confirmed to not be an existing category.</param>
        /// <exception cref="RemoteDatabaseException">Thrown if the remote database encountered an error.</exception>
        public IFobCategory CreateNewCategory(string name, string description, DateTimeOffset timeWhenCreated)
        {
            LogMessageVerbose("Create new fob category with name = \"{0}\"", name);

            EnsureInitialized();

            IFobCategory newCategory = null;

            // Spin to acquire a lock. We need to make sure no other thread is calling our database connection at the same time.
            // if there is another thread - we need to try and wait for it to finish first.
            bool gotLock = false;
            int retries = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        gotLock = true;


                        using (var dbConn = this.GetDBConnection())
                        {
                            dbConn.Open();

                            if (dbConn.State == ConnectionState.Open)
                            {
                                using (var commandObj = dbConn.CreateCommand())
                                {
                                    commandObj.CommandType = CommandType.StoredProcedure;
                                    commandObj.CommandText = "TT_AT_insertFobCategory";
                                    IDataParameter dbInstanceIDParam = CreateParameter(commandObj, "DBInstanceID", DbType.Guid, false);
                                    // The parameter size caps the name at 512 characters.
                                    IDataParameter fobCategoryNameParam = CreateParameter(commandObj, "FobCategoryName", DbType.String, false, 512); // the max length user can enter is 512
                                    IDataParameter fobCategoryDescParam = CreateParameter(commandObj, "FobCategoryDescription", DbType.String, false, 512); // the max length user can enter is 512
                                    commandObj.Prepare();

                                    ((IDataParameter)commandObj.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                    ((IDataParameter)commandObj.Parameters[1]).Value = name;
                                    ((IDataParameter)commandObj.Parameters[2]).Value = description;

                                    using (var dr = commandObj.ExecuteReader())
                                    {
                                        // If the insert returns no row, for example when the name
                                        // is refused by the procedure, null is returned without an
                                        // exception.
                                        if (dr.Read())
                                        {
                                            int id = Convert.ToInt32(dr["FobCategoryID"]);
                                            int timeCreated = Convert.ToInt32(dr["TimeCreated"]);
                                            DateTimeOffset timeCreatedLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeCreated, DateTimeOffset.MinValue);
                                            // A new category's last-updated time equals its
                                            // created time, as the server returned it. The
                                            // timeWhenCreated argument is not used.
                                            SimpleTimingInfo timing = new SimpleTimingInfo(timeCreatedLocal, timeCreatedLocal);
                                            newCategory = FobCategoryFactory.CreateCategory(id, name, description, true, timing);
                                        }
                                    }
                                }
                                // When the connection does not report Open, no insert is attempted
                                // and null is returned.
                                dbConn.Close();
                            }
                        }
                    }
                    else
                    {
                        // Cannot obtain lock. There is lock contention and for some reason the thread did not finish up,
                        // maybe we have hit a dead lock scenario. Log the failure and try again.
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                } while (!gotLock && ++retries < 3);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // release the lock.
                if (gotLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            return newCategory;
        }
    }
}
