/*
 * Implements the user and authentication operations of MockDB by calling stored procedures over a
 * connection from GetDBConnection. Every method first calls EnsureInitialized, then runs the same
 * loop: it tries to take the shared _SYNC_OBJ monitor up to three times and does its database work
 * only while holding it. Calls that return data build the result from the first result row. When
 * no row comes back, or the lock is never taken, they fall back to the value set before the loop.
 * Each command's parameters are created in a fixed order and then filled by index, so the two
 * lists must be kept in step.
 */
using System;
using System.Data;
using System.Threading;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
	/// <summary>
	/// Implementation of IDB that exists only in memory for use in quick testing.
	/// Data is lost as soon as application quits.
	/// </summary>
	internal partial class MockDB
	{
		#region INTERFACE METHODS

		/// <summary>
		/// Replaces a user's stored privileges in two steps on one connection. The first procedure
		/// clears the existing rows and the second adds one row per privilege, so the stored set
		/// ends up matching updatedUser.Privileges. The same object is returned unchanged.
		/// </summary>
		public IUser UpdateUserPrivileges(IUser updatedUser)
		{
			EnsureInitialized();

			// hasWriteLock both ends the retry loop and tells the finally block whether
			// Monitor.Exit is owed. Once the lock is taken, the loop stops after that single pass
			// whatever the database work did.
			bool hasWriteLock = false;
			var retryLimit = 3;
			var retryCount = 0;
			try
			{
				do
				{
					// Each failed TryEnter waits _SYNC_WAIT_TIME, spins, logs and tries again.
					// With retryLimit 3, a caller that never gets the lock makes three attempts
					// and then falls through with no database work done.
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						hasWriteLock = true;
						using (var conn = GetDBConnection())
						{
							conn.Open();
							if (conn.State == ConnectionState.Open)
							{
								// Clear the user's existing privileges
								using (var cmd = conn.CreateCommand())
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.CommandText = "TT_AT_clearUserPrivileges";

									// Parameters are addressed by position below, so index 0 is
									// DBInstanceID, 1 is UserID and 2 is TimeUpdated. Reordering
									// these calls would send values to the wrong parameters.
									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "UserID", DbType.Guid, false);
									CreateParameter(cmd, "TimeUpdated", DbType.Int32, false);
									cmd.Prepare();

									// Users that carry their own database instance ID use it. Any
									// other IUser is written under the ID from
									// DatabaseInstanceIDProvider.Current.
									if (updatedUser is IDBInstanceObject)
										(cmd.Parameters[0] as IDataParameter).Value = (updatedUser as IDBInstanceObject).DBInstanceID;
									else
										(cmd.Parameters[0] as IDataParameter).Value = DatabaseInstanceIDProvider.Current.GetID();

									(cmd.Parameters[1] as IDataParameter).Value = updatedUser.UserID;

									// Only a concrete User carries TimeUpdatedPrivileges. Any
									// other implementation is stamped with the current local time,
									// converted to the same Int32 seconds form.
									if (updatedUser is User)
										(cmd.Parameters[2] as IDataParameter).Value = TimeProvider.ConvertToSeconds2KUTC((updatedUser as User).TimingInfo.TimeUpdatedPrivileges);
									else
										(cmd.Parameters[2] as IDataParameter).Value = TimeProvider.ConvertToSeconds2KUTC(TimeProvider.GetLocalTime());

									cmd.ExecuteNonQuery();
								}

								// Add each privilege as its own record
								using (var cmd2 = conn.CreateCommand())
								{
									cmd2.CommandType = CommandType.StoredProcedure;
									cmd2.CommandText = "TT_AT_setUserPrivilege";

									// Here the index order is DBInstanceID 0, UserID 1,
									// PrivilegeID 2, TimeUpdated 3. The loop below changes only
									// index 2 between executions.
									CreateParameter(cmd2, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd2, "UserID", DbType.Guid, false);
									CreateParameter(cmd2, "PrivilegeID", DbType.String, false, 128);
									CreateParameter(cmd2, "TimeUpdated", DbType.Int32, false);
									cmd2.Prepare();

									if (updatedUser is IDBInstanceObject)
										(cmd2.Parameters[0] as IDataParameter).Value = (updatedUser as IDBInstanceObject).DBInstanceID;
									else
										(cmd2.Parameters[0] as IDataParameter).Value = DatabaseInstanceIDProvider.Current.GetID();

									(cmd2.Parameters[1] as IDataParameter).Value = updatedUser.UniqueId;

									if (updatedUser is User)
										(cmd2.Parameters[3] as IDataParameter).Value = TimeProvider.ConvertToSeconds2KUTC((updatedUser as User).TimingInfo.TimeUpdatedPrivileges);
									else
										(cmd2.Parameters[3] as IDataParameter).Value = TimeProvider.ConvertToSeconds2KUTC(TimeProvider.GetLocalTime());

									// The prepared command is reused for every privilege, with
									// only PrivilegeID changing per call. NONE is skipped, so a
									// user whose privileges enumerate to NONE alone is left with
									// no rows after the clear.
									foreach (Privilege pr in Privilege.Enumerate(updatedUser.Privileges))
									{
										if (pr != Privilege.NONE)
										{
											(cmd2.Parameters[2] as IDataParameter).Value = pr.ToString();
											cmd2.ExecuteNonQuery();
										}
									}
								}

								conn.Close();
							}
						}
					}
					else
					{
						// Reached only when TryEnter timed out. The spin adds a short pause before
						// the next attempt, and the log call records each failed attempt
						// separately from the final failure logged in finally.
						Thread.SpinWait(_SPIN_WAIT_TIME);
						LogFailure("Lock contention detected - potential deadlock!", false);
					}
					// The counter rises on both paths, but after a successful pass hasWriteLock
					// already ends the loop.
					retryCount++;
				} while (!hasWriteLock && retryCount < retryLimit);
			}
			catch
			{
				throw;
			}
			finally
			{
				// Exit is called only when the monitor was actually entered. An exception from the
				// database work still passes through here and releases the lock before it
				// propagates.
				if (hasWriteLock)
					Monitor.Exit(_SYNC_OBJ);
				else LogFailure("Unable to acquire lock!", true);
			}

			// The returned object is the one passed in. Nothing read back from the database
			// changes it.
			return updatedUser;
		}

		/// <summary>
		/// Looks up the password hashing settings for a username within the given database
		/// instance. It returns null if no row matches or the lock could not be taken.
		/// </summary>
		public IAuthOptions GetAuthenticationParams(string username, Guid dbInstanceID)
		{
			EnsureInitialized();

			bool hasLock = false;
			var retryLimit = 3;
			var retryCount = 0;
			try
			{
				do
				{
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						hasLock = true;
						using (var conn = GetDBConnection())
						{
							using (var cmd = conn.CreateCommand())
							{
								cmd.CommandType = CommandType.StoredProcedure;
								conn.Open();
								if (conn.State == ConnectionState.Open)
								{
									// Parameter index 0 is DBInstanceID and index 1 is Username,
									// matching the order of the two CreateParameter calls.
									cmd.CommandText = "TT_AT_getAuthenticationParamsByUsername";
									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "Username", DbType.String, false, 128);
									cmd.Prepare();
									(cmd.Parameters[0] as IDataParameter).Value = dbInstanceID;
									(cmd.Parameters[1] as IDataParameter).Value = username;

									using (var res = cmd.ExecuteReader())
									{
										// Returning from inside the using blocks skips conn.Close,
										// but disposal still runs and the finally block still
										// releases the monitor.
										if (res.Read())
										{
											// Missing columns fall back to defaults: an empty hash
											// mode, 1 iteration and an empty salt array. A
											// PasswordChangeRequired value of 2 becomes true, just
											// as 1 does, because any value above zero counts.
											var pwdHashMode = (res["PasswordHashMode"] is DBNull) ? "" : (string)res["PasswordHashMode"];
											var pwdHashIterations = (res["PasswordHashIterations"] is DBNull) ? 1 : Convert.ToInt32(res["PasswordHashIterations"]);
											var pwdHashSalt = (res["PasswordSalt"] is DBNull || res["PasswordSalt"] == null) ? new byte[0] : (byte[])res["PasswordSalt"];
											var pwdChangeRequired = Convert.ToInt32(res["PasswordChangeRequired"]) > 0;
											return new AuthOptions(username, pwdHashIterations, pwdHashMode, pwdHashSalt, pwdChangeRequired);
										}
									}
									conn.Close();
								}
							}
						}
					}
					else
					{
						Thread.SpinWait(_SPIN_WAIT_TIME);
						LogFailure("Lock contention detected - potential deadlock!", false);
					}
					retryCount++;
				} while (!hasLock && retryCount < retryLimit);
			}
			catch
			{
				throw;
			}
			finally
			{
				if (hasLock) Monitor.Exit(_SYNC_OBJ);
				else LogFailure("Unable to acquire lock!", true);
			}

			return null;
		}

		/// <summary>
		/// Same lookup as the username overload, but keyed by the user's ID. The username is taken
		/// from the row rather than from the caller. The user is cast to IDBInstanceObject with no
		/// fallback to DatabaseInstanceIDProvider.
		/// </summary>
		public IAuthOptions GetAuthenticationParams(IUser user)
		{
			EnsureInitialized();

			bool hasLock = false;
			var retryLimit = 3;
			var retryCount = 0;
			try
			{
				do
				{
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						hasLock = true;
						using (var conn = GetDBConnection())
						{
							using (var cmd = conn.CreateCommand())
							{
								cmd.CommandType = CommandType.StoredProcedure;
								conn.Open();
								if (conn.State == ConnectionState.Open)
								{
									cmd.CommandText = "TT_AT_getAuthenticationParamsByUserID";
									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "UserID", DbType.Guid, false);
									cmd.Prepare();
									(cmd.Parameters[0] as IDataParameter).Value = (user as IDBInstanceObject).DBInstanceID;
									(cmd.Parameters[1] as IDataParameter).Value = user.UserID;

									using (var res = cmd.ExecuteReader())
									{
										if (res.Read())
										{
											// The username column is cast directly, unlike the
											// other columns, which are checked for DBNull first.
											var username = (string)res["username"];
											var pwdHashMode = (res["PasswordHashMode"] is DBNull) ? "" : (string)res["PasswordHashMode"];
											var pwdHashIterations = (res["PasswordHashIterations"] is DBNull) ? 1 : Convert.ToInt32(res["PasswordHashIterations"]);
											var pwdHashSalt = (res["PasswordSalt"] is DBNull || res["PasswordSalt"] == null) ? new byte[0] : (byte[])res["PasswordSalt"];
											var pwdChangeRequired = Convert.ToInt32(res["PasswordChangeRequired"]) > 0;
											return new AuthOptions(username, pwdHashIterations, pwdHashMode, pwdHashSalt, pwdChangeRequired);
										}
									}
									conn.Close();
								}
							}
						}
					}
					else
					{
						Thread.SpinWait(_SPIN_WAIT_TIME);
						LogFailure("Lock contention detected - potential deadlock!", false);
					}
					retryCount++;
				} while (!hasLock && retryCount < retryLimit);
			}
			catch
			{
				throw;
			}
			finally
			{
				if (hasLock) Monitor.Exit(_SYNC_OBJ);
				else LogFailure("Unable to acquire lock!", true);
			}

			return null;
		}

		/// <summary>
		/// Asks the database which user matches the username and password hash in the current
		/// instance. The result is Guid.Empty when no row is returned or the lock was never
		/// acquired.
		/// </summary>
		public IComparable GetAuthenticatedUserID(string username, byte[] passwordHash)
		{
			EnsureInitialized();

			var userId = Guid.Empty;
			bool hasLock = false;
			var retryLimit = 3;
			var retryCount = 0;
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
									cmd.CommandText = "TT_AT_getAuthenticatedUserID";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "Username", DbType.String, false, 128);
									// The binary parameter size follows the hash length. A null
									// hash is declared with size 1 and sent as DBNull.Value, so
									// the procedure still runs.
									CreateParameter(cmd, "PasswordHash", DbType.Binary, false, (passwordHash != null) ? passwordHash.Length : 1);
									cmd.Prepare();
									(cmd.Parameters[0] as IDataParameter).Value = DatabaseInstanceIDProvider.Current.GetID();
									(cmd.Parameters[1] as IDataParameter).Value = username;
									(cmd.Parameters[2] as IDataParameter).Value = (passwordHash != null) ? passwordHash : DBNull.Value;

									using (var res = cmd.ExecuteReader())
									{
										if (res.Read())
										{
											// Only the first row is read. The UserID column is
											// cast straight to Guid.
											userId = (Guid)res["UserID"];
										}
									}
								}
								conn.Close();
							}
						}
					}
					else
					{
						Thread.SpinWait(_SPIN_WAIT_TIME);
						LogFailure("Lock contention detected - potential deadlock!", false);
					}
					retryCount++;
				} while (!hasLock && retryCount < retryLimit);
			}
			catch
			{
				throw;
			}
			finally
			{
				if (hasLock)
					Monitor.Exit(_SYNC_OBJ);
				else LogFailure("Unable to acquire lock!", true);
			}

			return userId;
		}

		/// <summary>
		/// Writes a new password hash and the hashing settings from authOpt for the user, and
		/// returns nothing. The procedure name says it also clears tokens, but that work happens
		/// inside the procedure.
		/// </summary>
		public void ChangePasswordAndClearTokens(IUser authenticatedUser, byte[] passwordHash, IAuthOptions authOpt)
		{
			EnsureInitialized();

			bool hasLock = false;
			var retryLimit = 3;
			var retryCount = 0;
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
									cmd.CommandText = "TT_AT_changePasswordAndClearTokens";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "UserID", DbType.Guid, false);
									CreateParameter(cmd, "Username", DbType.String, false, 128);
									// The sizes of the two binary parameters come from
									// passwordHash.Length and authOpt.PasswordHashSalt.Length, so
									// both must be non-null before the command is built.
									CreateParameter(cmd, "PasswordHash", DbType.Binary, false, passwordHash.Length);
									CreateParameter(cmd, "PasswordHashMode", DbType.String, false, 128);
									CreateParameter(cmd, "PasswordHashIterations", DbType.Int32, false);
									CreateParameter(cmd, "PasswordSalt", DbType.Binary, false, authOpt.PasswordHashSalt.Length);
									CreateParameter(cmd, "PasswordChangeRequired", DbType.Int32, false);
									cmd.Prepare();
									(cmd.Parameters[0] as IDataParameter).Value = (authenticatedUser as IDBInstanceObject).DBInstanceID;
									(cmd.Parameters[1] as IDataParameter).Value = authenticatedUser.UserID;
									(cmd.Parameters[2] as IDataParameter).Value = authOpt.Username;
									(cmd.Parameters[3] as IDataParameter).Value = passwordHash;
									(cmd.Parameters[4] as IDataParameter).Value = authOpt.PasswordHashMode;
									(cmd.Parameters[5] as IDataParameter).Value = authOpt.PasswordHashIterations;
									(cmd.Parameters[6] as IDataParameter).Value = authOpt.PasswordHashSalt;
									(cmd.Parameters[7] as IDataParameter).Value = (authOpt.PasswordChangeRequired) ? 1 : 0;

									cmd.ExecuteNonQuery();
								}
								conn.Close();
							}
						}
					}
					else
					{
						Thread.SpinWait(_SPIN_WAIT_TIME);
						LogFailure("Lock contention detected - potential deadlock!", false);
					}
					retryCount++;
				} while (!hasLock && retryCount < retryLimit);
			}
			catch
			{
				throw;
			}
			finally
			{
				if (hasLock)
					Monitor.Exit(_SYNC_OBJ);
				else LogFailure("Unable to acquire lock!", true);
			}
		}

		/// <summary>
		/// Stores the first set of internal login credentials for a user, using the same eight
		/// parameters as ChangePasswordAndClearTokens.
		/// </summary>
		public void CreateUserInternalAuthParams(IUser user, byte[] passwordHash, IAuthOptions authOpt)
		{
			EnsureInitialized();

			// Both null checks happen before the lock is requested, so a bad call never blocks or
			// retries.
			if (authOpt == null || passwordHash == null) throw new ArgumentNullException();

			bool hasLock = false;
			var retryLimit = 3;
			var retryCount = 0;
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
								// The current provider ID is the default. A user that implements
								// IDBInstanceObject overrides it with its own instance ID.
								var dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();
								if (user is IDBInstanceObject)
									dbInstanceID = (user as IDBInstanceObject).DBInstanceID;

								using (var cmd = conn.CreateCommand())
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.CommandText = "TT_AT_createInternalAuthParams";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "UserID", DbType.Guid, false);
									CreateParameter(cmd, "Username", DbType.String, false, 128);
									CreateParameter(cmd, "PasswordHash", DbType.Binary, false, passwordHash.Length);
									CreateParameter(cmd, "PasswordHashMode", DbType.String, false, 128);
									CreateParameter(cmd, "PasswordHashIterations", DbType.Int32, false);
									CreateParameter(cmd, "PasswordSalt", DbType.Binary, false, authOpt.PasswordHashSalt.Length);
									CreateParameter(cmd, "PasswordChangeRequired", DbType.Int32, false);
									cmd.Prepare();

									(cmd.Parameters[0] as IDataParameter).Value = dbInstanceID;
									(cmd.Parameters[1] as IDataParameter).Value = user.UserID;
									(cmd.Parameters[2] as IDataParameter).Value = (authOpt != null) ? authOpt.Username : null;
									(cmd.Parameters[3] as IDataParameter).Value = passwordHash;
									(cmd.Parameters[4] as IDataParameter).Value = (authOpt != null) ? authOpt.PasswordHashMode : "";
									(cmd.Parameters[5] as IDataParameter).Value = (authOpt != null) ? authOpt.PasswordHashIterations : 1;
									(cmd.Parameters[6] as IDataParameter).Value = (authOpt != null) ? authOpt.PasswordHashSalt : null;
									(cmd.Parameters[7] as IDataParameter).Value = (authOpt != null) ? authOpt.PasswordChangeRequired : true;

									cmd.ExecuteNonQuery();
								}
								conn.Close();
							}
						}
					}
					else
					{
						Thread.SpinWait(_SPIN_WAIT_TIME);
						LogFailure("Lock contention detected - potential deadlock!", false);
					}
					retryCount++;
				} while (!hasLock && retryCount < retryLimit);
			}
			catch
			{
				throw;
			}
			finally
			{
				if (hasLock)
					Monitor.Exit(_SYNC_OBJ);
				else LogFailure("Unable to acquire lock!", true);
			}
		}

		/// <summary>
		/// Builds a new user object through UserFactory, persists it with TT_AT_createUser and
		/// returns it. It returns null only if the lock was never acquired.
		/// </summary>
		public IUser CreateNewUser(UserType userType, string firstName, string lastName, IPhysicalAddress address, string phone, string email, DateTimeOffset timeWhenCreated)
		{
			EnsureInitialized();

			IUser newUser = null;
			bool hasLock = false;
			var retryLimit = 3;
			var retryCount = 0;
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
								// The creation time also fills the second timing slot. The last
								// two are set to DateTimeOffset.MinValue.
								var timing = new UserTimingInfo(timeWhenCreated, timeWhenCreated, DateTimeOffset.MinValue, DateTimeOffset.MinValue);
								using (var cmd = conn.CreateCommand())
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.CommandText = "TT_AT_createUser";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "UserID", DbType.Guid, false);
									CreateParameter(cmd, "NameInvariant", DbType.String, false, 512);
									CreateParameter(cmd, "UserType", DbType.String, false, 128);
									CreateParameter(cmd, "FirstName", DbType.String, false, 256);
									CreateParameter(cmd, "LastName", DbType.String, false, 256);
									CreateParameter(cmd, "Phone", DbType.String, false, 128);
									CreateParameter(cmd, "Email", DbType.String, false, 512);
									CreateParameter(cmd, "Address", DbType.String, true, 256);
									CreateParameter(cmd, "AddressLine2", DbType.String, true, 256);
									CreateParameter(cmd, "City", DbType.String, true, 128);
									CreateParameter(cmd, "State", DbType.String, true, 128);
									CreateParameter(cmd, "Zip", DbType.String, true, 64);
									CreateParameter(cmd, "Country", DbType.String, true, 128);
									CreateParameter(cmd, "TimeCreated", DbType.Int32, false);
									cmd.Prepare();

									// The ID is generated locally before the insert. The user type
									// picks the factory method, and any type that is not
									// GlobalAdmin, LocalAdmin or Supervisor becomes a plain user.
									var id = Guid.NewGuid();
									if (userType == UserType.GlobalAdmin)
										newUser = UserFactory.CreateGlobalAdmin(id, firstName, lastName, address, email, phone, timing);
									else if (userType == UserType.LocalAdmin)
										newUser = UserFactory.CreateLocalAdmin(id, firstName, lastName, address, email, phone, timing);
									else if (userType == UserType.Supervisor)
										newUser = UserFactory.CreateSupervisor(id, firstName, lastName, address, email, phone, timing);
									else
										newUser = UserFactory.CreateUser(id, firstName, lastName, address, email, phone, timing);

									(cmd.Parameters[0] as IDataParameter).Value = (newUser as IDBInstanceObject).DBInstanceID;
									(cmd.Parameters[1] as IDataParameter).Value = newUser.UserID;
									(cmd.Parameters[2] as IDataParameter).Value = firstName.ToLowerInvariant() + "." + lastName.ToLowerInvariant();
									(cmd.Parameters[3] as IDataParameter).Value = userType.TypeID;
									(cmd.Parameters[4] as IDataParameter).Value = firstName;
									(cmd.Parameters[5] as IDataParameter).Value = lastName;
									(cmd.Parameters[6] as IDataParameter).Value = phone;
									(cmd.Parameters[7] as IDataParameter).Value = email.ToLowerInvariant().Trim();
									(cmd.Parameters[8] as IDataParameter).Value = address.Street;
									(cmd.Parameters[9] as IDataParameter).Value = address.AddressLine2 ?? "";
									(cmd.Parameters[10] as IDataParameter).Value = address.City ?? "";
									(cmd.Parameters[11] as IDataParameter).Value = address.State ?? "";
									(cmd.Parameters[12] as IDataParameter).Value = address.ZipCode ?? "";
									(cmd.Parameters[13] as IDataParameter).Value = address.Country ?? "";
									(cmd.Parameters[14] as IDataParameter).Value = TimeProvider.ConvertToSeconds2KUTC(timing.TimeCreated);
									cmd.ExecuteNonQuery();
								}
								conn.Close();
							}
						}
					}
					else
					{
						Thread.SpinWait(_SPIN_WAIT_TIME);
						LogFailure("Lock contention detected - potential deadlock!", false);
					}
					retryCount++;
				} while (!hasLock && retryCount < retryLimit);
			}
			catch
			{
				throw;
			}
			finally
			{
				if (hasLock)
					Monitor.Exit(_SYNC_OBJ);
				else LogFailure("Unable to acquire lock!", true);
			}

			// The object returned was created before the insert ran, so it reflects the caller's
			// inputs rather than anything read back from the database.
			return newUser;
		}

		/// <summary>
		/// Records a deletion time for the user and returns the user as updated by
		/// UserFactory.MarkUserDeleted. If the procedure returns no row, the user passed in is
		/// returned unchanged.
		/// </summary>
		public IUser MarkUserDeleted(IUser user, DateTimeOffset deleteTime)
		{
			EnsureInitialized();

			bool hasLock = false;
			var retryLimit = 3;
			var retryCount = 0;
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
									cmd.CommandText = "TT_AT_markUserDeleted";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "UserID", DbType.Guid, false);
									CreateParameter(cmd, "TimeDeleted", DbType.Int32, false);
									cmd.Prepare();
									(cmd.Parameters[0] as IDataParameter).Value = (user as IDBInstanceObject).DBInstanceID;
									(cmd.Parameters[1] as IDataParameter).Value = user.UserID;
									(cmd.Parameters[2] as IDataParameter).Value = TimeProvider.ConvertToSeconds2KUTC(deleteTime);

									using (var res = cmd.ExecuteReader())
									{
										if (res.Read())
										{
											// The time stored by the database, not the requested
											// deleteTime, is converted back to local time. The
											// original deleteTime is passed along to that
											// conversion.
											var deleteTimeDB = Convert.ToInt32(res["TimeDeletedUTC"]);
											var timeLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(deleteTimeDB, deleteTime);
											user = UserFactory.MarkUserDeleted(user, timeLocal);
										}
									}
								}
								conn.Close();
							}
						}
					}
					else
					{
						Thread.SpinWait(_SPIN_WAIT_TIME);
						LogFailure("Lock contention detected - potential deadlock!", false);
					}
					retryCount++;
				} while (!hasLock && retryCount < retryLimit);
			}
			catch
			{
				throw;
			}
			finally
			{
				if (hasLock)
					Monitor.Exit(_SYNC_OBJ);
				else LogFailure("Unable to acquire lock!", true);
			}

			// This is the factory-updated user when a row was read, otherwise the argument itself.
			return user;
		}
		#endregion
	}
}
