/*
 * Implements the user-history, logon-audit and primary-admin queries of MockDB, and the
 * audit-trail retrieval token. Each public method follows the same pattern. It tries up to three
 * times to take the _SYNC_OBJ monitor, opens a fresh connection, binds parameters to a named
 * stored procedure, and either executes it or maps the reader rows into records. Every exception
 * is logged, reported to RemoteConnectionMonitor as a possible lost connection and rethrown, and
 * the finally block releases the monitor only if it was taken. RetrieveAuditTrailsToken holds a
 * caller-supplied connection and the filter settings, and PrepareCommand rebuilds its
 * stored-procedure command from them.
 */
using System;
using System.Collections.Generic;
using PeldaZo.DBO;
using PeldaZo.AutoTraq.Logging;
using System.Data;
using PeldaZo.DBO.Users;
using System.Data.SqlClient;
using PeldaZo.AutoTraq.Providers;
using System.Threading;
using PeldaZo.AutoTraq.Registration;





namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockDB
    {
        /// <summary>
        /// Read once when the type initializes, from
        /// DatabaseInstanceIDProvider.CurrentDatabaseVersion, and shared by every MockDB instance
        /// in the process.
        /// </summary>
        private static readonly Version _currentDBVersion = DatabaseInstanceIDProvider.CurrentDatabaseVersion;
        private static string _serverName = null;
        private static string _databaseName = null;
        private static string _databaseKind = null;

        /// <summary>
        /// Writes one row through TT_AT_insertUserHistory that records the state of user after a
        /// change made by authUser. A null user is logged and ignored before any lock or connection
        /// is taken. If the lock cannot be taken in three tries, nothing is written, the failure is
        /// logged in the finally block and the method returns normally.
        /// </summary>
        public void RecordUserHistory(IUser user, bool deleted, bool changedCredentials, bool changedPrivileges, string extendedInfo, IUser authUser)
        {
            // The log call runs before the null guard below, so it must not read user.UniqueId
            // when user is null.
            LogMessageVerbose("Record user historical record: UserID = {0}", user != null ? user.UniqueId : null);
            if (user == null)
            {
                Log.LogError("RemoteDB", "Attempted to record user history for a NULL user!");
                return;
            }
            // Initialization comes first. The database instance ID and station ID are then read
            // once, outside the retry loop, so every attempt sends the same values.
            EnsureInitialized();
            Guid db = DatabaseInstanceIDProvider.Current.GetID();
            Guid ss = StationSettings.CurrentSettings.StationID;
            // Tells the finally block whether Monitor.Exit is owed, and also ends the retry loop
            // once the lock is held.
            bool bAcquiredLock = false;
            try
            {
                // Trace of the counter: a failed TryEnter raises numTries from 0 to 1, then 2,
                // then 3, and at 3 the while condition fails, so there are at most three attempts.
                int numTries = 0;
                do
                {
                    // TryEnter waits at most _SYNC_WAIT_TIME for _SYNC_OBJ, so the database calls
                    // that share that object run one at a time instead of blocking forever.
                    if (System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        // Set right after entering, before the connection is opened. If Open or
                        // the command throws, the finally block still knows to release the
                        // monitor.
                        bAcquiredLock = true;
                        // A new connection is created on each successful attempt, and disposing it
                        // at the end of the using block closes it.
                        using (IDbConnection connection = GetDBConnection())
                        {
                            connection.Open();
                            // If Open returns without the state being Open, the command is skipped
                            // and the break below still ends the loop, as after a successful
                            // write.
                            if (connection.State == ConnectionState.Open)
                            {
                                using (IDbCommand insertUH = connection.CreateCommand())
                                {
                                    insertUH.CommandType = CommandType.StoredProcedure;
                                    insertUH.CommandText = "TT_AT_insertUserHistory";
                                    // All parameters are created before Prepare and given values
                                    // afterwards. Their names must match the procedure's parameter
                                    // names.
                                    IDataParameter paramDBInstanceID = CreateParameter(insertUH, "DBInstanceID", DbType.Guid);
                                    IDataParameter paramUserID = CreateParameter(insertUH, "UserID", DbType.Guid);
                                    IDataParameter paramUserType = CreateParameter(insertUH, "UserType", DbType.String);
                                    IDataParameter paramFullName = CreateParameter(insertUH, "FullName", DbType.String);
                                    IDataParameter paramFullAddress = CreateParameter(insertUH, "FullAddress", DbType.String);
                                    IDataParameter paramEmail = CreateParameter(insertUH, "Email", DbType.String);
                                    IDataParameter paramPhone = CreateParameter(insertUH, "Phone", DbType.String);
                                    IDataParameter paramDeleted = CreateParameter(insertUH, "Deleted", DbType.Int32);
                                    IDataParameter paramChangedCredentials = CreateParameter(insertUH, "ChangedCredentials", DbType.Int32);
                                    IDataParameter paramChangedPrivileges = CreateParameter(insertUH, "ChangedPrivileges", DbType.Int32);
                                    IDataParameter paramChangedByUserID = CreateParameter(insertUH, "ChangedByUserID", DbType.Guid);
                                    IDataParameter paramChangedByUsername = CreateParameter(insertUH, "ChangedByUsername", DbType.String);
                                    // The trailing true is the same flag that the later calls in
                                    // this file mark as "May be null".
                                    IDataParameter paramChangeStationID = CreateParameter(insertUH, "ChangeStationID", DbType.Guid, true);
                                    IDataParameter paramExtendedInfo = CreateParameter(insertUH, "ExtendedInfo", DbType.String);
                                    insertUH.Prepare();

                                    paramDBInstanceID.Value = db;
                                    paramUserID.Value = user.UserID;
                                    // Order matters because the first matching interface wins. A
                                    // user implementing both IGlobalAdminUser and ISupervisorUser
                                    // is stored as GlobalAdmin, and a user matching none of the
                                    // three is stored as Operator.
                                    if (user is IGlobalAdminUser)
                                        paramUserType.Value = UserType.GlobalAdmin.TypeID;
                                    else if (user is ILocalAdminUser)
                                        paramUserType.Value = UserType.LocalAdmin.TypeID;
                                    else if (user is ISupervisorUser)
                                        paramUserType.Value = UserType.Supervisor.TypeID;
                                    else
                                        paramUserType.Value = UserType.Operator.TypeID;
                                    // The ?? "" turns a missing name, address, email or phone into
                                    // an empty string rather than a null value.
                                    paramFullName.Value = user.GetFullName() ?? "";
                                    paramFullAddress.Value = user.Address.FormatOneLine(true, true) ?? "";
                                    paramEmail.Value = user.GetPrimaryEmailAddress() ?? "";
                                    paramPhone.Value = user.GetPrimaryPhoneNumber() ?? "";
                                    // Booleans are stored as Int32 flags, 1 for true and 0 for
                                    // false. GetUserHistory reads any value above 0 back as true.
                                    paramDeleted.Value = deleted ? 1 : 0;
                                    paramChangedCredentials.Value = changedCredentials ? 1 : 0;
                                    paramChangedPrivileges.Value = changedPrivileges ? 1 : 0;
                                    // The change is attributed to authUser: its UserID and its
                                    // full name, not a login name, fill the two ChangedBy columns.
                                    paramChangedByUserID.Value = authUser.UserID;
                                    paramChangedByUsername.Value = authUser.GetFullName();
                                    paramChangeStationID.Value = ss;
                                    paramExtendedInfo.Value = extendedInfo;

                                    // The affected-row count is not checked; any failure surfaces
                                    // only as an exception.
                                    insertUH.ExecuteNonQuery();
                                }
                            }
                        }

                        // Reached only while the lock is held, so the loop ends after the first
                        // successful attempt. The while condition matters only after a failed
                        // TryEnter.
                        break;
                    }
                    else
                    {
                        // On contention the thread spins for _SPIN_WAIT_TIME iterations and logs a
                        // non-fatal failure before counting the attempt.
                        System.Threading.Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                    numTries++;
                } while (!bAcquiredLock && numTries < 3);
            }
            catch (SqlException sqlEx)
            {
                // SQL errors and all other exceptions are treated alike: logged, reported through
                // HintConnectionLost, and rethrown with throw so the caller sees the original
                // exception and stack.
                Log.LogError("RemoteDB", "A SQL Error occured while trying to record user history: {0}", Log.LinePrintException(sqlEx));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to record user history: {0}", Log.LinePrintException(ex));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                // Exit runs only when TryEnter succeeded, because Monitor.Exit on an unowned lock
                // throws SynchronizationLockException. When all tries failed, this is where the
                // final failure is logged, with true as the second argument, unlike the per-try
                // logs.
                if (bAcquiredLock)
                    System.Threading.Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
        }

        /// <summary>
        /// Returns the change records for one user, or for all users when user is null, whose
        /// change time lies in the minDate to maxDate range as the procedure applies it. The list
        /// is empty when no rows match or the lock was never taken.
        /// </summary>
        public IList<UserChangeRecord> GetUserHistory(IUser user, DateTimeOffset minDate, DateTimeOffset maxDate)
        {
            LogMessageVerbose("Get user historical records for UserID = {0} between: {1} and {2}",
                user != null ? user.UniqueId : null, minDate, maxDate);
            EnsureInitialized();
            Guid ss = StationSettings.CurrentSettings.StationID;
            var records = new List<UserChangeRecord>();
            bool bAcquiredLock = false;
            try
            {
                int numTries = 0;
                do
                {
                    if (System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        bAcquiredLock = true;
                        using (IDbConnection connection = GetDBConnection())
                        {
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                using (IDbCommand selectLA = connection.CreateCommand())
                                {
                                    selectLA.CommandType = CommandType.StoredProcedure;
                                    selectLA.CommandText = "TT_AT_getUserHistory";
                                    IDataParameter paramDBInstanceID = CreateParameter(selectLA, "DBInstanceID", DbType.Guid);
                                    IDataParameter paramUserID = CreateParameter(selectLA, "UserID", DbType.Guid, true); //May be null
                                    IDataParameter paramMinDateUTC = CreateParameter(selectLA, "MinDateUTC", DbType.Int32);
                                    IDataParameter paramMaxDateUTC = CreateParameter(selectLA, "MaxDateUTC", DbType.Int32);
                                    selectLA.Prepare();

                                    // With a user, the instance ID comes from the user itself
                                    // through IDBInstanceObject, which may differ from the current
                                    // provider's ID. Without a user, UserID is sent as DBNull and
                                    // the current instance ID is used.
                                    if (user != null)
                                    {
                                        paramDBInstanceID.Value = (user as IDBInstanceObject).DBInstanceID;
                                        paramUserID.Value = user.UserID;
                                    }
                                    else
                                    {
                                        paramDBInstanceID.Value = DatabaseInstanceIDProvider.Current.GetID();
                                        paramUserID.Value = DBNull.Value;
                                    }
                                    // Both bounds are converted by
                                    // TimeProvider.ConvertToSeconds2KUTC into Int32 values, the
                                    // same form as the TimeChangedUTC column that is read back
                                    // below.
                                    paramMinDateUTC.Value = TimeProvider.ConvertToSeconds2KUTC(minDate);
                                    paramMaxDateUTC.Value = TimeProvider.ConvertToSeconds2KUTC(maxDate);
                                    using (IDataReader reader = selectLA.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            // Columns are read by name. Convert.ToInt32 accepts
                                            // whatever numeric type the provider returns, but the
                                            // direct Guid and string casts throw
                                            // InvalidCastException on DBNull, and the general
                                            // catch then logs and rethrows that exception.
                                            int historyIndex = Convert.ToInt32(reader["HistoryIndex"]);
                                            Guid userid = (Guid)reader["UserID"];
                                            Guid dbInstanceID = (Guid)reader["DBInstanceID"];
                                            int timeChangedUTC = Convert.ToInt32(reader["TimeChangedUTC"]);
                                            // The stored integer becomes a local DateTimeOffset,
                                            // with DateTimeOffset.MinValue passed as the second
                                            // argument.
                                            var timestamp = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeChangedUTC, DateTimeOffset.MinValue);
                                            // Parses the string that RecordUserHistory wrote from
                                            // a UserType TypeID back into a UserType.
                                            var userType = UserType.ParseFrom((string)reader["UserType"]);
                                            string extendedinfo = (string)reader["ExtendedInfo"];
                                            string fullname = (string)reader["FullName"];
                                            string fulladdress = (string)reader["FullAddress"];
                                            string phone = (string)reader["Phone"];
                                            string email = (string)reader["Email"];
                                            bool bdeleted = Convert.ToInt32(reader["Deleted"]) > 0;
                                            bool chgPriv = Convert.ToInt32(reader["ChangedPrivileges"]) > 0;
                                            bool chgCred = Convert.ToInt32(reader["ChangedCredentials"]) > 0;
                                            Guid chgBy = (Guid)reader["ChangedByUserID"];
                                            string chgByUsrName = (string)reader["ChangedByUsername"];
                                            Guid chgStation = (Guid)reader["ChangeStationID"];

                                            // The constructor takes the identity and attribution
                                            // fields; the profile text and the three flags are set
                                            // afterwards through properties.
                                            UserChangeRecord record = new UserChangeRecord(
                                                historyIndex, timestamp, userid, userType, dbInstanceID,
                                                chgBy, chgByUsrName, chgStation);
                                            record.FullName = fullname;
                                            record.FullAddress = fulladdress;
                                            record.Phone = phone;
                                            record.Email = email;
                                            record.ExtendedInfo = extendedinfo;
                                                record.Deleted = bdeleted;
                                            record.ChangedPrivileges = chgPriv;
                                            record.ChangedCredentials = chgCred; 

                                            records.Add(record);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                    numTries++;
                } while (!bAcquiredLock && numTries < 3);
            }
            catch (SqlException sqlEx)
            {
                Log.LogError("RemoteDB", "A SQL Error occured while trying to get the user history: {0}", Log.LinePrintException(sqlEx));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to get the user history: {0}", Log.LinePrintException(ex));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                if (bAcquiredLock)
                    System.Threading.Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
            // Empty when no rows matched or when all three lock attempts failed, a case that is
            // only logged.
            return records;
        }

        /// <summary>
        /// Returns logon audit records within the date range for the current database instance.
        /// filterStation and filterUser are optional, and a null filter is sent as DBNull.
        /// </summary>
        public IList<LogonAuditRecord> GetLogonAudits(
            DateTimeOffset minDate, DateTimeOffset maxDate, IStationInfo filterStation, IUser filterUser)
        {
            // The user description fills {2} and the station description fills {3}, the reverse of
            // the parameter order. A null filter contributes an empty string.
            LogMessageVerbose("Get logon audit records between: {0} and {1} (filter by: {2}, {3})", minDate, maxDate,
                filterUser != null ? "(User: " + filterUser.UniqueId.ToString() + ")" : "",
                filterStation != null ? "(Station: " + filterStation.StationID.ToString() + ")" : "");
            EnsureInitialized();
            Guid ss = StationSettings.CurrentSettings.StationID;
            IList<LogonAuditRecord> records = new List<LogonAuditRecord>();
            bool bAcquiredLock = false;
            try
            {
                int numTries = 0;
                do
                {
                    if (System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        bAcquiredLock = true;
                        using (IDbConnection connection = GetDBConnection())
                        {
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                using (IDbCommand selectLA = connection.CreateCommand())
                                {
                                    selectLA.CommandType = CommandType.StoredProcedure;
                                    selectLA.CommandText = "TT_AT_getLoginAudits";
                                    IDataParameter paramDBInstanceID = CreateParameter(selectLA, "DBInstanceID", DbType.Guid);
                                    IDataParameter paramUserID = CreateParameter(selectLA, "UserID", DbType.Guid, true); //May be null
                                    IDataParameter paramStationID = CreateParameter(selectLA, "StationID", DbType.Guid, true); //May be null
                                    IDataParameter paramMinDateUTC = CreateParameter(selectLA, "MinDateUTC", DbType.Int32);
                                    IDataParameter paramMaxDateUTC = CreateParameter(selectLA, "MaxDateUTC", DbType.Int32);
                                    selectLA.Prepare();

                                    // Unlike GetUserHistory, the instance ID always comes from the
                                    // current provider, whatever the filters are.
                                    paramDBInstanceID.Value = DatabaseInstanceIDProvider.Current.GetID();
                                    if (filterUser != null)
                                        paramUserID.Value = filterUser.UserID;
                                    else
                                        paramUserID.Value = DBNull.Value;
                                    if (filterStation != null)
                                        paramStationID.Value = filterStation.StationID;
                                    else
                                        paramStationID.Value = DBNull.Value;
                                    paramMinDateUTC.Value = TimeProvider.ConvertToSeconds2KUTC(minDate);
                                    paramMaxDateUTC.Value = TimeProvider.ConvertToSeconds2KUTC(maxDate);
                                    using (IDataReader reader = selectLA.ExecuteReader())
                                    {
                                        while (reader.Read())
                                        {
                                            int historyIndex = Convert.ToInt32(reader["HistoryIndex"]);
                                            Guid userid = (Guid)reader["UserID"];
                                            Guid dbInstanceID = (Guid)reader["DBInstanceID"];
                                            Guid stationid = (Guid)reader["StationID"];
                                            int timestampUTC = Convert.ToInt32(reader["TimestampUTC"]);
                                            var timestamp = TimeProvider.GetLocalTimeFromSeconds2KUTC(timestampUTC, DateTimeOffset.MinValue);
                                            string accessType = (string)reader["AccessType"];
                                            string agent = (string)reader["Agent"];
                                            string method = (string)reader["Method"];
                                            IUser user = null;
                                            // A UserID of Guid.Empty leaves the record's user
                                            // null. Any other ID is looked up with
                                            // UsersInfoProvider.Current.GetUserOrStub, one call
                                            // per row.
                                            if (userid != Guid.Empty)
                                                user = UsersInfoProvider.Current.GetUserOrStub(userid);
                                            LogonAuditRecord record = new LogonAuditRecord(historyIndex,
                                                dbInstanceID, user, stationid, timestamp, accessType, method, agent);
                                            records.Add(record);
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                    numTries++;
                } while (!bAcquiredLock && numTries < 3);
            }
            catch (SqlException sqlEx)
            {
                Log.LogError("RemoteDB", "A SQL Error occured while trying to get the logon audits: {0}", Log.LinePrintException(sqlEx));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to get the logon audits: {0}", Log.LinePrintException(ex));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                if (bAcquiredLock)
                    System.Threading.Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
            return records;
        }

        /// <summary>
        /// Returns the UserID from the first row of TT_AT_getPrimaryLocalAdmin for the current
        /// database instance. It returns null when no row comes back, the connection did not open
        /// or the lock was never taken.
        /// </summary>
        public Guid? GetPrimaryLocalAdmin()
        {
            LogMessageVerbose("Get primary local admin information");
            EnsureInitialized();
            Guid ss = StationSettings.CurrentSettings.StationID;
            var records = new List<LogonAuditRecord>();
            bool bAcquiredLock = false;
            try
            {
                int numTries = 0;
                do
                {
                    if (System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        bAcquiredLock = true;
                        using (IDbConnection connection = GetDBConnection())
                        {
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                using (IDbCommand selectLA = connection.CreateCommand())
                                {
                                    selectLA.CommandType = CommandType.StoredProcedure;
                                    selectLA.CommandText = "TT_AT_getPrimaryLocalAdmin";
                                    IDataParameter paramDBInstanceID = CreateParameter(selectLA, "DBInstanceID", DbType.Guid);
                                    selectLA.Prepare();

                                    paramDBInstanceID.Value = DatabaseInstanceIDProvider.Current.GetID();
                                    using (IDataReader reader = selectLA.ExecuteReader())
                                    {
                                        // Only the first row is used. Returning from inside the
                                        // using and try blocks still disposes the reader, command
                                        // and connection and runs the finally block that releases
                                        // the lock.
                                        if (reader.Read())
                                        {
                                            Guid userid = (Guid)reader["UserID"];
                                            string firstName = (string)reader["FirstName"];
                                            string lastName = (string)reader["LastName"];
                                            return userid;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                    numTries++;
                } while (!bAcquiredLock && numTries < 3);
            }
            catch (SqlException sqlEx)
            {
                Log.LogError("RemoteDB", "A SQL Error occured while trying to obtain primary local admin information: {0}", Log.LinePrintException(sqlEx));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to obtain primary local admin information: {0}", Log.LinePrintException(ex));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                if (bAcquiredLock)
                    System.Threading.Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
            // Reached when the reader had no row, the connection state was not Open, or all three
            // lock attempts failed.
            return default(Guid?);
        }

        /// <summary>
        /// Same pattern as GetPrimaryLocalAdmin, except that TT_AT_getPrimaryGlobalAdmin is called
        /// with no DBInstanceID parameter, or any parameter at all.
        /// </summary>
        public Guid? GetPrimaryGlobalAdmin()
        {
            LogMessageVerbose("Get primary global admin information");
            EnsureInitialized();
            Guid ss = StationSettings.CurrentSettings.StationID;
            var records = new List<LogonAuditRecord>();
            bool bAcquiredLock = false;
            try
            {
                int numTries = 0;
                do
                {
                    if (System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        bAcquiredLock = true;
                        using (IDbConnection connection = GetDBConnection())
                        {
                            connection.Open();
                            if (connection.State == ConnectionState.Open)
                            {
                                using (IDbCommand selectLA = connection.CreateCommand())
                                {
                                    selectLA.CommandType = CommandType.StoredProcedure;
                                    selectLA.CommandText = "TT_AT_getPrimaryGlobalAdmin";
                                    selectLA.Prepare();

                                    using (IDataReader reader = selectLA.ExecuteReader())
                                    {
                                        if (reader.Read())
                                        {
                                            Guid userid = (Guid)reader["UserID"];
                                            string firstName = (string)reader["FirstName"];
                                            string lastName = (string)reader["LastName"];
                                            return userid;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                    numTries++;
                } while (!bAcquiredLock && numTries < 3);
            }
            catch (SqlException sqlEx)
            {
                Log.LogError("RemoteDB", "A SQL Error occured while trying to obtain primary global admin information: {0}", Log.LinePrintException(sqlEx));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to obtain primary global admin information: {0}", Log.LinePrintException(ex));
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                if (bAcquiredLock)
                    System.Threading.Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
            return default(Guid?);
        }

        /// <summary>
        /// With ExecutionAndPublication, LazyCreateInstance runs at most once even when several
        /// threads ask for the value together; the others block and receive the same MockDB. An
        /// exception thrown by the factory is cached and rethrown on later accesses.
        /// </summary>
        private static Lazy<MockDB> _lazyinstance = new Lazy<MockDB>(LazyCreateInstance, LazyThreadSafetyMode.ExecutionAndPublication);

        private sealed partial class RetrieveAuditTrailsToken :
            IRetrieveAuditTrailsToken, IDisposable
        {
            /// <summary>
            /// Shared by all tokens. The constructor's Interlocked.Increment gives each token its
            /// own _tokenId, starting at 1, even when tokens are created on several threads at
            /// once.
            /// </summary>
            private static int _numTokens = 0;
            private readonly int _tokenId;

            /// <summary>
            /// Supplied by whoever creates the token. PrepareCommand opens it if needed, and the
            /// command built on it is replaced on every rebuild.
            /// </summary>
            private IDbConnection _connection = null;
            private IDbCommand _queryCommand = null;
            private MockDB _dbInstance = null;
            private bool _disposed = false;
            /// <summary>
            /// This string becomes the CommandText of the stored-procedure command in
            /// PrepareCommand, so it must hold a procedure name.
            /// </summary>
            private string _orderByClause = "";
            private readonly object _syncRoot = new object();

            /// <summary>
            /// Only stores the connection, the owning MockDB and the filter values and logs the
            /// token ID; no database work happens here.
            /// </summary>
            public RetrieveAuditTrailsToken(
                IDbConnection connection, MockDB dbInstance,
                DateTimeOffset startTime, DateTimeOffset endTime,
                bool onlyATandP1, bool onlyValid, bool onlyInvalid,
                Guid? filterUserID, int? filterLockID,
                string filterAssetTag, string filterCustomerTag,
                bool sortAscending, string orderByClause)
            {
                _tokenId = Interlocked.Increment(ref _numTokens);
                Log.LogMessage("RemoteDB", "Audit trails retrieval token {0} was createad.", _tokenId);
                StartTime = startTime;
                EndTime = endTime;
                RetrieveOnlyATandP1 = onlyATandP1;
                RetrieveOnlyInvalid = onlyInvalid;
                RetrieveOnlyValid = onlyValid;
                UserIDFilter = filterUserID;
                LockIDFilter = filterLockID;
                AssetTagFilter = filterAssetTag;
                CustomerTagFilter = filterCustomerTag;
                SortAscending = sortAscending;
                _dbInstance = dbInstance;
                _connection = connection;
                _orderByClause = orderByClause;
            }

            public DateTimeOffset StartTime { get; private set; }
            public DateTimeOffset EndTime { get; private set; }
            public bool RetrieveOnlyATandP1 { get; private set; }
            public bool RetrieveOnlyValid { get; private set; }
            public bool RetrieveOnlyInvalid { get; private set; }
            public Guid? UserIDFilter { get; private set; }
            public int? LockIDFilter { get; private set; }
            public string AssetTagFilter { get; private set; }
            public string CustomerTagFilter { get; private set; }
            public bool SortAscending { get; private set; }

            /// <summary>
            /// Builds a fresh command for the stored procedure named by _orderByClause and fills
            /// its parameters from the token's properties. With a null connection it does nothing
            /// and leaves _queryCommand unchanged.
            /// </summary>
            private void PrepareCommand()
            {
                if (_connection != null)
                {
                    // The connection may be handed over closed, or closed since the last rebuild,
                    // so it is opened here before a command is created on it.
                    if (_connection.State != ConnectionState.Open)
                        _connection.Open();
                    // The previous command is disposed before it is replaced, and any exception
                    // from Dispose is swallowed so the rebuild still goes ahead.
                    if (_queryCommand != null)
                        try { _queryCommand.Dispose(); }
                        catch { }
                    _queryCommand = _connection.CreateCommand();
                    _queryCommand.CommandType = CommandType.StoredProcedure;
                    _queryCommand.CommandText = _orderByClause;
                    // The parameters are created on the new command. countLimit and startOffset
                    // get no value in this method.
                    CreateParameter(_queryCommand, "DBInstanceID", DbType.Guid);
                    CreateParameter(_queryCommand, "countLimit", DbType.Int32);
                    CreateParameter(_queryCommand, "startOffset", DbType.Int32);
                    CreateParameter(_queryCommand, "StartTime", DbType.Int32, true);
                    CreateParameter(_queryCommand, "EndTime", DbType.Int32, true);
                    CreateParameter(_queryCommand, "AccessTimezoneOffset", DbType.Int32, true);
                    CreateParameter(_queryCommand, "OnlyATAndP1", DbType.Int32, true);
                    CreateParameter(_queryCommand, "FilterUserID", DbType.Guid, true);
                    CreateParameter(_queryCommand, "FilterLockID", DbType.Int32, true);
                    CreateParameter(_queryCommand, "FilterCustomerTag", DbType.String, true, 512);
                    CreateParameter(_queryCommand, "FilterAssetTag", DbType.String, true, 512);
                    CreateParameter(_queryCommand, "FilterOnlyValid", DbType.Int32, true);
                    CreateParameter(_queryCommand, "FilterOnlyInvalid", DbType.Int32, true);
                    // After Prepare, each value is set by looking the parameter up by name. The
                    // cast to IDataParameter is needed because the Parameters indexer returns
                    // object. For AccessTimezoneOffset, a base offset of minus five hours gives
                    // -18000.
                    _queryCommand.Prepare();

                    ((IDataParameter)_queryCommand.Parameters["DBInstanceID"]).Value = DatabaseInstanceIDProvider.Current.GetID();
                    ((IDataParameter)_queryCommand.Parameters["StartTime"]).Value = _dbInstance.TimeProvider.ConvertToSeconds2KUTC(StartTime);
                    ((IDataParameter)_queryCommand.Parameters["EndTime"]).Value = _dbInstance.TimeProvider.ConvertToSeconds2KUTC(EndTime);
                    ((IDataParameter)_queryCommand.Parameters["AccessTimezoneOffset"]).Value = (int)_dbInstance.TimeProvider.LocalTimeZone.BaseUtcOffset.TotalSeconds;
                    ((IDataParameter)_queryCommand.Parameters["OnlyATAndP1"]).Value = RetrieveOnlyATandP1 ? 1 : 0;
                    
                    // A nullable filter without a value becomes DBNull. The string filters use ??
                    // with DBNull the same way, and the boolean filters are sent as 1 or 0.
                    if (UserIDFilter != null)
                        ((IDataParameter)_queryCommand.Parameters["FilterUserID"]).Value = UserIDFilter.Value;
                    else
                        ((IDataParameter)_queryCommand.Parameters["FilterUserID"]).Value = DBNull.Value;
                    if (LockIDFilter != null)
                        ((IDataParameter)_queryCommand.Parameters["FilterLockID"]).Value = LockIDFilter.Value;
                    else
                        ((IDataParameter)_queryCommand.Parameters["FilterLockID"]).Value = DBNull.Value;
                    ((IDataParameter)_queryCommand.Parameters["FilterCustomerTag"]).Value = CustomerTagFilter ?? (object)DBNull.Value;
                    ((IDataParameter)_queryCommand.Parameters["FilterAssetTag"]).Value = AssetTagFilter ?? (object)DBNull.Value;
                    ((IDataParameter)_queryCommand.Parameters["FilterOnlyValid"]).Value = RetrieveOnlyValid ? 1 : 0;
                    ((IDataParameter)_queryCommand.Parameters["FilterOnlyInvalid"]).Value = RetrieveOnlyInvalid ? 1 : 0;
                }
            }
        }
    }
}
