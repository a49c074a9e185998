using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Data;
using System.Windows.Forms;
using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;
using PeldaZo.DBO.Factories;
using PeldaZo.AutoTraq.DBO.HelperTypes;
using PeldaZo.AutoTraq.Providers;

namespace PeldaZo.AutoTraq.DBO
{
	internal partial class MockDB
	{
		//---------------------------------------------------------------
		#region Methods
		//---------------------------------------------------------------

		/// <summary>
		/// Creates or updates existing fob information for the provided information.
		/// </summary>
		/// <param name="atfob">Information about a fob.</param>
		public void InsertOrUpdateFob(IAutoTraqFob atfob)
		{
			// Runs before the lock is taken, so the log call costs nothing under contention. Its
			// null guard covers only the log arguments; later lines read atfob's members directly.
			LogMessageVerbose("Inserting or updating fob information for fob {0}-{1}.", atfob, atfob != null ? atfob.KeyIndex : 0);
			EnsureInitialized();

			// The DB instance comes from the global provider unless the fob carries its own, in
			// which case the fob's instance takes precedence.
			var dbInstanceID = DatabaseInstanceIDProvider.Current.GetID();
			if (atfob is IDBInstanceObject)
			{
				dbInstanceID = ((IDBInstanceObject)atfob).DBInstanceID;
			}

			// These defaults are sent when the fob has no usable value: a time of 0, a firmware
			// version of 0, and a low-battery count of -1 meaning unknown.
			var lastTimeConstraintsUploadedCommon = 0;
			var firmwareVersionCommon = 0;
			var lowBatteryCountCommon = -1;

			// A time at or before the seconds-since-2000 epoch would give zero or a negative
			// number, so any such result is sent as 0.
			lastTimeConstraintsUploadedCommon = TimeProvider.ConvertToSeconds2KUTC(atfob.LastUploadedConstraintsTime);
			if (lastTimeConstraintsUploadedCommon <= 0)
			{
				lastTimeConstraintsUploadedCommon = 0;
			}
			if (atfob.FirmwareVersion != 0)
			{
				firmwareVersionCommon = atfob.FirmwareVersion;
			}
			// -1 means unknown. It is kept as -1 here and turned into 0 when the parameter is
			// filled, so the procedure never receives a negative count.
			if (atfob.LowBatteryCount != -1)
			{
				lowBatteryCountCommon = atfob.LowBatteryCount;
			}

			// This flag is set the moment the lock is held and before any database work. If that
			// work throws, the finally block still sees true and releases the lock.
			bool canLockObject = false;
			var intAttempt = 0; // retry attempt count

			try
			{
				// The loop makes at most three lock attempts. It leaves through break once the
				// work is done, or when the attempt counter reaches 3 without the lock.
				do
				{
					// Try to acquire the lock quickly.
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						canLockObject = true;

						using (var conn = GetDBConnection())
						{
							conn.Open();

							if (conn.State == ConnectionState.Open)
							{
								using (var cmd = conn.CreateCommand())
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.CommandText = "TT_AT_insertOrUpdateFob";

									// Parameters are filled by index below, so this creation order
									// must match the index used for each value. Inserting a
									// parameter here shifts every later index.
									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "DistributorID", DbType.Int32, false);
									CreateParameter(cmd, "FobCode", DbType.Int32, false);
									CreateParameter(cmd, "FobIndex", DbType.Int32, false);
									CreateParameter(cmd, "FobType", DbType.String, false, 128);
									CreateParameter(cmd, "TimeLastUploadedConstraintsUTC", DbType.Int32, false);
									CreateParameter(cmd, "FobVersion", DbType.Int32, false);
									CreateParameter(cmd, "LowBattery", DbType.Int32, false);
									CreateParameter(cmd, "FobTimezoneOffset", DbType.Decimal, false);
									CreateParameter(cmd, "ReportedExpirationDateUTC", DbType.Int32, false);

									cmd.Prepare();
									
									((IDataParameter)cmd.Parameters[0]).Value = dbInstanceID;
									((IDataParameter)cmd.Parameters[1]).Value = atfob.Distributor.DistributorID;
									((IDataParameter)cmd.Parameters[2]).Value = atfob.KeyCode;
									((IDataParameter)cmd.Parameters[3]).Value = atfob.KeyIndex;
									((IDataParameter)cmd.Parameters[4]).Value = atfob.Type.TypeName;
									((IDataParameter)cmd.Parameters[5]).Value = lastTimeConstraintsUploadedCommon;
									((IDataParameter)cmd.Parameters[6]).Value = firmwareVersionCommon;
									((IDataParameter)cmd.Parameters[7]).Value = lowBatteryCountCommon > 0 ? lowBatteryCountCommon : 0;
									// TimeSpan.MinValue marks an offset that was never set. It is
									// sent as -999 hours so the procedure gets a value no real
									// offset can take. A real offset of -05:30 is sent as -5.5.
									if (atfob.FobTimezoneOffset != TimeSpan.MinValue)
									{
										((IDataParameter)cmd.Parameters[8]).Value = (decimal)atfob.FobTimezoneOffset.TotalHours;
									}
									else
									{
										((IDataParameter)cmd.Parameters[8]).Value = -999;
									}
									((IDataParameter) cmd.Parameters[9])
										.Value = TimeProvider.ConvertToSeconds2KUTC(atfob.ExpirationTime);
									

									using (var reader = cmd.ExecuteReader())
									{
										if (reader.Read())
										{
											// Set the time this fob was last changed
											var lastChangedTimeValue = Convert.ToInt32(reader["TimeLastChangedUTC"]);

											// The last-changed time is the one the server returns,
											// not the local clock, so the fob matches the stored
											// record. If no row comes back, the fob is left
											// unchanged.
											FobFactory.SetFobTimeLastChanged(atfob, TimeProvider.GetLocalTimeFromSeconds2KUTC(lastChangedTimeValue, DateTimeOffset.MinValue));
										}
									}
								} // using (var cmd = conn.CreateCommand())
							} // conn.State == ConnectionState.Open

							conn.Close();
						} // using (var conn = GetDBConnection())

						// If the code gets here, we were able to successfully
						// aquire the lock. Release the lock.
						break;
					} // if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))

					// If we got here, we weren't able to obtain a lock on the object
					// within the prescribed time period. Put ourselves to sleep for a bit.
					// Something else has the lock.
					Thread.SpinWait(_SPIN_WAIT_TIME); // 10 naps before taking a break!
					// This contention is logged as non-fatal. Only the final failure in the
					// finally block is logged with the true flag.
					LogFailure("Lock contention detected - potential deadlock!", false);

					// Increment the loop counter
				} while ((!canLockObject) && (++intAttempt < 3));
			} // try
			finally
			{
				// Need to make sure that we are releasing the lock
				// no matter what happens. If we exit the loop and we still
				// have the lock, release it.
				if (canLockObject)
				{
					// Runs on normal exit and on an exception after the lock was taken, so the
					// lock is never held past this method.
					Monitor.Exit(_SYNC_OBJ);
				} // if (canLockObject)
				else
				{
					// Reached only when all three attempts timed out. The method then returns
					// without touching the database.
					LogFailure("Unable to acquire lock!", true);
				} // else
			} //finally
		} // InsertOrUpdateFob(IAutoTraqFob atfob)

		/// <summary>
		/// Writes one settings-change row and builds the matching settings object from the unique
		/// ID the server returns. Returns null when the lock is not obtained, the connection does
		/// not open, no row is returned, or no settings factory is registered.
		/// </summary>
		public IAutoTraqFobSettings InsertFobSettingsRecord(IAutoTraqFob atFob, DateTimeOffset date, IUser oper, IUser manager, IFobCategory categ, Int32 routeNumber, IFobConstraints constraints)
		{
			LogMessageVerbose("Inserting fob settings record for fob: {0}-{1}, for date: {2}", atFob, atFob != null ? atFob.KeyIndex : 0, date);
			EnsureInitialized();

			IAutoTraqFobSettings lastSettings = null;

			bool canLockObject = false;
			var intAttempt = 0; // retry attempt count

			try
			{
				do
				{// Try to acquire the lock quickly.
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						canLockObject = true;

						using (var conn = GetDBConnection())
						{
							using (var cmd = conn.CreateCommand())
							{
								cmd.CommandType = CommandType.StoredProcedure;

								// The break below sits outside the open-state check, so a
								// connection that fails to open ends the loop without a retry and
								// leaves lastSettings null.
								conn.Open();

								// Test the connection first. If it is NOT open,
								// fail silently. In a connection state other than open, creating the command object will fail.
								if (conn.State == ConnectionState.Open)
								{
									cmd.CommandText = "TT_AT_insertFobSettingsRecord";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "DistributorID", DbType.Int32, false);
									CreateParameter(cmd, "FobCode", DbType.Int32, false);
									CreateParameter(cmd, "FobIndex", DbType.Int32, false);
									CreateParameter(cmd, "FobType", DbType.String, false, 128);
									CreateParameter(cmd, "ChangeDate", DbType.Int32, false);
									CreateParameter(cmd, "Category", DbType.Int32, false);
									// The two user IDs are nullable. A missing operator or manager
									// is sent as null rather than failing.
									CreateParameter(cmd, "UserID", DbType.Guid, true);
									CreateParameter(cmd, "ManagerID", DbType.Guid, true);
									CreateParameter(cmd, "Route", DbType.Int32, false);
									CreateParameter(cmd, "ConstraintsMode", DbType.String, false, 128);
									CreateParameter(cmd, "AccessesAllowed", DbType.Int32, false);
									CreateParameter(cmd, "StartHour", DbType.Int32, false);
									CreateParameter(cmd, "StopHour", DbType.Int32, false);
									CreateParameter(cmd, "ValidDOW", DbType.Int32, false);
									CreateParameter(cmd, "DaysUntilExpiration", DbType.Int32, false);

									cmd.Prepare();

									// The instance ID follows the same precedence as in
									// InsertOrUpdateFob: the fob's own instance first, then the
									// global provider.
									if (atFob is IDBInstanceObject)
									{
										((IDataParameter)cmd.Parameters[0]).Value = ((IDBInstanceObject)atFob)
											.DBInstanceID;
									}
									else
									{
										((IDataParameter) cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
									}

									((IDataParameter)cmd.Parameters[1]).Value = atFob.Distributor.DistributorID;
									((IDataParameter)cmd.Parameters[2]).Value = atFob.KeyCode;
									((IDataParameter)cmd.Parameters[3]).Value = atFob.KeyIndex;
									((IDataParameter)cmd.Parameters[4]).Value = atFob.Type.TypeName;

									((IDataParameter)cmd.Parameters[5]).Value = TimeProvider.ConvertToSeconds2KUTC(date);

									((IDataParameter)cmd.Parameters[6]).Value = categ.CategoryID;
									((IDataParameter)cmd.Parameters[7]).Value = oper != null ? (object)oper.UserID : null;
									((IDataParameter)cmd.Parameters[8]).Value = manager != null ? (object)manager.UserID : null;
									((IDataParameter)cmd.Parameters[9]).Value = routeNumber;
									((IDataParameter)cmd.Parameters[10]).Value = constraints.ConstraintsMode.Name;
									((IDataParameter)cmd.Parameters[11]).Value = constraints.AccessesAllowed;
									((IDataParameter)cmd.Parameters[12]).Value = constraints.StartTime;
									((IDataParameter)cmd.Parameters[13]).Value = constraints.StopTime;
									((IDataParameter)cmd.Parameters[14]).Value = AutoTraqFobSettingsFactory.GetValidDaysByte(constraints);
									((IDataParameter)cmd.Parameters[15]).Value = constraints.DaysUntilExpiration;

									using (var reader = cmd.ExecuteReader())
									{
										if (reader.Read())
										{
											var settingsUniqueId = (Guid) reader["UniqueID"];

											// The settings object is built only when the factory
											// is registered. Without it, the row is still written
											// but null is returned and the fob's last-changed time
											// is not updated.
											var factory = (AutoTraqFobSettingsFactory)Repository.GetFactory(typeof(AutoTraqFobSettingsFactory));
											if (factory != null)
											{
												// This valid-days value is computed with the same
												// call used for the parameter above, so the returned
												// object matches what was stored.
												var validDaysByte = AutoTraqFobSettingsFactory.GetValidDaysByte(constraints);
												lastSettings = factory.CreateFobSettings(settingsUniqueId, atFob, date,
													oper, manager, routeNumber, categ, constraints.ConstraintsMode,
													constraints.AccessesAllowed, constraints.StartTime,
													constraints.StopTime, constraints.DaysUntilExpiration,
													validDaysByte);

												// Set the time this fob was last changed
												FobFactory.SetFobTimeLastChanged(atFob, date);
											}
										}
									}
									conn.Close();
								}

								// If the code gets here, we were able to successfully
								// aquire the lock. Release the lock.
								break;
							} // using cmd
						} // using conn
					} // TryEnter

					// If we got here, we weren't able to obtain a lock on the object
					// within the prescribed time period. Put ourselves to sleep for a bit.
					// Something else has the lock.
					Thread.SpinWait(_SPIN_WAIT_TIME); // 10 naps before taking a break!
					LogFailure("Lock contention detected - potential deadlock!", false);

					// Increment the loop counter.
				} while ((!canLockObject) && (++intAttempt < 3));
			}
			finally
			{
				// Need to make sure that we are releasing the lock
				// no matter what happens. If we exit the loop and we still
				// have the lock, release it.
				if (canLockObject)
				{
					Monitor.Exit(_SYNC_OBJ);
				} // if (canLockObject)
				else
				{
					LogFailure("Unable to acquire lock!", true);
				} // else
			} // try

			// lastSettings stays null on every path that does not read a row from the procedure.
			return lastSettings;
		} // InsertFobSettingsRecord(IAutoTraqFob atFob, DateTimeOffset date, IUser oper, IUser manager, IFobCategory categ, Int32 routeNumber, IFobConstraints constraints)

		/// <summary>
		/// Marks a fob deleted, even though the information still remains in the database
		/// </summary>
		/// <param name="atFob">The fob that is to be marked deleted at the specified date.</param>
		/// <param name="dateWhenDeleted">The date the fob was deleted</param>
		public void MarkFobDeleted(IAutoTraqFob atFob, DateTimeOffset dateWhenDeleted)
		{
			// Marks a fob deleted without removing its record. The deleting user is taken from the
			// current authenticated user.
			LogMessageVerbose("Marking fob: {0}-{1} DELETED as of: {2}.", atFob, atFob != null ? atFob.KeyIndex : 0, dateWhenDeleted);
			EnsureInitialized();

			// When there is no authenticated user, AuthorizedBy is sent as DBNull.
			var user = UsersInfoProvider.Current.AuthenticatedUser;

			// Last but not least, initialize this variable that will help us lock the db connection and command objects
			bool canLockObject = false;
			var intAttempt = 0; // retry attempt count

			try
			{
				do
				{
					// Try to acquire the lock quickly.
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						canLockObject = true;

						using (var conn = GetDBConnection())
						{
							// Unlike the other methods, this one does not check the connection
							// state before running the procedure. The break after Close is reached
							// only if nothing throws.
							conn.Open();

							// If the connection is open, fire up the stored procedure and do the magic!
							using (var cmd = conn.CreateCommand())
							{
								cmd.CommandType = CommandType.StoredProcedure;
								cmd.CommandText = "TT_AT_markFobDeleted";

								CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
								CreateParameter(cmd, "DistributorID", DbType.Int32, false);
								CreateParameter(cmd, "FobCode", DbType.Int32, false);
								CreateParameter(cmd, "FobIndex", DbType.Int32, false);
								CreateParameter(cmd, "FobType", DbType.String, false, 128);
								CreateParameter(cmd, "FobDeletedTime", DbType.Int32, false);
								CreateParameter(cmd, "AuthorizedBy", DbType.Guid, true);

								cmd.Prepare();

								if (atFob is IDBInstanceObject)
								{
									((IDataParameter)cmd.Parameters[0]).Value = ((IDBInstanceObject)atFob).DBInstanceID;
								}
								else
								{
									((IDataParameter) cmd.Parameters[0]).Value = DatabaseInstanceIDProvider.Current.GetID();
								}
							
								((IDataParameter)cmd.Parameters[1]).Value = atFob.Distributor.DistributorID;
								((IDataParameter)cmd.Parameters[2]).Value = atFob.KeyCode;
								((IDataParameter)cmd.Parameters[3]).Value = atFob.KeyIndex;
								((IDataParameter)cmd.Parameters[4]).Value = atFob.Type.TypeName;

								((IDataParameter) cmd.Parameters[5]).Value =
									TimeProvider.ConvertToSeconds2KUTC(dateWhenDeleted);
								((IDataParameter)cmd.Parameters[6]).Value = user == null ? DBNull.Value : user.UniqueId;

								// Now, exec the sproc to run the show.
								cmd.ExecuteNonQuery();
							}
							conn.Close();

							// If the code gets here, we were able to successfully
							// aquire the lock. Release the lock.
							break;
						}
					}

					// If we got here, we weren't able to obtain a lock on the object
					// within the prescribed time period. Put ourselves to sleep for a bit.
					// Something else has the lock.
					Thread.SpinWait(_SPIN_WAIT_TIME); // 10 naps before taking a break!
					LogFailure("Lock contention detected - potential deadlock!", false);

					// Increment the loop counter.
				} while ((!canLockObject) && (++intAttempt < 3));
			}
			finally
			{
				// Need to make sure that we are releasing the lock
				// no matter what happens. If we exit the loop and we still
				// have the lock, release it.
				if (canLockObject)
				{
					Monitor.Exit(_SYNC_OBJ);
				} // if (canLockObject)
				else
				{
					LogFailure("Unable to acquire lock!", true);
				} // else
			} // try
		} // MarkFobDeleted(IAutoTraqFob atFob, DateTimeOffset dateWhenDeleted)


		/// <summary>
		/// Gets the number of fobs with battery below a certain level
		/// </summary>
		/// <param name="minBatteryLevel">The minimum battery level.</param>
		/// <returns></returns>
		public int GetLowBatteryFobsCount(int minBatteryLevel)
		{
			// Counts fobs for the current DB instance only, using the provider's ID.
			LogMessageVerbose("Getting number of fobs with low battery");
			EnsureInitialized();

			var outVal = 0;
			// Initialize this variable that will help us lock the db connection and command objects
			bool canLockObject = false;
			var intAttempt = 0; // retry attempt count
			try
			{
				do
				{
					// Try to acquire the lock quickly.
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						canLockObject = true;
						using (var conn = GetDBConnection())
						{
							conn.Open();

							// Test the connection first. If it is NOT open,
							// fail silently. In a connection state other than open, creating the command object will fail.
							if (conn.State == ConnectionState.Open)
							{
								using (var cmd = conn.CreateCommand())
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.CommandText = "TT_AT_getLowBatteryFobsCount";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "MinBatteryCount", DbType.Int32, false);

									cmd.Prepare();

									((IDataParameter)cmd.Parameters["DBInstanceID"]).Value = DatabaseInstanceIDProvider.Current.GetID();
									((IDataParameter)cmd.Parameters["MinBatteryCount"]).Value = minBatteryLevel;

									// A null or DBNull result leaves the count at 0, so "no rows"
									// and "zero fobs" look the same to the caller.
									var result = cmd.ExecuteScalar();
									if (result != null && !(result is DBNull))
									{
										outVal = Convert.ToInt32(result);
									}
								} // using (var cmd = conn.CreateCommand())
								conn.Close();
							} // if (conn.State == ConnectionState.Open)
						} // using (var conn = GetDBConnection())

						// If the code gets here, we were able to successfully
						// aquire the lock. Release the lock.
						break;
					}

					// If we got here, we weren't able to obtain a lock on the object
					// within the prescribed time period. Put ourselves to sleep for a bit.
					// Something else has the lock.
					Thread.SpinWait(_SPIN_WAIT_TIME); // 10 naps before taking a break!
					LogFailure("Lock contention detected - potential deadlock!", false);

					// Increment the loop counter.
				} while ((!canLockObject) && (++intAttempt < 3));
			}
			finally
			{
				// Need to make sure that we are releasing the lock
				// no matter what happens. If we exit the loop and we still
				// have the lock, release it.
				if (canLockObject)
				{
					Monitor.Exit(_SYNC_OBJ);
				} // if (canLockObject)
				else
				{
					LogFailure("Unable to acquire lock!", true);
				} // else
			} // try

			return outVal;
		} // GetLowBatteryFobsCount(int minBatteryLevel)

		/// <summary>
		/// Gets a list of fobs with battery below a certain level
		/// </summary>
		/// <param name="minBatteryLevel">The minimum battery level.</param>
		/// <returns></returns>
		public ICollection<IAutoTraqFob> GetLowBatteryFobs(int minBatteryLevel)
		{
			// Reads low-battery fobs for the current DB instance and rebuilds each fob's
			// uploaded-constraints time, firmware version, battery count and timezone offset from
			// the row.
			LogMessageVerbose("Getting fobs with a low battery");
			EnsureInitialized();

			ICollection<IAutoTraqFob> fobs = new List<IAutoTraqFob>();
			// Initialize this variable that will help us lock the db connection and command objects
			bool canLockObject = false;
			var intAttempt = 0; // retry attempt count
			try
			{
				do
				{
					// Try to acquire the lock quickly.
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						canLockObject = true;
						using (var conn = GetDBConnection())
						{
							conn.Open();

							// Test the connection first. If it is NOT open,
							// fail silently. In a connection state other than open, creating the command object will fail.
							if (conn.State == ConnectionState.Open)
							{
								using (var cmd = conn.CreateCommand())
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.CommandText = "TT_AT_getLowBatteryFobs";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "MinBatteryCount", DbType.Int32, false);

									cmd.Prepare();

									((IDataParameter)cmd.Parameters["DBInstanceID"]).Value = DatabaseInstanceIDProvider.Current.GetID();
									((IDataParameter)cmd.Parameters["MinBatteryCount"]).Value = minBatteryLevel;

									using (var reader = cmd.ExecuteReader())
									{
										while (reader.Read())
										{
											var fobCode = Convert.ToInt32(reader["FobCode"]);
											var fobIndex = Convert.ToInt32(reader["FobIndex"]);
											var fobDist = DistributorFactory.CreateDistributor(Convert.ToInt32(reader["DistributorID"]));

											var fobType = FobTypeFactory.FobTypeFrom((string)reader["FobType"]);
											var lowBatteryCount = Convert.ToInt32(reader["LowBattery"]);
											var fobVersion = Convert.ToInt32(reader["FobVersion"]);

											// Rows whose fob cannot be created as an IAutoTraqFob
											// are skipped without being logged.
											var atFob = FobFactory.CreateFobInfo(fobDist, fobType, fobCode, fobIndex) as IAutoTraqFob;
											if (atFob != null)
											{
												// The stored offset is in decimal hours. For
												// example, 5.5 becomes a TimeSpan of 5 hours 30
												// minutes. A stored -999 becomes -999 hours rather
												// than TimeSpan.MinValue.
												var srvTimezoneOffset = (decimal) reader["FobTimezoneOffset"];
												var properties = new ATProperties(TimeSpan.FromHours((double)srvTimezoneOffset))
												{
													// A stored time of 0 is converted with
													// DateTimeOffset.MinValue passed as the fallback.
													LastUploadedConstraintsTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(
                                                    Convert.ToInt32(reader["TimeLastUploadedConstraintsUTC"]), DateTimeOffset.MinValue),
													FirmwareVersion = Convert.ToInt32(reader["FobVersion"]),
													LowBatteryCount = Convert.ToInt32(reader["LowBattery"])
												};

												FobFactory.UpdateAutoTraqFobProperties(atFob, properties);

												fobs.Add(atFob);
											}
										}
									}
								}
								conn.Close();
							}
						}

						// If the code gets here, we were able to successfully
						// aquire the lock. Release the lock.
						break;
					}

					// If we got here, we weren't able to obtain a lock on the object
					// within the prescribed time period. Put ourselves to sleep for a bit.
					// Something else has the lock.
					Thread.SpinWait(_SPIN_WAIT_TIME); // 10 naps before taking a break!
					LogFailure("Lock contention detected - potential deadlock!", false);

					// Increment the loop counter.
				} while ((!canLockObject) && (++intAttempt < 3));
			}
			finally
			{
				// Need to make sure that we are releasing the lock
				// no matter what happens. If we exit the loop and we still
				// have the lock, release it.
				if (canLockObject)
				{
					Monitor.Exit(_SYNC_OBJ);
				} // if (canLockObject)
				else
				{
					LogFailure("Unable to acquire lock!", true);
				} // else
			} // try

			return fobs;
		} // GetLowBatteryFobs(int minBatteryLevel)


		/// <summary>
		/// Gets the user's fobs.
		/// </summary>
		/// <param name="user">The user.</param>
		/// <returns></returns>
		public ICollection<IAutoTraqFob> GetUserFobs(IUser user)
		{
			// Returns only the key identity (distributor, type, code and index) of each fob. No
			// battery, firmware or time properties are loaded.
			LogMessageVerbose("Getting fobs assigned to a specific user");
			EnsureInitialized();

			ICollection<IAutoTraqFob> fobs = new List<IAutoTraqFob>();
			// Initialize this variable that will help us lock the db connection and command objects
			bool canLockObject = false;
			var intAttempt = 0; // retry attempt count
			try
			{
				do
				{
					// Try to acquire the lock quickly.
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						canLockObject = true;
						using (var conn = GetDBConnection())
						{
							conn.Open();

							// Test the connection first. If it is NOT open,
							// fail silently. In a connection state other than open, creating the command object will fail.
							if (conn.State == ConnectionState.Open)
							{
								using (var cmd = conn.CreateCommand())
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.CommandText = "TT_AT_getFobsForUser";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "UserID", DbType.Guid, false);

									cmd.Prepare();

									((IDataParameter) cmd.Parameters["DBInstanceID"]).Value = ((IDBInstanceObject) user).DBInstanceID;
									((IDataParameter)cmd.Parameters["UserID"]).Value = user.UserID;

									using (var reader = cmd.ExecuteReader())
									{
										while (reader.Read())
										{
											var fobCode = Convert.ToInt32(reader["FobCode"]);
											var fobIndex = Convert.ToInt32(reader["FobIndex"]);
											var fobDist = DistributorFactory.CreateDistributor(Convert.ToInt32(reader["DistributorID"]));
											var fobType = FobTypeFactory.FobTypeFrom((string)reader["FobType"]);

											var atFob = FobFactory.CreateFobInfo(fobDist, fobType, fobCode, fobIndex) as IAutoTraqFob;
											if (atFob != null)
											{
												fobs.Add(atFob);
											}
										}
									}
								}
								conn.Close();
							}
						}

						// If the code gets here, we were able to successfully
						// aquire the lock. Release the lock.
						break;
					}

					// If we got here, we weren't able to obtain a lock on the object
					// within the prescribed time period. Put ourselves to sleep for a bit.
					// Something else has the lock.
					Thread.SpinWait(_SPIN_WAIT_TIME); // 10 naps before taking a break!
					LogFailure("Lock contention detected - potential deadlock!", false);

					// Increment the loop counter.
				} while ((!canLockObject) && (++intAttempt < 3));
			}
			finally
			{
				// Need to make sure that we are releasing the lock
				// no matter what happens. If we exit the loop and we still
				// have the lock, release it.
				if (canLockObject)
				{
					Monitor.Exit(_SYNC_OBJ);
				} // if (canLockObject)
				else
				{
					LogFailure("Unable to acquire lock!", true);
				} // else
			} // try

			return fobs;
		} // GetUserFobs(IUser user)

		/// <summary>
		/// Records when a settings row was applied and returns the settings re-read from the
		/// server's row. Returns null for null settings, for a fob-delete record, or when the lock
		/// or connection fails.
		/// </summary>
		public IAutoTraqFobSettings MarkFobSettingsApplied(IAutoTraqFob atFob, IAutoTraqFobSettings settings, DateTimeOffset dateApplied)
		{
			LogMessageVerbose("Marking fob settings applied.");
			EnsureInitialized();

			// Delete records are never marked applied. The check runs before the lock, so these
			// calls cost no database round trip.
			if (settings == null || AutoTraqFobSettingsFactory.IsFobDeleteRecord(settings))
			{
				return null;
			}

			// The instance ID is taken from the settings first, then from the fob, then from the
			// global provider.
			Guid dbInstanceId;
			if (settings is IDBInstanceObject)
			{
				dbInstanceId = ((IDBInstanceObject)settings).DBInstanceID;
			}
			else if (atFob is IDBInstanceObject)
			{
				dbInstanceId = ((IDBInstanceObject)atFob).DBInstanceID;
			}
			else
			{
				dbInstanceId = DatabaseInstanceIDProvider.Current.GetID();
			}

			// Last but not least, initialize this variable that will help us lock the db connection and command objects
			bool canLockObject = false;
			var intAttempt = 0; // retry attempt count

			try
			{
				do
				{
					// Try to acquire the lock quickly.
					if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
					{
						canLockObject = true;

						using (var conn = GetDBConnection())
						{
							conn.Open();

							// If the connection is open, fire up the stored procedure and do the magic!
							if (conn.State == ConnectionState.Open)
							{
								using (var cmd = conn.CreateCommand())
								{
									cmd.CommandType = CommandType.StoredProcedure;
									cmd.CommandText = "TT_AT_markFobSettingsApplied";

									CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
									CreateParameter(cmd, "UniqueID", DbType.Guid, false);
									CreateParameter(cmd, "DateApplied", DbType.Int32, false);

									cmd.Prepare();

									((IDataParameter)cmd.Parameters[0]).Value = dbInstanceId;
									((IDataParameter)cmd.Parameters[1]).Value = settings.UniqueId;
									((IDataParameter) cmd.Parameters[2]).Value =
										TimeProvider.ConvertToSeconds2KUTC(dateApplied);

									// Now, exec the sproc to run the show.
									using (var reader = cmd.ExecuteReader())
									{
										if (reader.Read())
										{
											// If the procedure returns no row, the caller's
											// settings object is returned unchanged.
											settings = ParseFobSettings(reader, atFob);
										}
									}
								}

								conn.Close();
								// Returning from inside the try still runs the finally block, so
								// the lock is released.
								return settings;
							}

							// Reached only when the connection did not open. It ends the loop
							// without retrying and falls through to return null.
							break;
						}
					} // TryEnter

					// If we got here, we weren't able to obtain a lock on the object
					// within the prescribed time period. Put ourselves to sleep for a bit.
					// Something else has the lock.
					Thread.SpinWait(_SPIN_WAIT_TIME); // 10 naps before taking a break!
					LogFailure("Lock contention detected - potential deadlock!", false);

					// Increment the loop counter.
				} while ((!canLockObject) && (++intAttempt < 3));
			}
			finally
			{
				// Need to make sure that we are releasing the lock
				// no matter what happens. If we exit the loop and we still
				// have the lock, release it.
				if (canLockObject)
				{
					Monitor.Exit(_SYNC_OBJ);
				} // if (canLockObject)
				else
				{
					LogFailure("Unable to acquire lock!", true);
				} // else
			} // Try

			return null;
		} // MarkFobSettingsApplied(IAutoTraqFob atFob, IAutoTraqFobSettings settings, DateTimeOffset dateApplied)
		#endregion Methods
	} // class MockDB
} // namespace PeldaZo.AutoTraq.DBO
