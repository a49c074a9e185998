/*
 * Reads fob settings records, and reads and writes fob refresh history, through stored procedures,
 * opening a new connection from GetDBConnection for each call. The two settings readers call the
 * same procedure and turn each returned row into a settings object through ParseFobSettings.
 * ParseFobSettings resolves the users, category and constraints mode, then builds either a normal
 * settings record or a delete record. The three refresh history methods share one pattern: they
 * try up to three times to take the monitor on _SYNC_OBJ, run one command while holding it, and
 * release it in a finally block. Every public method calls EnsureInitialized before touching the
 * database, and times cross the database boundary as integer seconds converted through
 * TimeProvider.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Timers;
using System.Xml.Serialization;
using System.Data;
using System.Data.SQLite;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;
using PeldaZo.Locks.DBO;

namespace PeldaZo.AutoTraq.DBO
{
	/// <summary>
	/// Mock DB Driver
	/// </summary>
	internal partial class MockDB
    {
        #region Parsing
        /// <summary>
        /// Deserializes a fob settings object from the current SQL data reader.
        /// </summary>
        /// <param name="dr">The SQL data reader.</param>
        /// <param name="atFob">The fob the settings object is intended for.</param>
        /// <returns>An AutoTraq fob settings object representing this database record.</returns>
        private IAutoTraqFobSettings ParseFobSettings(IDataReader dr, IAutoTraqFob atFob)
        {
            // These locals are declared outside the try so the catch block can put whatever IDs
            // were read before a failure into its log message; an ID not yet read logs as null,
            // and the settings UID as Guid.Empty.
            IComparable managerID = null;
            IUser managerUser = null;
            IComparable userID = null;
            IUser user = null;
            Guid settingsuid = Guid.Empty;
            // Every column below is read with a direct cast or a Convert call, so a value that
            // cannot be converted throws instead of producing a partial object, and the catch
            // block logs it and rethrows.
            try
            {
                // Refer to database column names:

                // Guid settingsid
                settingsuid = (Guid)dr["UniqueID"];

                // double changedate - convert from UTC 2k seconds
                DateTimeOffset dtoChangeTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(dr["ChangeDate"]), DateTimeOffset.MinValue);

                // int cat
                int catID = Convert.ToInt32(dr["Category"]);

                // Guid user
                if (dr["UserID"] is Guid)
                {
                    // UserID and ManagerID are optional: any non-Guid value, such as DBNull,
                    // leaves the ID null instead of throwing, unlike the cast used for UniqueID.
                    userID = (Guid)dr["UserID"];
                }

                // Guid manager
                if (dr["ManagerID"] is Guid)
                {
                    managerID = (Guid)dr["ManagerID"];
                }

                // int route
                int route = Convert.ToInt32(dr["Route"]);

                // String constraintsmode
                string constraintsModeString = (string)dr["ConstraintsMode"];

                // int accessesallowed
                int accessesAllowed = Convert.ToInt32(dr["AccessesAllowed"]);

                // int starthour
                int startHour = Convert.ToInt32(dr["StartHour"]);

                // int stophour
                int stopHour = Convert.ToInt32(dr["StopHour"]);
            
                // Byte[] validdow
                byte daysValid = Convert.ToByte(dr["ValidDOW"]);

                // int daysuntilexpiration
                int daysUntilExpiration = Convert.ToInt32(dr["DaysUntilExpiration"]);

                // double firstapplied
                int firstAppliedUTC2k = Convert.ToInt32(dr["FirstApplied"]);
                // The first and last applied times are not passed to the create calls; they are
                // attached afterwards through MarkFobSettingsApplied.
                DateTimeOffset dtoFirstApplied = TimeProvider.GetLocalTimeFromSeconds2KUTC(firstAppliedUTC2k, DateTimeOffset.MinValue);

                // double lastapplied
                int lastAppliedUTC2k = Convert.ToInt32(dr["LastApplied"]);
                DateTimeOffset dtoLastApplied = TimeProvider.GetLocalTimeFromSeconds2KUTC(lastAppliedUTC2k, DateTimeOffset.MinValue);

                // int deletefob
                int fobDeleted = Convert.ToInt32(dr["FobDeleted"]);

                // Get the additional objects.

                // User user
                if (managerID != null)
                {
                    // A manager is looked up only when a manager ID was read, otherwise
                    // managerUser stays null; the operator at the next line is looked up even when
                    // userID is null, so GetUserOrStub decides what a record with no operator
                    // gets.
                    managerUser = UsersInfoProvider.Current.GetUserOrStub(managerID);
                }     
                user = UsersInfoProvider.Current.GetUserOrStub(userID);

                // Create the object.
                
                // Category.
                IFobCategory category = FobCategoriesProvider.Current.GetCategory(catID);

                // Constraints mode.
                IFobConstraintsMode constraintsMode = FobConstraintsModeFactory.TotalAccesses;
                // The stored text keeps the TotalAccesses mode only when it equals that mode's
                // Name exactly (ordinal, case-sensitive string comparison); any other text, such
                // as a differently cased or empty one, selects VendorsPerDay.
                if (constraintsMode.Name != constraintsModeString)
                {
                    constraintsMode = FobConstraintsModeFactory.VendorsPerDay;
                }

                // Create and apply.
                IAutoTraqFobSettings fobSettings = null;
                // FobDeleted works as a flag: 0 builds a normal settings record, while any other
                // value, such as 1 or -1, builds a delete record from the same fields with the
                // same arguments.
                if (fobDeleted == 0)
                {
                    fobSettings = FobSettingsFactory.CreateFobSettings(settingsuid, atFob, dtoChangeTime, user, managerUser, route, category, constraintsMode, accessesAllowed, startHour, stopHour, daysUntilExpiration, daysValid);
                }
                else
                {
                    fobSettings = FobSettingsFactory.CreateFobDeleteRecord(settingsuid, atFob, dtoChangeTime, user, managerUser, route, category, constraintsMode, accessesAllowed, startHour, stopHour, daysUntilExpiration, daysValid);
                }
                // The applied times are added by a separate factory call whose return value
                // replaces fobSettings, so both branches get them and the caller receives whatever
                // object that call returns.
                fobSettings = FobSettingsFactory.MarkFobSettingsApplied(fobSettings, dtoFirstApplied, dtoLastApplied);

                return fobSettings;
            }
            catch (Exception ex)
            {
                // Error parsing the database record.
                this.LogFailure(String.Format(
                    "Error parsing fob settings for {0}: Fob Settings UID = {1}, ManagerID = {2}, OperatorID = {3}:  {4}",
                    atFob,
                    settingsuid,
                    managerID,
                    userID,
                    Log.LinePrintException(ex)), false);
                // The bare throw rethrows with the original stack trace after logging; in
                // GetFobSettings this ends the whole read, and the using blocks there dispose the
                // reader and connection.
                throw;
            }
        }
        #endregion

        #region IDBDriver Implementation
        /// <summary>
        /// Gets a list of all the settings for a specific fob.
        /// </summary>
        /// <param name="atFob">An AutoTraq fob for which to retrieve settings.</param>
        /// <returns>See brief.</returns>
        public IList<IAutoTraqFobSettings> GetFobSettings(IAutoTraqFob atFob)
        {
            LogMessageVerbose("Getting all settings for fob {0}-{1}", atFob, atFob != null ? atFob.KeyIndex : 0);

            // Initialization is checked before any connection is made; this reader does not take
            // the _SYNC_OBJ monitor that the refresh history methods use.
            this.EnsureInitialized();

            IList<IAutoTraqFobSettings> results = new List<IAutoTraqFobSettings>();
            // Each call gets its own connection, disposed by the using block even when parsing
            // throws; the explicit Close at the end runs only on the normal path.
            using (IDbConnection conn = GetDBConnection())
            {
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    conn.Open();
                    // If Open leaves the connection in any other state, no query runs and the
                    // empty list is returned, so an empty result alone does not show that the fob
                    // has no settings.
                    if (conn.State == ConnectionState.Open)
                    {
                        cmd.CommandText = "TT_AT_getFobSettings";
                        // Parameters are created and the command is prepared before any values are
                        // set; the names passed here are the names the stored procedure receives,
                        // and the type name parameter is sized at 128.
                        IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                        IDataParameter distIDParam = CreateParameter(cmd, "DistributorID", DbType.Int32, false);
                        IDataParameter codeParam = CreateParameter(cmd, "FobCode", DbType.Int32, false);
                        IDataParameter indexParam = CreateParameter(cmd, "FobIndex", DbType.Int32, false);
                        IDataParameter typeParam = CreateParameter(cmd, "FobType", DbType.String, false, 128);
                        IDataParameter appliedParam = CreateParameter(cmd, "Applied", DbType.Int32, false);

                        cmd.Prepare();
                        // A fob that carries its own database instance ID is queried under that
                        // instance; any other fob uses the current instance from
                        // DatabaseInstanceIDProvider.
                        if (atFob is IDBInstanceObject)
                        {
                            instanceIDParam.Value = (atFob as IDBInstanceObject).DBInstanceID;
                        }
                        else
                        {
                            instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                        }
                        distIDParam.Value = atFob.Distributor.DistributorID;
                        codeParam.Value = atFob.KeyCode;
                        indexParam.Value = atFob.KeyIndex;
                        typeParam.Value = atFob.Type.TypeName;
                        // Applied is always 0 here, the value GetMostRecentFobSettings sends when
                        // only_if_applied is false, so this list is not limited to applied
                        // settings.
                        appliedParam.Value = 0;

                        using (IDataReader dr = cmd.ExecuteReader())
                        {
                            // Rows are parsed in the order the procedure returns them, each tied
                            // to the atFob passed in; one row that fails to parse throws out of
                            // the loop, and no partial list is returned.
                            while (dr.Read())
                            {
                                IAutoTraqFobSettings fobSettings = ParseFobSettings(dr, atFob);
                                results.Add(fobSettings);
                            }
                        }

                        conn.Close();
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Gets the most recent fob settings that are applied to a fob.
        /// </summary>
        /// <param name="atFob">The fob for which to get the settings.</param>
        /// <param name="only_if_applied">Whether to retrieve the most recent record regardless of whether
        /// it has been successfully applied or not, or limit the results to only fob settings that
        /// have been successfully applied to the fob.</param>
        /// <returns>The most recent fob settings for this fob. Null, if none are found.</returns>
        public IAutoTraqFobSettings GetMostRecentFobSettings(IAutoTraqFob atFob, bool only_if_applied)
        {
            LogMessageVerbose("Getting most recent fob settings, {2}, for fob: {0}-{1}",
                atFob,
                atFob.KeyIndex,
                only_if_applied ? "that have been applied" : "regardles whether applied");

            this.EnsureInitialized();

            // result stays null when the connection does not open or the procedure returns no
            // rows, which matches the documented "none found" value.
            IAutoTraqFobSettings result = null;
            using (IDbConnection conn = GetDBConnection())
            {
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;

                    conn.Open();
                    if (conn.State == ConnectionState.Open)
                    {
                        // This is the same procedure with the same parameters as GetFobSettings;
                        // only the Applied value differs, sent as 1 when only_if_applied is true
                        // and 0 otherwise.
                        cmd.CommandText = "TT_AT_getFobSettings";
                        IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                        IDataParameter distIDParam = CreateParameter(cmd, "DistributorID", DbType.Int32, false);
                        IDataParameter codeParam = CreateParameter(cmd, "FobCode", DbType.Int32, false);
                        IDataParameter indexParam = CreateParameter(cmd, "FobIndex", DbType.Int32, false);
                        IDataParameter typeParam = CreateParameter(cmd, "FobType", DbType.String, false, 128);
                        IDataParameter appliedParam = CreateParameter(cmd, "Applied", DbType.Int32, false);

                        cmd.Prepare();
                        if (atFob is IDBInstanceObject)
                        {
                            instanceIDParam.Value = (atFob as IDBInstanceObject).DBInstanceID;
                        }
                        else
                        {
                            instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                        }
                        distIDParam.Value = atFob.Distributor.DistributorID;
                        codeParam.Value = atFob.KeyCode;
                        indexParam.Value = atFob.KeyIndex;
                        typeParam.Value = atFob.Type.TypeName;
                        appliedParam.Value = only_if_applied ? 1 : 0;

                        using (IDataReader dr = cmd.ExecuteReader())
                        {
                            // Only the first row is read, so the order in which the procedure
                            // returns rows decides which record counts as most recent; any later
                            // rows are left unread when the reader is disposed.
                            if (dr.Read())
                            {
                                result = ParseFobSettings(dr, atFob);
                            }
                        }

                        conn.Close();
                    }
                }
            }
            return result;
        }
        #endregion

        #region IFobRefreshHistoryWriter and IFobRefreshHistoryReader Implementation
        /// <summary>
        /// Gets the most recent fob refresh record ID for the given station ID.
        /// </summary>
        /// <param name="stationID">The station ID for which to get a refresh ID.</param>
        /// <returns>The most recent fob refresh ID (Station RID), 0 if none are found.</returns>
        public long GetMostRecentFobRefreshRID(Guid stationID)
        {
            LogMessageVerbose("Getting most recent fob refresh RID for this station.");

            // 0 is returned when no row comes back, when the value is NULL, when the connection
            // does not open, and when the lock is never obtained.
            long result = 0;

            EnsureInitialized();

            // wasLockObtained drives the finally block: only a thread that entered the monitor
            // calls Monitor.Exit, since exiting a monitor the thread does not own throws
            // SynchronizationLockException.
            bool wasLockObtained = false;
            int retry_count = 0;
            try
            {
                // Up to three attempts are made. If TryEnter times out every time after
                // _SYNC_WAIT_TIME, retry_count goes 1, 2, 3 and the loop ends with wasLockObtained
                // false. The finally block then logs the failure, and the method returns 0 without
                // querying.
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        // The flag is set as soon as the monitor is entered, before any database
                        // call, so an exception from the connection or command still leads the
                        // finally block to release the lock.
                        wasLockObtained = true;
                        using (IDbConnection conn = GetDBConnection())
                        {
                            using (IDbCommand cmd = conn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;

                                conn.Open();
                                if (conn.State == ConnectionState.Open)
                                {
                                    cmd.CommandText = "TT_AT_getMaxFobRefreshHistoryID";
                                    IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                    IDataParameter stationIDParam = CreateParameter(cmd, "StationID", DbType.Guid, false);

                                    cmd.Prepare();
                                    // Unlike GetFobSettings, this query always takes the instance
                                    // ID from DatabaseInstanceIDProvider, never from a passed
                                    // object.
                                    instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                                    stationIDParam.Value = stationID;

                                    using (IDataReader dr = cmd.ExecuteReader())
                                    {
                                        if (dr.Read())
                                        {
                                            // A NULL in the first column becomes 0, the same value
                                            // as no row at all; any other value goes through
                                            // Convert.ToInt64.
                                            result = dr[0] is DBNull ? 0 : Convert.ToInt64(dr[0]);
                                        }
                                    }
                                    conn.Close();
                                }
                            }
                        }
                        break;
                    }
                    else
                    {
                        // Thread.SpinWait takes an iteration count, not a time span, so
                        // _SPIN_WAIT_TIME sets how many spins pass before the next TryEnter, on
                        // top of the timeout TryEnter has already waited.
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                        this.LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                    retry_count++;
                } while (wasLockObtained == false && retry_count < 3);
            }
            catch
            {
                // Exceptions from the database work pass through unchanged, and the finally block
                // releases the monitor before they leave the method.
                throw;
            }
            finally
            {
                if (wasLockObtained)
                    Monitor.Exit(_SYNC_OBJ);
                else
                {
                    // Here, after every attempt has failed, LogFailure is called with true; each
                    // single failed attempt inside the loop logs with false.
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            return result;
        }

        /// <summary>
        /// Inserts a new refresh record.
        /// </summary>
        /// <param name="refreshRecord">The refresh record to insert.</param>
        /// \remarks See <see cref="IFobRefreshHistoryWriter.InsertFobRefreshRecord"/>
        public void InsertFobRefreshRecord(FobRefreshRecord refreshRecord)
        {
            // A null record is logged and ignored instead of throwing, and this check runs before
            // EnsureInitialized, so nothing reaches the database.
            if (refreshRecord == null)
            {
                this.LogFailure("Attempted to insert a NULL fob refresh record!", false);
                return;
            }

            LogMessageVerbose("Inserting a fob refresh record for fob: {0} (index {1})", refreshRecord.Fob, refreshRecord.Fob != null ? refreshRecord.Fob.KeyIndex : 0);

            EnsureInitialized();

            bool wasLockObtained = false;
            int retry_count = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        // The flag is set before the connection opens, so a failing insert still
                        // releases the monitor in the finally block.
                        wasLockObtained = true;
                        using (IDbConnection conn = GetDBConnection())
                        {
                            using (IDbCommand cmd = conn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;

                                conn.Open();
                                if (conn.State == ConnectionState.Open)
                                {
                                    cmd.CommandText = "TT_AT_insertFobRefreshRecord";
                                    IDataParameter instanceParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                    IDataParameter fobDistIDParam = CreateParameter(cmd, "FobDistributorID", DbType.Int32, false);
                                    IDataParameter fobCodeParam = CreateParameter(cmd, "FobCode", DbType.Int32, false);
                                    IDataParameter fobIndexParam = CreateParameter(cmd, "FobIndex", DbType.Int32, false);
                                    IDataParameter fobTypeParam = CreateParameter(cmd, "FobType", DbType.String, false, 128);
                                    IDataParameter stationRIDParam = CreateParameter(cmd, "StationRID", DbType.Int64, false);
                                    IDataParameter stationParam = CreateParameter(cmd, "StationID", DbType.Guid, false);
                                    IDataParameter sessionIDParam = CreateParameter(cmd, "SessionID", DbType.Guid, false);
                                    IDataParameter fobTimeParam = CreateParameter(cmd, "FobTime", DbType.Int32, false);
                                    IDataParameter calTimeParam = CreateParameter(cmd, "SysTime", DbType.Int32, false);

                                    IDataParameter assignedUserParam = CreateParameter(cmd, "AssignedUserID", DbType.Guid, true);
                                    IDataParameter assignedUserNameParam = CreateParameter(cmd, "AssignedUserName", DbType.String, true, 128);
                                    IDataParameter loginUserParam = CreateParameter(cmd, "LoginUserID", DbType.Guid, true);
                                    IDataParameter loginUserNameParam = CreateParameter(cmd, "LoginUserName", DbType.String, false, 128);
                                    IDataParameter connectedParam = CreateParameter(cmd, "Connected", DbType.Int32, false);
                                    IDataParameter lowBatteryParam = CreateParameter(cmd, "LowBattery", DbType.Int32, true);
                                    IDataParameter appliedSettingsParam = CreateParameter(cmd, "AppliedSettingsID", DbType.Guid, true);
                                    IDataParameter reportedAuditRecordsetsCount = CreateParameter(cmd, "ReportedAuditRecordsetsCount", DbType.Int32, true);
                                    IDataParameter numUploadsParam = CreateParameter(cmd, "NumberAuditEventsProcessed", DbType.Int32, true);
                                    IDataParameter reportedExpirationDateParam = CreateParameter(cmd, "ReportedExpirationDate", DbType.Int32, true);
                                    IDataParameter clearedParam = CreateParameter(cmd, "AuditEventsCleared", DbType.Byte, false);
                                    IDataParameter statusParam = CreateParameter(cmd, "FinalStatus", DbType.String, false, 128);

                                    cmd.Prepare();

                                    // The instance ID comes from the record itself rather than
                                    // from DatabaseInstanceIDProvider, so the caller decides which
                                    // instance the history row belongs to.
                                    instanceParam.Value = refreshRecord.DBInstanceID;
                                    stationRIDParam.Value = refreshRecord.StationRID;
                                    stationParam.Value = refreshRecord.StationID;
                                    sessionIDParam.Value = refreshRecord.SessionID;
                                    // Both times are stored as integer seconds converted by
                                    // TimeProvider, the same form that ParseFobSettings reads back
                                    // for its date columns.
                                    fobTimeParam.Value = TimeProvider.ConvertToSeconds2KUTC(refreshRecord.FobTime);
                                    calTimeParam.Value = TimeProvider.ConvertToSeconds2KUTC(refreshRecord.SystemTime);
                                    fobTypeParam.Value = refreshRecord.Fob.Type.TypeName;
                                    fobDistIDParam.Value = refreshRecord.Fob.Distributor.DistributorID;
                                    fobCodeParam.Value = refreshRecord.Fob.KeyCode;
                                    fobIndexParam.Value = refreshRecord.Fob.KeyIndex;

                                    // A missing assigned user or login user writes NULL for both
                                    // its ID and its name; a present user writes its UserID and
                                    // the result of GetFullName.
                                    assignedUserParam.Value = refreshRecord.AssignedUser == null ? DBNull.Value : refreshRecord.AssignedUser.UserID;
                                    assignedUserNameParam.Value = refreshRecord.AssignedUser == null ? DBNull.Value : refreshRecord.AssignedUser.GetFullName();
                                    loginUserParam.Value = refreshRecord.LoginUser == null ? DBNull.Value : refreshRecord.LoginUser.UserID;
                                    loginUserNameParam.Value = refreshRecord.LoginUser == null ? DBNull.Value : refreshRecord.LoginUser.GetFullName();
                                    connectedParam.Value = refreshRecord.WasConnected ? 1 : 0;
                                    lowBatteryParam.Value = refreshRecord.LowBattery.HasValue ? refreshRecord.LowBattery.Value : DBNull.Value;
                                    appliedSettingsParam.Value = refreshRecord.AppliedSettingsID.HasValue ? refreshRecord.AppliedSettingsID.Value : DBNull.Value;
                                    // Negative counts are sent as NULL: for example, -1 becomes
                                    // NULL, while 0 is stored as 0.
                                    reportedAuditRecordsetsCount.Value = refreshRecord.ReportedAuditRecordsetsAvailable < 0 ? DBNull.Value : refreshRecord.ReportedAuditRecordsetsAvailable;
                                    numUploadsParam.Value = refreshRecord.NumberAuditEventsProcessed < 0 ? DBNull.Value : refreshRecord.NumberAuditEventsProcessed;
                                    // Unlike the nullable fields above, the reported expiration
                                    // date is always converted and sent as a number.
                                    reportedExpirationDateParam.Value = TimeProvider.ConvertToSeconds2KUTC(refreshRecord.ReportedExpirationDate);
                                    // The flag is stored as 1 or 0 through a Byte parameter, the
                                    // same mapping used for Connected above.
                                    clearedParam.Value = refreshRecord.AuditEventesCleared ? 1 : 0;
                                    statusParam.Value = refreshRecord.FinalRefershStatus;

                                    // The insert runs as a non-query; no generated ID or
                                    // affected-row count is read back.
                                    cmd.ExecuteNonQuery();

                                    conn.Close();
                                }
                            }
                        }
                        break;
                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                    retry_count++;
                } while (wasLockObtained == false && retry_count < 3);
            }
            catch
            {
                throw; // rethrow exception.
            }
            finally
            {
                // Same release rule as in GetMostRecentFobRefreshRID: the monitor is exited only
                // if it was entered; otherwise the method logs that every attempt failed and
                // returns with nothing written and no exception.
                if (wasLockObtained)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
        }

        /// <summary>
        /// Gets the number of refresh records in history that match the given selection criteria.
        /// </summary>
        /// <param name="stationID">The selected station's unique ID, <b>NULL</b> for all stations.</param>
        /// <param name="startDate">The starting date range.</param>
        /// <param name="endDate">The ending date range.</param>
        /// <param name="distribtor">The specific distribtor to select, <b>NULL</b> for all distributors.</param>
        /// <param name="fobType">The specific fob type to select, <b>NULL</b> for all fob types.</param>
        /// <param name="fobCode">The specific fob code to select, <b>NULL</b> for all fob codes.</param>
        /// <param name="fobIndex">The specific fob index to select.</param>
        /// <returns>The number of rows selected using the given criteria.</returns>
        public int GetFobRefreshHistoryCount(Guid? stationID, DateTimeOffset startDate, DateTimeOffset endDate,
            IDistributor distribtor, IFobType fobType, int? fobCode, int? fobIndex)
        {
            LogMessageVerbose("Getting fob refresh history count");

            // 0 is returned when the lock cannot be obtained, when the connection does not open,
            // or when no row is read.
            int result = 0;
            
            EnsureInitialized();

            bool wasLockObtained = false;
            int retry_count = 0;
            try
            {
                do
                {
                    // This is the same three-attempt lock pattern as the other refresh history
                    // methods, so the count query never runs while an insert holds _SYNC_OBJ.
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        wasLockObtained = true;
                        using (IDbConnection conn = GetDBConnection())
                        {
                            using (IDbCommand cmd = conn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;

                                conn.Open();
                                if (conn.State == ConnectionState.Open)
                                {
                                    cmd.CommandText = "TT_AT_getFobRefreshHistoryCount";
                                    IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                    IDataParameter stationIDParam = CreateParameter(cmd, "StationID", DbType.Guid, true);
                                    IDataParameter fobDistIDParam = CreateParameter(cmd, "FobDistributorID", DbType.Int32, true);
                                    IDataParameter fobCodeParam = CreateParameter(cmd, "FobCode", DbType.Int32, true);
                                    IDataParameter fobIndexParam = CreateParameter(cmd, "FobIndex", DbType.Int32, false);
                                    IDataParameter fobTypeParam = CreateParameter(cmd, "FobType", DbType.String, true, 128);
                                    IDataParameter startDateParam = CreateParameter(cmd, "StartDate", DbType.Int32, true);
                                    IDataParameter endDateParam = CreateParameter(cmd, "EndDate", DbType.Int32, true);

                                    cmd.Prepare();
                                    instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                                    // Each filter left null is sent as NULL; the doc comments give
                                    // NULL the meaning "all" for station, distributor, fob type
                                    // and fob code.
                                    stationIDParam.Value = stationID.HasValue ? stationID.Value : DBNull.Value;
                                    fobDistIDParam.Value = distribtor == null ? DBNull.Value : distribtor.DistributorID;
                                    fobCodeParam.Value = fobCode.HasValue ? fobCode.Value : DBNull.Value;
                                    fobIndexParam.Value = fobIndex.HasValue ? fobIndex.Value : DBNull.Value;
                                    fobTypeParam.Value = fobType == null ? DBNull.Value : fobType.TypeName;
                                    // A date whose converted seconds equal 0 is sent as NULL
                                    // instead of as a bound. For example, a startDate converting
                                    // to 0 leaves StartDate NULL, while one converting to 86400 is
                                    // sent as 86400; endDate follows the same rule.
                                    int start = TimeProvider.ConvertToSeconds2KUTC(startDate);
                                    startDateParam.Value = start == 0 ? DBNull.Value : start;
                                    int end = TimeProvider.ConvertToSeconds2KUTC(endDate);
                                    endDateParam.Value = end == 0 ? DBNull.Value : end;

                                    using (IDataReader dr = cmd.ExecuteReader())
                                    {
                                        if (dr.Read())
                                        {
                                            // The count is taken from the first column of the
                                            // first row through Convert.ToInt32; when no row is
                                            // read, result stays 0.
                                            result = Convert.ToInt32(dr[0]);
                                        }
                                    }

                                    conn.Close();
                                }
                            }
                        }
                        break;
                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                        this.LogFailure("Lock contention detected - potential deadlock!", false);
                    }
                    retry_count++;
                } while (wasLockObtained == false && retry_count < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                // The monitor is released only when it was entered; after three failed attempts
                // the method logs the failure and returns 0 instead of throwing.
                if (wasLockObtained)
                    Monitor.Exit(_SYNC_OBJ);
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            return result;
        }
        #endregion
    }
}
