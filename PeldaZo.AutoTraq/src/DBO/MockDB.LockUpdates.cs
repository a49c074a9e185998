/*
 * Writes lock state and reads lock dates and a users CRC, each through one stored procedure on a
 * connection from GetDBConnection. The four write methods and GetUsersCRCFromDatabase share one
 * pattern. They call EnsureInitialized, then make up to three Monitor.TryEnter attempts on the
 * shared _SYNC_OBJ, each bounded by _SYNC_WAIT_TIME. Only while holding the monitor do they open
 * the connection, create the parameters, call Prepare, assign the values and execute. Their
 * finally block releases the monitor if it was taken and otherwise logs a failure. The two date
 * readers take no monitor and return DateTimeOffset.MinValue when DBVersion is below 29.2 or no
 * row comes back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Net.NetworkInformation;
using System.Threading;               // spinwait
using PeldaZo.DBO;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;

namespace PeldaZo.AutoTraq.DBO
{
   /// <summary>
   /// A mock database that fulfills the functionality of ASP.NET-exposed database basic updates
   /// </summary>
   partial class MockDB
   {
      /// <summary>
      /// Marks a lock in-service (starts or updates timing)
      /// </summary>
      /// <param name="lockInfo">Lock info</param>
      /// <param name="date">Date asserted lock was in service</param>
      /// <exception cref="InvalidOperationException">Thrown if when finished sync could not be acquired</exception>
      public void MarkLockInService(ILock lockInfo, DateTimeOffset date)
      {
         // log
         LogMessageVerbose("Marking lock with ID = {0} as IN-SERVICE as of {1}", lockInfo.LockID, date);

         // ensure initialized	
         EnsureInitialized();

         // sync lock
         bool synced = false;

         // deadlock control
         int retryCount = 0;

         // Each pass of the loop makes one TryEnter attempt. After failed attempts retryCount
         // becomes 1, then 2, then 3, and the while test ends the loop after the third. The
         // database write runs only while _SYNC_OBJ is held, so it is serialized with the other
         // monitor-guarded methods of this class.
         try
         {
            // spin while trying to lock	
            do
            {
               // try sync	
               synced = System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME);

               // if successful, break
               if (synced)
               {
                  // The using blocks dispose the command and connection even when ExecuteNonQuery
                  // throws. That disposal happens before the finally block below releases the
                  // monitor.
                  using (IDbConnection connection = GetDBConnection())
                  {
                     // The connection is opened inside the monitor, so connect time adds to how
                     // long other callers wait on _SYNC_OBJ.
                     connection.Open();
                     using (IDbCommand command = connection.CreateCommand())
                     {
                        // Values are later assigned by name through command.Parameters. Every name
                        // created below must therefore match both that lookup and the stored
                        // procedure's argument names.
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "TT_AT_markLockInService";

                        // input
                        CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                        // DateInService is declared Int32. It receives the number produced by
                        // TimeProvider.ConvertToSeconds2KUTC(date), not the DateTimeOffset itself.
                        CreateParameter(command, "LockID", DbType.Int32, false);
                        CreateParameter(command, "DateInService", DbType.Int32, false);
                        // A fob is sent as four separate values: distributor ID, key code, key
                        // index and type name.
                        CreateParameter(command, "RouteFobDistributor", DbType.Int32, false);
                        CreateParameter(command, "RouteFobCode", DbType.Int32, false);
                        CreateParameter(command, "RouteFobIndex", DbType.Int32, false);
                        // Fob type names are declared as strings of size 128 and filled from
                        // Type.TypeName.
                        CreateParameter(command, "RouteFobType", DbType.String, false, 128);
                        // The zone fob uses the same four-value layout as the route fob, with its
                        // own parameters.
                        CreateParameter(command, "ZoneFobDistributor", DbType.Int32, false);
                        CreateParameter(command, "ZoneFobCode", DbType.Int32, false);
                        CreateParameter(command, "ZoneFobIndex", DbType.Int32, false);
                        CreateParameter(command, "ZoneFobType", DbType.String, false, 128);
                        // IsTrusted is a Byte parameter, and this method always sets it to 1.
                        // Source is always the constant AUTOTRAQ-FOB here.
                        CreateParameter(command, "IsTrusted", DbType.Byte, false);
                        CreateParameter(command, "Source", DbType.String, false, 128);

                        // prepare
                        command.Prepare();

                        // set input
                        ((IDataParameter)command.Parameters["DBInstanceID"]).Value = DatabaseInstanceIDProvider.Current.GetID();
                        ((IDataParameter)command.Parameters["LockID"]).Value = lockInfo.LockID;
                        ((IDataParameter)command.Parameters["DateInService"]).Value = TimeProvider.ConvertToSeconds2KUTC(date);
                        // When the lock has a route fob, all four route values are read from it;
                        // otherwise each is assigned null. Distributor and Type are dereferenced
                        // without checks. A fob whose Distributor or Type is null therefore throws
                        // while the monitor is held, and the finally block still releases it.
                        if (lockInfo.RouteFob != null)
                        {
                           ((IDataParameter)command.Parameters["RouteFobDistributor"]).Value = lockInfo.RouteFob.Distributor.DistributorID;
                           ((IDataParameter)command.Parameters["RouteFobCode"]).Value = lockInfo.RouteFob.KeyCode;
                           ((IDataParameter)command.Parameters["RouteFobIndex"]).Value = lockInfo.RouteFob.KeyIndex;
                           ((IDataParameter)command.Parameters["RouteFobType"]).Value = lockInfo.RouteFob.Type.TypeName;
                        }
                        else
                        {
                           ((IDataParameter)command.Parameters["RouteFobDistributor"]).Value = null;
                           ((IDataParameter)command.Parameters["RouteFobCode"]).Value = null;
                           ((IDataParameter)command.Parameters["RouteFobIndex"]).Value = null;
                           ((IDataParameter)command.Parameters["RouteFobType"]).Value = null;
                        }
                        // The zone fob is handled independently of the route fob, so one set of
                        // values can come from a fob while the other set is null.
                        if (lockInfo.ZoneFob != null)
                        {
                           ((IDataParameter)command.Parameters["ZoneFobDistributor"]).Value = lockInfo.ZoneFob.Distributor.DistributorID;
                           ((IDataParameter)command.Parameters["ZoneFobCode"]).Value = lockInfo.ZoneFob.KeyCode;
                           ((IDataParameter)command.Parameters["ZoneFobIndex"]).Value = lockInfo.ZoneFob.KeyIndex;
                           ((IDataParameter)command.Parameters["ZoneFobType"]).Value = lockInfo.ZoneFob.Type.TypeName;
                        }
                        else
                        {
                           ((IDataParameter)command.Parameters["ZoneFobDistributor"]).Value = null;
                           ((IDataParameter)command.Parameters["ZoneFobCode"]).Value = null;
                           ((IDataParameter)command.Parameters["ZoneFobIndex"]).Value = null;
                           ((IDataParameter)command.Parameters["ZoneFobType"]).Value = null;
                        }
                        ((IDataParameter)command.Parameters["IsTrusted"]).Value = 1;
                        ((IDataParameter)command.Parameters["Source"]).Value = "AUTOTRAQ-FOB";

                        // execute
                        command.ExecuteNonQuery();
                     }
                     // The connection is closed explicitly while _SYNC_OBJ is still held, before
                     // the using block disposes it.
                     connection.Close();
                  }

                  // we got the lock we should break
                  break;
               }

               // we didn't get it, spin
               Thread.SpinWait(_SPIN_WAIT_TIME);
               // This is reached only after a failed TryEnter. The thread spins for
               // _SPIN_WAIT_TIME iterations and logs a non-fatal failure (second argument false)
               // before the next attempt.
               LogFailure("Lock contention detected - potential deadlock!", false);

               // retry
               ++retryCount;

            } while (!synced && retryCount < 3);
         }
         catch
         {
            // The exception is rethrown unchanged. The finally block then releases _SYNC_OBJ if it
            // was taken. If all three attempts failed, it logs with true instead, and in that case
            // no stored procedure ran.
            throw;
         }
         finally
         {
            // unlock key
            if (synced)
            {
               // unlock when finished
               System.Threading.Monitor.Exit(_SYNC_OBJ);
            }
            else
            {
               // fails...
               LogFailure("Unable to acquire lock!", true);
            }
         }
      }

      /// <summary>
      /// Updates the information stored about a lock
      /// </summary>
      /// <param name="lockInfo">Lock info</param>
      /// <param name="dateUpdated">Date updated</param>
      /// <param name="updateSource">Update source</param>
      /// <param name="forceNewSpan">True to force create new span if none exists</param>
      /// <param name="authorizedBy">User who authorized update (may be be null)</param>
      /// <exception cref="InvalidOperationException">Thrown if when finished sync could not be acquired</exception>		
      public void UpdateLock(ILock lockInfo, DateTimeOffset dateUpdated, IUser authorizedBy, string updateSource, bool forceNewSpan)
      {
         // log
         LogMessageVerbose("Updating information about lock with ID = {0} as of {1} (New Span Control: {2})", lockInfo.LockID, dateUpdated, (forceNewSpan) ? "Manual-Force" : "Automatic");

         // ensure initialized	
         EnsureInitialized();

         // sync lock
         bool synced = false;

         // deadlock control
         int retryCount = 0;

         // This uses the same three-attempt monitor loop as MarkLockInService. The parameters sent
         // depend on DBVersion, and the values filled depend on the runtime type of lockInfo.
         try
         {
            // spin while trying to lock	
            do
            {
               // try sync	
               synced = System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME);

               // if successful, break
               if (synced)
               {
                  // Everything below runs while _SYNC_OBJ is held. If any step throws, the command
                  // and connection are disposed and the monitor is released in finally.
                  using (IDbConnection connection = GetDBConnection())
                  {
                     connection.Open();
                     using (IDbCommand command = connection.CreateCommand())
                     {
                        // Unlike MarkLockInService, this method makes no explicit Close; disposing
                        // the connection at the end of its using block ends it.
                        command.CommandType = CommandType.StoredProcedure;
                        // Parameter names are looked up by string when values are assigned.
                        // Renaming a parameter means changing both its CreateParameter call and
                        // its assignment.
                        command.CommandText = "TT_AT_updateLockInformation";

                        // input
                        CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                        // For every lock, values are assigned to DBInstanceID, LockID, the eight
                        // fob parameters, IsTrusted and Source. The tag, assigned-user,
                        // route-number and location parameters get values only when lockInfo is an
                        // IAutoTraqLockInformation.
                        CreateParameter(command, "LockID", DbType.Int32, false);

                        // assigned info
                        CreateParameter(command, "AssetTag", DbType.String, true, 512);
                        // A null AssetTag or CustomerTag becomes DBNull.Value through the object
                        // cast and ??. An empty string is sent as an empty string.
                        CreateParameter(command, "CustomerTag", DbType.String, true, 512);
                        // AssignedUser is sent as the assigned user's UserID, or as DBNull.Value
                        // when no user is assigned.
                        CreateParameter(command, "AssignedUser", DbType.Guid, true);
                        // A negative route number means unset: a SalesRouteNumber of 5 sends 5, 0
                        // sends 0, and -1 sends DBNull.Value. ZoneRouteNumber follows the same
                        // rule.
                        CreateParameter(command, "SalesRouteNumber", DbType.Int32, true);
                        CreateParameter(command, "ZoneRouteNumber", DbType.Int32, true);
                        // Fob values are assigned the same way as in MarkLockInService: taken from
                        // the fob when it is present, and null otherwise.
                        CreateParameter(command, "RouteFobDistributor", DbType.Int32, true);
                        CreateParameter(command, "RouteFobCode", DbType.Int32, true);
                        CreateParameter(command, "RouteFobIndex", DbType.Int32, true);
                        CreateParameter(command, "RouteFobType", DbType.String, true, 128);
                        CreateParameter(command, "ZoneFobDistributor", DbType.Int32, true);
                        CreateParameter(command, "ZoneFobCode", DbType.Int32, true);
                        CreateParameter(command, "ZoneFobIndex", DbType.Int32, true);
                        CreateParameter(command, "ZoneFobType", DbType.String, true, 128);

                        // location info
                        CreateParameter(command, "Location", DbType.String, true, 512);
                        // LocationName maps null to DBNull.Value, but each address part maps null
                        // to an empty string. A missing city is therefore stored as '' rather than
                        // NULL. LocationAddress itself is dereferenced without a check.
                        CreateParameter(command, "Address", DbType.String, true, 256);
                        CreateParameter(command, "AddressLine2", DbType.String, true, 256);
                        CreateParameter(command, "City", DbType.String, true, 128);
                        CreateParameter(command, "State", DbType.String, true, 128);
                        CreateParameter(command, "Zip", DbType.String, true, 64);
                        CreateParameter(command, "Country", DbType.String, true, 128);

                        // authorized by
                        CreateParameter(command, "AuthorizedBy", DbType.Guid, true);

                        // meta
                        CreateParameter(command, "IsTrusted", DbType.Byte, false);
                        // Source comes from the caller's updateSource, unlike the fixed source
                        // strings of the other write methods. IsTrusted is still always set to 1.
                        CreateParameter(command, "Source", DbType.String, false);

                        // only if proper version
                        if (DBVersion > new Version(29, 3))
                        {
                           // Version compares component by component, so 29.4 or 30.0 add
                           // ForceNewSpan, while a two-part 29.3 or 29.2 do not. The same test
                           // guards the assignment further down. Both must change together, or the
                           // code looks up a parameter that was never created.
                           CreateParameter(command, "ForceNewSpan", DbType.Int32, false);
                        }

                        // prepare
                        command.Prepare();

                        // initialize
                        ((IDataParameter)command.Parameters["DBInstanceID"]).Value = DatabaseInstanceIDProvider.Current.GetID();
                        ((IDataParameter)command.Parameters["LockID"]).Value = lockInfo.LockID;

                        // fobs (common to all versions)
                        if (lockInfo.RouteFob != null)
                        {
                           ((IDataParameter)command.Parameters["RouteFobDistributor"]).Value = lockInfo.RouteFob.Distributor.DistributorID;
                           ((IDataParameter)command.Parameters["RouteFobCode"]).Value = lockInfo.RouteFob.KeyCode;
                           ((IDataParameter)command.Parameters["RouteFobIndex"]).Value = lockInfo.RouteFob.KeyIndex;
                           ((IDataParameter)command.Parameters["RouteFobType"]).Value = lockInfo.RouteFob.Type.TypeName;
                        }
                        else
                        {
                           ((IDataParameter)command.Parameters["RouteFobDistributor"]).Value = null;
                           ((IDataParameter)command.Parameters["RouteFobCode"]).Value = null;
                           ((IDataParameter)command.Parameters["RouteFobIndex"]).Value = null;
                           ((IDataParameter)command.Parameters["RouteFobType"]).Value = null;
                        }
                        // After the zone fob, the is test chooses how much to fill: a plain ILock
                        // sends only identity, fobs and meta. AuthorizedBy receives a UserID only
                        // when authorizedBy is not null. ForceNewSpan is sent as 1 for true and 0
                        // for false.
                        if (lockInfo.ZoneFob != null)
                        {
                           ((IDataParameter)command.Parameters["ZoneFobDistributor"]).Value = lockInfo.ZoneFob.Distributor.DistributorID;
                           ((IDataParameter)command.Parameters["ZoneFobCode"]).Value = lockInfo.ZoneFob.KeyCode;
                           ((IDataParameter)command.Parameters["ZoneFobIndex"]).Value = lockInfo.ZoneFob.KeyIndex;
                           ((IDataParameter)command.Parameters["ZoneFobType"]).Value = lockInfo.ZoneFob.Type.TypeName;
                        }
                        else
                        {
                           ((IDataParameter)command.Parameters["ZoneFobDistributor"]).Value = null;
                           ((IDataParameter)command.Parameters["ZoneFobCode"]).Value = null;
                           ((IDataParameter)command.Parameters["ZoneFobIndex"]).Value = null;
                           ((IDataParameter)command.Parameters["ZoneFobType"]).Value = null;
                        }

                        // set all if auto lock information
                        if (lockInfo is IAutoTraqLockInformation)
                        {
                           // cast
                           IAutoTraqLockInformation autoTraqLockInfo = (IAutoTraqLockInformation)lockInfo;

                           // assigned
                           ((IDataParameter)command.Parameters["AssetTag"]).Value = (object)autoTraqLockInfo.AssetTag ?? DBNull.Value;
                           ((IDataParameter)command.Parameters["CustomerTag"]).Value = (object)autoTraqLockInfo.CustomerTag ?? DBNull.Value;
                           ((IDataParameter)command.Parameters["AssignedUser"]).Value = (autoTraqLockInfo.AssignedUser == null) ? DBNull.Value : autoTraqLockInfo.AssignedUser.UserID;
                           ((IDataParameter)command.Parameters["SalesRouteNumber"]).Value = (autoTraqLockInfo.SalesRouteNumber >= 0) ? autoTraqLockInfo.SalesRouteNumber : DBNull.Value;
                           ((IDataParameter)command.Parameters["ZoneRouteNumber"]).Value = (autoTraqLockInfo.ZoneRouteNumber >= 0) ? autoTraqLockInfo.ZoneRouteNumber : DBNull.Value;

                           // location
                           ((IDataParameter)command.Parameters["Location"]).Value = (object)autoTraqLockInfo.LocationName ?? DBNull.Value;
                           ((IDataParameter)command.Parameters["Address"]).Value = autoTraqLockInfo.LocationAddress.Street ?? "";
                           ((IDataParameter)command.Parameters["AddressLine2"]).Value = autoTraqLockInfo.LocationAddress.AddressLine2 ?? "";
                           ((IDataParameter)command.Parameters["City"]).Value = autoTraqLockInfo.LocationAddress.City ?? "";
                           ((IDataParameter)command.Parameters["State"]).Value = autoTraqLockInfo.LocationAddress.State ?? "";
                           ((IDataParameter)command.Parameters["Zip"]).Value = autoTraqLockInfo.LocationAddress.ZipCode ?? "";
                           ((IDataParameter)command.Parameters["Country"]).Value = autoTraqLockInfo.LocationAddress.Country ?? "";
                        }

                        // optional authorized by user
                        if (authorizedBy != null)
                        {
                           ((IDataParameter)command.Parameters["AuthorizedBy"]).Value = authorizedBy.UserID;
                        }

                        // optional trusted argument for non-secure connection
                        ((IDataParameter)command.Parameters["IsTrusted"]).Value = 1;
                        ((IDataParameter)command.Parameters["Source"]).Value = updateSource;

                        // only if proper version
                        if(DBVersion > new Version(29,3))
                        {
                           ((IDataParameter)command.Parameters["ForceNewSpan"]).Value = (forceNewSpan) ? 1 : 0;
                        }

                        // execute
                        command.ExecuteNonQuery();
                     }
                  }

                  // we got the lock we should break
                  break;
               }

               // we didn't get it, spin
               Thread.SpinWait(_SPIN_WAIT_TIME);
               // This is reached only when TryEnter returned false on this pass; the loop then
               // tries again until three attempts are used.
               LogFailure("Lock contention detected - potential deadlock!", false);

               // retry
               ++retryCount;

            } while (!synced && retryCount < 3);
         }
         catch
         {
            // The exception propagates to the caller after the finally block releases the monitor,
            // or logs the failure if the monitor was never taken.
            throw;
         }
         finally
         {
            // unlock key
            if (synced)
            {
               // unlock when finished
               System.Threading.Monitor.Exit(_SYNC_OBJ);
            }
            else
            {
               // fails...
               LogFailure("Unable to acquire lock!", true);
            }
         }
      }

      /// <summary>
      /// Mark a lock in-service and make sure its fobs are the right ones
      /// (if not they are updated)
      /// </summary>
      /// <param name="lockInfo">Lock info control listing lock</param>
      /// <param name="routeFob">Route fob</param>
      /// <param name="zoneFob">Zone fob</param>
      /// <param name="date">Date lock information send at</param>
      /// <returns>True if updated lock info, false if nothing was changed (ELSE POSSIBLE THAT LOCK WAS MARKED IN SERVICE - RE-LOOK UP LOCK)</returns>
      public bool MarkLockInServiceAndEnsureFobsUpdated(ILock lockInfo, IFobInfo routeFob, IFobInfo zoneFob, DateTimeOffset date)
      {
         // log
         LogMessageVerbose("Marking lock with ID = {0} as IN-SERVICE and ensuring fob information is accurate as of {1} ", lockInfo.LockID, date);

         // ensure initialized	
         EnsureInitialized();

         // sync lock
         bool synced = false;
         // result stays false unless the procedure runs and reports affected rows. It is also
         // false when the monitor could not be acquired, so false alone does not show whether the
         // lock was touched.
         bool result = false;

         // deadlock control
         int retryCount = 0;

         // This uses the same three-attempt monitor loop. The fob values come from the routeFob
         // and zoneFob arguments, not from the fobs already held by lockInfo.
         try
         {
            // spin while trying to lock	
            do
            {
               // try sync	
               synced = System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME);

               // if successful, break
               if (synced)
               {
                  // The connection and command are released by their using blocks; there is no
                  // explicit Close in this method.
                  using (IDbConnection connection = GetDBConnection())
                  {
                     connection.Open();
                     using (IDbCommand command = connection.CreateCommand())
                     {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "TT_AT_ensureLockHasCorrectFobs";

                        // input
                        IDataParameter dbInstanceIDParam = CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                        // CreateParameter's return values are kept in locals, so the values below
                        // are assigned directly instead of by name lookup.
                        IDataParameter lockIDParam = CreateParameter(command, "LockID", DbType.Int32, false);
                        // The date parameter is named ServiceDate here, not DateInService as in
                        // MarkLockInService.
                        IDataParameter serviceDateParam = CreateParameter(command, "ServiceDate", DbType.Int32, false);
                        IDataParameter routeFobDistributorParam = CreateParameter(command, "RouteFobDistributor", DbType.Int32, false);
                        IDataParameter routeFobCodeParam = CreateParameter(command, "RouteFobCode", DbType.Int32, false);
                        IDataParameter routeFobIndexParam = CreateParameter(command, "RouteFobIndex", DbType.Int32, false);
                        // These fob type strings are created without the size of 128 that the
                        // other methods pass.
                        IDataParameter routeFobTypeParam = CreateParameter(command, "RouteFobType", DbType.String, false);
                        IDataParameter zoneFobDistributorParam = CreateParameter(command, "ZoneFobDistributor", DbType.Int32, false);
                        IDataParameter zoneFobCodeParam = CreateParameter(command, "ZoneFobCode", DbType.Int32, false);
                        IDataParameter zoneFobIndexParam = CreateParameter(command, "ZoneFobIndex", DbType.Int32, false);
                        IDataParameter zoneFobTypeParam = CreateParameter(command, "ZoneFobType", DbType.String, false);
                        IDataParameter isTrustedParam = CreateParameter(command, "IsTrusted", DbType.Byte, false);
                        IDataParameter sourceParam = CreateParameter(command, "Source", DbType.String, false);

                        // prepare
                        command.Prepare();

                        // set input
                        dbInstanceIDParam.Value = ((IDBInstanceObject)lockInfo).DBInstanceID;
                        // The instance ID set just before comes from casting lockInfo to
                        // IDBInstanceObject, not from DatabaseInstanceIDProvider. A lockInfo that
                        // does not implement that interface throws InvalidCastException while the
                        // monitor is held.
                        lockIDParam.Value = lockInfo.LockID;
                        // The service date is converted with TimeProvider.ConvertToSeconds2KUTC,
                        // the same conversion MarkLockInService uses.
                        serviceDateParam.Value = TimeProvider.ConvertToSeconds2KUTC(date);
                        // A null routeFob sends DBNull.Value for all four route values;
                        // MarkLockInService assigns plain null in the same case.
                        if (routeFob != null)
                        {
                           // Distributor and Type are dereferenced without checks, so both must be
                           // set on a non-null fob.
                           routeFobDistributorParam.Value = routeFob.Distributor.DistributorID;
                           routeFobCodeParam.Value = routeFob.KeyCode;
                           routeFobIndexParam.Value = routeFob.KeyIndex;
                           routeFobTypeParam.Value = routeFob.Type.TypeName;
                        }
                        else
                        {
                           routeFobDistributorParam.Value = DBNull.Value;
                           routeFobCodeParam.Value = DBNull.Value;
                           routeFobIndexParam.Value = DBNull.Value;
                           routeFobTypeParam.Value = DBNull.Value;
                        }
                        // The zone fob is handled independently of the route fob. Passing only one
                        // fob leaves the other's four values as DBNull.Value.
                        if (zoneFob != null)
                        {
                           zoneFobDistributorParam.Value = zoneFob.Distributor.DistributorID;
                           zoneFobCodeParam.Value = zoneFob.KeyCode;
                           zoneFobIndexParam.Value = zoneFob.KeyIndex;
                           zoneFobTypeParam.Value = zoneFob.Type.TypeName;
                        }
                        else
                        {
                           zoneFobDistributorParam.Value = DBNull.Value;
                           zoneFobCodeParam.Value = DBNull.Value;
                           zoneFobIndexParam.Value = DBNull.Value;
                           zoneFobTypeParam.Value = DBNull.Value;
                        }
                        // As in MarkLockInService, IsTrusted is 1 and Source is the constant
                        // AUTOTRAQ-FOB.
                        isTrustedParam.Value = 1;
                        // The method returns ExecuteNonQuery() > 0. For example, 2 affected rows
                        // gives true, while 0 or -1 gives false.
                        sourceParam.Value = "AUTOTRAQ-FOB";

                        // execute
                        result = command.ExecuteNonQuery() > 0;
                     }
                  }

                  // we got the lock we should break
                  break;
               }

               // we didn't get it, spin
               Thread.SpinWait(_SPIN_WAIT_TIME);
               // The spin and the log happen only after a failed attempt, never after a successful
               // one, because success leaves the loop with break.
               LogFailure("Lock contention detected - potential deadlock!", false);

               // retry
               ++retryCount;

            } while (!synced && retryCount < 3);
         }
         catch
         {
            // A database error is rethrown instead of being turned into a false result; the
            // monitor is still released in finally.
            throw;
         }
         finally
         {
            // unlock key
            if (synced)
            {
               // unlock when finished
               System.Threading.Monitor.Exit(_SYNC_OBJ);
            }
            else
            {
               // fails...
               LogFailure("Unable to acquire lock!", true);
            }
         }
         // This is false whenever the procedure did not run to completion inside the loop,
         // including after three failed TryEnter attempts.
         return result;
      }

      /// <summary>
      /// Marks a lock deleted
      /// </summary>
      /// <param name="lockInfo">Lock info</param>
      /// <param name="dateDeleted">Date deleted</param>
      /// <param name="authorizedBy">User who authorized update (may be be null)</param>
      /// <exception cref="InvalidOperationException">Thrown if when finished sync could not be acquired</exception>
      public void MarkLockDeleted(ILock lockInfo, DateTimeOffset dateDeleted, IUser authorizedBy)
      {
         // log
         LogMessageVerbose("Marking lock with ID = {0} as DELETED as of {1} ", lockInfo.LockID, dateDeleted);

         // ensure initialized	
         EnsureInitialized();

         // sync lock
         bool synced = false;

         // deadlock control
         int retryCount = 0;

         // This uses the same three-attempt monitor loop. Only the lock identity, deletion date,
         // authorizing user and meta values are sent.
         try
         {
            // spin while trying to lock	
            do
            {
               // try sync	
               synced = System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME);

               // if successful, break
               if (synced)
               {
                  // Both the database call and the factory update that follows it run inside this
                  // block while _SYNC_OBJ is held.
                  using (IDbConnection connection = GetDBConnection())
                  {
                     connection.Open();
                     using (IDbCommand command = connection.CreateCommand())
                     {
                        command.CommandType = CommandType.StoredProcedure;
                        // LockFactory.MarkLockDeleted runs only after ExecuteNonQuery returns
                        // without throwing. A failed delete therefore leaves the factory unchanged
                        // by this method, and the factory update cannot interleave with other
                        // monitor-guarded writes.
                        command.CommandText = "TT_AT_markLockDeleted";

                        // input
                        CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                        // As in MarkLockInServiceAndEnsureFobsUpdated, the DBInstanceID value is
                        // taken from lockInfo cast to IDBInstanceObject.
                        CreateParameter(command, "LockID", DbType.Int32, false);
                        // The deletion date is sent as the Int32 produced by
                        // TimeProvider.ConvertToSeconds2KUTC(dateDeleted).
                        CreateParameter(command, "DateDeleted", DbType.Int32, false);

                        // authorized by
                        CreateParameter(command, "AuthorizedByUserID", DbType.Guid, true);

                        // meta
                        CreateParameter(command, "IsTrusted", DbType.Byte, false);
                        // AuthorizedByUserID is always assigned: the UserID, or DBNull.Value when
                        // authorizedBy is null. Source is the constant AUTOTRAQ-USER, which sets
                        // these writes apart from the AUTOTRAQ-FOB ones.
                        CreateParameter(command, "Source", DbType.String, false);

                        // prepare
                        command.Prepare();

                        // initialize
                        ((IDataParameter)command.Parameters["DBInstanceID"]).Value = ((IDBInstanceObject)lockInfo).DBInstanceID;
                        ((IDataParameter)command.Parameters["LockID"]).Value = lockInfo.LockID;
                        ((IDataParameter)command.Parameters["DateDeleted"]).Value = TimeProvider.ConvertToSeconds2KUTC(dateDeleted);

                        // optional authorized by user
                        ((IDataParameter)command.Parameters["AuthorizedByUserID"]).Value = (authorizedBy == null) ? DBNull.Value : authorizedBy.UserID;

                        // optional trusted argument for non-secure connection
                        ((IDataParameter)command.Parameters["IsTrusted"]).Value = 1;
                        ((IDataParameter)command.Parameters["Source"]).Value = "AUTOTRAQ-USER";

                        // execute
                        command.ExecuteNonQuery();

                        // update factory if DB has been updated
                        LockFactory.MarkLockDeleted(lockInfo, dateDeleted);
                     }
                  }

                  // we got the lock we should break
                  break;
               }

               // we didn't get it, spin
               Thread.SpinWait(_SPIN_WAIT_TIME);
               // This is reached only when the monitor was not taken on this pass.
               LogFailure("Lock contention detected - potential deadlock!", false);

               // retry
               ++retryCount;

            } while (!synced && retryCount < 3);
         }
         catch
         {
            // Because the rethrow skips the factory update, the database and factory are only
            // changed together on success.
            throw;
         }
         finally
         {
            // unlock key
            if (synced)
            {
               // unlock when finished
               System.Threading.Monitor.Exit(_SYNC_OBJ);
            }
            else
            {
               // fails...
               LogFailure("Unable to acquire lock!", true);
            }
         }
      }

      /// <summary>
      /// Access the first date in service for this lock
      /// NOTE: DOES NOT CHECK THAT LOCK EXISTS OR VALIDATE IT'S DB INSTANCE
      /// IF YOU CHECK GARBAGE IN YOU GET GARBAGE OUT
      /// </summary>
      /// <param name="lockID">Lock ID</param>
      /// <returns>First date in service, or DateTimeOffset.MinValue if lock does not exist in this database</returns>
      public DateTimeOffset GetLockFirstDateInService(int lockID)
      {
         // must have a database version of 29.2 or greater
         if (DBVersion.Major < 29 ||
            (DBVersion.Major == 29 && DBVersion.Minor < 2)
            )
         {
            // The version gate runs before EnsureInitialized. For example, 28.9 and 29.1 take this
            // path, while 29.2 and 30.0 proceed. A rejected call returns DateTimeOffset.MinValue,
            // the same value as a missing lock.
            LogMessageVerbose("Request to get first date in service for lock with ID = {0} - IGNORED DUE TO REMOTE DATABASE VERSION NUMBER (minimum 29.2 required)", lockID);
            return DateTimeOffset.MinValue;
         }

         // log
         LogMessageVerbose("Getting first date in service for lock with ID = {0}", lockID);

         // ensure initialized	
         EnsureInitialized();

         // use customer connection object
         using (IDbConnection connection = this.GetDBConnection())
         {
            // This read takes no _SYNC_OBJ monitor, so it can run at the same time as the guarded
            // writes.
            connection.Open();
            // If the connection is not in the Open state after Open, the query is skipped and the
            // method falls through to DateTimeOffset.MinValue.
            if (connection.State == ConnectionState.Open)
            {
               using (IDbCommand command = connection.CreateCommand())
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.CommandText = "TT_AT_getLockFirstDateInService";

                  // input
                  IDataParameter dbInstanceIDParam = CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                  // DBInstanceID comes from DatabaseInstanceIDProvider.Current, because only a
                  // bare lock ID is passed in.
                  IDataParameter lockIDParam = CreateParameter(command, "LockID", DbType.Int32, false);

                  // prepare
                  command.Prepare();

                  // set input
                  dbInstanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                  lockIDParam.Value = lockID;

                  // execute
                  using (IDataReader dr = command.ExecuteReader())
                  {
                     // Only the first row is read, and no row at all yields
                     // DateTimeOffset.MinValue.
                     if (dr.Read())
                     {
                        // Convert.ToInt32 throws InvalidCastException on DBNull. A row whose
                        // FirstDateInService is NULL therefore raises an exception instead of
                        // returning MinValue.
                        int firstDateInServiceSeconds2KUTC = Convert.ToInt32(dr["FirstDateInService"]);

                        // process
                        DateTimeOffset firstDateInServiceLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(firstDateInServiceSeconds2KUTC, DateTimeOffset.MinValue);

                        // Returning from inside the using blocks still disposes the reader,
                        // command and connection.
                        return firstDateInServiceLocal;
                     }
                  }
               }
            }
         }

         // else no dice
         return DateTimeOffset.MinValue;
      }

      /// <summary>
      /// Access the most recent date in service for this lock
      /// NOTE: DOES NOT CHECK THAT LOCK EXISTS OR VALIDATE IT'S DB INSTANCE
      /// IF YOU CHECK GARBAGE IN YOU GET GARBAGE OUT
      /// </summary>
      /// <param name="lockID">Lock ID</param>
      /// <returns>Most recent date in service, or DateTimeOffset.MinValue if lock does not exist in this database</returns>
      public DateTimeOffset GetLockMostRecentDateInService(int lockID)
      {
         // must have a database version of 29.2 or greater
         if (DBVersion.Major < 29 ||
            (DBVersion.Major == 29 && DBVersion.Minor < 2)
            )
         {
            // The version gate is the same as in GetLockFirstDateInService: Major below 29, or 29
            // with Minor below 2, returns MinValue without touching the database.
            LogMessageVerbose("Request to get most recent date in service for lock with ID = {0} - IGNORED DUE TO REMOTE DATABASE VERSION NUMBER (minimum 29.2 required)", lockID);
            return DateTimeOffset.MinValue;
         }

         // log
         LogMessageVerbose("Getting most recent date in service for lock with ID = {0}", lockID);

         // ensure initialized	
         EnsureInitialized();

         // use customer connection object
         using (IDbConnection connection = this.GetDBConnection())
         {
            // Like the first-date reader, this method takes no monitor and opens its own
            // connection.
            connection.Open();
            // A connection that did not reach Open skips the query, and the method returns
            // DateTimeOffset.MinValue.
            if (connection.State == ConnectionState.Open)
            {
               using (IDbCommand command = connection.CreateCommand())
               {
                  command.CommandType = CommandType.StoredProcedure;
                  command.CommandText = "TT_AT_getLockMostRecentDateInService";

                  // input
                  IDataParameter dbInstanceIDParam = CreateParameter(command, "DBInstanceID", DbType.Guid, false);
                  // The instance ID is taken from DatabaseInstanceIDProvider.Current and the lock
                  // ID from the argument.
                  IDataParameter lockIDParam = CreateParameter(command, "LockID", DbType.Int32, false);

                  // prepare
                  command.Prepare();

                  // set input
                  dbInstanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                  lockIDParam.Value = lockID;

                  // execute
                  using (IDataReader dr = command.ExecuteReader())
                  {
                     // Only the first row is read; an empty result leads to
                     // DateTimeOffset.MinValue.
                     if (dr.Read())
                     {
                        // A NULL MostRecentDateInService makes Convert.ToInt32 throw
                        // InvalidCastException rather than yield a value.
                        int mostRecentDateInServiceSeconds2KUTC = Convert.ToInt32(dr["MostRecentDateInService"]);

                        // process
                        DateTimeOffset mostRecentDateInServiceLocal = TimeProvider.GetLocalTimeFromSeconds2KUTC(mostRecentDateInServiceSeconds2KUTC, DateTimeOffset.MinValue);

                        // The local-time value is returned directly, and the using blocks dispose
                        // the reader, command and connection on exit.
                        return mostRecentDateInServiceLocal;
                     }
                  }
               }
            }
         }

         // else no dice
         return DateTimeOffset.MinValue;
      }

      /// <summary>
      /// Read user timing information from data reader
      /// </summary>
      /// <param name="dr">Data reader</param>
      /// <returns>User timing information</returns>
      UserTimingInfo GetUserTimingInfo(IDataReader dr)
      {
         // read database versions
         int timeCreatedSeconds2KUTC = Convert.ToInt32(dr["TimeCreatedUTC"]);
         // The caller must have positioned the reader on a row, because this method never calls
         // Read. It reads four columns by name as Int32 values.
         int timeLastUpdatedSeconds2KUTC = Convert.ToInt32(dr["TimeLastUpdatedUTC"]);
         int timeLastUpdatedPrivilegesSeconds2KUTC = Convert.ToInt32(dr["TimeLastUpdatedPrivilegesUTC"]);
         int timeLastSeenSeconds2KUTC = Convert.ToInt32(dr["TimeLastSeenUTC"]);

         // convert
         DateTimeOffset timeCreatedLocalTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeCreatedSeconds2KUTC, DateTimeOffset.MinValue);
         // Each column is converted separately through GetLocalTimeFromSeconds2KUTC, with
         // DateTimeOffset.MinValue as the second argument.
         DateTimeOffset timeLastUpdatedLocalTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeLastUpdatedSeconds2KUTC, DateTimeOffset.MinValue);
         DateTimeOffset timeLastUpdatedPrivilegesLocalTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeLastUpdatedPrivilegesSeconds2KUTC, DateTimeOffset.MinValue);
         DateTimeOffset timeLastSeenLocalTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeLastSeenSeconds2KUTC, DateTimeOffset.MinValue);

         // create
         UserTimingInfo info = new UserTimingInfo(timeCreatedLocalTime, timeLastUpdatedLocalTime, timeLastUpdatedPrivilegesLocalTime, timeLastSeenLocalTime);

         // The constructor receives the values in this order: created, last updated, privileges
         // last updated, last seen. No monitor is taken, and the reader stays owned by the caller.
         return info;
      }

      /// <summary>
      /// Get users CRC from database
      /// </summary>
      public ComparableTuple<int, int> GetUsersCRCFromDatabase()
      {
         // ensure initialized	
         EnsureInitialized();

         // lock results
         ComparableTuple<int, int> crc = new ComparableTuple<int, int>(0, 0);

         // sync lock
         bool synced = false;

         // deadlock control
         int retryCount = 0;

         // The result starts as (0, 0) and is replaced only when the procedure returns a row. (0,
         // 0) also comes back after three failed TryEnter attempts or when the connection is not
         // Open.
         try
         {
            // spin while trying to lock	
            do
            {
               // try sync	
               synced = System.Threading.Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME);

               // if successful, break
               if (synced)
               {
                  // Here the break sits inside the connection's using block after the state test.
                  // The loop therefore ends on the first acquired monitor, whether or not the
                  // connection opened.
                  using (IDbConnection connection = GetDBConnection())
                  {
                     connection.Open();
                     if (connection.State == ConnectionState.Open)
                     {
                        using (IDbCommand command = connection.CreateCommand())
                        {
                           command.CommandType = CommandType.StoredProcedure;
                           // The single parameter's value is assigned by index 0 through an IList
                           // cast rather than by name. That only works while DBInstanceID is the
                           // first and only parameter.
                           command.CommandText = "TT_AT_getUsersCRC";

                           // input
                           CreateParameter(command, "DBInstanceID", DbType.Guid, false);

                           // prepare
                           command.Prepare();

                           // set input
                           ((IDataParameter)(((IList)command.Parameters)[0])).Value = DatabaseInstanceIDProvider.Current.GetID();

                           // execute
                           using (IDataReader dr = command.ExecuteReader())
                           {
                              // Only the first row is used, and its two columns become the tuple's
                              // first and second items.
                              if (dr.Read())
                              {
                                 int usersCrc = Convert.ToInt32(dr["UsersCRC"]);
                                 int usersCount = Convert.ToInt32(dr["UsersCount"]);

                                 // For example, a row with UsersCRC 12345 and UsersCount 7 yields
                                 // (12345, 7).
                                 crc = ComparableTuple.Create(usersCrc, usersCount);
                              }
                           }
                        }
                        // The connection is closed explicitly while the monitor is held; this
                        // happens only on the Open path.
                        connection.Close();
                     }

                     // we got the lock we should break
                     break;
                  }
               }

               // we didn't get it, spin
               Thread.SpinWait(_SPIN_WAIT_TIME);
               // This is reached only when TryEnter failed on this pass.
               LogFailure("Lock contention detected - potential deadlock!", false);

               // retry
               ++retryCount;

            } while (!synced && retryCount < 3);
         }
         catch
         {
            // A reader or conversion error reaches the caller; the monitor is still released first
            // in finally.
            throw;
         }
         finally
         {
            // unlock key
            if (synced)
            {
               // unlock when finished
               System.Threading.Monitor.Exit(_SYNC_OBJ);
            }
            else
            {
               // fails...
               LogFailure("Unable to acquire lock!", true);
            }
         }

         // The caller cannot tell a genuine (0, 0) from a failed or skipped read, because both
         // return the same tuple.
         return crc;
      }
   }
}
