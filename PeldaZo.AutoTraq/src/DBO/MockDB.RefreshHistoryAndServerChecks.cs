/*
 * Reads fob refresh history and default fob settings through stored procedures, updates the
 * default settings, and offers static helpers that probe a SQL Server directly. The three instance
 * methods share one pattern: call EnsureInitialized, then make up to three timed Monitor.TryEnter
 * attempts on _SYNC_OBJ, spinning and logging after each failed attempt. Once the lock is held
 * they open a connection from GetDBConnection, declare parameters in a fixed order, call Prepare,
 * and assign values by position. Their finally blocks release the lock only when it was taken, and
 * log a failure otherwise. The static helpers build their own encrypted, unpooled connection
 * strings with short timeouts, and GetInstances reads from a connection like the one
 * AttemptConnectAndVerifyStructueMSSQL returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockDB
    {
	 //_______________________________________________________________________________________________________________
        public IList<FobRefreshRecord> GetFobRefreshHistoryRecords(
            Guid? stationID,
            DateTimeOffset startDate,
            DateTimeOffset endDate,
            IDistributor distribtor,
            IFobType fobType,
            int? fobCode,
            int? fobIndex,
            int startOffset,
            int countLimit,
            CancellationToken cancellationToken)
        {
            // Parameters left null, or dates that convert to zero seconds, are sent as SQL NULL.
            // startOffset and countLimit are always passed through for paging.
            this.LogMessageVerbose("Getting fob refresh history records.");

            // The list is created before locking, so callers get an empty list if the lock is
            // never obtained or nothing is read.
            IList<FobRefreshRecord> records = new List<FobRefreshRecord>();
            this.EnsureInitialized();

            // lockObtained is set only by a successful TryEnter. It both ends the retry loop and
            // decides in finally whether Monitor.Exit may be called.
            bool lockObtained = false;
            int numberRetryAttempts = 0;
            try
            {
                // Each pass tries the lock once, waiting up to _SYNC_WAIT_TIME, and the counter
                // rises after every pass. Example: if all three attempts fail, the counter reaches
                // 3, the loop ends with lockObtained false, finally logs the lock failure, and the
                // empty list is returned. After one success the loop always ends, whatever the
                // query did.
                do
                {
                    //  need a try-enter one to see if possible
                    if (Monitor.TryEnter(this._SYNC_OBJ, this._SYNC_WAIT_TIME))
                    {
                        lockObtained = true;

                        // The connection and command are disposed by their using blocks even if
                        // reading throws.
                        using (IDbConnection connection = this.GetDBConnection())
                        {
                            using (IDbCommand command = connection.CreateCommand())
                            {
                                command.CommandType = System.Data.CommandType.StoredProcedure;

                                // If Open returns without the state being Open, no query runs and
                                // the method returns an empty list.
                                connection.Open();
                                if (connection.State == ConnectionState.Open)
                                {
                                    // The ten parameters are declared in a fixed order because the
                                    // values below are assigned by index 0 through 9. Reordering
                                    // these calls would silently shift every value.
                                    command.CommandText = "TT_AT_getFobRefreshHistory";
                                    CreateParameter(command, "DBInstanceID", System.Data.DbType.Guid, false);
                                    CreateParameter(command, "StationID", System.Data.DbType.Guid, true);
                                    CreateParameter(command, "FobDistributorID", System.Data.DbType.Int32, true);
                                    CreateParameter(command, "FobCode", System.Data.DbType.Int32, true);
                                    CreateParameter(command, "FobIndex", System.Data.DbType.Int32, false);
                                    CreateParameter(command, "FobType", System.Data.DbType.String, true, 128);
                                    CreateParameter(command, "StartDate", System.Data.DbType.Int32, true);
                                    CreateParameter(command, "EndDate", System.Data.DbType.Int32, true);
                                    CreateParameter(command, "startOffset", System.Data.DbType.Int32, false);
                                    CreateParameter(command, "countLimit", System.Data.DbType.Int32, false);

                                    // Prepare runs once all parameters exist. Values are then set
                                    // by position: the database instance ID always comes from
                                    // DatabaseInstanceIDProvider, and a null station, distributor,
                                    // fob code, fob index or fob type becomes DBNull.
                                    command.Prepare();

                                    //  set the sqlParams from the parameters
                                    ((IDataParameter)command.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                    ((IDataParameter)command.Parameters[1]).Value = (stationID.HasValue) ? stationID.Value : DBNull.Value;
                                    ((IDataParameter)command.Parameters[2]).Value = (distribtor != null) ? distribtor.DistributorID : DBNull.Value;
                                    ((IDataParameter)command.Parameters[3]).Value = (fobCode.HasValue) ? fobCode.Value : DBNull.Value;
                                    ((IDataParameter)command.Parameters[4]).Value = (fobIndex.HasValue) ? fobIndex.Value : DBNull.Value;
                                    ((IDataParameter)command.Parameters[5]).Value = (fobType == null) ? DBNull.Value : fobType.TypeName;
                                    // The date is converted to an Int32 seconds value by
                                    // ConvertToSeconds2KUTC. A result of exactly 0 is sent as
                                    // DBNull, so that date bound is dropped rather than sent as
                                    // zero.
                                    var startDateSec = this.TimeProvider.ConvertToSeconds2KUTC(startDate);
                                    ((IDataParameter)command.Parameters[6]).Value = (startDateSec != 0) ? startDateSec : DBNull.Value;
                                    // The end date follows the same rule: a converted value of 0
                                    // becomes DBNull.
                                    var endDateSed = this.TimeProvider.ConvertToSeconds2KUTC(endDate);
                                    ((IDataParameter)command.Parameters[7]).Value = (endDateSed != 0) ? endDateSed : DBNull.Value;
                                    ((IDataParameter)command.Parameters[8]).Value = startOffset;
                                    ((IDataParameter)command.Parameters[9]).Value = countLimit;

                                    // Each reader row becomes one FobRefreshRecord, added in the
                                    // order the procedure returns rows.
                                    using (IDataReader reader = command.ExecuteReader())
                                    {
                                        // Cancellation is checked before every Read. Once it is
                                        // requested the loop stops quietly, and the rows collected
                                        // so far are returned as a partial list without throwing.
                                        while ((!cancellationToken.IsCancellationRequested) && reader.Read())
                                        {
                                            //  read the current record pointed at
                                            var dbInstanceID = (Guid)reader["DBInstanceID"];
                                            // Convert accepts any numeric column width. The Guid
                                            // casts need the column to actually hold a Guid, or an
                                            // InvalidCastException reaches the catch below and is
                                            // rethrown.
                                            var stationRID = Convert.ToInt64(reader["StationRID"]);
                                            var guidStationID = (Guid)reader["StationID"];
                                            var sessionID = (Guid)reader["SessionID"];
                                            var fobDistributorID = Convert.ToInt32(reader["FobDistributorID"]);
                                            var fobIndexInfo = Convert.ToInt32(reader["FobIndex"]);
                                            var fobCodeInfo = Convert.ToInt32(reader["FobCode"]);

                                            // The distributor and fob type are rebuilt from their
                                            // stored ID and name through the factories. The fob is
                                            // cast with "as", so fobInfo is null when the
                                            // factory's result is not an IAutoTraqFob.
                                            var distInfo = this.DistributorFactory.CreateDistributor(fobDistributorID);
                                            IFobType ftype = FobTypeFactory.FobTypeFrom((string)reader["FobType"]);

                                            IAutoTraqFob fobInfo = this.FobFactory.CreateFobInfo(distInfo, ftype, fobCodeInfo, fobIndexInfo) as IAutoTraqFob;

                                            //  get the assigned user
                                            IUser assignedUser = null;
                                            // The assigned user is resolved only when its ID
                                            // column is non-null. The name may still be null and
                                            // is passed as null to GetUserOrStub.
                                            if (!(reader["AssignedUserID"] is DBNull))
                                            {
                                                var assignedUserID = (Guid)reader["AssignedUserID"];
                                                var assignedUserName = (reader["AssignedUserName"] is DBNull) ? null : (string)reader["AssignedUserName"];
                                                assignedUser = UsersInfoProvider.Current.GetUserOrStub(assignedUserID, assignedUserName);
                                            }

                                            //  get the login user
                                            IUser loginUser = null;
                                            // The login user follows the same rule: no ID means
                                            // loginUser stays null.
                                            if (!(reader["LoginUserID"] is DBNull))
                                            {
                                                var loginUserID = (Guid)reader["LoginUserID"];
                                                var loginUserName = (reader["LoginUserName"] is DBNull) ? null : (string)reader["LoginUserName"];
                                                loginUser = UsersInfoProvider.Current.GetUserOrStub(loginUserID, loginUserName);
                                            }

                                            //  convert time
                                            var sysTime = this.TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(reader["SysTime"]), DateTimeOffset.MinValue);
                                            // Both times pass DateTimeOffset.MinValue as the
                                            // second argument. SysTime and FobTime must be
                                            // non-null, because Convert.ToInt32 on DBNull throws
                                            // InvalidCastException.
                                            var fobTime = this.TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(reader["FobTime"]), DateTimeOffset.MinValue);

                                            // Any positive Connected value means true; 0 or a
                                            // negative value means false.
                                            var connected = (Convert.ToInt32(reader["Connected"]) > 0);
                                            // FinalStatus is cast directly, so a NULL in that
                                            // column throws.
                                            var finalStatus = (string)reader["FinalStatus"];

                                            int? lowBattery;
                                            // LowBattery stays nullable, so "not reported" stays
                                            // distinct from 0.
                                            if (!(reader["LowBattery"] is DBNull))
                                            {
                                                lowBattery = Convert.ToInt32(reader["LowBattery"]);
                                            }
                                            else
                                            {
                                                lowBattery = null;
                                            }

                                            Guid? appliedSettingsID;
                                            // AppliedSettingsID is likewise null when the column
                                            // is NULL.
                                            if (!(reader["AppliedSettingsID"] is DBNull))
                                            {
                                                appliedSettingsID = (Guid)reader["AppliedSettingsID"];
                                            }
                                            else
                                            {
                                                appliedSettingsID = null;
                                            }

                                            //  conver audit events
                                            var numberAvailable = (reader["ReportedAuditRecordsetsAvailable"] is DBNull) ? -1 : Convert.ToInt32(reader["ReportedAuditRecordsetsAvailable"]);
                                            // NULL counts become -1 rather than 0. Example: a row
                                            // with NULL NumberAuditEventsProcessed yields -1,
                                            // while a stored 0 yields 0.
                                            var numberProcessed = (reader["NumberAuditEventsProcessed"] is DBNull) ? -1 : Convert.ToInt32(reader["NumberAuditEventsProcessed"]);
                                            // A NULL AuditEventsCleared is treated as 0, which
                                            // gives false; any non-zero value gives true.
                                            var cleared = ((((reader["AuditEventsCleared"] is DBNull) ? 0 : Convert.ToInt32(reader["AuditEventsCleared"])) != 0));

                                            //  create the record
                                            var record = new FobRefreshRecord(stationRID, guidStationID, sessionID, fobInfo, assignedUser, loginUser, sysTime, fobTime, connected, dbInstanceID);
                                            // The status, settings, audit and battery fields are
                                            // set after construction because the constructor does
                                            // not take them.
                                            record.FinalRefershStatus = finalStatus;
                                            record.AppliedSettingsID = appliedSettingsID;
                                            record.NumberAuditEventsProcessed = numberProcessed;
                                            record.ReportedAuditRecordsetsAvailable = numberAvailable;
                                            record.AuditEventesCleared = cleared;
                                            record.LowBattery = lowBattery;
                                            records.Add(record);
                                        }
                                    }
                                    // Closing here ends the session before the lock is released in
                                    // finally; the using block would also dispose it.
                                    connection.Close();
                                }
                            }
                        }
                    }
                    else
                    {
                        // On contention the thread spins for _SPIN_WAIT_TIME iterations, then logs
                        // a non-fatal failure (false) before the next attempt.
                        Thread.SpinWait(this._SPIN_WAIT_TIME);

                        this.LogFailure("Lock contention detected - potential deadlock!", false);
                    }

                    numberRetryAttempts++;

                } while ((!lockObtained) && (numberRetryAttempts < 3)); //Repeat until either the mutex is locked or we have tried to lock too many times
            }
            catch (Exception ex)
            {
                // The message is lower-cased and checked for both spellings of "cancelled".
                // Matching exceptions are swallowed, so a cancelled command returns the rows
                // gathered so far. Any other exception is rethrown with its stack intact.
                var errMsg = ex.Message.ToLower();
                if (!errMsg.Contains("cancelled") && !errMsg.Contains("canceled"))
                {
                    throw;
                }
            }
            finally
            {
                // This runs on success, failure and rethrow alike, so the monitor is never left
                // held by this method.
                if (lockObtained)
                {
                    Monitor.Exit(this._SYNC_OBJ);
                }
                else
                {
                    // This is reached only when all three attempts failed, and it is logged with
                    // true rather than the false used for single contention events.
                    this.LogFailure("Unable to acquire lock!", true);
                }
            }
            return records;
        }

        /// <summary>
        /// A null settingsid is sent as DBNull. Unlike the history query, this method has no
        /// cancellation token, and every exception is rethrown.
        /// </summary>
        public IEnumerable<DefaultFobSettingRecord> GetDefaultFobSettings(int? settingsid)
        {
            this.LogMessageVerbose("Getting all fob default settings.");
            this.EnsureInitialized();

            // The list stays empty if the lock or the connection cannot be obtained.
            IList<DefaultFobSettingRecord> records = new List<DefaultFobSettingRecord>();

            bool lockObtained = false;
            int numberRetryAttempts = 0;
            try
            {
                do
                {
                    // The retry loop is the same as in GetFobRefreshHistoryRecords: at most three
                    // timed attempts, ending after the first success.
                    if (Monitor.TryEnter(this._SYNC_OBJ, this._SYNC_WAIT_TIME))//Try to lock the mutex.
                    {
                        lockObtained = true;

                        using (IDbConnection connection = this.GetDBConnection())
                        {
                            // Here the connection is opened before the command is created. If it
                            // does not report Open, nothing is read, and it is still closed below.
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                using (IDbCommand command = connection.CreateCommand())
                                {
                                    command.CommandType = System.Data.CommandType.StoredProcedure;
                                    command.CommandText = "TT_AT_getDefaultFobSettings";
                                    CreateParameter(command, "DBInstanceID", System.Data.DbType.Guid, false);
                                    CreateParameter(command, "SettingsID", System.Data.DbType.Int32, true);
                                    // Both parameters are declared first and then filled by index:
                                    // 0 is the database instance ID and 1 is the optional settings
                                    // ID.
                                    command.Prepare();
                                    ((IDataParameter)command.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                    ((IDataParameter)command.Parameters[1]).Value = (settingsid.HasValue) ? settingsid.Value : DBNull.Value;
                                    using (IDataReader reader = command.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            // Each row is split into two DefaultFobSettings, zone
                                            // columns and route columns, under one record. None of
                                            // these columns may be NULL, since the casts and
                                            // Convert calls would throw.
                                            DefaultFobSettingRecord record = new DefaultFobSettingRecord(Convert.ToInt32(reader["SettingsID"]));
                                            record.SettingsName = (string)reader["SettingsName"];
                                            DefaultFobSettings zoneSettings = new DefaultFobSettings();
                                            zoneSettings.TotalAccesses = Convert.ToInt32(reader["ZoneTotalAccesses"]);
                                            zoneSettings.VendorsPerDay = Convert.ToInt32(reader["ZoneVendorsPerDay"]);
                                            zoneSettings.DaysUntilExpiration = Convert.ToInt32(reader["ZoneDaysUntilExpiration"]);
                                            DefaultFobSettings routeSettings = new DefaultFobSettings();
                                            routeSettings.TotalAccesses = Convert.ToInt32(reader["RouteTotalAccesses"]);
                                            routeSettings.VendorsPerDay = Convert.ToInt32(reader["RouteVendorsPerDay"]);
                                            routeSettings.DaysUntilExpiration = Convert.ToInt32(reader["RouteDaysUntilExpiration"]);
                                            record.ZoneSettings = zoneSettings;
                                            record.RouteSettings = routeSettings;

                                            records.Add(record);
                                        }
                                    }
                                }
                            }
                            // This Close runs whether or not the state check passed; the using
                            // block disposes afterwards.
                            connection.Close();
                        }
                    }
                    else
                    {
                        // Failed attempts spin and log a non-fatal contention failure before
                        // retrying, as in the history query.
                        Thread.SpinWait(this._SPIN_WAIT_TIME);

                        this.LogFailure("Lock contention detected - potential deadlock!", false);
                    }

                    numberRetryAttempts++;

                } while ((!lockObtained) && (numberRetryAttempts < 3)); //Repeat until either the mutex is locked or we have tried to lock too many times
            }
            catch
            {
                // The exception is rethrown unchanged; the finally below still releases the lock.
                throw;
            }
            finally
            {
                // Monitor.Exit is called only when TryEnter succeeded, because exiting an unheld
                // monitor throws SynchronizationLockException.
                if (lockObtained)
                {
                    Monitor.Exit(this._SYNC_OBJ);
                }
                else
                {
                    this.LogFailure("Unable to acquire lock!", true);
                }
            }

            // The returned records follow the procedure's row order.
            return records;
        }
        
        /// <summary>
        /// Updates both the zone and route settings for default fob settings.
        /// </summary>
        /// <param name="routeFobSettings">Route settings for default fob settings</param>
        /// <param name="zoneFobSettings">Zone settings for default fob settings</param>
        public void UpdateDefaultFobSettings(DefaultFobSettings routeFobSettings, DefaultFobSettings zoneFobSettings)
        {
            // Both arguments are dereferenced when the values are set, so each must be non-null.
            // The update is written in one stored procedure call.
            this.LogMessageVerbose("Updateing the default fob settings.");
            this.EnsureInitialized();

            // The same lock flag and three-attempt counter as the reads guard this write against
            // other MockDB database calls.
            bool lockObtained = false;
            int numberRetryAttempts = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(this._SYNC_OBJ, this._SYNC_WAIT_TIME))//Try to lock the mutex.
                    {
                        lockObtained = true;

                        using (IDbConnection connection = this.GetDBConnection())
                        {
                            // If the connection does not report Open, no update is sent and the
                            // method returns without error.
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                using (IDbCommand command = connection.CreateCommand())
                                {
                                    command.CommandType = System.Data.CommandType.StoredProcedure;
                                    // Route values go to indexes 1 to 3 and zone values to 4 to 6,
                                    // matching the declaration order below. The two arguments have
                                    // the same type, so swapping them would compile and write the
                                    // sets into the wrong columns.
                                    command.CommandText = "TT_AT_updateDefaultFobSettings";
                                    CreateParameter(command, "DBInstanceID", System.Data.DbType.Guid, false);
                                    CreateParameter(command, "RouteTotalAccesses", System.Data.DbType.Int32, false);
                                    CreateParameter(command, "RouteVendorsPerDay", System.Data.DbType.Int32, false);
                                    CreateParameter(command, "RouteDaysUntilExpiration", System.Data.DbType.Int32, false);
                                    CreateParameter(command, "ZoneTotalAccesses", System.Data.DbType.Int32, false);
                                    CreateParameter(command, "ZoneVendorsPerDay", System.Data.DbType.Int32, false);
                                    CreateParameter(command, "ZoneDaysUntilExpiration", System.Data.DbType.Int32, false);

                                    // Values are assigned after Prepare, by position. Index 0
                                    // again carries the current database instance ID.
                                    command.Prepare();

                                    ((IDataParameter)command.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                    ((IDataParameter)command.Parameters[1]).Value = routeFobSettings.TotalAccesses;
                                    ((IDataParameter)command.Parameters[2]).Value = routeFobSettings.VendorsPerDay;
                                    ((IDataParameter)command.Parameters[3]).Value = routeFobSettings.DaysUntilExpiration;
                                    ((IDataParameter)command.Parameters[4]).Value = zoneFobSettings.TotalAccesses;
                                    ((IDataParameter)command.Parameters[5]).Value = zoneFobSettings.VendorsPerDay;
                                    ((IDataParameter)command.Parameters[6]).Value = zoneFobSettings.DaysUntilExpiration;

                                    // The affected row count is not checked, so an update that
                                    // matches no rows still returns normally.
                                    command.ExecuteNonQuery();
                                }
                            }
                            // The connection is closed before the lock is released in finally.
                            connection.Close();
                        }
                    }
                    else
                    {
                        // A failed attempt spins, logs a non-fatal contention failure, and counts
                        // toward the limit of three.
                        Thread.SpinWait(this._SPIN_WAIT_TIME);

                        this.LogFailure("Lock contention detected - potential deadlock!", false);
                    }

                    numberRetryAttempts++;

                } while ((!lockObtained) && (numberRetryAttempts < 3)); //Repeat until either the mutex is locked or we have tried to lock too many times
            }
            catch
            {
                // Every exception propagates to the caller after finally has released the lock.
                throw;
            }
            finally
            {
                // An update that never got the lock logs the failure but throws nothing, so the
                // caller cannot tell it was skipped.
                if (lockObtained)
                {
                    Monitor.Exit(this._SYNC_OBJ);
                }
                else
                {
                    this.LogFailure("Unable to acquire lock!", true);
                }
            }
        }

        #region //  static DB tests

        //_______________________________________________________________________________________________________________
        /// <summary>
        /// Attempts to open a connection to the server and return the version if successfull.
        /// </summary>
        public static string AttemptConnectAndGetVersion(string serverName, string dbName = null)
        {
            // An empty string is the failure result: it is returned when the connection, the query
            // or the result conversion fails.
            String version = String.Empty;
            //  create the connection
            var connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            // A fixed application name and SQL login are used. With no dbName the InitialCatalog
            // is left unset, and the login's default database applies.
            connectionStringBuilder.ApplicationName = "PeldaZo.AutoTraq";
            connectionStringBuilder.DataSource = serverName;
            connectionStringBuilder.UserID = "TT_AutoTraq_User";
            connectionStringBuilder.Password = "DB_PASSWORD_PLACEHOLDER";
            if (dbName != null)
            {
                connectionStringBuilder.InitialCatalog = dbName;
            }
            // The three-second connect timeout keeps an unreachable server from blocking the
            // caller for long.
            connectionStringBuilder.ConnectTimeout = 3; //  use a small time out
            // Encrypt is on and TrustServerCertificate is off, so the server certificate must
            // validate or Open throws. Here that exception is swallowed and surfaces only as an
            // empty string.
            connectionStringBuilder.Encrypt = true;
            connectionStringBuilder.PersistSecurityInfo = false;
            connectionStringBuilder.TrustServerCertificate = false;
            // With pooling off, every call opens its own physical connection, and Close actually
            // disconnects.
            connectionStringBuilder.Pooling = false;    //  don't use a pool
            connectionStringBuilder.MinPoolSize = 1;
            connectionStringBuilder.MaxPoolSize = 1;

            var connectionString = connectionStringBuilder.ToString();

            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = new SqlConnection(connectionString);

                sqlConnection.Open();
                // If the state is not Open after Open returns, version stays empty.
                if (sqlConnection.State == ConnectionState.Open)
                {
                    using (var command = sqlConnection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        // @@Version yields one row with the server's version text, read by
                        // ExecuteScalar.
                        command.CommandText = "SELECT @@Version";
                        var result = command.ExecuteScalar();
                        // A null or DBNull result leaves version as the empty string.
                        if ((result != null) && (!(result is DBNull)))
                        {
                            version = (string)result;
                        }
                    }

                    // Closing here and again in finally is harmless, because SqlConnection.Close
                    // may be called more than once.
                    sqlConnection.Close();
                }
            }
            catch
            {
            }
            finally
            {
                // This runs after both success and swallowed failures, so a connection opened
                // before an exception is still closed.
                if (sqlConnection != null)
                {
                    sqlConnection.Close();
                }
            }

            return version;
        }

        //_______________________________________________________________________________________________________________
        /// <summary>
        /// Lists all of the database names that are available in the server.
        /// </summary>
        public static IList<String> AttemptGetDatabaseNames(string serverName)
        {
            // On failure the list is returned as it stands: empty if connecting failed, partial if
            // reading failed midway.
            IList<String> names = new List<String>();

            //  create the connection
            var connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            // No InitialCatalog is set; sys.databases can be queried from whatever database the
            // login lands in.
            connectionStringBuilder.ApplicationName = "PeldaZo.AutoTraq";
            connectionStringBuilder.DataSource = serverName;
            connectionStringBuilder.UserID = "TT_AutoTraq_User";
            connectionStringBuilder.Password = "DB_PASSWORD_PLACEHOLDER";
            // This uses the same short timeout, encryption and no-pooling settings as
            // AttemptConnectAndGetVersion.
            connectionStringBuilder.ConnectTimeout = 3; //  use a small time out
            connectionStringBuilder.Encrypt = true;
            connectionStringBuilder.PersistSecurityInfo = false;
            connectionStringBuilder.TrustServerCertificate = false;
            connectionStringBuilder.Pooling = false;    //  don't use a pool
            connectionStringBuilder.MinPoolSize = 1;
            connectionStringBuilder.MaxPoolSize = 1;

            var connectionString = connectionStringBuilder.ToString();

            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = new SqlConnection(connectionString);

                sqlConnection.Open();
                // If the connection is not Open, the method returns an empty list.
                if (sqlConnection.State == ConnectionState.Open)
                {
                    using (var command = sqlConnection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        // Each returned row carries one database name, and only that column is
                        // read.
                        command.CommandText = "SELECT name FROM sys.databases";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // Column 0 is cast to string, so names are added in the order the
                                // server returns them.
                                names.Add((string)reader[0]);
                            }
                        }
                    }

                    sqlConnection.Close();
                }
            }
            catch
            {
            }
            finally
            {
                // The connection is closed whether reading finished or an exception was swallowed.
                if (sqlConnection != null)
                {
                    sqlConnection.Close();
                }
            }

            // The caller cannot tell an empty server from a failed connection, because both give
            // an empty list.
            return names;
        }

        //_______________________________________________________________________________________________________________
        public static IDbConnection AttemptConnectAndVerifyStructueMSSQL(string serverName, string dbName, bool displayVersionWarnings)
        {
            //  create the connection
            var connectionStringBuilder = new System.Data.SqlClient.SqlConnectionStringBuilder();
            // This differs from the other probes: the database name is always set and the timeout
            // is five seconds.
            connectionStringBuilder.ApplicationName = "PeldaZo.AutoTraq";
            connectionStringBuilder.DataSource = serverName;
            connectionStringBuilder.UserID = "TT_AutoTraq_User";
            connectionStringBuilder.Password = "DB_PASSWORD_PLACEHOLDER";
            connectionStringBuilder.InitialCatalog = dbName;
            connectionStringBuilder.Encrypt = true;
            connectionStringBuilder.PersistSecurityInfo = false;
            connectionStringBuilder.ConnectTimeout = 5;
            connectionStringBuilder.TrustServerCertificate = false;
            connectionStringBuilder.Pooling = false;    //  don't need it since this is only used for testing structure version
            connectionStringBuilder.MinPoolSize = 1;
            connectionStringBuilder.MaxPoolSize = 1;

            var connectionString = connectionStringBuilder.ToString();

            // On a match the open SqlConnection itself is returned; every other outcome closes it
            // and returns null.
            SqlConnection sqlConnection = null;
            try
            {
                sqlConnection = new SqlConnection(connectionString);

                // An exception from Open, from the query (for example when the table is absent) or
                // from parsing goes to the catch and yields null.
                sqlConnection.Open();
                if (sqlConnection.State == ConnectionState.Open)
                {
                    using (var command = sqlConnection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        // ExecuteScalar returns the DBVersion value from the first row of the
                        // global settings table.
                        command.CommandText = "SELECT DBVersion FROM TT_AT_GlobalSettings";
                        var instanceTableExists = command.ExecuteScalar();

                        // A missing row or a NULL DBVersion skips the version check, so the
                        // connection is closed and null returned.
                        if ((instanceTableExists != null) && (!(instanceTableExists is DBNull)))
                        {
                            //  check the version of the connection
                            var version = new Version((string)instanceTableExists);
                            // The text is parsed by System.Version, and a malformed string throws
                            // into the catch. Only Major is compared: with a current version of
                            // 3.1, a stored 3.4 matches, while 2.9 does not.
                            if (version.Major == DatabaseInstanceIDProvider.CurrentDatabaseVersion.Major)
                            {
                                // The connection is returned still open, and the caller becomes
                                // its owner and must close it. This return skips the Close below.
                                return sqlConnection;
                            }
                            else
                            {
                                if (version != null)
                                {
                                    // On a major-version mismatch, the differences dialog is shown
                                    // only when displayVersionWarnings is true; the connection is
                                    // then closed and null returned.
                                    if (displayVersionWarnings)
                                    {
                                        Dialogs.DBVersionDifferencesDialog.ShowNotification(version, DatabaseInstanceIDProvider.CurrentDatabaseVersion, dbName, null, true, null);
                                    }
                                }
                            }
                        }
                    }
                    // This is reached for a NULL or missing version and for a mismatch, but never
                    // after the successful return above.
                    sqlConnection.Close();
                }
                return null;
            }
            catch
            {
                // Any failure closes a connection that was created and reports it only as null.
                if (sqlConnection != null)
                {
                    sqlConnection.Close();
                }
                return null;
            }
        }
        //_______________________________________________________________________________________________________________
        /// <summary>
        /// Get a list of instance guids that correspond to the instance names.  The Item1 will be the id of the instance,
        /// while the Item2 is the instance name.
        /// </summary>
        public static IList<ComparableTuple<Guid, String>> GetInstances(IDbConnection connection)
        {
            // The connection belongs to the caller and stays open after this method returns.
            var list = new List<ComparableTuple<Guid, String>>();
            // A connection that is not already Open is opened here, so a closed connection can be
            // passed.
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            using (var command = connection.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                // Every row of the instance settings table is read, with no filtering in the SQL.
                command.CommandText = "SELECT InstanceID, InstanceName FROM TT_AT_Settings";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Rows with a NULL ID or NULL name are skipped, and so are rows whose ID
                        // is Guid.Empty.
                        if ((!(reader["InstanceID"] is DBNull)) && (!(reader["InstanceName"] is DBNull)))
                        {
                            var instanceID = (Guid)reader["InstanceID"];
                            if (instanceID != Guid.Empty)
                            {
                                // Item1 is the instance ID and Item2 the name. Pairs are kept in
                                // reader order, and duplicate rows are not removed.
                                var instancePair = ComparableTuple.Create(instanceID, (string)reader["InstanceName"]);
                                list.Add(instancePair);
                            }
                        }

                    }
                }
            }

            // Any exception from Open or from reading propagates, because this method has no try
            // block.
            return list;
        }

        #endregion  //  end of static db tests
    }
}
