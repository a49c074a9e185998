/*
 * Reads users and their fob-category assignments from the database, and writes login, log-off and
 * failed-login audit rows, all through stored procedures. Every public method first calls
 * EnsureInitialized and then runs the same guard: up to three Monitor.TryEnter attempts on the
 * shared _SYNC_OBJ, with a spin wait and a logged contention message after each miss. Database
 * work happens only while that lock is held, on a connection from GetDBConnection that is opened
 * per call. A finally block releases the lock, or logs that it was never taken. The update and
 * audit methods also log errors, call RemoteConnectionMonitor.Instance.HintConnectionLost and
 * rethrow.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading;

using PeldaZo.Cradle;
using PeldaZo.DBO;
using PeldaZo.DBO.Users;
using PeldaZo.DBO.Time;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Providers;

namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockDB
    {
        #region Get Content

        /// <summary>
        /// Returns every user row the lookup procedure yields for a lowercased "first.last" key,
        /// mapped to the IUser subtype that matches its UserType column. If the lock is never
        /// acquired, or the connection does not reach the Open state, the result is an empty list
        /// rather than an exception.
        /// </summary>
        public IList<IUser> GetUsersByNameInvariant(string firstName, string lastName)
        {
            // Runs before the lock is taken, so an initialization failure never leaves _SYNC_OBJ
            // held.
            EnsureInitialized();

            // Both parts are lowercased with the invariant culture and not trimmed; for example
            // "AB" and "Cd" give "ab.cd". A null firstName or lastName throws
            // NullReferenceException here, before any lock or connection.
            string nameInvariant = (firstName.ToLowerInvariant() + "." + lastName.ToLowerInvariant());

            IList<IUser> users = new List<IUser>();

            // hasBeenLocked tells the finally block whether Monitor.Exit must be called, and
            // lockFailureCount limits the retries to three.
            bool hasBeenLocked = false;
            int lockFailureCount = 0;
            try
            {
                // Trace of a fully contended call: the attempts fail with the count going 1, 2, 3,
                // the while condition then fails, and the finally block logs "Unable to acquire
                // lock!". The wait can reach three times _SYNC_WAIT_TIME plus the spins.
                do
                {
                    // TryEnter with a timeout lets a blocked caller give up after the retries
                    // instead of waiting forever on _SYNC_OBJ.
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        // Set before any database work, so an exception thrown inside still makes
                        // the finally block release the lock.
                        hasBeenLocked = true;

                        using (var cnn = GetDBConnection())
                        {
                            using (var cmd = cnn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                // If the connection is not Open after Open returns, the whole
                                // query is skipped and the method still leaves the loop through
                                // the break below.
                                cnn.Open();
                                if (cnn.State == ConnectionState.Open)
                                {
                                    cmd.CommandText = "TT_AT_getUsersByNameInvariant";

                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid);
                                    // Values are assigned by position after Prepare, so indexes 0
                                    // and 1 rely on the order of these two CreateParameter calls.
                                    CreateParameter(cmd, "NameInvariant", DbType.String, false, 512);

                                    // DBInstanceID comes from the process-wide
                                    // DatabaseInstanceIDProvider, so only users of the current
                                    // instance are matched.
                                    cmd.Prepare();
                                    ((IDataParameter)cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                    ((IDataParameter)cmd.Parameters[1]).Value = (nameInvariant);

                                    // Each row becomes one IUser, and the list keeps the reader's
                                    // row order.
                                    using (IDataReader reader = cmd.ExecuteReader())
                                        while (reader.Read())
                                        {
                                            var userID = (Guid)reader["UserID"];
                                            // Only UserType is checked for DBNull, and a null type
                                            // falls back to UserType.Operator. The direct string
                                            // casts below throw InvalidCastException if their
                                            // column holds DBNull.
                                            var userType = (reader["UserType"] is System.DBNull) ? UserType.Operator : UserType.ParseFrom((string)reader["UserType"]);
                                            var firstName_db = (string)reader["FirstName"];
                                            var lastName_db = (string)reader["LastName"];
                                            string phone = (string)reader["Phone"];
                                            string email = (string)reader["Email"];
                                            string address = (string)reader["Address"];
                                            string addressLine2 = (string)reader["AddressLine2"];
                                            string city = (string)reader["City"];
                                            string state = (string)reader["State"];
                                            string zip = (string)reader["Zip"];
                                            string country = (string)reader["Country"];
                                            var physicalAddress = new BasicPhysicalAddress(address, addressLine2, city, state, zip, country);
                                            // Convert.ToInt32 accepts any numeric column type for
                                            // the deletion time, which is later turned into a
                                            // local time by TimeProvider.
                                            var timeDeleted = (Convert.ToInt32(reader["TimeDeletedUTC"]));
                                            var timingInfo = GetUserTimingInfo(reader);

                                            IUser user = null;

                                            // GlobalAdmin, LocalAdmin and Supervisor get their own
                                            // factory methods. Every other type, Operator
                                            // included, goes through CreateUser.
                                            if (userType == UserType.GlobalAdmin)
                                                user = UserFactory.CreateGlobalAdmin(userID, firstName_db, lastName_db, physicalAddress, email, phone, timingInfo);
                                            else if (userType == UserType.LocalAdmin)
                                                user = UserFactory.CreateLocalAdmin(userID, firstName_db, lastName_db, physicalAddress, email, phone, timingInfo);
                                            else if (userType == UserType.Supervisor)
                                                user = UserFactory.CreateSupervisor(userID, firstName_db, lastName_db, physicalAddress, email, phone, timingInfo);
                                            else
                                                user = UserFactory.CreateUser(userID, firstName_db, lastName_db, physicalAddress, email, phone, timingInfo);

                                            // GetLocalTimeFromSeconds2KUTC is given
                                            // DateTimeOffset.MinValue as its fallback, and a
                                            // result equal to MinValue means the user is not
                                            // marked deleted. Any other result replaces user with
                                            // the value MarkUserDeleted returns.
                                            var timeDeletedLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeDeleted, DateTimeOffset.MinValue);
                                            if (timeDeletedLocal != DateTimeOffset.MinValue)
                                                user = UserFactory.MarkUserDeleted(user, timeDeletedLocal);

                                            users.Add(user);
                                        }
                                    // Closing happens inside the lock, so no other guarded call
                                    // can use the database until this read has finished.
                                    cnn.Close();
                                }
                            }
                        }
                        // Leaves the retry loop after the first successful acquisition, whether or
                        // not rows were read.
                        break;
                    }
                    // Reached only when TryEnter timed out; the spin and the log entry happen
                    // before the next attempt.
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    LogFailure("Lock contention detected - potential deadlock!");
                    ++lockFailureCount;
                }
                while (!hasBeenLocked && lockFailureCount < 3);
            }
            catch
            {
                // Rethrows the original exception unchanged; the finally block still runs
                // afterward.
                throw;
            }
            finally
            {
                // Monitor.Exit is called only when TryEnter succeeded, because exiting a monitor
                // the thread does not own throws SynchronizationLockException.
                if (hasBeenLocked)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }

            // Empty when the lock was never acquired, the connection was not open, or no rows
            // matched.
            return users;
        }

        /// <summary>
        /// Looks up users by email with the same lock guard and row mapping as
        /// GetUsersByNameInvariant, and returns an empty list in the same cases.
        /// </summary>
        public IList<IUser> GetUsersByEmail(string email)
        {
            EnsureInitialized();

            string emailInvariant = email.ToLowerInvariant().Trim();

            IList<IUser> users = new List<IUser>();

            // Same three-attempt lock guard as in GetUsersByNameInvariant.
            bool hasBeenLocked = false;
            int lockFailureCount = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasBeenLocked = true;

                        using (var cnn = GetDBConnection())
                        {
                            using (var cmd = cnn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                cnn.Open();
                                if (cnn.State == ConnectionState.Open)
                                {
                                    cmd.CommandText = "TT_AT_getUsersByEmail";

                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid);
                                    // The lowercased email is bound at index 1, matching the
                                    // creation order of these parameters.
                                    CreateParameter(cmd, "Email", DbType.String, false, 512);

                                    cmd.Prepare();
                                    ((IDataParameter)cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                    ((IDataParameter)cmd.Parameters[1]).Value = (emailInvariant);

                                    using (IDataReader reader = cmd.ExecuteReader())
                                        while (reader.Read())
                                        {
                                            var userID = (Guid)reader["UserID"];
                                            // A DBNull UserType again falls back to
                                            // UserType.Operator, and the other string columns are
                                            // cast directly.
                                            var userType = (reader["UserType"] is System.DBNull) ? UserType.Operator : UserType.ParseFrom((string)reader["UserType"]);
                                            var firstName = (string)reader["FirstName"];
                                            var lastName = (string)reader["LastName"];
                                            string phone = (string)reader["Phone"];
                                            // The stored email is read into email_db so the email
                                            // parameter is not shadowed; the user object gets the
                                            // stored value, not the lowercased key.
                                            string email_db = (string)reader["Email"];
                                            string address = (string)reader["Address"];
                                            string addressLine2 = (string)reader["AddressLine2"];
                                            string city = (string)reader["City"];
                                            string state = (string)reader["State"];
                                            string zip = (string)reader["Zip"];
                                            string country = (string)reader["Country"];
                                            var physicalAddress = new BasicPhysicalAddress(address, addressLine2, city, state, zip, country);
                                            var timeDeleted = (Convert.ToInt32(reader["TimeDeletedUTC"]));
                                            var timingInfo = GetUserTimingInfo(reader);

                                            IUser user = null;

                                            // Same subtype dispatch as the name lookup: three
                                            // admin or supervisor types, and CreateUser for
                                            // everything else.
                                            if (userType == UserType.GlobalAdmin)
                                                user = UserFactory.CreateGlobalAdmin(userID, firstName, lastName, physicalAddress, email_db, phone, timingInfo);
                                            else if (userType == UserType.LocalAdmin)
                                                user = UserFactory.CreateLocalAdmin(userID, firstName, lastName, physicalAddress, email_db, phone, timingInfo);
                                            else if (userType == UserType.Supervisor)
                                                user = UserFactory.CreateSupervisor(userID, firstName, lastName, physicalAddress, email_db, phone, timingInfo);
                                            else
                                                user = UserFactory.CreateUser(userID, firstName, lastName, physicalAddress, email_db, phone, timingInfo);

                                            // A result equal to DateTimeOffset.MinValue leaves the
                                            // user as is, and any other value marks the user
                                            // deleted.
                                            var timeDeletedLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeDeleted, DateTimeOffset.MinValue);
                                            if (timeDeletedLocal != DateTimeOffset.MinValue)
                                                user = UserFactory.MarkUserDeleted(user, timeDeletedLocal);

                                            users.Add(user);
                                        }
                                    cnn.Close();
                                }
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    LogFailure("Lock contention detected - potential deadlock!");
                    ++lockFailureCount;
                }
                while (!hasBeenLocked && lockFailureCount < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                // Releases the lock only if it was taken, otherwise it logs the failure.
                if (hasBeenLocked)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }

            return users;
        }

        /// <summary>
        /// Returns the known fob categories whose CategoryID matches an ID the procedure lists for
        /// the given user. If the lock is not acquired, the result is an empty list.
        /// </summary>
        public IEnumerable<IFobCategory> GetUserFobCategories(IUser user)
        {
            EnsureInitialized();

            // The candidate categories are fetched before the lock is taken, so the provider call
            // is not made while _SYNC_OBJ is held.
            var possibleCategories = FobCategoriesProvider.Current.EnumerateCategories(true);
            var assignedCategories = new List<IFobCategory>();

            bool hasBeenLocked = false;
            int lockFailureCount = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasBeenLocked = true;

                        using (var cnn = GetDBConnection())
                        {
                            // Here the connection is opened before the command is created; if it
                            // is not Open, nothing is read and the list stays empty.
                            cnn.Open();
                            if (cnn.State == ConnectionState.Open)
                            {
                                var dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

                                using (var cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_getUserFobCategories";

                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid);
                                    CreateParameter(cmd, "UserID", DbType.Guid);

                                    cmd.Prepare();
                                    ((IDataParameter)cmd.Parameters[0]).Value = ((IDBInstanceObject)user).DBInstanceID;
                                    ((IDataParameter)cmd.Parameters[1]).Value = user.UserID;

                                    using (var reader = cmd.ExecuteReader())
                                        while (reader.Read())
                                        {
                                            // Column 0 is compared with each candidate through
                                            // CompareTo, so the two values must be of comparable
                                            // types for a match to be found.
                                            var assignedCategoryID = (IComparable)reader[0];

                                            // The candidate list is scanned in full for every row.
                                            // An ID with no matching candidate is skipped, and a
                                            // candidate is added once per matching row.
                                            foreach (var possible in possibleCategories)
                                                if (possible.CategoryID.CompareTo(assignedCategoryID) == 0)
                                                {
                                                    assignedCategories.Add(possible);
                                                }
                                        }
                                }
                                cnn.Close();
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    LogFailure("Lock contention detected - potential deadlock!");
                    ++lockFailureCount;
                }
                while (!hasBeenLocked && lockFailureCount < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (hasBeenLocked)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }

            // Order follows the reader rows, with the candidates' order inside each row.
            return assignedCategories;
        }

        /// <summary>
        /// Replaces a user's fob-category assignments by calling the clear procedure once and then
        /// the set procedure once per selected category, all on one connection under the lock. SQL
        /// and other exceptions are logged, reported to RemoteConnectionMonitor and rethrown.
        /// </summary>
        public void UpdateUserFobCategories(IUser user, IEnumerable<IFobCategory> selectedCategories)
        {
            EnsureInitialized();

            bool hasBeenLocked = false;
            int lockFailureCount = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasBeenLocked = true;

                        using (var cnn = GetDBConnection())
                        {
                            cnn.Open();
                            if (cnn.State == ConnectionState.Open)
                            {
                                var dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

                                using (var cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    // The clear call must come first, so the set calls below
                                    // rebuild the assignments from an empty state.
                                    cmd.CommandText = "TT_AT_clearUserFobCategories";

                                    // This procedure takes UserID before DBInstanceID, while the
                                    // set procedure below uses the reverse order, so the index
                                    // assignments differ between the two.
                                    CreateParameter(cmd, "UserID", DbType.Guid);
                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid);
                                    CreateParameter(cmd, "TimeUpdated", DbType.Int32);

                                    cmd.Prepare();
                                    ((IDataParameter)cmd.Parameters[0]).Value = user.UserID;
                                    ((IDataParameter)cmd.Parameters[1]).Value = ((IDBInstanceObject)user).DBInstanceID;
                                    // A concrete User supplies its
                                    // TimingInfo.TimeUpdatedPrivileges as the update time; any
                                    // other IUser implementation gets the current local time.
                                    if (user is User)
                                        ((IDataParameter)cmd.Parameters[2]).Value = TimeProvider.ConvertToSeconds2KUTC(((User)user).TimingInfo.TimeUpdatedPrivileges);
                                    else
                                        ((IDataParameter)cmd.Parameters[2]).Value = TimeProvider.ConvertToSeconds2KUTC(TimeProvider.GetLocalTime());

                                    cmd.ExecuteNonQuery();
                                }

                                // With null selectedCategories the method only clears, and an
                                // empty sequence has the same result because the loop never
                                // executes.
                                if (selectedCategories != null)
                                    using (var cmd2 = cnn.CreateCommand())
                                    {
                                        cmd2.CommandType = CommandType.StoredProcedure;
                                        cmd2.CommandText = "TT_AT_setUserFobCategory";

                                        CreateParameter(cmd2, "DBInstanceID", DbType.Guid);
                                        CreateParameter(cmd2, "UserID", DbType.Guid);
                                        CreateParameter(cmd2, "FobCategoryID", DbType.Int32);
                                        CreateParameter(cmd2, "TimeUpdated", DbType.Int32);

                                        // The instance, user and time parameters are set once
                                        // before the loop; only FobCategoryID at index 2 changes
                                        // per call.
                                        cmd2.Prepare();
                                        ((IDataParameter)cmd2.Parameters[0]).Value = ((IDBInstanceObject)user).DBInstanceID;
                                        ((IDataParameter)cmd2.Parameters[1]).Value = user.UserID;
                                        if (user is User)
                                            ((IDataParameter)cmd2.Parameters[3]).Value = TimeProvider.ConvertToSeconds2KUTC(((User)user).TimingInfo.TimeUpdatedPrivileges);
                                        else
                                            ((IDataParameter)cmd2.Parameters[3]).Value = TimeProvider.ConvertToSeconds2KUTC(TimeProvider.GetLocalTime());

                                        // One procedure call per selected category, in enumeration
                                        // order. Duplicate entries are passed to the procedure
                                        // again.
                                        foreach (var selected in selectedCategories)
                                        {
                                            ((IDataParameter)cmd2.Parameters[2]).Value = selected.CategoryID;

                                            cmd2.ExecuteNonQuery();
                                        }
                                    }

                                cnn.Close();
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    LogFailure("Lock contention detected - potential deadlock!");
                    ++lockFailureCount;
                }
                while (!hasBeenLocked && lockFailureCount < 3);
            }
            catch (SqlException ex)
            {
                // SqlException must be caught before the general Exception handler, since a later
                // specific catch would be unreachable and rejected by the compiler.
                Log.LogError("RemoteDB", "A SQL Error occured while trying to update the user fob categories: {0}", Log.LinePrintException(ex));

                // Both handlers report a lost connection to RemoteConnectionMonitor before
                // rethrowing. They run before the finally block, so the lock is still held at this
                // point.
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to update the user fob categories: {0}", Log.LinePrintException(ex));

                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                // The lock is released after the catch handlers have logged and rethrown.
                if (hasBeenLocked)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
        }
        #endregion


        #region Write Content

        /// <summary>
        /// Writes one audit row with AccessType "LOGIN" for the given user and sign-in method. A
        /// null user is logged as an error and ignored, without taking the lock.
        /// </summary>
        public void RecordUserLoginAudit(IUser user, string method)
        {
            // Logged before the null check, so even a null user leaves a verbose entry showing a
            // null ID.
            LogMessageVerbose("Record user login audit: UserID = {0}", (user != null) ? user.UniqueId : null);

            if (user == null) { Log.LogError("RemoteDB", "Attempted to record a login audit for a NULL user!"); return; }

            EnsureInitialized();

            // Read before the lock is taken; unlike GetUserFobCategories, the instance ID here
            // comes from the provider rather than the user object.
            var dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

            bool hasBeenLocked = false;
            int lockFailureCount = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasBeenLocked = true;

                        using (var cnn = GetDBConnection())
                        {
                            cnn.Open();
                            if (cnn.State == ConnectionState.Open)
                            {
                                using (var cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_recordLoginAudit";

                                    // The parameter objects are kept in locals, so values are set
                                    // by reference instead of by index.
                                    var paramDBInstanceID = CreateParameter(cmd, "DBInstanceID", DbType.Guid);
                                    var paramUserID = CreateParameter(cmd, "UserID", DbType.Guid);
                                    var paramAccessType = CreateParameter(cmd, "AccessType", DbType.String);
                                    var paramAgent = CreateParameter(cmd, "Agent", DbType.String);
                                    var paramMethod = CreateParameter(cmd, "Method", DbType.String);
                                    var paramStationID = CreateParameter(cmd, "StationID", DbType.Guid, true);

                                    cmd.Prepare();
                                    paramDBInstanceID.Value = dbInstanceID;
                                    paramUserID.Value = user.UserID;
                                    paramAccessType.Value = "LOGIN";
                                    paramAgent.Value = string.Format("{0} v{1}", Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version);
                                    paramMethod.Value = method;
                                    // The station ID comes from the current station settings, so
                                    // each audit row records the machine that wrote it.
                                    paramStationID.Value = StationSettings.CurrentSettings.StationID;

                                    // The connection is not closed explicitly here; disposal by
                                    // the using block releases it.
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    LogFailure("Lock contention detected - potential deadlock!");
                    ++lockFailureCount;
                }
                while (!hasBeenLocked && lockFailureCount < 3);
            }
            catch (SqlException ex)
            {
                Log.LogError("RemoteDB", "A SQL Error occured while trying to record a Login Audit: {0}", Log.LinePrintException(ex));

                // Any failure is reported as a possible lost connection and then rethrown to the
                // caller.
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to record a Login Audit: {0}", Log.LinePrintException(ex));

                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                if (hasBeenLocked)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
        }

        /// <summary>
        /// Writes an audit row for a log-off through the same procedure used for logins; only
        /// AccessType ("LOGOFF") and Method differ. A null user is logged as an error and ignored.
        /// </summary>
        public void RecordUserLogoffAudit(IUser user)
        {
            LogMessageVerbose("Record user log-off audit: UserID = {0}", (user != null) ? user.UniqueId : null);

            if (user == null) { Log.LogError("RemoteDB", "Attempted to record a log off audit for a NULL user!"); return; }

            EnsureInitialized();

            var dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

            bool hasBeenLocked = false;
            int lockFailureCount = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasBeenLocked = true;

                        using (var cnn = GetDBConnection())
                        {
                            cnn.Open();
                            if (cnn.State == ConnectionState.Open)
                            {
                                using (var cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    // Log-offs share the login audit procedure, and AccessType is
                                    // what tells the two kinds of row apart.
                                    cmd.CommandText = "TT_AT_recordLoginAudit";

                                    var paramDBInstanceID = CreateParameter(cmd, "DBInstanceID", DbType.Guid);
                                    var paramUserID = CreateParameter(cmd, "UserID", DbType.Guid);
                                    var paramAccessType = CreateParameter(cmd, "AccessType", DbType.String);
                                    var paramAgent = CreateParameter(cmd, "Agent", DbType.String);
                                    var paramMethod = CreateParameter(cmd, "Method", DbType.String);
                                    var paramStationID = CreateParameter(cmd, "StationID", DbType.Guid, true);

                                    cmd.Prepare();
                                    paramDBInstanceID.Value = dbInstanceID;
                                    paramUserID.Value = user.UserID;
                                    paramAccessType.Value = "LOGOFF";
                                    paramAgent.Value = string.Format("{0} v{1}", Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version);
                                    // A log-off has no sign-in method, so nothing from the caller
                                    // is passed here.
                                    paramMethod.Value = "";
                                    paramStationID.Value = StationSettings.CurrentSettings.StationID;

                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    LogFailure("Lock contention detected - potential deadlock!");
                    ++lockFailureCount;
                }
                while (!hasBeenLocked && lockFailureCount < 3);
            }
            catch (SqlException ex)
            {
                Log.LogError("RemoteDB", "A SQL Error occured while trying to record a LogOff Audit: {0}", Log.LinePrintException(ex));

                // As with logins, the exception is logged, the connection is hinted lost, and the
                // exception is rethrown.
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to record a LogOff Audit: {0}", Log.LinePrintException(ex));

                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                if (hasBeenLocked)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
        }

        /// <summary>
        /// Records a failed sign-in in two steps on one connection: it first resolves the username
        /// to a user ID, then writes the failed-login audit with that ID. A null username is logged
        /// as an error and ignored.
        /// </summary>
        public void RecordUserFailedLoginAudit(string username, string method)
        {
            LogMessageVerbose("Record user FAILED login audit: Username = {0}", username);

            if (username == null) { Log.LogError("RemoteDB", "Attempted to record a FAILED login audit for a NULL username!"); return; }

            EnsureInitialized();

            var dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();

            bool hasBeenLocked = false;
            int lockFailureCount = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasBeenLocked = true;

                        using (var cnn = GetDBConnection())
                        {
                            cnn.Open();
                            if (cnn.State == ConnectionState.Open)
                            {
                                // Starts as Guid.Empty and keeps that value whenever the lookup
                                // result is not a Guid.
                                Guid userID = Guid.Empty;
                                using (var cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_getUserIDForUsername";

                                    var paramDBInstanceID = CreateParameter(cmd, "DBInstanceID", DbType.Guid);
                                    var paramUsername = CreateParameter(cmd, "Username", DbType.String);

                                    cmd.Prepare();
                                    paramDBInstanceID.Value = dbInstanceID;
                                    paramUsername.Value = username;

                                    // ExecuteScalar returns the first column of the first row; a
                                    // missing row or a DBNull fails the type test below, so userID
                                    // is left unchanged.
                                    object result = cmd.ExecuteScalar();
                                    if (result is Guid)
                                        userID = (Guid)result;
                                }

                                // Runs even when the username did not resolve, so every failed
                                // attempt with a non-null username produces an audit row.
                                using (var cmd = cnn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    // The procedure name goes without brackets, which both
                                    // SQL Server and MySQL accept.
                                    cmd.CommandText = "TT_AT_recordFailedLoginAudit";

                                    // The username itself is not passed to this procedure; only
                                    // the resolved ID, the agent, the method and the station
                                    // identify the attempt.
                                    var paramDBInstanceID = CreateParameter(cmd, "DBInstanceID", DbType.Guid);
                                    var paramUserID = CreateParameter(cmd, "UserID", DbType.Guid);
                                    var paramAgent = CreateParameter(cmd, "Agent", DbType.String);
                                    var paramMethod = CreateParameter(cmd, "Method", DbType.String);
                                    var paramStationID = CreateParameter(cmd, "StationID", DbType.Guid, true);

                                    cmd.Prepare();
                                    paramDBInstanceID.Value = dbInstanceID;
                                    paramUserID.Value = userID;
                                    paramAgent.Value = string.Format("{0} v{1}", Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version);
                                    paramMethod.Value = method;
                                    paramStationID.Value = StationSettings.CurrentSettings.StationID;

                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    LogFailure("Lock contention detected - potential deadlock!");
                    ++lockFailureCount;
                }
                while (!hasBeenLocked && lockFailureCount < 3);
            }
            catch (SqlException ex)
            {
                Log.LogError("RemoteDB", "A SQL Error occured while trying to record a Failed Login Audit: {0}", Log.LinePrintException(ex));

                // Failures in either step are reported to RemoteConnectionMonitor and rethrown.
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            catch (Exception ex)
            {
                Log.LogError("RemoteDB", "An unexpected error occured while trying to record a Failed Login Audit: {0}", Log.LinePrintException(ex));

                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
            finally
            {
                // As in the other methods, the lock is released only if it was taken, otherwise
                // the failure to acquire it is logged.
                if (hasBeenLocked)
                    Monitor.Exit(_SYNC_OBJ);
                else
                    LogFailure("Unable to acquire lock!", true);
            }
        }
        #endregion
    }
}
