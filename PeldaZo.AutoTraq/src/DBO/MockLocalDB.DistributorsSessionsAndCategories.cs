/*
 * Reads and rewrites the local SQLite tables for distributors, fob categories, fobs and
 * application sessions, as members of the partial MockLocalDB class. Every public method here
 * reaches the same pattern: call EnsureInitialized, try up to three times to take the shared
 * _SYNC_OBJ monitor for _SYNC_WAIT_TIME with a spin between tries, open a fresh SQLiteConnection
 * from _connectionString, run its commands, then release the monitor in finally. Exceptions raised
 * while the lock is held are logged through LogFailure and rethrown, while a lock that is never
 * obtained is only logged. The session methods share the _currentAppSessionId,
 * _currentAppSessionIsInteractive and _currentAppSessionHighestUserType fields, so
 * RegisterNewApplicationSession must run before the interactive and shutdown updates can find
 * their row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.Threading;
using System.IO.Compression;
using ICSharpCode.SharpZipLib.Zip;

using PeldaZo.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;

using PeldaZo.AutoTraq.Registration;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// Provides access to the local AutoTraq database.
    /// </summary>
    internal partial class MockLocalDB
    {
        #region [  METHODS  (BASIC FUNCTIONS)  ]
        /// <summary>
        /// Removes the row whose DistributorID equals dist.DistributorID; no other member of dist
        /// is read, an id with no row deletes nothing and raises no error, and a null dist throws
        /// while binding, which is logged and rethrown.
        /// </summary>
        public void DeleteDistributor( IDistributor dist )
        {
            // Runs before the lock is requested, so whatever it does happens outside _SYNC_OBJ.
            this.EnsureInitialized();

            // lockObtained tells the finally block whether Monitor.Exit is owed; attemptCount caps
            // the retry loop at three tries.
            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    // Waits up to _SYNC_WAIT_TIME for the monitor shared by every method of this
                    // class portion; a false result falls through to the spin and the next try, so
                    // the worst case before giving up is three waits plus three spins.
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        // A new connection per call means no connection outlives the lock; the
                        // using block disposes it even if a command throws.
                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            // If Open returns without the connection being open, the command block
                            // is skipped and the method still returns as if it had succeeded.
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                #region [  REMOVE DISTRIBUTOR FROM LOCAL DATABASE (DISTRIBUTORS TABLE)  ]
                                using ( SQLiteCommand delFobCategory = sqlConn.CreateCommand() )
                                {
                                    delFobCategory.CommandType = CommandType.Text;
                                    delFobCategory.CommandText = "DELETE FROM Distributors WHERE DistributorID = @DistributorID";
                                    delFobCategory.Parameters.Add( new SQLiteParameter( "DistributorID", DbType.Int32 ) );
                                    delFobCategory.Prepare();

                                    // The prepared parameter is bound by position, so the index
                                    // must match the order of the Parameters.Add calls.
                                    delFobCategory.Parameters[0].Value = dist.DistributorID;

                                    delFobCategory.ExecuteNonQuery();
                                }
                                #endregion
                            }
                            sqlConn.Close();
                        }
                        // Leaves the loop right after the work so no extra spin happens; the while
                        // condition would also end it because lockObtained is now true.
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    // Counted only after a failed try; after the third failure attemptCount
                    // reaches 3 and the loop ends with lockObtained still false.
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                LogFailure( "Error deleting distributor information from the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                // The finally block still releases the monitor before the exception reaches the
                // caller.
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    // Exit runs only when the monitor is held, because calling it on an unheld
                    // monitor throws SynchronizationLockException.
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // Reached when all three tries fail; the method then returns normally with
                    // nothing deleted, so callers learn of it only from the log.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }
        }

        /// <summary>
        /// Makes the stored name for distributorID equal distributorName in three steps: an UPDATE
        /// limited to a changed name, a SELECT of the stored name, and an INSERT only if the SELECT
        /// does not return the wanted name. Example: stored (7, "North") with "North West" passed:
        /// the UPDATE changes the row, the SELECT returns "North West", the comparison gives 0 and
        /// nothing is inserted. With no row for 7, the UPDATE matches nothing, the SELECT leaves
        /// null and the INSERT adds the row.
        /// </summary>
        public void InsertOrUpdateDistributor( Int32 distributorID, String distributorName )
        {
            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                #region [  ATTEMPT TO UPDATE THE DISTRIBUTOR FROM LOCAL DATABASE (DISTRIBUTORS TABLE)  ]
                                using ( SQLiteCommand insDistributorCmd = sqlConn.CreateCommand() )
                                {
                                    insDistributorCmd.CommandType = CommandType.Text;
                                    // The Name != @Name guard makes the UPDATE touch no row when
                                    // the name already matches; under SQL rules a comparison with
                                    // a null @Name is unknown, so a null name never updates a row.
                                    insDistributorCmd.CommandText = @"UPDATE Distributors 
                                                                         SET Name = @Name
                                                                       WHERE DistributorID = @DistributorID
                                                                         AND Name != @Name";
                                    insDistributorCmd.Parameters.Add( new SQLiteParameter( "DistributorID", DbType.Int32 ) );
                                    insDistributorCmd.Parameters.Add( new SQLiteParameter( "Name", DbType.String ) );
                                    insDistributorCmd.Prepare();

                                    // Indexes follow the Add order above: 0 is DistributorID, 1 is
                                    // Name.
                                    insDistributorCmd.Parameters[0].Value = distributorID;
                                    insDistributorCmd.Parameters[1].Value = distributorName;

                                    insDistributorCmd.ExecuteNonQuery();
                                }
                                #endregion

                                // check that the name was actually changed...
                                #region [  CHECK DISTRIBUTOR NAME, OR INSERT NEW DISTRIBUTOR INTO LOCAL DATABASE (DISTRIBUTORS TABLE)  ]
                                {
                                    // Stays null when the SELECT finds no row, which is what leads
                                    // to the INSERT below.
                                    String currDistributorName = null;
                                    using ( SQLiteCommand checkNameCommand = sqlConn.CreateCommand() )
                                    {
                                        checkNameCommand.CommandType = CommandType.Text;
                                        checkNameCommand.CommandText = "SELECT Name FROM Distributors WHERE DistributorID = @DistributorID";
                                        checkNameCommand.Parameters.Add( new SQLiteParameter( "DistributorID", DbType.Int32 ) );
                                        checkNameCommand.Prepare();

                                        checkNameCommand.Parameters[0].Value = distributorID;

                                        using ( SQLiteDataReader rdr = checkNameCommand.ExecuteReader() )
                                        {
                                            if ( rdr.Read() )
                                            {
                                                // A NULL Name column makes this cast throw
                                                // InvalidCastException, which reaches the catch, is
                                                // logged and rethrown.
                                                currDistributorName = (String)rdr[0];
                                            }
                                        }
                                    }

                                    // String.Compare treats null as less than any string and two
                                    // nulls as equal, so a missing row with a non-null
                                    // distributorName inserts, while a missing row with a null
                                    // distributorName inserts nothing.
                                    if ( String.Compare( currDistributorName, distributorName ) != 0 )
                                    {
                                        using ( SQLiteCommand insDistributorCmd = sqlConn.CreateCommand() )
                                        {
                                            insDistributorCmd.CommandType = CommandType.Text;
                                            insDistributorCmd.CommandText = "INSERT INTO Distributors (DistributorID, Name) VALUES (@DistributorID, @Name)";
                                            insDistributorCmd.Parameters.Add( new SQLiteParameter( "DistributorID", DbType.Int32 ) );
                                            insDistributorCmd.Parameters.Add( new SQLiteParameter( "Name", DbType.String ) );
                                            insDistributorCmd.Prepare();

                                            insDistributorCmd.Parameters[0].Value = distributorID;
                                            insDistributorCmd.Parameters[1].Value = distributorName;

                                            insDistributorCmd.ExecuteNonQuery();
                                        }
                                    }
                                }
                                #endregion
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                // Steps already run stay committed when this rethrows, because each statement runs
                // in SQLite's autocommit mode and no transaction spans the UPDATE, SELECT and
                // INSERT.
                LogFailure( "Error inserting or updating distributor information into the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // If the lock is never obtained the distributor is neither updated nor
                    // inserted, and the call still returns normally.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }
        }

        /// <summary>
        /// Returns one IDistributor per row of Distributors, each built by DistributorFactory from
        /// the row's id and name.
        /// </summary>
        public IList<IDistributor> GetDistributors()
        {
            // Created before the lock so a lock that is never obtained returns an empty list
            // rather than null; callers cannot tell that case from an empty table.
            IList<IDistributor> distributors = new List<IDistributor>();

            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                #region [  GET DISTRIBUTOR INFORMATION FROM LOCAL DATABASE (DISTRIBUTORS TABLE)  ]
                                using ( SQLiteCommand checkNameCommand = sqlConn.CreateCommand() )
                                {
                                    checkNameCommand.CommandType = CommandType.Text;
                                    // No ORDER BY, so the list order is whatever order SQLite
                                    // returns rows in.
                                    checkNameCommand.CommandText = @"SELECT DistributorID
                                                                          , Name
                                                                       FROM Distributors";
                                    
                                    using ( SQLiteDataReader rdr = checkNameCommand.ExecuteReader() )
                                    {
                                        DateTimeOffset now = this.TimeProvider.GetLocalTime();
                                        while ( rdr.Read() )
                                        {
                                            // Convert.ToInt32 accepts whatever integer type the
                                            // provider returns for the column, where an unboxing
                                            // cast would need the exact type; a value outside
                                            // Int32 range throws OverflowException.
                                            Int32 currDistributorID = Convert.ToInt32( rdr["DistributorID"] );
                                            // A NULL Name makes this cast throw, which aborts the
                                            // whole read; rows already added are lost because the
                                            // exception is rethrown instead of the list being
                                            // returned.
                                            String currDistributorName = (String)rdr["Name"];

                                            IDistributor dist = this.DistributorFactory.CreateDistributor( currDistributorID, currDistributorName );

                                            distributors.Add( dist );
                                        }
                                    }
                                }
                                #endregion
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                // The exception type, message and target method go into the log before the
                // rethrow.
                LogFailure( "Error getting distributors from the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // On lock failure the empty list created above is what the caller receives.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }

            return distributors;
        }

        /// <summary>
        /// Replaces the whole Distributors table with the given sequence and records the sync time,
        /// in three steps on one connection: delete every row, insert each distributor with one
        /// prepared command, then write the time to Settings. No transaction groups them, so an
        /// exception during the inserts leaves the table holding only the entries inserted before
        /// it, and LastSyncDistributors is then left unchanged.
        /// </summary>
        public void ResyncDistributors( IEnumerable<IDistributor> distributors )
        {
            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                #region [  RE-SYNC DISTRIBUTORS INTO LOCAL DATABASE  ]
                                // clean out the local distributors table
                                #region [  REMOVE DISTRIBUTORS FROM LOCAL DATABASE (DISTRIBUTORS TABLE)  ]
                                using ( SQLiteCommand delFobCategory = sqlConn.CreateCommand() )
                                {
                                    delFobCategory.CommandType = CommandType.Text;
                                    // Deletes every row without a WHERE, so distributors absent
                                    // from the sequence disappear; an empty sequence leaves the
                                    // table empty while the sync time is still updated.
                                    delFobCategory.CommandText = "DELETE FROM Distributors";

                                    delFobCategory.ExecuteNonQuery();
                                }
                                #endregion

                                // insert the list of entries into the distributors table.
                                #region [  INSERT NEW DISTRIBUTORS INTO LOCAL DATABASE (DISTRIBUTORS TABLE)  ]
                                using ( SQLiteCommand insFobCategory = sqlConn.CreateCommand() )
                                {
                                    insFobCategory.CommandType = CommandType.Text;
                                    insFobCategory.CommandText = "INSERT INTO Distributors (DistributorID, Name) VALUES (@DistributorID, @Name)";
                                    insFobCategory.Parameters.Add( new SQLiteParameter( "DistributorID", DbType.Int32 ) );
                                    insFobCategory.Parameters.Add( new SQLiteParameter( "Name", DbType.String ) );
                                    // Prepared once and reused: each loop pass only rebinds the
                                    // two values and executes.
                                    insFobCategory.Prepare();

                                    // The sequence is enumerated here, while the lock is held and
                                    // after the delete; a null argument throws at this point,
                                    // after the table was already cleared.
                                    foreach ( IDistributor dist in distributors )
                                    {
                                        insFobCategory.Parameters[0].Value = dist.DistributorID;
                                        insFobCategory.Parameters[1].Value = dist.Name;

                                        insFobCategory.ExecuteNonQuery();
                                    }
                                }
                                #endregion

                                // update the last sync time for the distributors...
                                #region [  UPDATE LAST-SYNC TIME FOR DISTRIBUTORS  ]
                                using ( SQLiteCommand updLastSync = sqlConn.CreateCommand() )
                                {
                                    updLastSync.CommandType = CommandType.Text;
                                    // Has no WHERE, so every row in Settings gets the new value.
                                    updLastSync.CommandText = "UPDATE Settings SET LastSyncDistributors = @LastSyncDistributors";
                                    updLastSync.Parameters.Add( new SQLiteParameter( "LastSyncDistributors", DbType.Int32 ) );
                                    updLastSync.Prepare();

                                    // The property is set before the UPDATE runs, so if that
                                    // UPDATE throws, the in-memory time has moved on while the
                                    // stored value has not.
                                    this.LastSyncDistributors = this.TimeProvider.GetLocalTime();

                                    // The stored form is the Int32 result of ConvertToSeconds2KUTC
                                    // rather than the DateTimeOffset itself.
                                    updLastSync.Parameters[0].Value = this.TimeProvider.ConvertToSeconds2KUTC( this.LastSyncDistributors );

                                    updLastSync.ExecuteNonQuery();
                                }
                                #endregion
                                #endregion
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                LogFailure( "Error re-synchronizing distributors into the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // On lock failure neither the table nor the sync time changes.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }
        }

        /// <summary>
        /// Creates a new session id, stores it in _currentAppSessionId and inserts an AppSessions
        /// row with start time, machine name, domain-qualified user and interactive flag, then
        /// returns the id. SetApplicationSessionIsInteractive and
        /// RegisterApplicationSessionShutdown update the row with this id, so this method must run
        /// before them.
        /// </summary>
        public Guid RegisterNewApplicationSession()
        {
            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                using ( SQLiteCommand insCmd = sqlConn.CreateCommand() )
                                {
                                    insCmd.CommandType = CommandType.Text;
                                    insCmd.CommandText = @"INSERT INTO AppSessions (SessionID, StartTime, MachineName, WindowsUser, InteractiveSession) 
                                                                            VALUES (@SessionID, @StartTime, @MachineName, @WindowsUser, @InteractiveSession)";
                                    // Parameters are added by name and later addressed by name, so
                                    // their order here need not match the column list.
                                    insCmd.Parameters.Add( new SQLiteParameter( "SessionID", DbType.Guid ) );
                                    insCmd.Parameters.Add( new SQLiteParameter( "StartTime", DbType.Int32 ) );
                                    insCmd.Parameters.Add( new SQLiteParameter( "MachineName", DbType.String ) );
                                    insCmd.Parameters.Add( new SQLiteParameter( "WindowsUser", DbType.String ) );
                                    insCmd.Parameters.Add( new SQLiteParameter( "InteractiveSession", DbType.Int32 ) );
                                    insCmd.Prepare();

                                    // Assigned before ExecuteNonQuery, so if the insert throws the
                                    // field already holds an id that has no row.
                                    this._currentAppSessionId = Guid.NewGuid();

                                    insCmd.Parameters["SessionID"].Value = this._currentAppSessionId;
                                    // Start time is the local time passed through
                                    // ConvertToSeconds2KUTC and bound as Int32, the same form used
                                    // for EndTime at shutdown.
                                    insCmd.Parameters["StartTime"].Value = this.TimeProvider.ConvertToSeconds2KUTC( this.TimeProvider.GetLocalTime() );
                                    insCmd.Parameters["MachineName"].Value = Environment.MachineName;
                                    // The escaped backslash is a single character, so a domain
                                    // WORKGROUP and user kiosk give WORKGROUP\kiosk.
                                    insCmd.Parameters["WindowsUser"].Value = String.Format( "{0}\\{1}", Environment.UserDomainName, Environment.UserName );
                                    // Reads the flag as it stands now; in this file only
                                    // SetApplicationSessionIsInteractive changes it, and only to
                                    // true.
                                    insCmd.Parameters["InteractiveSession"].Value = ( this._currentAppSessionIsInteractive ? 1 : 0 );

                                    // One row per call; calling this twice leaves two rows and
                                    // points the field at the newer one.
                                    insCmd.ExecuteNonQuery();
                                }
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                LogFailure( "Error registering application session in the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // If the lock is never obtained, no row is inserted and the method returns the
                    // previous value of _currentAppSessionId, because the new Guid is created only
                    // inside the locked block.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }

            return this._currentAppSessionId;
        }

        /// <summary>
        /// Marks the current session interactive and raises, never lowers, the recorded highest
        /// user type, then writes both to the AppSessions row for _currentAppSessionId. Example: an
        /// operator signs in, giving OPERATOR; a supervisor then gives SUPERVISOR; a later operator
        /// leaves SUPERVISOR in place.
        /// </summary>
        public void SetApplicationSessionIsInteractive( IUser authUser )
        {
            // Set before the lock is tried, so the in-memory flag changes even if the database
            // write is skipped or fails.
            this._currentAppSessionIsInteractive = true;

            // Checks run from most to least privileged, so a user implementing several of these
            // interfaces is ranked by the first match.
            if ( authUser is IGlobalAdminUser )
            {
                this._currentAppSessionHighestUserType = "GLOBALADMIN";
            }
            else if ( authUser is ILocalAdminUser )     // global admins are also local admins...
            {
                // The inner guard keeps a rank already stored above this one.
                if ( this._currentAppSessionHighestUserType != "GLOBALADMIN" )
                {
                    this._currentAppSessionHighestUserType = "LOCALADMIN";
                }
            }
            else if ( authUser is ISupervisorUser )     // local admins are also supervisors...
            {
                if ( this._currentAppSessionHighestUserType != "GLOBALADMIN"
                    && this._currentAppSessionHighestUserType != "LOCALADMIN" )
                {
                    this._currentAppSessionHighestUserType = "SUPERVISOR";
                }
            }
            else        // all operators, of course...
            {
                // A null authUser matches none of the is checks and lands here, counting as an
                // operator.
                if ( this._currentAppSessionHighestUserType != "GLOBALADMIN"
                    && this._currentAppSessionHighestUserType != "LOCALADMIN"
                    && this._currentAppSessionHighestUserType != "SUPERVISOR" )
                {
                    this._currentAppSessionHighestUserType = "OPERATOR";
                }
            }

            // Called after the field updates here, so those updates stand even if it throws.
            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                using ( SQLiteCommand regShutCmd = sqlConn.CreateCommand() )
                                {
                                    regShutCmd.CommandType = CommandType.Text;
                                    // The WHERE matches only the row inserted by
                                    // RegisterNewApplicationSession; if no row has this id, the
                                    // UPDATE changes nothing and raises no error.
                                    regShutCmd.CommandText = "UPDATE AppSessions SET InteractiveSession = @InteractiveSession, InteractiveUserType = @InteractiveUserType WHERE SessionID = @SessionID";
                                    regShutCmd.Parameters.Add( new SQLiteParameter( "SessionID", DbType.Guid ) );
                                    regShutCmd.Parameters.Add( new SQLiteParameter( "InteractiveSession", DbType.Int32 ) );
                                    regShutCmd.Parameters.Add( new SQLiteParameter( "InteractiveUserType", DbType.String ) );
                                    regShutCmd.Prepare();

                                    regShutCmd.Parameters["SessionID"].Value = this._currentAppSessionId;
                                    regShutCmd.Parameters["InteractiveSession"].Value = ( this._currentAppSessionIsInteractive ? 1 : 0 );
                                    regShutCmd.Parameters["InteractiveUserType"].Value = this._currentAppSessionHighestUserType;

                                    regShutCmd.ExecuteNonQuery();
                                }
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                LogFailure( "Error marking the application session interactive in the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // On lock failure the fields above keep their new values while the row keeps
                    // the old ones.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }
        }

        /// <summary>
        /// Stamps EndTime on the AppSessions row for _currentAppSessionId, using the same time
        /// conversion as the start time; calling it again overwrites the earlier end time.
        /// </summary>
        public void RegisterApplicationSessionShutdown()
        {
            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                using ( SQLiteCommand regShutCmd = sqlConn.CreateCommand() )
                                {
                                    regShutCmd.CommandType = CommandType.Text;
                                    // Only EndTime changes; the interactive flag and user type
                                    // stay as last written.
                                    regShutCmd.CommandText = "UPDATE AppSessions SET EndTime = @EndTime WHERE SessionID = @SessionID";
                                    regShutCmd.Parameters.Add( new SQLiteParameter( "SessionID", DbType.Guid ) );
                                    regShutCmd.Parameters.Add( new SQLiteParameter( "EndTime", DbType.Int32 ) );
                                    regShutCmd.Prepare();

                                    regShutCmd.Parameters["SessionID"].Value = this._currentAppSessionId;
                                    regShutCmd.Parameters["EndTime"].Value = this.TimeProvider.ConvertToSeconds2KUTC( this.TimeProvider.GetLocalTime() );

                                    regShutCmd.ExecuteNonQuery();
                                }
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                LogFailure( "Error confirming application shutdown in the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // If the lock is never obtained, EndTime is not written and the caller is not
                    // told.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }
        }

        /// <summary>
        /// Returns one IFobCategory per row of FobCategories, built by FobCategoryFactory from id,
        /// name and description plus a false flag and a SimpleTimingInfo whose two times are both
        /// the moment the reader opened.
        /// </summary>
        public IList<IFobCategory> GetFobCategories()
        {
            IList<IFobCategory> categories = new List<IFobCategory>();

            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                #region [  GET FOB CATEGORIES FROM LOCAL DATABASE (FOB CATEGORIES TABLE)  ]
                                using ( SQLiteCommand checkNameCommand = sqlConn.CreateCommand() )
                                {
                                    checkNameCommand.CommandType = CommandType.Text;
                                    checkNameCommand.CommandText = @"SELECT FobCategoryID
                                                                          , FobCategoryName
                                                                          , FobCategoryDescription
                                                                       FROM FobCategories";

                                    using ( SQLiteDataReader rdr = checkNameCommand.ExecuteReader() )
                                    {
                                        // Taken once before the loop, so every category built in
                                        // this call carries the same timestamp pair.
                                        DateTimeOffset now = this.TimeProvider.GetLocalTime();
                                        while ( rdr.Read() )
                                        {
                                            // Same conversion as for distributor ids; a NULL name
                                            // or description makes the string casts below throw
                                            // and the whole call fails.
                                            Int32 currCategoryID = Convert.ToInt32( rdr["FobCategoryID"] );
                                            String currCategoryName = (String)rdr["FobCategoryName"];
                                            String currCategoryDesc = (String)rdr["FobCategoryDescription"];

                                            // The false argument and the timing info are fixed
                                            // here rather than read from the table.
                                            categories.Add( this.FobCategoryFactory.CreateCategory( currCategoryID, currCategoryName, currCategoryDesc, false, new SimpleTimingInfo( now, now ) ) );
                                        }
                                    }
                                }
                                #endregion
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                LogFailure( "Error getting fob categories from the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // On lock failure the empty list is returned, as in GetDistributors.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }

            return categories;
        }

        /// <summary>
        /// Mirrors ResyncDistributors for FobCategories: delete all rows, insert each category with
        /// one prepared command, then store LastSyncFobCategories in Settings, with no transaction
        /// around the three steps.
        /// </summary>
        public void ResyncFobCategories( IEnumerable<IFobCategory> categories )
        {
            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                #region [  RE-SYNC FOB CATEGORIES INTO LOCAL DATABASE  ]
                                // clean out the local fob category table
                                #region [  REMOVE FOB CATEGORIES FROM LOCAL DATABASE (FOB CATEGORIES TABLE)  ]
                                using ( SQLiteCommand delFobCategory = sqlConn.CreateCommand() )
                                {
                                    delFobCategory.CommandType = CommandType.Text;
                                    // Clears the table before the sequence is read, so a null or
                                    // throwing sequence leaves it empty or partly filled.
                                    delFobCategory.CommandText = "DELETE FROM FobCategories";

                                    delFobCategory.ExecuteNonQuery();
                                }
                                #endregion

                                // insert the list of entries into the fob category table.
                                #region [  INSERT NEW FOB CATEGORIES INTO LOCAL DATABASE (FOB CATEGORIES TABLE)  ]
                                using ( SQLiteCommand insFobCategory = sqlConn.CreateCommand() )
                                {
                                    insFobCategory.CommandType = CommandType.Text;
                                    insFobCategory.CommandText = "INSERT INTO FobCategories (FobCategoryID, FobCategoryName, FobCategoryDescription) VALUES (@FobCategoryID, @FobCategoryName, @FobCategoryDescription)";
                                    insFobCategory.Parameters.Add( new SQLiteParameter( "FobCategoryID", DbType.Int32 ) );
                                    insFobCategory.Parameters.Add( new SQLiteParameter( "FobCategoryName", DbType.String ) );
                                    insFobCategory.Parameters.Add( new SQLiteParameter( "FobCategoryDescription", DbType.String ) );
                                    insFobCategory.Prepare();

                                    // Each category binds three values by position: id, name,
                                    // description.
                                    foreach ( IFobCategory cat in categories )
                                    {
                                        insFobCategory.Parameters[0].Value = cat.CategoryID;
                                        insFobCategory.Parameters[1].Value = cat.CategoryName;
                                        insFobCategory.Parameters[2].Value = cat.Description;

                                        insFobCategory.ExecuteNonQuery();
                                    }
                                }
                                #endregion

                                // update the last sync time for the fob categories...
                                #region [  UPDATE LAST-SYNC TIME FOR FOB CATEGORIES  ]
                                using ( SQLiteCommand updLastSync = sqlConn.CreateCommand() )
                                {
                                    updLastSync.CommandType = CommandType.Text;
                                    updLastSync.CommandText = "UPDATE Settings SET LastSyncFobCategories = @LastSyncFobCategories";
                                    updLastSync.Parameters.Add( new SQLiteParameter( "LastSyncFobCategories", DbType.Int32 ) );
                                    updLastSync.Prepare();

                                    // As with distributors, the property changes before the UPDATE
                                    // runs, so a failing UPDATE leaves it ahead of the stored
                                    // value.
                                    this.LastSyncFobCategories = this.TimeProvider.GetLocalTime();

                                    updLastSync.Parameters[0].Value = this.TimeProvider.ConvertToSeconds2KUTC( this.LastSyncFobCategories );
                                    
                                    updLastSync.ExecuteNonQuery();
                                }
                                #endregion
                                #endregion
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                LogFailure( "Error re-synchronizing fob categories into the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    LogFailure( "Unable to acquire lock!", true );
                }
            }
        }

        /// <summary>
        /// Deletes the Fobs rows matching all four of the fob's type name, distributor id, key code
        /// and key index; a fob with no matching row deletes nothing. A null fob, fob.Type or
        /// fob.Distributor throws while binding, inside the lock, so it is logged, the lock is
        /// released and the exception rethrown.
        /// </summary>
        public void DeleteFob( IAutoTraqFob fob )
        {
            this.EnsureInitialized();

            bool lockObtained = false;
            Int32 attemptCount = 0;

            try
            {
                do
                {
                    if ( Monitor.TryEnter( this._SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        lockObtained = true;

                        using ( SQLiteConnection sqlConn = new SQLiteConnection( _connectionString ) )
                        {
                            sqlConn.Open();
                            if ( sqlConn.State == ConnectionState.Open )
                            {
                                #region [  REMOVE FOB FROM LOCAL DATABASE (FOBS TABLE)  ]
                                using ( SQLiteCommand delFobCategory = sqlConn.CreateCommand() )
                                {
                                    delFobCategory.CommandType = CommandType.Text;
                                    // Every key column must match, so fobs sharing a code with
                                    // another distributor or type are left alone.
                                    delFobCategory.CommandText = "DELETE FROM Fobs WHERE FobType = @FobType AND DistributorID = @DistributorID AND FobCode = @FobCode AND FobIndex = @FobIndex";
                                    delFobCategory.Parameters.Add( new SQLiteParameter( "FobType", DbType.String ) );
                                    delFobCategory.Parameters.Add( new SQLiteParameter( "DistributorID", DbType.Int32 ) );
                                    delFobCategory.Parameters.Add( new SQLiteParameter( "FobCode", DbType.Int32 ) );
                                    delFobCategory.Parameters.Add( new SQLiteParameter( "FobIndex", DbType.Int32 ) );
                                    delFobCategory.Prepare();

                                    // The type is matched by its TypeName string, not by a numeric
                                    // id.
                                    delFobCategory.Parameters[0].Value = fob.Type.TypeName;
                                    delFobCategory.Parameters[1].Value = fob.Distributor.DistributorID;
                                    delFobCategory.Parameters[2].Value = fob.KeyCode;
                                    delFobCategory.Parameters[3].Value = fob.KeyIndex;

                                    delFobCategory.ExecuteNonQuery();
                                }
                                #endregion
                            }
                            sqlConn.Close();
                        }
                        break;
                    }


                    Thread.SpinWait( _SPIN_WAIT_TIME );     // waste some time and try again...
                    attemptCount++;
                } while ( !lockObtained && attemptCount < 3 );
            }
            catch ( Exception ex )
            {
                LogFailure( "Error deleting fob information from the local database. {0}: {1} at {2}", ex.GetType(), ex.Message, ex.TargetSite );
                throw;
            }
            finally
            {
                if ( lockObtained )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // On lock failure the fob row stays in place and the caller is not told.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }
        }
        #endregion
    }

}
