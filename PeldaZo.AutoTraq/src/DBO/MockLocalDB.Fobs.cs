/*
 * Keeps a SQLite Fobs table in step with fob objects and their settings, with every write
 * serialized by a lock on _SYNC_OBJ. InsertOrUpdateFob writes one fob: it reads the SettingsID
 * stored under the fob's four key columns, then inserts a new row, overwrites the row, or merges
 * into it, depending on whether a row exists and whether its settings ID matches. ResyncFobs
 * empties the table, inserts each pair that has settings, and records the sync time in the
 * Settings table. Both methods call EnsureInitialized first and make up to three attempts at the
 * lock. Each opens its own connection, and each logs any exception before rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using SQLiteConnection = System.Data.SQLite.SQLiteConnection;
using SQLiteCommand = System.Data.SQLite.SQLiteCommand;
using SQLiteDataReader = System.Data.SQLite.SQLiteDataReader;
using SQLiteParameter = System.Data.SQLite.SQLiteParameter;
using ConnectionState = System.Data.ConnectionState;
using CommandType = System.Data.CommandType;
using DbType = System.Data.DbType;
using TimeSpan = System.TimeSpan;


namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockLocalDB
    {
        #region Methods

        /// <summary>
        /// Writes one fob and its settings into the Fobs table. The row is keyed by FobType,
        /// DistributorID, FobCode and FobIndex, and the same four columns are used by both the
        /// lookup and the UPDATE statements. The method returns normally without writing anything
        /// if the lock cannot be obtained within three attempts.
        /// </summary>
        public void InsertOrUpdateFob(IAutoTraqFob fob, IAutoTraqFobSettings atfobsettings)
        {
            // Runs before the settings check and before the lock, so the database is initialized
            // even when the call ends up writing nothing.
            EnsureInitialized();

            // With no settings the method returns here, before the try block, so no lock is taken
            // and the "Unable to acquire lock!" failure is not logged.
            if (atfobsettings == null)
                return;

            // Tells the finally block whether this call owns the monitor and must release it. It
            // also ends the retry loop once it is set.
            var haveLock = false;
            var lockAttempts = 0;
            try
            {
                // Repeats only while the lock is not held, for at most three attempts. After one
                // successful attempt the loop runs exactly once more to its condition and stops.
                do
                {
                    // Blocks for up to _SYNC_WAIT_TIME. Once it succeeds, all database work
                    // happens inside this branch while the monitor is held.
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        haveLock = true;

                        // A new connection is created for each call and disposed by the using
                        // block, so no connection is shared between calls or threads.
                        using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                        {
                            conn.Open();

                            // If the connection is not open, nothing is read or written. The lock
                            // still counts as acquired, so the loop ends and the call returns
                            // silently.
                            if (conn.State == ConnectionState.Open)
                            {
                                //## Determine if the fob exists in the database.

                                Guid settingsID = Guid.Empty;
                                // Looks up the SettingsID already stored for this fob's key. Its
                                // value chooses between the insert, overwrite and merge statements
                                // below.
                                using (SQLiteCommand command = conn.CreateCommand())
                                {
                                    command.CommandText = "SELECT SettingsID FROM Fobs WHERE FobType = @FobType AND DistributorID = @DistributorID AND FobCode = @FobCode AND FobIndex = @FobIndex";
                                    command.Parameters.Add(new SQLiteParameter("FobType", DbType.String));
                                    command.Parameters.Add(new SQLiteParameter("DistributorID", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("FobCode", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("FobIndex", DbType.Int32));
                                    // The parameters are prepared first and bound afterwards by
                                    // position. The index used for each value must match the order
                                    // of the Add calls above.
                                    command.Prepare();

                                    command.Parameters[0].Value = fob.Type.TypeName;
                                    command.Parameters[1].Value = fob.Distributor.DistributorID;
                                    command.Parameters[2].Value = fob.KeyCode;
                                    command.Parameters[3].Value = fob.KeyIndex;
                                    using (SQLiteDataReader reader = command.ExecuteReader())
                                    {
                                        // Only the first matching row is read. If no row matches,
                                        // settingsID keeps its initial value and the INSERT branch
                                        // is taken.
                                        if (reader.Read())
                                        {
                                            settingsID = (Guid)reader[0];
                                        }
                                    }
                                }

                                //## Insert or update the fob.

                                using (SQLiteCommand command = conn.CreateCommand())
                                {
                                    command.CommandType = CommandType.Text;
                                    // A merge happens only when a row exists and it already holds
                                    // the same settings UniqueId as the incoming settings. A row
                                    // holding a different settings ID is overwritten in full
                                    // instead.
                                    bool merge = settingsID != Guid.Empty && atfobsettings.UniqueId.Equals(settingsID);
                                    // The three statements share the same 23 parameter names. That
                                    // shared set is why the single list of parameters below serves
                                    // whichever statement was chosen.
                                    if (settingsID == Guid.Empty)
                                        command.CommandText = "INSERT INTO Fobs (FobType, DistributorID, FobCode, FobIndex, FobVersion, LowBattery, FobTimezoneOffset, SettingsID, FirstApplied, LastApplied, Category, Route, ConstraintsMode, AccessesAllowed, StartHour, StopHour, ValidDOW, DaysUntilExpiration, AssignedUserID, AssignedUserFullName, TimeLastChangedUTC, TimeLastUploadedConstraintsUTC, ReportedExpirationDateUTC) VALUES (@FobType, @DistributorID, @FobCode, @FobIndex, @FobVersion, @LowBattery, @FobTimezoneOffset, @SettingsID, @FirstApplied, @LastApplied, @Category, @Route, @ConstraintsMode, @AccessesAllowed, @StartHour, @StopHour, @ValidDOW, @DaysUntilExpiration, @AssignedUserID, @AssignedUserFullName, @TimeLastChangedUTC, @TimeLastUploadedConstraintsUTC, @ReportedExpirationDateUTC)";
                                    else if (!merge)
                                        command.CommandText = "UPDATE Fobs SET FobVersion = @FobVersion, LowBattery = @LowBattery, FobTimezoneOffset = @FobTimezoneOffset, Category = @Category, Route = @Route, ConstraintsMode = @ConstraintsMode, AccessesAllowed = @AccessesAllowed, StartHour = @StartHour, StopHour = @StopHour, ValidDOW = @ValidDOW, DaysUntilExpiration = @DaysUntilExpiration, AssignedUserID = @AssignedUserID, AssignedUserFullName = @AssignedUserFullName, SettingsID = @SettingsID, FirstApplied = @FirstApplied, LastApplied = @LastApplied, TimeLastChangedUTC = @TimeLastChangedUTC, TimeLastUploadedConstraintsUTC = @TimeLastUploadedConstraintsUTC, ReportedExpirationDateUTC = @ReportedExpirationDateUTC WHERE FobType = @FobType AND DistributorID = @DistributorID AND FobCode = @FobCode AND FobIndex = @FobIndex";
                                    else
                                        command.CommandText = "UPDATE Fobs SET FobVersion = @FobVersion, LowBattery = @LowBattery, FobTimezoneOffset = @FobTimezoneOffset, Category = CASE WHEN @Category IS NULL THEN Category ELSE @Category END, Route = @Route, ConstraintsMode = @ConstraintsMode, AccessesAllowed = @AccessesAllowed, StartHour = @StartHour, StopHour = @StopHour, ValidDOW = @ValidDOW, DaysUntilExpiration = @DaysUntilExpiration, AssignedUserID = @AssignedUserID, AssignedUserFullName = @AssignedUserFullName, SettingsID = @SettingsID, FirstApplied = MAX(FirstApplied, @FirstApplied), LastApplied = MAX(LastApplied, @LastApplied), TimeLastChangedUTC = MAX(@TimeLastChangedUTC, TimeLastChangedUTC), TimeLastUploadedConstraintsUTC = MAX(@TimeLastUploadedConstraintsUTC, TimeLastUploadedConstraintsUTC), ReportedExpirationDateUTC = MAX(@ReportedExpirationDateUTC, ReportedExpirationDateUTC) WHERE FobType = @FobType AND DistributorID = @DistributorID AND FobCode = @FobCode AND FobIndex = @FobIndex";
                                    // These are added in the same order as the values bound below,
                                    // from index 0 to index 22. Inserting or removing a column
                                    // means shifting every later index.
                                    command.Parameters.Add(new SQLiteParameter("FobType", DbType.String));
                                    command.Parameters.Add(new SQLiteParameter("DistributorID", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("FobCode", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("FobIndex", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("FobVersion", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("LowBattery", DbType.Int32));
                                    // Bound as a decimal number of hours. For example, an offset
                                    // of -5 hours 30 minutes becomes -5.5.
                                    command.Parameters.Add(new SQLiteParameter("FobTimezoneOffset", DbType.Decimal));
                                    command.Parameters.Add(new SQLiteParameter("SettingsID", DbType.Guid));
                                    command.Parameters.Add(new SQLiteParameter("FirstApplied", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("LastApplied", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("Category", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("Route", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("ConstraintsMode", DbType.String));
                                    command.Parameters.Add(new SQLiteParameter("AccessesAllowed", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("StartHour", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("StopHour", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("ValidDOW", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("DaysUntilExpiration", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("AssignedUserID", DbType.Guid));
                                    command.Parameters.Add(new SQLiteParameter("AssignedUserFullName", DbType.String));
                                    command.Parameters.Add(new SQLiteParameter("TimeLastChangedUTC", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("TimeLastUploadedConstraintsUTC", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("ReportedExpirationDateUTC", DbType.Int32));
                                    command.Prepare();

                                    command.Parameters[0].Value = fob.Type.TypeName;
                                    command.Parameters[1].Value = fob.Distributor.DistributorID;
                                    command.Parameters[2].Value = fob.KeyCode;
                                    command.Parameters[3].Value = fob.KeyIndex;
                                    command.Parameters[4].Value = fob.FirmwareVersion;
                                    command.Parameters[5].Value = fob.LowBatteryCount;
                                    // TimeSpan.MinValue is not converted. In that case the value
                                    // -999 is written instead of a number of hours.
                                    if (fob.FobTimezoneOffset != TimeSpan.MinValue)
                                        command.Parameters[6].Value = (decimal)fob.FobTimezoneOffset.TotalHours;
                                    else
                                        command.Parameters[6].Value = -999;
                                    // The settings UniqueId is written on all three paths. Because
                                    // of that, a later call with the same settings takes the merge
                                    // path.
                                    command.Parameters[7].Value = atfobsettings.UniqueId;
                                    // Dates are turned into integer values by TimeProvider so they
                                    // fit the Int32 parameters. On the merge path, MAX keeps
                                    // whichever of the stored and new values is larger. For
                                    // example, a stored LastApplied of 1000 and a new value of 900
                                    // leave the column at 1000.
                                    command.Parameters[8].Value = TimeProvider.ConvertToSeconds2KUTC(atfobsettings.DateWhenFirstApplied);
                                    command.Parameters[9].Value = TimeProvider.ConvertToSeconds2KUTC(atfobsettings.DateWhenLastApplied);
                                    // A missing category is written as NULL on the merge path,
                                    // where the CASE expression then keeps the stored one, and as
                                    // 0 where the row is inserted or overwritten, since the column
                                    // is NOT NULL.
                                    if (atfobsettings.Category != null)
                                        command.Parameters[10].Value = atfobsettings.Category.CategoryID;
                                    else if (merge)
                                        command.Parameters[10].Value = null;
                                    else
                                        command.Parameters[10].Value = 0;
                                    // From here to the assigned-user columns, every path
                                    // overwrites the stored values, the merge path included. Only
                                    // Category and the five time columns are merged.
                                    command.Parameters[11].Value = atfobsettings.RouteNumber;
                                    command.Parameters[12].Value = atfobsettings.ConstraintsMode;
                                    command.Parameters[13].Value = atfobsettings.AccessesAllowed;
                                    command.Parameters[14].Value = atfobsettings.StartTime;
                                    command.Parameters[15].Value = atfobsettings.StopTime;
                                    // The factory packs the settings' valid days into the single
                                    // integer stored in ValidDOW.
                                    command.Parameters[16].Value = AutoTraqFobSettingsFactory.GetValidDaysByte(atfobsettings);
                                    command.Parameters[17].Value = atfobsettings.DaysUntilExpiration;
                                    // With no assigned user, both the user ID and the full-name
                                    // columns are written as NULL, on every path.
                                    command.Parameters[18].Value = atfobsettings.AssignedUser == null ? null : atfobsettings.AssignedUser.UserID;
                                    command.Parameters[19].Value = atfobsettings.AssignedUser == null ? null : atfobsettings.AssignedUser.GetFullName();
                                    // These three times come from the fob itself, not from its
                                    // settings. The change time is taken through FobFactory rather
                                    // than read from a property on the fob.
                                    command.Parameters[20].Value = TimeProvider.ConvertToSeconds2KUTC(FobFactory.GetFobTimeLastChanged(fob));
                                    command.Parameters[21].Value = TimeProvider.ConvertToSeconds2KUTC(fob.LastUploadedConstraintsTime);
                                    command.Parameters[22].Value = TimeProvider.ConvertToSeconds2KUTC(fob.ExpirationTime);
                                    // The number of affected rows is not checked. An UPDATE whose
                                    // key no longer matches any row completes without error.
                                    command.ExecuteNonQuery();
                                }
                            }

                            // Closes explicitly before the using block disposes the connection,
                            // while the lock is still held.
                            conn.Close();
                        }
                    }
                    else
                    {
                        // Reached only when TryEnter timed out. It pauses briefly before the next
                        // attempt is counted.
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                    }

                    // Each attempt is counted, successful or not. After three failed attempts the
                    // loop stops with haveLock still false.
                    ++lockAttempts;
                } while (!haveLock && lockAttempts < 3);
            }
            catch (Exception ex)
            {
                // Logs the exception type, message and method, then rethrows it. The finally block
                // still runs, so a held lock is released before the exception leaves the method.
                LogFailure("Error inserting or updating fob information into the local database. {0}: {1} at {2}",
                    ex.GetType(),
                    ex.Message,
                    ex.TargetSite);
                throw;
            }
            finally
            {
                // The monitor is exited only when this call entered it, because Monitor.Exit
                // throws when the thread does not own the lock. When the lock was never obtained,
                // the failure is logged instead and no exception is raised.
                if (haveLock)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
        }

        /// <summary>
        /// Replaces the whole Fobs table with the given pairs and then records the sync time. The
        /// sequence is delete, then insert, then update Settings, all on one connection under one
        /// lock acquisition.
        /// </summary>
        public void ResyncFobs(IEnumerable<ComparableTuple<IAutoTraqFob, IAutoTraqFobSettings>> fobsAndSettings)
        {
            EnsureInitialized();

            var haveLock = false;
            var lockAttempts = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        haveLock = true;

                        using (SQLiteConnection conn = new SQLiteConnection(_connectionString))
                        {
                            conn.Open();

                            // The delete runs only when the connection reports Open. The inserts
                            // and the Settings update that follow are not inside this check.
                            if (conn.State == ConnectionState.Open)
                            {
                                using (SQLiteCommand command = conn.CreateCommand())
                                {
                                    command.CommandType = CommandType.Text;
                                    // Has no WHERE clause, so every fob row is removed before the
                                    // new set is inserted.
                                    command.CommandText = "DELETE FROM Fobs";
                                    command.ExecuteNonQuery();
                                }
                            }

                            //## Insert fobs and their settings into the local database.

                            using (SQLiteCommand command = conn.CreateCommand())
                            {
                                // One INSERT command is prepared once and reused for every pair.
                                // Only the parameter values change between executions.
                                command.CommandType = CommandType.Text;
                                command.CommandText = "INSERT INTO Fobs (FobType, DistributorID, FobCode, FobIndex, FobVersion, LowBattery, FobTimezoneOffset, SettingsID, FirstApplied, LastApplied, Category, Route, ConstraintsMode, AccessesAllowed, StartHour, StopHour, ValidDOW, DaysUntilExpiration, AssignedUserID, AssignedUserFullName, TimeLastChangedUTC, TimeLastUploadedConstraintsUTC, ReportedExpirationDateUTC) VALUES (@FobType, @DistributorID, @FobCode, @FobIndex, @FobVersion, @LowBattery, @FobTimezoneOffset, @SettingsID, @FirstApplied, @LastApplied, @Category, @Route, @ConstraintsMode, @AccessesAllowed, @StartHour, @StopHour, @ValidDOW, @DaysUntilExpiration, @AssignedUserID, @AssignedUserFullName, @TimeLastChangedUTC, @TimeLastUploadedConstraintsUTC, @ReportedExpirationDateUTC)";
                                command.Parameters.Add(new SQLiteParameter("FobType", DbType.String));
                                command.Parameters.Add(new SQLiteParameter("DistributorID", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("FobCode", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("FobIndex", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("FobVersion", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("LowBattery", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("FobTimezoneOffset", DbType.Decimal));
                                command.Parameters.Add(new SQLiteParameter("SettingsID", DbType.Guid));
                                command.Parameters.Add(new SQLiteParameter("FirstApplied", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("LastApplied", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("Category", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("Route", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("ConstraintsMode", DbType.String));
                                command.Parameters.Add(new SQLiteParameter("AccessesAllowed", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("StartHour", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("StopHour", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("ValidDOW", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("DaysUntilExpiration", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("AssignedUserID", DbType.Guid));
                                command.Parameters.Add(new SQLiteParameter("AssignedUserFullName", DbType.String));
                                command.Parameters.Add(new SQLiteParameter("TimeLastChangedUTC", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("TimeLastUploadedConstraintsUTC", DbType.Int32));
                                command.Parameters.Add(new SQLiteParameter("ReportedExpirationDateUTC", DbType.Int32));
                                command.Prepare();

                                // The sequence is enumerated here while the lock is held, so any
                                // work done by a lazy enumerable also runs under the lock.
                                foreach (var fobAndSettings in fobsAndSettings)
                                {
                                    IAutoTraqFob fob = fobAndSettings.Item1;
                                    IAutoTraqFobSettings atfobsettings = fobAndSettings.Item2;

                                    command.Parameters[0].Value = fob.Type.TypeName;
                                    command.Parameters[1].Value = fob.Distributor.DistributorID;
                                    command.Parameters[2].Value = fob.KeyCode;
                                    command.Parameters[3].Value = fob.KeyIndex;
                                    command.Parameters[4].Value = fob.FirmwareVersion;
                                    command.Parameters[5].Value = fob.LowBatteryCount;
                                    // Uses the same conversion as InsertOrUpdateFob. For example,
                                    // +2 hours becomes 2, and TimeSpan.MinValue becomes -999.
                                    command.Parameters[6].Value = fob.FobTimezoneOffset != TimeSpan.MinValue ? (decimal)fob.FobTimezoneOffset.TotalHours : -999;
                                    // A pair with null settings still has its fob values bound
                                    // above, but no row is inserted for it. That fob is therefore
                                    // absent from the table after the resync.
                                    if (atfobsettings != null)
                                    {
                                        command.Parameters[7].Value = atfobsettings.UniqueId;
                                        command.Parameters[8].Value = TimeProvider.ConvertToSeconds2KUTC(atfobsettings.DateWhenFirstApplied);
                                        command.Parameters[9].Value = TimeProvider.ConvertToSeconds2KUTC(atfobsettings.DateWhenLastApplied);
                                        // A missing category is stored as 0, as on the insert and
                                        // overwrite paths of InsertOrUpdateFob. There is no merge
                                        // here, because every row is new.
                                        command.Parameters[10].Value = atfobsettings.Category == null ? 0 : atfobsettings.Category.CategoryID;
                                        command.Parameters[11].Value = atfobsettings.RouteNumber;
                                        command.Parameters[12].Value = atfobsettings.ConstraintsMode;
                                        command.Parameters[13].Value = atfobsettings.AccessesAllowed;
                                        command.Parameters[14].Value = atfobsettings.StartTime;
                                        command.Parameters[15].Value = atfobsettings.StopTime;
                                        command.Parameters[16].Value = AutoTraqFobSettingsFactory.GetValidDaysByte(atfobsettings);
                                        command.Parameters[17].Value = atfobsettings.DaysUntilExpiration;
                                        command.Parameters[18].Value = atfobsettings.AssignedUser == null ? null : atfobsettings.AssignedUser.UserID;
                                        command.Parameters[19].Value = atfobsettings.AssignedUser == null ? null : atfobsettings.AssignedUser.GetFullName();
                                        command.Parameters[20].Value = TimeProvider.ConvertToSeconds2KUTC(FobFactory.GetFobTimeLastChanged(fob));
                                        command.Parameters[21].Value = TimeProvider.ConvertToSeconds2KUTC(fob.LastUploadedConstraintsTime);
                                        command.Parameters[22].Value = TimeProvider.ConvertToSeconds2KUTC(fob.ExpirationTime);
                                        // Executes once per pair that has settings. Values left
                                        // over from the previous pair are overwritten because
                                        // every index from 0 to 22 is set again.
                                        command.ExecuteNonQuery();
                                    }
                                }
                            }

                            //## Update when the fobs were last synchronized.

                            using (SQLiteCommand command = conn.CreateCommand())
                            {
                                command.CommandType = CommandType.Text;
                                // Has no WHERE clause, so LastSyncFobs is set on every row of the
                                // Settings table.
                                command.CommandText = "UPDATE Settings SET LastSyncFobs = @LastSyncFobs";
                                command.Parameters.Add(new SQLiteParameter("LastSyncFobs", DbType.Int32));
                                command.Prepare();

                                LastSyncFobs = TimeProvider.GetLocalTime(); // Don't explicitly set the time zone & call .ToDateTimeOffset(TimeProvider.TimeZone) here.
                                // The stored value is read from _lastSyncFobs right after
                                // LastSyncFobs is assigned. The Settings column therefore reflects
                                // whatever that assignment left in the field.
                                command.Parameters[0].Value = TimeProvider.ConvertToSeconds2KUTC(_lastSyncFobs);
                                command.ExecuteNonQuery();
                            }

                            // Closes the connection while still under the lock, after the delete,
                            // the inserts and the sync-time update have all run.
                            conn.Close();
                        }
                    }
                    else
                    {
                        // Reached only when TryEnter timed out. It waits briefly before the
                        // attempt is counted and the loop condition is checked.
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                    }

                    // Counts the attempt. After three failed attempts the method gives up without
                    // deleting or inserting anything.
                    ++lockAttempts;
                } while (!haveLock && lockAttempts < 3);
            }
            catch (Exception ex)
            {
                // Logs the exception details and rethrows. Any rows already deleted or inserted
                // before the failure stay as they are.
                LogFailure("Error re-synchronnizing fobs to the local database. {0}: {1} at {2}",
                    ex.GetType(),
                    ex.Message,
                    ex.TargetSite);
                throw;
            }
            finally
            {
                // Releases the monitor only if this call acquired it. Otherwise it logs that the
                // lock could not be obtained and returns without throwing.
                if (haveLock)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
        }

        #endregion
    }
}
