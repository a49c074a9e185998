/*
 * Reads and writes user records through stored procedures, one public method per procedure, and
 * every method follows the same pattern: check initialization, take the shared _SYNC_OBJ monitor
 * in up to three timed attempts, open a new connection, create named parameters, fill them by
 * position, then execute. The reading methods (GetUsers, GetUser and ChangeUserType) turn each
 * result row into an IUser in the same way: they pick a UserFactory creator from the stored user
 * type, then apply the stored deletion time. Because every method locks _SYNC_OBJ, these calls run
 * one at a time with any other code that locks the same object. If the lock is never acquired, a
 * method logs the failure and returns its default result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using PeldaZo.DBO;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockDB
    {
        #region Users Implementation

        /// <summary>
        /// Calls TT_AT_computeAndUpdateUsersCRC and reports whether the users CRC and count were
        /// already in sync. A returned row means the procedure recomputed them and the result is
        /// false. No row means nothing had to change and the result is true. If the lock is never
        /// acquired or the connection does not open, the method also returns false, without running
        /// the procedure.
        /// </summary>
        public bool EnsureUsersCRCInSyncWithTableData()
        {
            LogMessageVerbose("Checking to make sure the Settings Users CRC/Count are in sych with table data..");

            // Called before any lock attempt, so it runs outside _SYNC_OBJ.
            EnsureInitialized();

            // Becomes true only on the no-row path below; every other outcome, including lock
            // failure, leaves it false.
            bool inSynch = false;
            // Set once Monitor.TryEnter succeeds, so the finally block calls Monitor.Exit only
            // when the monitor was actually entered and logs a failure otherwise.
            bool hasLock = false;
            // Counts failed lock attempts. The loop condition pre-increments it, so failures raise
            // it to 1, 2, then 3, and the third failure ends the loop: at most three TryEnter
            // calls.
            int lockAttempts = 0;

            try
            {
                // Every pass that gets the lock ends in break, so the loop repeats only after a
                // timed-out TryEnter.
                do
                {
                    // Waits up to _SYNC_WAIT_TIME for the monitor that every method in this file
                    // uses.
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasLock = true;

                        using (var conn = GetDBConnection())
                        {
                            conn.Open();

                            // If Open leaves the connection in any state other than Open, the
                            // command is skipped and the loop still breaks, so the method returns
                            // its default result.
                            if (conn.State == ConnectionState.Open)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_computeAndUpdateUsersCRC";

                                    // DBInstanceID
                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                    // Prepare runs before the value is set, and the value is
                                    // assigned by index, so index 0 must stay the DBInstanceID
                                    // parameter created just above.
                                    cmd.Prepare();
                                    ((IDataParameter)cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();

                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        // Only the first row is read. Its UsersCRC and UsersCount
                                        // values are written to the verbose log and not returned
                                        // to the caller.
                                        if (reader.Read())
                                        {
                                            int crc =      Convert.ToInt32(reader["UsersCRC"]);
                                            int count =    Convert.ToInt32(reader["UsersCount"]);

                                            LogMessageVerbose(@"The Users CRC/Count were not in synch. Synchronized and retrievied the most recent values: crc = " + crc + ", count = " + count);

                                            inSynch = false;
                                        }
                                        else
                                        {
                                            LogMessageVerbose("Users CRC/Count were in synch!");

                                            inSynch = true;
                                        }
                                    }
                                }

                                conn.Close();
                            }

                            // Leaves the retry loop after one pass with the lock, whether or not
                            // the connection opened.
                            break;
                        }
                    }
                    else
                    {
                        // After a timed-out wait, spins _SPIN_WAIT_TIME iterations and logs the
                        // contention before the loop condition decides whether to try again.
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!");
                    }

                } while (!hasLock && ++lockAttempts < 3);
            }
            catch
            {
                // Rethrows with the original stack trace; the finally block still runs and
                // releases the monitor.
                throw;
            }
            finally
            {
                // Monitor.Exit may run only on the thread that entered the monitor, and calling it
                // without owning the lock throws SynchronizationLockException, so hasLock gates
                // it.
                if (hasLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    // Reached only after all three attempts timed out. It is logged with a second
                    // argument of true, unlike the contention message inside the loop.
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            return inSynch;
        }

        /// <summary>
        /// Returns one IUser for each row from TT_AT_getUsers, sending includeDeleted as 1 or 0.
        /// Rows with a deletion time come back marked deleted. The list is empty, never null, when
        /// no rows are returned, when the connection does not open, or when the lock cannot be
        /// taken.
        /// </summary>
        public IList<IUser> GetUsers(bool includeDeleted)
        {
            LogMessageVerbose("Getting information about all users in the database.");

            EnsureInitialized();

            // Created before the lock is attempted, so every path that does not throw returns a
            // list.
            var users = new List<IUser>();
            bool hasLock = false;
            int lockAttempts = 0;

            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasLock = true;

                        // A new connection and command are made for every call, and both are
                        // disposed when the block ends, including when an exception escapes.
                        using (var conn = GetDBConnection())
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandType = CommandType.StoredProcedure;

                            conn.Open();
                            if (conn.State == ConnectionState.Open)
                            {
                                cmd.CommandText = "TT_AT_getUsers";

                                // DBInstanceID
                                CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);

                                // IncludeDeleted
                                CreateParameter(cmd, "IncludeDeleted", DbType.Int32, false);

                                // The values below are assigned by position: index 0 is
                                // DBInstanceID and index 1 is IncludeDeleted, matching the order
                                // of the CreateParameter calls.
                                cmd.Prepare();
                                ((IDataParameter)cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                ((IDataParameter)cmd.Parameters[1]).Value = includeDeleted ? 1 : 0;
                                using (var reader = cmd.ExecuteReader())
                                {
                                    // Each row becomes one IUser, added in the order the procedure
                                    // returns the rows.
                                    while (reader.Read())
                                    {
                                        var uid = (Guid)reader["UserID"];
                                        // A NULL UserType column maps to UserType.Operator; any
                                        // other value goes through UserType.ParseFrom.
                                        var type = reader["UserType"] is System.DBNull ? UserType.Operator : UserType.ParseFrom((string)reader["UserType"]);
                                        // These columns are cast straight to string, and DBNull is
                                        // not a string, so a NULL in any of them throws
                                        // InvalidCastException. Only UserType is checked for
                                        // DBNull.
                                        var firstName = (string)reader["FirstName"];
                                        var lastName = (string)reader["LastName"];
                                        var phone = (string)reader["Phone"];
                                        var email = (string)reader["Email"];
                                        var address = (string)reader["Address"];
                                        var addrLine2 = (string)reader["AddressLine2"];
                                        var city = (string)reader["City"];
                                        var state = (string)reader["State"];
                                        var zip = (string)reader["Zip"];
                                        var country = (string)reader["Country"];

                                        // The six address columns are passed in the order Address,
                                        // AddressLine2, City, State, Zip, Country.
                                        var physicalAddr = new BasicPhysicalAddress(address, addrLine2, city, state, zip, country);

                                        // GetUserTimingInfo reads from the reader's current row,
                                        // so it must be called before the next reader.Read moves
                                        // on.
                                        UserTimingInfo info = GetUserTimingInfo(reader);

                                        IUser user = null;
                                        // GlobalAdmin, LocalAdmin and Supervisor each have their
                                        // own factory method. Every other type value goes to
                                        // CreateUser.
                                        if (type == UserType.GlobalAdmin)
                                        {
                                            user = UserFactory
                                                .CreateGlobalAdmin(uid, firstName, lastName, physicalAddr, email, phone, info);
                                        }
                                        else if (type == UserType.LocalAdmin)
                                        {
                                            user = UserFactory
                                                .CreateLocalAdmin(uid, firstName, lastName, physicalAddr, email, phone, info);
                                        }
                                        else if (type == UserType.Supervisor)
                                        {
                                            user = UserFactory
                                                .CreateSupervisor(uid, firstName, lastName, physicalAddr, email, phone, info);
                                        }
                                        else
                                        {
                                            user = UserFactory
                                                .CreateUser(uid, firstName, lastName, physicalAddr, email, phone, info);
                                        }

                                        // TimeDeletedUTC is converted with DateTimeOffset.MinValue
                                        // as the fallback. If the conversion yields MinValue, the
                                        // user stays undeleted. Otherwise MarkUserDeleted's return
                                        // value replaces the user before it is added to the list.
                                        int timeDeletedUTC = Convert.ToInt32(reader["TimeDeletedUTC"]);
                                        DateTimeOffset deletedTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeDeletedUTC, DateTimeOffset.MinValue);
                                        if (deletedTime != DateTimeOffset.MinValue)
                                        {
                                            user = UserFactory.MarkUserDeleted(user, deletedTime);
                                        }

                                        users.Add(user);
                                    }
                                }

                                conn.Close();
                            }
                            // Breaks out of the retry loop after one pass with the lock, even if
                            // the connection did not open.
                            break;
                        }
                    }
                    else
                    {
                        // A timed-out wait spins and logs, then the loop condition allows up to
                        // three attempts in total.
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!");
                    }

                } while (!hasLock && ++lockAttempts < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (hasLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            // An empty list can mean no matching users, an unopened connection or a lock failure;
            // only the log tells them apart.
            return users;
        }

        /// <summary>
        /// Loads one user by ID through TT_AT_getUser and builds it the same way GetUsers builds
        /// each row. Returns null when no row matches, when the connection does not open, or when
        /// the lock is never acquired.
        /// </summary>
        public IUser GetUser(IComparable userID)
        {
            // userID is formatted into the log message before initialization or locking.
            LogMessageVerbose("Getting information about user with ID: {0}", userID);

            EnsureInitialized();

            IUser user = null;
            bool hasLock = false;
            int lockAttempts = 0;

            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasLock = true;

                        using (var conn = GetDBConnection())
                        using (var cmd = conn.CreateCommand())
                        {
                            cmd.CommandType = CommandType.StoredProcedure;

                            conn.Open();
                            if (conn.State == ConnectionState.Open)
                            {
                                cmd.CommandText = "TT_AT_getUser";

                                // DBInstanceID
                                CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);

                                //UserID
                                CreateParameter(cmd, "UserID", DbType.Guid, false);

                                // userID is typed IComparable but is put straight into a
                                // Guid-typed parameter, so the caller must pass a value the data
                                // provider accepts as a Guid.
                                cmd.Prepare();
                                ((IDataParameter)cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();                                
                                ((IDataParameter)cmd.Parameters[1]).Value = userID;
                                using (var reader = cmd.ExecuteReader())
                                {
                                    // Only the first row is used; any further rows are never read.
                                    if (reader.Read())
                                    {
                                        var uid         = (Guid)reader["UserID"];
                                        // A NULL type column maps to UserType.Operator, which then
                                        // reaches the final CreateUser branch unless it equals one
                                        // of the three compared types.
                                        var type        = reader["UserType"] is System.DBNull ? UserType.Operator : UserType.ParseFrom((string)reader["UserType"]);
                                        var firstName   = (string)reader["FirstName"];
                                        var lastName    = (string)reader["LastName"];
                                        var phone       = (string)reader["Phone"];
                                        var email       = (string)reader["Email"];
                                        var address     = (string)reader["Address"];
                                        var addrLine2   = (string)reader["AddressLine2"];
                                        var city        = (string)reader["City"];
                                        var state       = (string)reader["State"];
                                        var zip         = (string)reader["Zip"];
                                        var country     = (string)reader["Country"];

                                        var physicalAddr = new BasicPhysicalAddress(address, addrLine2, city, state, zip, country);

                                        // Read from the row here but applied only after the
                                        // factory has created the instance that will be marked.
                                        int timeDeletedUTC = Convert.ToInt32(reader["TimeDeletedUTC"]);

                                        UserTimingInfo info = GetUserTimingInfo(reader);

                                        if (type == UserType.GlobalAdmin)
                                        {
                                            user = UserFactory
                                                .CreateGlobalAdmin(uid, firstName, lastName, physicalAddr, email, phone, info);
                                        }
                                        else if (type == UserType.LocalAdmin)
                                        {
                                            user = UserFactory
                                                .CreateLocalAdmin(uid, firstName, lastName, physicalAddr, email, phone, info);
                                        }
                                        else if (type == UserType.Supervisor)
                                        {
                                            user = UserFactory
                                                .CreateSupervisor(uid, firstName, lastName, physicalAddr, email, phone, info);
                                        }
                                        else
                                        {
                                            user = UserFactory
                                                .CreateUser(uid, firstName, lastName, physicalAddr, email, phone, info);
                                        }

                                        // When the conversion yields anything but MinValue, the
                                        // returned user is the deleted-marked instance from
                                        // MarkUserDeleted.
                                        DateTimeOffset deletedTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeDeletedUTC, DateTimeOffset.MinValue);
                                        if (deletedTime != DateTimeOffset.MinValue)
                                        {
                                            user = UserFactory.MarkUserDeleted(user, deletedTime);
                                        }
                                    }
                                }

                                conn.Close();
                            }
                            break;
                        }
                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!");
                    }

                } while (!hasLock && ++lockAttempts < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (hasLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            // Null here covers both a missing user and a failed lock or connection.
            return user;
        }

        /// <summary>
        /// Writes the user's names, address, contact details and update time through
        /// TT_AT_updateUser and returns the same instance it was given; nothing is read back. A
        /// null user, FirstName, LastName or Address throws NullReferenceException. A user that
        /// does not implement IDBInstanceObject throws InvalidCastException when the first
        /// parameter is filled.
        /// </summary>
        public IUser UpdateUser(IUser updatedUser)
        {
            LogMessageVerbose("Updating information about user with ID: {0}", updatedUser.UserID);

            // Called after the log line, which already dereferences updatedUser.
            EnsureInitialized();

            bool hasLock = false;
            int lockAttempts = 0;

            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasLock = true;

                        using (var conn = GetDBConnection())
                        {
                            conn.Open();

                            // When the connection does not open, nothing is written, and the
                            // caller still gets updatedUser back as if the update had run.
                            if (conn.State == ConnectionState.Open)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_updateUser";

                                    // DBInstanceID
                                    CreateParameter(cmd, "DBInstanceID",       DbType.Guid, false);

                                    // UserID
                                    CreateParameter(cmd, "UserID",             DbType.Guid, false);

                                    // NameInvariant 
                                    CreateParameter(cmd, "NameInvariant",      DbType.String, false, 512);

                                    // FirstName
                                    CreateParameter(cmd, "FirstName",          DbType.String, false, 256);

                                    // LastName
                                    CreateParameter(cmd, "LastName",           DbType.String, false, 256);

                                    // Address
                                    CreateParameter(cmd, "Address",            DbType.String, true, 256);

                                    // AddressLine2
                                    CreateParameter(cmd, "AddressLine2",       DbType.String, true, 256);

                                    // City
                                    CreateParameter(cmd, "City",               DbType.String, true, 128);

                                    // State
                                    CreateParameter(cmd, "State",              DbType.String, true, 128);

                                    // Zip
                                    CreateParameter(cmd, "Zip",               DbType.String, true, 64);

                                    // Country
                                    CreateParameter(cmd, "Country",            DbType.String, true, 128);

                                    // Phone
                                    CreateParameter(cmd, "Phone",              DbType.String, false, 64);

                                    // Email
                                    CreateParameter(cmd, "Email",              DbType.String, false, 512);

                                    //TimeLastUpdated
                                    CreateParameter(cmd, "TimeLastUpdated",     DbType.Int32, false);

                                    // Parameters are filled by index 0 to 13 after Prepare, so any
                                    // new parameter means renumbering every assignment below.
                                    // NameInvariant is the first and last name lowercased and
                                    // joined with a dot: Anna and Berg give anna.berg. Null
                                    // address fields and a null phone become empty strings, and
                                    // the email is lowercased and trimmed, or empty when null.
                                    cmd.Prepare();

                                    ((IDataParameter)cmd.Parameters[0]).Value = ((IDBInstanceObject)updatedUser).DBInstanceID;
                                    ((IDataParameter)cmd.Parameters[1]).Value = updatedUser.UniqueId;
                                    ((IDataParameter)cmd.Parameters[2]).Value = updatedUser.FirstName.ToLowerInvariant() + @"." + updatedUser.LastName.ToLowerInvariant();
                                    ((IDataParameter)cmd.Parameters[3]).Value = updatedUser.FirstName;
                                    ((IDataParameter)cmd.Parameters[4]).Value = updatedUser.LastName;
                                    ((IDataParameter)cmd.Parameters[5]).Value = updatedUser.Address.Street ?? "";
                                    ((IDataParameter)cmd.Parameters[6]).Value = updatedUser.Address.AddressLine2 ?? "";
                                    ((IDataParameter)cmd.Parameters[7]).Value = updatedUser.Address.City ?? "";
                                    ((IDataParameter)cmd.Parameters[8]).Value = updatedUser.Address.State ?? "";
                                    ((IDataParameter)cmd.Parameters[9]).Value = updatedUser.Address.ZipCode ?? "";
                                    ((IDataParameter)cmd.Parameters[10]).Value = updatedUser.Address.Country ?? "";
                                    ((IDataParameter)cmd.Parameters[11]).Value = updatedUser.GetPrimaryPhoneNumber() ?? "";
                                    ((IDataParameter)cmd.Parameters[12]).Value = (updatedUser.GetPrimaryEmailAddress() ?? "").ToLowerInvariant().Trim();
                                    // A concrete User supplies its own TimingInfo.TimeUpdated; any
                                    // other IUser is stamped with the current local time. Both go
                                    // through ConvertToSeconds2KUTC.
                                    if (updatedUser is User)
                                    {
                                        ((IDataParameter)cmd.Parameters[13]).Value = TimeProvider.ConvertToSeconds2KUTC(((User)updatedUser).TimingInfo.TimeUpdated);
                                    }
                                    else
                                    {
                                        ((IDataParameter)cmd.Parameters[13]).Value = TimeProvider.ConvertToSeconds2KUTC(TimeProvider.GetLocalTime());
                                    }

                                    // Makes sure the user is resurrected.
                                    UserFactory.MarkUserDeleted(updatedUser, DateTimeOffset.MinValue);

                                    // The affected-row count is not checked, so an update that
                                    // matches no row is not reported to the caller.
                                    cmd.ExecuteNonQuery();
                                }

                                conn.Close();
                            }
                        }
                        // This break is outside the connection's using block, so the connection is
                        // disposed before the loop exits.
                        break;
                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!");
                    }

                } while (!hasLock && ++lockAttempts < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (hasLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            // The result is the caller's own object, not a copy reloaded from the database.
            return updatedUser;
        }

        /// <summary>
        /// Sends the new type name and the current time to TT_AT_changeUserType and builds a new
        /// IUser from the row it returns, using the same mapping as GetUser. The type on the result
        /// is what the database returns, not newType. Returns null when no row comes back, when the
        /// connection does not open, or when the lock is never acquired.
        /// </summary>
        public IUser ChangeUserType(IUser user, UserType newType)
        {
            // user.UserID is dereferenced here, so a null user throws before any lock is taken.
            LogMessageVerbose("Changing the type for user ID: {0} to {1}", user.UserID, newType);

            // Stays null unless the procedure returns a row.
            IUser updatedUser = null;

            EnsureInitialized();

            bool hasLock = false;
            int lockAttempts = 0;

            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasLock = true;

                        using (var conn = GetDBConnection())
                        {
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_changeUserType";

                                    // DBInstanceID
                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);

                                    // UserID
                                    CreateParameter(cmd, "UserID", DbType.Guid, false);

                                    // UserType
                                    CreateParameter(cmd, "UserType", DbType.String, false, 128);

                                    // TimeWhenChangedUTC
                                    CreateParameter(cmd, "TimeWhenChangedUTC", DbType.Int32, false);

                                    // Index 2 gets newType's ToString text and index 3 gets the
                                    // current local time, whatever timing values the user object
                                    // holds. Index 1 is user.UniqueId.
                                    cmd.Prepare();

                                    ((IDataParameter)cmd.Parameters[0]).Value = ((IDBInstanceObject)user).DBInstanceID;
                                    ((IDataParameter)cmd.Parameters[1]).Value = user.UniqueId;
                                    ((IDataParameter)cmd.Parameters[2]).Value = newType.ToString();
                                    ((IDataParameter)cmd.Parameters[3]).Value = TimeProvider.ConvertToSeconds2KUTC(TimeProvider.GetLocalTime());

                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        if (reader.Read())
                                        {
                                            var uid = (Guid)reader["UserID"];
                                            // The returned type is parsed again, with NULL mapping
                                            // to Operator, so the log line below shows the type
                                            // the database holds after the change.
                                            var type = reader["UserType"] is System.DBNull ? UserType.Operator : UserType.ParseFrom((string)reader["UserType"]);

                                            LogMessageVerbose("The user with ID: {0} was changed to {1}", user.UserID, type);

                                            var firstName = (string)reader["FirstName"];
                                            var lastName = (string)reader["LastName"];
                                            var phone = (string)reader["Phone"];
                                            var email = (string)reader["Email"];
                                            var address = (string)reader["Address"];
                                            var addrLine2 = (string)reader["AddressLine2"];
                                            var city = (string)reader["City"];
                                            var state = (string)reader["State"];
                                            var zip = (string)reader["Zip"];
                                            var country = (string)reader["Country"];

                                            var physicalAddr = new BasicPhysicalAddress(address, addrLine2, city, state, zip, country);

                                            // Taken from the same row, so a user who was deleted
                                            // before the type change comes back still marked
                                            // deleted.
                                            var timeDeletedUTC = Convert.ToInt32(reader["TimeDeletedUTC"]);

                                            UserTimingInfo info = GetUserTimingInfo(reader);

                                            // Uses the same type-to-factory choice as GetUsers and
                                            // GetUser, so a new user type has to be added in all
                                            // three places.
                                            if (type == UserType.GlobalAdmin)
                                            {
                                                updatedUser = UserFactory
                                                    .CreateGlobalAdmin(uid, firstName, lastName, physicalAddr, email, phone, info);
                                            }
                                            else if (type == UserType.LocalAdmin)
                                            {
                                                updatedUser = UserFactory
                                                    .CreateLocalAdmin(uid, firstName, lastName, physicalAddr, email, phone, info);
                                            }
                                            else if (type == UserType.Supervisor)
                                            {
                                                updatedUser = UserFactory
                                                    .CreateSupervisor(uid, firstName, lastName, physicalAddr, email, phone, info);
                                            }
                                            else
                                            {
                                                updatedUser = UserFactory
                                                    .CreateUser(uid, firstName, lastName, physicalAddr, email, phone, info);
                                            }

                                            DateTimeOffset deletedTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeDeletedUTC, DateTimeOffset.MinValue);
                                            if (deletedTime != DateTimeOffset.MinValue)
                                            {
                                                updatedUser = UserFactory.MarkUserDeleted(updatedUser, deletedTime);
                                            }
                                        }
                                        else
                                        {
                                            // No row is taken as no change, and the method then
                                            // returns null.
                                            LogMessageVerbose("The user with ID: {0} was NOT changed!", user.UserID);
                                        }
                                    }
                                }

                                conn.Close();
                            }
                        }
                        break;
                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!");
                    }

                } while (!hasLock && ++lockAttempts < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (hasLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            return updatedUser;
        }

        /// <summary>
        /// Builds one Privilege value by combining every privilege string returned by
        /// TT_AT_getUserPrivileges with bitwise OR. Returns Privilege.NONE when there are no rows,
        /// when the connection does not open, or when the lock cannot be taken.
        /// </summary>
        public Privilege GetUserPrivileges(IUser user)
        {
            EnsureInitialized();

            // The starting value for the OR below, and also the result on every failure path.
            Privilege priv = Privilege.NONE;
            bool hasLock = false;
            int lockAttempts = 0;

            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasLock = true;

                        using (var conn = GetDBConnection())
                        {
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_getUserPrivileges";

                                    // DBInstanceID
                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);

                                    // UserID
                                    CreateParameter(cmd, "UserID", DbType.Guid, false);

                                    cmd.Prepare();

                                    // A user that carries its own database instance ID uses it;
                                    // otherwise the current DatabaseInstanceIDProvider ID is sent.
                                    // Index 1 is then filled from user.UniqueId.
                                    if (user is IDBInstanceObject)
                                    {
                                        ((IDataParameter)cmd.Parameters[0]).Value = ((IDBInstanceObject)user).DBInstanceID;
                                    }
                                    else
                                    {
                                        ((IDataParameter)cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                    }

                                    ((IDataParameter)cmd.Parameters[1]).Value = user.UniqueId;

                                    using (var reader = cmd.ExecuteReader())
                                    {
                                        // Each row's first column is cast to string and parsed.
                                        // For example, rows that parse to privileges A and B give
                                        // A | B. A NULL in that column throws
                                        // InvalidCastException, since DBNull is not a string.
                                        while (reader.Read())
                                        {
                                            string single = (string)reader[0];

                                            priv |= Privilege.Parse(single);
                                        }
                                    }
                                }

                                conn.Close();
                            }
                        }

                        break;
                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!");
                    }

                } while (!hasLock && ++lockAttempts < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (hasLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }

            // NONE here looks the same to callers whether the user has no privileges or the lock
            // or connection failed.
            return priv;
        }

        /// <summary>
        /// Runs TT_AT_clearUserPrivileges for the user and sends a privileges update time. Nothing
        /// is read back and nothing is returned, so a lock failure or an unopened connection shows
        /// up only in the log.
        /// </summary>
        public void ClearUserPrivileges(IUser user)
        {
            EnsureInitialized();

            bool hasLock = false;
            int lockAttempts = 0;

            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasLock = true;

                        using (var conn = GetDBConnection())
                        {
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_clearUserPrivileges";

                                    // DBInstanceID
                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);

                                    // UserID
                                    CreateParameter(cmd, "UserID", DbType.Guid, false);

                                    // TimeUpdated
                                    CreateParameter(cmd, "TimeUpdated", DbType.Int32, false);

                                    cmd.Prepare();

                                    // Uses the same database instance fallback as
                                    // GetUserPrivileges: the user's own DBInstanceID if it has
                                    // one, otherwise the provider's current ID.
                                    if (user is IDBInstanceObject)
                                    {
                                        ((IDataParameter)cmd.Parameters[0]).Value = ((IDBInstanceObject)user).DBInstanceID;
                                    }
                                    else
                                    {
                                        ((IDataParameter)cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
                                    }

                                    ((IDataParameter)cmd.Parameters[1]).Value = user.UserID;

                                    // The user ID comes from user.UserID. The time is
                                    // TimingInfo.TimeUpdatedPrivileges for a concrete User, or the
                                    // current local time for any other IUser.
                                    if (user is User)
                                    {
                                        ((IDataParameter)cmd.Parameters[2]).Value = TimeProvider.ConvertToSeconds2KUTC(((User)user).TimingInfo.TimeUpdatedPrivileges);
                                    }
                                    else
                                    {
                                        ((IDataParameter)cmd.Parameters[2]).Value = TimeProvider.ConvertToSeconds2KUTC(TimeProvider.GetLocalTime());
                                    }

                                    // The affected-row count is ignored, so clearing a user with
                                    // no privileges completes silently.
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        // The connection is disposed when its using block ends, just before this
                        // break.
                        break;
                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!");
                    }

                } while (!hasLock && ++lockAttempts < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                if (hasLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }
        }

        /// <summary>
        /// Calls TT_AT_removeUserInternalAuthCredentials for the user under the database instance
        /// given in dbInstance, which is sent exactly as passed, not taken from the user or the
        /// provider. Nothing is returned and no outcome is reported; a lock failure is only logged.
        /// </summary>
        public void RemoteUserAuthCredentials(Guid dbInstance, IUser user)
        {
            EnsureInitialized();

            bool hasLock = false;
            int lockAttempts = 0;

            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        hasLock = true;

                        using (var conn = GetDBConnection())
                        {
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                using (var cmd = conn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_removeUserInternalAuthCredentials";

                                    // DBInstanceID
                                    CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);

                                    // UserID
                                    CreateParameter(cmd, "UserID", DbType.Guid, false);

                                    // Index 0 is dbInstance and index 1 is user.UserID, in the
                                    // order the parameters were created.
                                    cmd.Prepare();

                                    ((IDataParameter)cmd.Parameters[0]).Value = dbInstance;
                                    ((IDataParameter)cmd.Parameters[1]).Value = user.UserID;

                                    // A null user throws NullReferenceException when index 1 is
                                    // set, after the lock is held. The finally block still
                                    // releases the monitor and the exception reaches the caller.
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }

                        break;
                    }
                    else
                    {
                        // The same spin-and-retry step as every other method here, allowing at
                        // most three lock attempts.
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!");
                    }

                } while (!hasLock && ++lockAttempts < 3);
            }
            catch
            {
                throw;
            }
            finally
            {
                // The lock is released on every path where it was taken, including when the
                // procedure call throws.
                if (hasLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }
        }

        #endregion Users Implementation
    }
}
