/*
 * Reads and updates fob categories and fobs through stored procedures, opening a new connection
 * for each call. Every public method follows the same pattern: ensure initialization, try up to
 * three times to take the shared _SYNC_OBJ monitor, then open a connection from GetDBConnection,
 * bind the database instance ID and other parameters, and map reader rows through the factories
 * into domain objects. The monitor is released in finally only if it was taken. If all three tries
 * miss, LogFailure is called with true and the method returns the value its result held before the
 * loop. Times are stored as integer Seconds2KUTC columns and converted with TimeProvider, and
 * GetFob and GetFobs pass DateTimeOffset.MinValue as the fallback argument.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using PeldaZo.AutoTraq.DBO.HelperTypes;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.AutoTraq.Registration;
using PeldaZo.DBO;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;




namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// Contains mock database (or bootstrap DBO class) to talk to the MSSql, MySQL, or SQLite server.
    /// </summary>
    partial class MockDB
    {
        #region Fob Category Methods


        /// <summary>
        /// Updates and sets the category using a mock (or go between styled) connection to the physical database.
        /// </summary>
        /// <param name="category">the category to update, by category ID and database instance.</param>
        /// <param name="updatedDescription">the description to change in the physical database to the category.</param>
        /// <returns>the updated category object that has the name/description combination sent to it.</returns>
        public IFobCategory UpdateFobCategory(IFobCategory category, string updatedDescription)
        {
            // The null check covers only this log line. The parameter assignments below
            // dereference category, so a null argument fails there, after the lock is taken, and
            // the finally block still releases the lock.
            LogMessageVerbose("Updating fob category with name = \"{0}\"",
                                        (category != null ? category.CategoryName : ""));
            EnsureInitialized();

            // lockTaken both ends the retry loop and tells the finally block whether Monitor.Exit
            // is owed. Calling Exit on a monitor this thread does not hold would throw
            // SynchronizationLockException.
            bool lockTaken = false;
            // Counts attempts, and the loop condition caps them at three. The worst case is
            // therefore three _SYNC_WAIT_TIME timeouts, each followed by a _SPIN_WAIT_TIME spin,
            // before giving up.
            int spinTries = 0;
            try
            {
                #region Multiple Attempts and Database Lock/Underlocks

                // Runs at least once and repeats only while the lock is still not held. After a
                // pass that took the lock, lockTaken is true and the loop exits regardless of
                // spinTries.
                do
                {
                    // TryEnter waits at most _SYNC_WAIT_TIME instead of blocking indefinitely.
                    // Every method in this file takes the same _SYNC_OBJ, so their database work
                    // never overlaps.
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        lockTaken = true;

                        #region Command Execution

                        // The using block disposes the connection even if a command or reader
                        // throws. The explicit Close further down runs only on the normal path.
                        using (IDbConnection conn = GetDBConnection())
                        {
                            #region Command Creation

                            conn.Open();
                            using (IDbCommand cmd = conn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.CommandText = "TT_AT_updateFobCategory";

                                // The parameters are created and the command prepared first, and
                                // the values are assigned afterwards on the same parameter
                                // objects. Name and Description are declared with size 512.
                                IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                IDataParameter catIDParam = CreateParameter(cmd, "FobCategoryID", DbType.Int32, false);
                                IDataParameter nameParam = CreateParameter(cmd, "Name", DbType.String, false, 512);
                                IDataParameter descParam = CreateParameter(cmd, "Description", DbType.String, false, 512);
                                cmd.Prepare();

                                // A category that carries its own DBInstanceID is updated in that
                                // instance. Any other category falls back to the current
                                // provider's instance ID, which the fob queries in this file
                                // always use.
                                if (category is IDBInstanceObject) {
                                    instanceIDParam.Value = ((IDBInstanceObject)category).DBInstanceID;
                                }
                                else {
                                    instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                                }
                                catIDParam.Value = category.CategoryID;
                                // The category's current name is sent back as is, so the only new
                                // value going to the procedure is updatedDescription.
                                nameParam.Value = category.CategoryName;
                                descParam.Value = updatedDescription;

                                #endregion


                                #region Query Execution
                                // At most one row is consumed. If the procedure returns no row,
                                // the category is returned exactly as it was passed in.
                                using (IDataReader readResult = cmd.ExecuteReader())
                                {
                                    if (readResult.Read())
                                    {
                                        // TimeLastUpdated is an integer Seconds2KUTC value. Here
                                        // the current local time is passed as the second argument,
                                        // whereas the fob readers below pass
                                        // DateTimeOffset.MinValue.
                                        DateTimeOffset timeLastUpdated = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readResult["TimeLastUpdated"]), 
                                                                                                                   TimeProvider.GetLocalTime());
                                        #region Update Properties

                                        // The factory's return value replaces the local reference
                                        // and becomes the method's result, so callers should use
                                        // the returned category rather than the one they passed.
                                        category = FobCategoryFactory.UpdateCategory(category, category.CategoryName, updatedDescription, timeLastUpdated);
                                        // DateTimeOffset.MinValue is the deletion time that GetFob
                                        // reads as "not deleted", so a category updated here comes
                                        // back marked as not deleted.
                                        category = FobCategoryFactory.MarkCategoryDeleted(category, DateTimeOffset.MinValue);

                                        #endregion
                                    }
                                }
                                #endregion
                            }
                            conn.Close();
                        }

                        #endregion

                    }
                    else
                    {
                        // Reached only when TryEnter timed out. SpinWait runs _SPIN_WAIT_TIME
                        // iterations before the next attempt, and the contention is logged with
                        // false, unlike the final failure logged with true.
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }

                    spinTries++;
                } while (!lockTaken && spinTries < 3);

                #endregion
            }
            catch
            {
                // Rethrows the original exception with its stack trace intact. The finally block
                // runs as it propagates, so the lock is released before the caller sees it.
                throw;
            }
            finally
            {
                #region Lock Unlocking

                if (lockTaken)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    // All three attempts missed the lock and no query ran, so the category is
                    // returned untouched.
                    LogFailure("Unable to acquire lock!", true);
                }

                #endregion
            }

            return category;
        }



        /// <summary>
        /// Updates and sets the deleted timestamp for a fob category otherwise.
        /// </summary>
        /// <param name="category">the category to update, by category ID and database instance.</param>
        /// <param name="deleteTime">the point in time where this category is deleted.</param>
        /// <returns>the updated category object that carries the deleted timestamp from the database.</returns>
        public IFobCategory MarkFobCategoryDeleted(IFobCategory category, DateTimeOffset deleteTime)
        {
            // As in UpdateFobCategory, a null category only affects this log text. CategoryID is
            // read below after the lock is taken.
            LogMessageVerbose("Marking fob category with name = \"{0}\" as DELETED",
                                        (category != null ? category.CategoryName : ""));
            EnsureInitialized();

            bool lockTaken = false;
            int spinTries = 0;
            try
            {
                #region Multiple Attempts and Database Lock/Underlocks

                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        lockTaken = true;

                        #region Command Execution

                        using (IDbConnection conn = GetDBConnection())
                        {
                            #region Command Creation

                            conn.Open();
                            using (IDbCommand cmd = conn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                // Only the instance ID and CategoryID are sent to this procedure.
                                // The deletion time applied to the category comes from the
                                // returned row.
                                cmd.CommandText = "TT_AT_markFobCategoryDeleted";

                                IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                IDataParameter catIDParam = CreateParameter(cmd, "FobCategoryID", DbType.Int32, false);
                                cmd.Prepare();

                                // Same instance choice as UpdateFobCategory: the category's own
                                // DBInstanceID when it has one, otherwise the provider's current
                                // ID.
                                if (category is IDBInstanceObject) {
                                    instanceIDParam.Value = ((IDBInstanceObject)category).DBInstanceID;
                                }
                                else {
                                    instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                                }
                                catIDParam.Value = category.CategoryID;

                                #endregion


                                #region Query Execution
                                using (IDataReader readResult = cmd.ExecuteReader())
                                {
                                    // With no returned row the category keeps whatever deletion
                                    // state it already had.
                                    if (readResult.Read())
                                    {
                                        // The Deleted column is the stored deletion time in
                                        // Seconds2KUTC. It is converted with the current local
                                        // time as the second argument, matching UpdateFobCategory.
                                        DateTimeOffset deletedTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readResult["Deleted"]),
                                                                                                                   TimeProvider.GetLocalTime());
                                        #region Update Properties

                                        // The category's deletion time is set from the database
                                        // value, not from the caller's clock.
                                        category = FobCategoryFactory.MarkCategoryDeleted(category, deletedTime);

                                        #endregion
                                    }
                                }
                                #endregion
                            }
                            conn.Close();
                        }

                        #endregion

                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }

                    spinTries++;
                } while (!lockTaken && spinTries < 3);

                #endregion
            }
            catch
            {
                throw;
            }
            finally
            {
                #region Lock Unlocking

                if (lockTaken)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    // No lock means no procedure call, so the caller gets its own category object
                    // back unchanged.
                    LogFailure("Unable to acquire lock!", true);
                }

                #endregion
            }

            return category;
        }
        #endregion
        


        #region Methods that Query the Database for Fob(s)

        
        

        /// <summary>
        /// Returns the current checksum value of the fobs for this AutoTraq-2K instance.
        /// It is assumed here that there is only 1 unique AutoTraq-2K instance in the database (totally allowed)
        /// Checksum mechanism works as follows:
        /// 1. When a Fobs record is added/deleted the checksum is incremented by 1... When Fobs get changed there is no effect.
        /// </summary>
        /// <returns>the current checksum value for the fobs table.</returns>
        public ComparableTuple<int, int> GetFobsCRCFromDatabase()
        {
            LogMessageVerbose(@"Getting fobs CRC from database.");
            EnsureInitialized();

            // Starts as (0, 0). That is what the caller receives when the procedure returns no row
            // or the lock is never taken.
            ComparableTuple<int, int> crcValue = new ComparableTuple<int, int>(0, 0);

            bool lockTaken = false;
            int spinTries = 0;
            try
            {
                #region Multiple Attempts and Database Lock/Underlocks

                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        lockTaken = true;

                        #region Command Execution

                        using (IDbConnection conn = GetDBConnection())
                        {
                            #region Command Creation

                            conn.Open();
                            using (IDbCommand cmd = conn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.CommandText = "TT_AT_getFobsCRC";
                                IDataParameter instanceIDParam = cmd.CreateParameter();

                                // The parameter object that is bound and sent is the one returned
                                // by CreateParameter here.
                                instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                cmd.Prepare();

                                // Always the provider's current instance ID, since this query is
                                // not tied to any particular category or fob object.
                                instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();

                                #endregion


                                #region Query Execution
                                using (IDataReader readResult = cmd.ExecuteReader())
                                {
                                    // Only the first row is used. FobsCRC becomes the first tuple
                                    // item and FobsCount the second, e.g. a row with FobsCRC 17
                                    // and FobsCount 12 yields (17, 12).
                                    if (readResult.Read())
                                    {
                                        int chkSum = Convert.ToInt32(readResult["FobsCRC"]);
                                        int count = Convert.ToInt32(readResult["FobsCount"]);
                                        crcValue = ComparableTuple.Create(chkSum, count);
                                    }
                                }
                                #endregion
                            }
                            conn.Close();
                        }

                        #endregion

                    }
                    else
                    {
                        // Unlike the other methods in this file, a missed lock here is not logged
                        // as contention. Only the final failure in finally is logged.
                        Thread.SpinWait(_SPIN_WAIT_TIME);
                    }

                    spinTries++;
                } while (!lockTaken && spinTries < 3);

                #endregion
            }
            catch
            {
                throw;
            }
            finally
            {
                #region Lock Unlocking

                if (lockTaken)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }

                #endregion
            }

            // Returned as a ComparableTuple so callers can compare a stored (CRC, count) pair
            // against this one.
            return crcValue;
        }



        /// <summary>
        /// Ensures that the crc value for the fobs table is in-synch with the database. This is needed for the user application to sync the number of fobs used.
        /// </summary>
        public bool EnsureFobsCRCInSyncWithTableData()
        {
            LogMessageVerbose(@"Ensuring fobs CRC is synchronized with database table data.");
            EnsureInitialized();

            // Holds the result and stays false unless the procedure returns no row. A lock failure
            // therefore also yields false.
            bool updateValue = false;
            bool lockTaken = false;
            int spinTries = 0;
            try
            {
                #region Multiple Attempts and Database Lock/Underlocks

                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        lockTaken = true;

                        #region Command Execution

                        using (IDbConnection conn = GetDBConnection())
                        {
                            #region Command Creation

                            conn.Open();
                            using (IDbCommand cmd = conn.CreateCommand())
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                // This procedure recomputes the fob checksum for the current
                                // instance. Whether it returned a row is the only thing this
                                // method inspects.
                                cmd.CommandText = "TT_AT_computeAndUpdateFobsCRC";
                                IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                cmd.Prepare();
                                instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();

                                #endregion


                                #region Query Execution

                                using (IDataReader readResult = cmd.ExecuteReader())
                                {
                                    // A returned row is treated as "was out of sync and has been
                                    // corrected", so the method reports false. The row's contents
                                    // are not read.
                                    if (readResult.Read())
                                    {
                                        updateValue = false;

                                        Console.WriteLine("     Fob table CRC/Count were not in synch with database instance settings. Synchronized and retrieved most recent values..");
                                        LogMessageVerbose("The Fobs CRC/Count were not in synch. Synchronized and retrievied the most recent values.");
                                    }
                                    else
                                    {
                                        // No row is treated as "already in sync", the only path
                                        // that returns true. Both outcomes are printed to the
                                        // console as well as logged.
                                        updateValue = true;

                                        Console.WriteLine("     Verified Fobs in synch on the remote database: Success!");
                                        LogMessageVerbose("Verified Fob CRC/Count. Table data was in synch with instance settings!");
                                    }
                                }
                                #endregion
                            }
                            conn.Close();
                        }

                        #endregion

                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }

                    spinTries++;
                } while (!lockTaken && spinTries < 3);

                #endregion
            }
            catch
            {
                throw;
            }
            finally
            {
                #region Lock Unlocking

                if (lockTaken)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }

                #endregion
            }

            // True means the stored CRC already matched the table data. False covers both a
            // resynchronization and a failure to get the lock.
            return updateValue;
        }

        #endregion


        #region Fob Methods



        /// <summary>
        /// Fetches a fob from the database that is already in that database; this fetch searches for all potential fobs that have the given distributor and code but not parity!
        /// </summary>
        /// <param name="dist">the distributor find the fob by.</param>
        /// <param name="type">the type to take into account when finding the fob.</param>
        /// <param name="fobCode">the code to take into account when finding the fob.</param>
        /// <param name="fobIndex">the index to take into account when finding the fob.</param>
        /// <returns>an existing valid fob object with all important fobs set or else null otherwise if this doesn't exist in the database.</returns>
        public IAutoTraqFob GetFob(IDistributor dist, IFobType type, int fobCode, int fobIndex)
        {
            LogMessageVerbose("Getting information about a single fob (first match) (Dist: {0}, Code: {1}, Index: {2}, Type: {3})",
                                                                                dist, fobCode, fobIndex, type);
            EnsureInitialized();

            // Stays null when no row matches, when the match is marked deleted, when the factory
            // does not produce an IAutoTraqFob, or when the lock is not taken.
            IAutoTraqFob fob = null;
            bool lockTaken = false;
            int spinTries = 0;
            try
            {
                #region Multiple Attempts and Database Lock/Underlocks

                do {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME)) {
                        lockTaken = true;

                        #region Command Execution

                        using (IDbConnection conn = GetDBConnection())
                        {
                            #region Command Creation

                            conn.Open();
                            // If the connection did not reach the Open state, the command is
                            // skipped entirely and the method returns null.
                            if (conn.State == ConnectionState.Open)
                            {
                                using (IDbCommand cmd = conn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_getFob";
                                    IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                    // The instance ID parameter is created with false and the four
                                    // lookup parameters with true as the fourth argument. FobType
                                    // is declared with size 128.
                                    IDataParameter distIDParam = CreateParameter(cmd, "DistributorID", DbType.Int32, true);
                                    IDataParameter codeParam = CreateParameter(cmd, "FobCode", DbType.Int32, true);
                                    IDataParameter indexParam = CreateParameter(cmd, "FobIndex", DbType.Int32, true);
                                    IDataParameter typeParam = CreateParameter(cmd, "FobType", DbType.String, true, 128);
                                    cmd.Prepare();

                                    instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                                    // A null distributor is sent as ID 0 and a null type as a null
                                    // type name. How those values are matched is decided by the
                                    // procedure.
                                    distIDParam.Value = ((dist != null) ? dist.DistributorID : 0);
                                    codeParam.Value = fobCode;
                                    indexParam.Value = fobIndex;
                                    typeParam.Value = ((type != null) ? type.TypeName : null);

                                    #endregion


                                    #region Query Execution

                                    // Only the first row is read, so if several fobs match, the
                                    // row order chosen by the procedure decides which one is
                                    // returned.
                                    using (IDataReader readRes = cmd.ExecuteReader())
                                    {
                                        if (readRes.Read())
                                        {
                                            // Deleted is a Seconds2KUTC integer converted with
                                            // MinValue as the second argument. A result equal to
                                            // MinValue is taken to mean the fob is live.
                                            int deletedTime = Convert.ToInt32(readRes["Deleted"]);
                                            DateTimeOffset deleteWhere = TimeProvider.GetLocalTimeFromSeconds2KUTC(deletedTime, DateTimeOffset.MinValue);

                                            if(deleteWhere == DateTimeOffset.MinValue) {
                                                // Distributor and type are rebuilt from the row,
                                                // while code and index come from the method's
                                                // arguments, so the returned fob carries the
                                                // caller's code and index.
                                                IDistributor readDist = DistributorFactory.CreateDistributor(Convert.ToInt32(readRes["DistributorID"]));
                                                IFobType readType = FobTypeFactory.FobTypeFrom((string)readRes["FobType"]);
                                                IFobInfo testInfo = FobFactory.CreateFobInfo(readDist, readType, fobCode, fobIndex);
                                                // CreateFobInfo returns an IFobInfo. Only an
                                                // IAutoTraqFob is filled in and returned, and any
                                                // other kind leaves fob null.
                                                if (testInfo is IAutoTraqFob) {
                                                    fob = (IAutoTraqFob)testInfo;

                                                    // An unboxing cast, so the FobTimezoneOffset column
                                                    // must arrive as a decimal or this throws
                                                    // InvalidCastException. Fractional hours carry
                                                    // through, e.g. 5.5 becomes 5 hours 30 minutes and
                                                    // -3.5 becomes minus 3 hours 30 minutes.
                                                    decimal timezoneOffsetHours = (decimal)readRes["FobTimezoneOffset"];
                                                    ATProperties atProps = new ATProperties(TimeSpan.FromHours((double)timezoneOffsetHours));
                                                    // Each Seconds2KUTC column here is converted with
                                                    // MinValue as the second argument, the same marker
                                                    // GetFobs compares LastUploadedConstraintsTime
                                                    // against.
                                                    atProps.LastUploadedConstraintsTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readRes["TimeLastUploadedConstraintsUTC"]),
                                                                                                                                    DateTimeOffset.MinValue);
                                                    atProps.FirmwareVersion = Convert.ToInt32(readRes["FobVersion"]);
                                                    atProps.LowBatteryCount = Convert.ToInt32(readRes["LowBattery"]);
                                                    // The AutoTraq properties are applied right after
                                                    // they are filled in, before the reported
                                                    // constraints and last-changed time are set.
                                                    FobFactory.UpdateAutoTraqFobProperties(fob, atProps);

                                                    DateTimeOffset expirationTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readRes["ReportedExpirationDateUTC"]),
                                                                                                                                DateTimeOffset.MinValue);

                                                    DateTimeOffset time_FobSettingsApplied = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readRes["TimeLastChangedUTC"]),
                                                                                                                                    DateTimeOffset.MinValue);

                                                    // GetFob never builds constraints. It passes null
                                                    // with the reported expiration, whereas GetFobs may
                                                    // rebuild them from the row.
                                                    FobFactory.UpdateAutoTraqFobReportedConstraints(fob, null, expirationTime);

                                                    FobFactory.SetFobTimeLastChanged(fob, time_FobSettingsApplied);
                                                }
                                            }
                                            else
                                            {
                                                // A deleted match is only logged, and fob stays
                                                // null, so callers cannot tell it apart from a fob
                                                // that does not exist.
                                                LogMessageVerbose("Information matching fob (Dist: {0}, Code: {1}, Index: {2}, Type: {3}) exists in the database but the fob is marked as deleted as of " + deleteWhere.ToString() + ". Ignoring results!",
                                                                                                                                       dist, fobCode, fobIndex, type);
                                            }
                                        }
                                    }

                                    #endregion
                                }
                            }
                            conn.Close();
                        }

                        #endregion

                    }
                    else
                    {
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }

                    spinTries++;
                } while (!lockTaken && spinTries < 3);

                #endregion
            }
            catch
            {
                throw;
            }
            finally
            {
                #region Lock Unlocking

                if (lockTaken)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }

                #endregion
            }

            // Null unless a live row was found and turned into an IAutoTraqFob.
            return fob;
        }




        /// <summary>
        /// Returns a list of all fobs that are in the database for this instance; this works for both generic and specific AutoTraq-2k instances.
        /// </summary>
        /// <returns>a list of all fobs in the AutoTraq-2k instance, both generic and AutoTraq-2k instance specific; an empty list if no fobs match below requirements.</returns>
        public IList<IAutoTraqFob> GetFobs(DateTimeOffset minTimeChanged, DateTimeOffset maxTimeChanged)
        {
            LogMessageVerbose("Getting information about all fobs.");
            EnsureInitialized();

            // A new, empty list is returned when there are no rows, when the connection is not
            // open, or when the lock is not taken.
            IList<IAutoTraqFob> fobsInDB = new List<IAutoTraqFob>();
            bool lockTaken = false;
            int spinTries = 0;
            try
            {
                #region Multiple Attempts and Database Lock/Underlocks

                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        lockTaken = true;

                        #region Command Execution

                        using (IDbConnection conn = GetDBConnection())
                        {
                            #region Command Creation

                            conn.Open();
                            if (conn.State == ConnectionState.Open)
                            {
                                using (IDbCommand cmd = conn.CreateCommand())
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_getFobs";
                                    IDataParameter instanceIDParam = CreateParameter(cmd, "DBInstanceID", DbType.Guid, false);
                                    // The time window is sent as two Int32 Seconds2KUTC values.
                                    // Which bounds are inclusive is decided by the stored
                                    // procedure.
                                    IDataParameter minTimeChangedParam = CreateParameter(cmd, "MinTimeChangedUTC", DbType.Int32, false);
                                    IDataParameter maxTimeChangedParam = CreateParameter(cmd, "MaxTimeChangedUTC", DbType.Int32, false);
                                    cmd.Prepare();

                                    instanceIDParam.Value = DatabaseInstanceIDProvider.Current.GetID();
                                    // Both bounds are converted with
                                    // TimeProvider.ConvertToSeconds2KUTC, the inverse direction of
                                    // the GetLocalTimeFromSeconds2KUTC calls used when reading
                                    // rows.
                                    minTimeChangedParam.Value = TimeProvider.ConvertToSeconds2KUTC(minTimeChanged);
                                    maxTimeChangedParam.Value = TimeProvider.ConvertToSeconds2KUTC(maxTimeChanged);

                                    #endregion


                                    #region Query Execution

                                    using (IDataReader readRes = cmd.ExecuteReader())
                                    {
                                        AutoTraqFobSettingsFactory fsFactory = (AutoTraqFobSettingsFactory) Repository.GetFactory( typeof(AutoTraqFobSettingsFactory) );
                                        int cnt = 0;

                                        // Each returned row is mapped independently. A row whose
                                        // factory result is not an IAutoTraqFob is skipped and
                                        // does not appear in the list.
                                        while (readRes.Read())
                                        {
                                            cnt++;

                                            // Unlike GetFob, code and index come from the row
                                            // here, since there are no lookup arguments. This
                                            // method reads no Deleted column and does not filter
                                            // deleted fobs out itself.
                                            IDistributor dist = DistributorFactory.CreateDistributor(Convert.ToInt32(readRes["DistributorID"]));
                                            IFobType type = FobTypeFactory.FobTypeFrom((string)readRes["FobType"]);
                                            int code = Convert.ToInt32(readRes["FobCode"]);
                                            int index = Convert.ToInt32(readRes["FobIndex"]);
                                            IFobInfo testInfo = FobFactory.CreateFobInfo(dist, type, code, index);
                                            if (testInfo is IAutoTraqFob)
                                            {
                                                IAutoTraqFob fob = (IAutoTraqFob)testInfo;
                                                
                                                // Same decimal unboxing and hour conversion as in
                                                // GetFob, e.g. -8 becomes a TimeSpan of minus 8
                                                // hours.
                                                decimal timezoneOffsetHours = (decimal)readRes["FobTimezoneOffset"];
                                                ATProperties atProps = new ATProperties(TimeSpan.FromHours((double)timezoneOffsetHours));
                                                atProps.LastUploadedConstraintsTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readRes["TimeLastUploadedConstraintsUTC"]),
                                                                                                                                DateTimeOffset.MinValue);
                                                atProps.FirmwareVersion = Convert.ToInt32(readRes["FobVersion"]);
                                                atProps.LowBatteryCount = Convert.ToInt32(readRes["LowBattery"]);

                                                // Starts as the expiration date the fob reported. It
                                                // may be replaced below when constraints were
                                                // applied and an upload time is known.
                                                DateTimeOffset expirationTime = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readRes["ReportedExpirationDateUTC"]),
                                                                                                                                DateTimeOffset.MinValue);

                                                // A positive MaxChgDateApplied means the fob has
                                                // applied constraints to rebuild from the row.
                                                // Otherwise null constraints are stored with the
                                                // reported expiration.
                                                if (Convert.ToInt32(readRes["MaxChgDateApplied"]) > 0) {

                                                    ConstraintsBuilder constraints = new ConstraintsBuilder();
                                                    // Defaults to TotalAccesses. VendorsPerDay is chosen
                                                    // only when the ConstraintsMode text exactly equals
                                                    // its Name.
                                                    constraints.ConstraintsMode = FobConstraintsModeFactory.TotalAccesses;
                                                    if ( (string)readRes["ConstraintsMode"] == FobConstraintsModeFactory.VendorsPerDay.Name) {
                                                        constraints.ConstraintsMode = FobConstraintsModeFactory.VendorsPerDay;
                                                    }

                                                    constraints.AccessesAllowed = Convert.ToInt32(readRes["AccessesAllowed"]);
                                                    constraints.StartTime = Convert.ToInt32(readRes["StartHour"]);
                                                    constraints.StopTime = Convert.ToInt32(readRes["StopHour"]);
                                                    constraints.DaysUntilExpiration = Convert.ToInt32(readRes["DaysUntilExpiration"]);
                                                    // ValidDOW is narrowed to a byte. An explicit cast
                                                    // of an int outside 0 to 255 keeps only the low
                                                    // eight bits in the default unchecked context.
                                                    constraints.ValidDOW = (byte)Convert.ToInt32(readRes["ValidDOW"]);

                                                    // When the last upload time is known, it overrides
                                                    // the reported expiration. For example, an upload at
                                                    // time T with DaysUntilExpiration 30 gives T plus 30
                                                    // days. An unknown upload time (MinValue) keeps the
                                                    // reported date.
                                                    if (atProps.LastUploadedConstraintsTime != DateTimeOffset.MinValue) {
                                                        expirationTime = atProps.LastUploadedConstraintsTime.AddDays(constraints.DaysUntilExpiration);
                                                    }
                                                
                                                    FobFactory.UpdateAutoTraqFobReportedConstraints(fob, constraints, expirationTime);
                                                } else {

                                                    FobFactory.UpdateAutoTraqFobReportedConstraints(fob, null, expirationTime);
                                                }
                                                

                                                // TimeLastChangedUTC becomes the fob's last-changed
                                                // time. Here it is set before the AutoTraq
                                                // properties, whereas GetFob applies the properties
                                                // first.
                                                DateTimeOffset time_FobSettingsApplied = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readRes["TimeLastChangedUTC"]),
                                                                                                                                DateTimeOffset.MinValue);

                                                FobFactory.SetFobTimeLastChanged(fob, time_FobSettingsApplied);
                                                FobFactory.UpdateAutoTraqFobProperties(fob, atProps);

                                                #region Fob Settings Record Fetching
                                                //--
                                                // Get the latest fob settings record that applies to this fob
                                                //
                                                // Although this code appears repetitive to automaticallyupdate the fob list, the
                                                // syncronizer we can't include BLL constructs in a DBO (that would cause some code to 
                                                // not migrate) but this is needed for the realtime synchronization between AT servers.
                                                //

                                                IAutoTraqFobSettings record = null;
                                                
                                                #region Processing

                                                // The settings record is rebuilt only when
                                                // MaxChgDate is present and positive. The DBNull
                                                // test comes first because Convert.ToInt32 would
                                                // throw on DBNull.
                                                if ( (!(readRes["MaxChgDate"] is System.DBNull)) && Convert.ToInt32(readRes["MaxChgDate"]) > 0 )
                                                {
                                                    Guid recordId = (Guid)readRes["FobSettingsID"];
                                                    DateTimeOffset maxChgDate = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(readRes["MaxChgDate"]), DateTimeOffset.MinValue);
                                                    int fobCategory = Convert.ToInt32(readRes["FobSettingsCategory"]); //can contain foreign key references or values in the enum...
                                                    IComparable userId = null;
                                                    IUser adder = null;
                                                    // The user and manager IDs are used only when the
                                                    // column holds a Guid. Otherwise they stay null and
                                                    // are passed to GetUserOrStub as null.
                                                    if (readRes["FobSettingsUserID"] is Guid)
                                                    {
                                                        userId = (Guid)readRes["FobSettingsUserID"];
                                                    }
                                                    IComparable managerId = null;
                                                    IUser changer = null;
                                                    if (readRes["FobSettingsManagerID"] is Guid)
                                                    {
                                                        managerId = (Guid)readRes["FobSettingsManagerID"];
                                                    }
                                                    int route = Convert.ToInt32(readRes["FobSettingsRoute"]);
                                                    // A direct string cast, so a DBNull in
                                                    // FobSettingsConstraintsMode throws
                                                    // InvalidCastException rather than yielding null.
                                                    string constraintsDesc = (string)readRes["FobSettingsConstraintsMode"];
                                                    int accessesAllowed = Convert.ToInt32(readRes["FobSettingsAccessesAllowed"]);
                                                    int startHour = Convert.ToInt32(readRes["FobSettingsStartHour"]);
                                                    int stopHour = Convert.ToInt32(readRes["FobSettingsStopHour"]);
                                                    byte dow = Convert.ToByte(readRes["FobSettingsValidDOW"]);
                                                    int daysUntilExpiration = Convert.ToInt32(readRes["FobSettingsDaysUntilExpiration"]);
                                                    int timeFobSettingsFirstApplied = Convert.ToInt32(readRes["FobSettingsFirstApplied"]);
                                                    int timeFobSettingsLastApplied = Convert.ToInt32(readRes["FobSettingsLastApplied"]);

                                                    // Zero means a normal settings record. It stays zero
                                                    // whenever the database version check below does not
                                                    // pass.
                                                    int fobSettingsDeleted = 0;
                                                    {
                                                        #region Check for the Version because this means that we need the column "FobSettingsFobDeleted" to do this.

                                                        // The FobSettingsFobDeleted column is read only for
                                                        // versions strictly above 29.6. Because Version
                                                        // compares missing components as lower, a _dbVersion
                                                        // of 29.6.0 also passes, while 29.6 itself does not.
                                                        if (this._dbVersion > new Version(29, 6))
                                                        {
                                                            fobSettingsDeleted = Convert.ToInt32(readRes["FobSettingsFobDeleted"]);
                                                        }

                                                        #endregion
                                                    }

                                                    // Convert the timestamps
                                                    DateTimeOffset convTimeFobSettingsFirstApplied = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeFobSettingsFirstApplied,
                                                                                                                                                DateTimeOffset.MinValue);
                                                    // Both applied times use MinValue as the second
                                                    // argument and are attached to the record after it
                                                    // is built.
                                                    DateTimeOffset convTimeFobSettingsLastApplied = TimeProvider.GetLocalTimeFromSeconds2KUTC(timeFobSettingsLastApplied,
                                                                                                                                                DateTimeOffset.MinValue);

                                                    // Look up the objects
                                                    changer = UsersInfoProvider.Current.GetUserOrStub(managerId);
                                                    // The manager is resolved first and the user second.
                                                    // Both use GetUserOrStub, so a null ID is handed to
                                                    // the provider rather than skipped here.
                                                    adder = UsersInfoProvider.Current.GetUserOrStub(userId);
                                                    // The category number is resolved through the
                                                    // current categories provider.
                                                    IFobCategory fcategory = FobCategoriesProvider.Current.GetCategory(fobCategory);
                                                    // The direction here is inverted from the earlier
                                                    // constraints mode: TotalAccesses only on an exact
                                                    // name match, and any other text becomes
                                                    // VendorsPerDay.
                                                    IFobConstraintsMode _constraintsMode = FobConstraintsModeFactory.TotalAccesses;
                                                    if (_constraintsMode.Name != constraintsDesc)
                                                        _constraintsMode = FobConstraintsModeFactory.VendorsPerDay;
                                                    
                                                    #region Check for the Desc==DELETE (fobsettings) and the Desc==null (fobproperties)

                                                    // A zero flag produces a normal settings record. Any
                                                    // non-zero value produces a delete record built from
                                                    // the same fields.
                                                    if (fobSettingsDeleted == 0)
                                                    {
                                                        record = FobSettingsFactory.CreateFobSettings(recordId, fob, maxChgDate,
                                                                                                        adder, changer,
                                                                                                        route, fcategory, _constraintsMode,
                                                                                                        accessesAllowed, startHour, stopHour, daysUntilExpiration, dow);

                                                        // A normal latest settings record clears a deleted
                                                        // mark already on the fob, so the newest record
                                                        // decides the fob's deleted state.
                                                        if (FobFactory.IsFobDeleted(fob))
                                                        {
                                                            FobFactory.SetFobUnDeleted(fob);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        record = FobSettingsFactory.CreateFobDeleteRecord(recordId, fob, maxChgDate,
                                                                                                            adder, changer,
                                                                                                            route, fcategory, _constraintsMode,
                                                                                                            accessesAllowed, startHour, stopHour, daysUntilExpiration, dow);
                                                    }

                                                    #endregion
                                                    
                                                    // The record returned by MarkFobSettingsApplied
                                                    // replaces the one built above, so it is the one
                                                    // attached to the fob.
                                                    record = FobSettingsFactory.MarkFobSettingsApplied(record, convTimeFobSettingsFirstApplied, convTimeFobSettingsLastApplied);
                                                    
                                                    // The settings are attached last, after the
                                                    // constraints, last-changed time and properties have
                                                    // been set on the fob.
                                                    FobFactory.UpdateFobSettings(fob, record);
                                                }

                                                #endregion

                                                #endregion


                                                // Added even when no settings record was built, so
                                                // fobs without a positive MaxChgDate are still
                                                // returned.
                                                fobsInDB.Add(fob);
                                            }
                                        }
                                    }

                                    #endregion
                                }
                            }
                            conn.Close();
                        }

                        #endregion

                    }
                    else
                    {
                        // A missed lock spins and logs contention, then the loop tries again, up
                        // to three attempts in total.
                        Thread.SpinWait(_SPIN_WAIT_TIME);

                        LogFailure("Lock contention detected - potential deadlock!", false);
                    }

                    spinTries++;
                } while (!lockTaken && spinTries < 3);

                #endregion
            }
            catch
            {
                throw;
            }
            finally
            {
                #region Lock Unlocking

                if (lockTaken)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }

                #endregion
            }

            // Fobs appear in the order the procedure returned their rows.
            return fobsInDB;
        }


        #endregion
    }

}
