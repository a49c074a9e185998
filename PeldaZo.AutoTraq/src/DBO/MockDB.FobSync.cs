/*
 * Reconciles fob records between a local cache and the remote database under a shared lock, and
 * returns each remote fob with its current settings. The caller's local fobs and their most recent
 * settings are first indexed by unique id. Each row from the stored procedure TT_AT_getFobs then
 * rebuilds a fob, its reported constraints and its settings. When the local copy has a strictly
 * later upload or applied time, that time is kept; otherwise the local entry is dropped from the
 * index. Whatever is left in the two indexes is then pushed back by two more stored procedures on
 * the same connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using PeldaZo.AutoTraq.DBO.HelperTypes;
using PeldaZo.AutoTraq.Providers;
using System.Data;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;
using PeldaZo.DBO;

namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockDB
    {
        #region Methods
        /// <summary>
        /// Synchronizes the fobs from the database cache into the remote database.  This function will get the most recent fob settings for a 
        /// fob from the local database and apply them to the remote database, if they are the most recent.  Otherwise the code will use the settings
        /// from the remote database.
        /// </summary>
        /// <param name="localFobsCollection">The local fobs collection from the local database</param>
        /// <returns>A list of fobs and their associated settings containing the correct settings for each fob</returns>
        public IList<ComparableTuple<IAutoTraqFob, IAutoTraqFobSettings>> SyncFobsFromLocalDatabase( IEnumerable<IAutoTraqFob> localFobsCollection )
        {
            // Logged before EnsureInitialized, so this message appears even when initialization
            // then fails.
            LogMessageVerbose( "Synchronizing remote database fobs based on local database list of fobs. Will return list of remote fobs with most recent settings for each.." );
            EnsureInitialized();
            // Holds local fobs by UniqueId; entries are removed as remote rows prove them no
            // newer, so only fobs to push remain after the read loop.
            Dictionary<IComparable, IAutoTraqFob> localFobsThatAreNewerRemotely = new Dictionary<IComparable, IAutoTraqFob>();
            // Same pruning scheme as the fob dictionary, keyed by the settings' own UniqueId
            // rather than by fob.
            Dictionary<IComparable, IAutoTraqFobSettings> localFobSettingsThatAreMoreRecentRemotely = new Dictionary<IComparable, IAutoTraqFobSettings>();

            //preload dictionaries with values
            if ( localFobsCollection != null )
                foreach ( IAutoTraqFob fob in localFobsCollection )
                {
                    // Dictionary.Add throws ArgumentException if two local fobs share a UniqueId;
                    // that happens before the lock is taken.
                    localFobsThatAreNewerRemotely.Add( fob.UniqueId, fob );
                    // A fob with no settings contributes nothing to the settings dictionary, so it
                    // can never trigger a settings push.
                    var mostRecentFobSettings = FobFactory.GetMostRecentFobSettings( fob );
                    if ( mostRecentFobSettings != null )
                    {
                        localFobSettingsThatAreMoreRecentRemotely.Add( mostRecentFobSettings.UniqueId, mostRecentFobSettings );
                    }
                }

            // Filled in reader order and returned as-is; it stays empty if the lock is never
            // obtained.
            List<ComparableTuple<IAutoTraqFob, IAutoTraqFobSettings>> allFobsToReturn = new List<ComparableTuple<IAutoTraqFob, IAutoTraqFobSettings>>();
            // Read in the finally block to decide between releasing the monitor and logging the
            // failure.
            bool lockTaken = false;
            try
            {
                // At most three attempts; the loop also stops once lockTaken is set, although the
                // break after the work already leaves it.
                for ( int lockRetryCount = 0 ; ( ( !lockTaken ) && ( lockRetryCount < 3 ) ) ; lockRetryCount++ )
                {
                    // Each attempt blocks for up to _SYNC_WAIT_TIME; the same _SYNC_OBJ serializes
                    // this sync with any other code that locks it.
                    if ( Monitor.TryEnter( _SYNC_OBJ, _SYNC_WAIT_TIME ) )
                    {
                        // Set before any database work so that an exception thrown inside still
                        // releases the monitor in finally.
                        lockTaken = true;
                        // The connection stays open for the read and for both write-back commands,
                        // and is disposed when this block ends.
                        using ( IDbConnection conn = GetDBConnection() )
                        {
                            conn.Open();
                            using ( IDbCommand cmd = conn.CreateCommand() )
                            {
                                cmd.CommandType = CommandType.StoredProcedure;
                                cmd.CommandText = "TT_AT_getFobs";
                                // Its value is filled only after Prepare, by position, which is
                                // why it must stay the first parameter created.
                                CreateParameter( cmd, "DBInstanceID", DbType.Guid );
                                // The time bounds stay unset (DBNull): all fobs, whatever their
                                // change time. The value is assigned after Prepare; index 0 is
                                // DBInstanceID.
                                CreateParameter( cmd, "MinTimeChangedUTC", DbType.Int32, true );
                                CreateParameter( cmd, "MaxTimeChangedUTC", DbType.Int32, true );
                                // Prepare runs before any value is assigned, both here and in the
                                // two write-back commands.
                                cmd.Prepare();
                                ( ( IDataParameter )cmd.Parameters[ 0 ] ).Value = DatabaseInstanceIDProvider.Current.GetID();

                                using ( IDataReader reader = cmd.ExecuteReader() )
                                {
                                    // Fetched once per read; the cast throws InvalidCastException
                                    // if the repository returns a different factory type.
                                    AutoTraqFobSettingsFactory fobSettingsFactory = ( ( AutoTraqFobSettingsFactory )Repository.GetFactory( typeof( AutoTraqFobSettingsFactory ) ) );
                                    // Used only to number the verbose log lines below.
                                    int itemsFoundCount = 0;
                                    while ( reader.Read() )
                                    {
                                        //get fob
                                        IDistributor distributor = DistributorFactory.CreateDistributor( Convert.ToInt32( reader[ "DistributorID" ] ) );
                                        // The FobType column is cast directly to string, so a
                                        // DBNull there throws InvalidCastException.
                                        IFobType fobType = FobTypeFactory.FobTypeFrom( ( string )reader[ "FobType" ] );
                                        int code = Convert.ToInt32( reader[ "FobCode" ] );
                                        int index = Convert.ToInt32( reader[ "FobIndex" ] );
                                        // The fob object is built from distributor, type, code and
                                        // index; its UniqueId is what links it to the local
                                        // dictionary.
                                        IFobInfo fobInfoObject = FobFactory.CreateFobInfo( distributor, fobType, code, index );
                                        // Rows that do not yield an IAutoTraqFob are skipped
                                        // entirely: not returned, and any matching local entry
                                        // stays queued for push.
                                        if ( fobInfoObject is IAutoTraqFob )
                                        {
                                            // Post-increment, so the first fob is logged as #0.
                                            LogMessageVerbose( "Fob Synchronization: Getting info for Remote Fob #" + ( itemsFoundCount++ ) + " [" + fobInfoObject.KeyLabel + "-" + fobInfoObject.KeyIndex + "]" );
                                            IAutoTraqFob fob = ( IAutoTraqFob )fobInfoObject;

                                            #region Set Fob ATProperties

                                            // The column must come back as a decimal for this
                                            // cast; a value such as 5.5 becomes a TimeSpan of 5
                                            // hours 30 minutes.
                                            decimal fobUTCOffsetHours = ( decimal )reader[ "FobTimezoneOffset" ];
                                            ATProperties atProperties = new ATProperties( TimeSpan.FromHours( ( double )fobUTCOffsetHours ) );

                                            // The integer column is converted through TimeProvider
                                            // with DateTimeOffset.MinValue as the fallback
                                            // argument; the check at the constraints step treats
                                            // MinValue as no upload time.
                                            atProperties.LastUploadedConstraintsTime = TimeProvider.GetLocalTimeFromSeconds2KUTC( Convert.ToInt32( reader[ "TimeLastUploadedConstraintsUTC" ] ), DateTimeOffset.MinValue );
                                            atProperties.FirmwareVersion = Convert.ToInt32( reader[ "FobVersion" ] );
                                            atProperties.LowBatteryCount = Convert.ToInt32( reader[ "LowBattery" ] );
                                            // Default applied time; it may be replaced below by
                                            // the upload time plus the expiration days.
                                            var constraintsAppliedTime = TimeProvider.GetLocalTimeFromSeconds2KUTC( Convert.ToInt32( reader[ "ReportedExpirationDateUTC" ] ), DateTimeOffset.MinValue );
                                            // Applied to the fob later through
                                            // SetFobTimeLastChanged, after the constraints have
                                            // been updated.
                                            DateTimeOffset fobSettingsChangeTime = TimeProvider.GetLocalTimeFromSeconds2KUTC( Convert.ToInt32( reader[ "TimeLastChangedUTC" ] ), DateTimeOffset.MinValue );

                                            #region Check if remote fob most recently uploaded constraints time is greater than the fob in the local cache's.  If so use that value for the local fob database entry.
                                            // A local fob missing from the remote rows is never
                                            // removed here, so it is pushed remotely later.
                                            if ( localFobsThatAreNewerRemotely.ContainsKey( fobInfoObject.UniqueId ) )
                                            {
                                                var localFobInLocalCache = localFobsThatAreNewerRemotely[ fobInfoObject.UniqueId ];
                                                // Strictly greater: with equal times the remote
                                                // value wins and the local entry is dropped.
                                                if ( localFobInLocalCache.LastUploadedConstraintsTime > atProperties.LastUploadedConstraintsTime )
                                                {
                                                    // The local upload time and low-battery count
                                                    // replace the remote ones in the returned object,
                                                    // and the local fob stays queued for the remote
                                                    // update.
                                                    atProperties.LastUploadedConstraintsTime = localFobInLocalCache.LastUploadedConstraintsTime;
                                                    atProperties.LowBatteryCount = localFobInLocalCache.LowBatteryCount;
                                                }
                                                else
                                                {
                                                    // Remote is at least as recent, so this fob needs no
                                                    // push.
                                                    localFobsThatAreNewerRemotely.Remove( fobInfoObject.UniqueId );
                                                }
                                            }
                                            #endregion Check if remote fob most recently uploaded constraints time is greater than the fob in the local cache's.  If so use that value for the local fob database entry.

                                            #endregion Set Fob ATProperties

                                            #region Set Fob Reported Constraints

                                            // A DBNull or non-positive MaxChgDateApplied means no
                                            // reported constraints; the fob then gets null
                                            // constraints but still the reported expiration time.
                                            if ( !( reader[ "MaxChgDateApplied" ] is DBNull ) && ( Convert.ToInt32( reader[ "MaxChgDateApplied" ] ) > 0 ) )
                                            {
                                                // Defaults to TotalAccesses; only an exact match
                                                // with the VendorsPerDay name switches the mode.
                                                ConstraintsBuilder constraints = new ConstraintsBuilder()
                                                {
                                                    ConstraintsMode = FobConstraintsModeFactory.TotalAccesses
                                                };
                                                if ( ( string )reader[ "ConstraintsMode" ] == FobConstraintsModeFactory.VendorsPerDay.Name )
                                                    constraints.ConstraintsMode = FobConstraintsModeFactory.VendorsPerDay;
                                                constraints.AccessesAllowed = Convert.ToInt32( reader[ "AccessesAllowed" ] );
                                                constraints.StartTime = Convert.ToInt32( reader[ "StartHour" ] );
                                                constraints.StopTime = Convert.ToInt32( reader[ "StopHour" ] );
                                                constraints.DaysUntilExpiration = Convert.ToInt32( reader[ "DaysUntilExpiration" ] );
                                                // The unchecked byte cast keeps only the low eight
                                                // bits of the integer.
                                                constraints.ValidDOW = ( byte )Convert.ToInt32( reader[ "ValidDOW" ] );

                                                // With an upload time T and DaysUntilExpiration of
                                                // 30, the applied time becomes T plus 30 days,
                                                // replacing the ReportedExpirationDateUTC value;
                                                // with no upload time the reported value stays.
                                                if ( atProperties.LastUploadedConstraintsTime != DateTimeOffset.MinValue )
                                                    constraintsAppliedTime = atProperties.LastUploadedConstraintsTime.AddDays( constraints.DaysUntilExpiration );

                                                // Uses the upload time already merged with the local
                                                // cache above, so a newer local upload also moves
                                                // this date.
                                                FobFactory.UpdateAutoTraqFobReportedConstraints( fob, constraints, constraintsAppliedTime );
                                            }
                                            else
                                            {
                                                FobFactory.UpdateAutoTraqFobReportedConstraints( fob, null, constraintsAppliedTime );
                                            }

                                            #endregion Set Fob Reported Constraints

                                            //update modification dates
                                            FobFactory.SetFobTimeLastChanged( fob, fobSettingsChangeTime );
                                            // Writes the merged upload time, firmware version and
                                            // low-battery count onto the fob.
                                            FobFactory.UpdateAutoTraqFobProperties( fob, atProperties );

                                            #region Set Fob Settings

                                            // Remains null when the row has no valid MaxChgDate,
                                            // so the returned tuple then carries a fob with null
                                            // settings.
                                            IAutoTraqFobSettings fobSettings = null;
                                            if ( !( reader[ "MaxChgDate" ] is DBNull ) && ( Convert.ToInt32( reader[ "MaxChgDate" ] ) > 0 ) )
                                            {
                                                #region Get Settings
                                                // A direct Guid cast, so this column must hold a
                                                // Guid whenever MaxChgDate is positive.
                                                Guid fobSettingsId = ( Guid )reader[ "FobSettingsID" ];
                                                DateTimeOffset fobSettingsDate = TimeProvider.GetLocalTimeFromSeconds2KUTC( Convert.ToInt32( reader[ "MaxChgDate" ] ), DateTimeOffset.MinValue );
                                                int fobSettingsCategory = Convert.ToInt32( reader[ "FobSettingsCategory" ] );
                                                // The user and manager ids stay null unless the
                                                // column holds a Guid, e.g. on DBNull.
                                                IComparable fobSettingsUserId = null;
                                                IUser user = null;
                                                if ( reader[ "FobSettingsUserID" ] is Guid )
                                                    fobSettingsUserId = (Guid)reader["FobSettingsUserID"];

                                                IComparable fobSettingsManagerId = null;
                                                IUser manager = null;
                                                if ( reader[ "FobSettingsManagerID" ] is Guid )
                                                    fobSettingsManagerId = (Guid)reader["FobSettingsManagerID"];

                                                int fobSettingsRoute = Convert.ToInt32( reader[ "FobSettingsRoute" ] );
                                                // Cast directly to string; it is compared against
                                                // the mode names below.
                                                string fobSettingsConstraints = ( string )reader[ "FobSettingsConstraintsMode" ];
                                                int fobSettingsAccesses = Convert.ToInt32( reader[ "FobSettingsAccessesAllowed" ] );
                                                int fobSettingsStartHour = Convert.ToInt32( reader[ "FobSettingsStartHour" ] );
                                                int fobSettingsStopHour = Convert.ToInt32( reader[ "FobSettingsStopHour" ] );
                                                // Convert.ToByte throws OverflowException for values
                                                // above 255.
                                                byte fobSettingsValidDow = Convert.ToByte( reader[ "FobSettingsValidDOW" ] );
                                                int fobSettingsDaysUntilExpiration = Convert.ToInt32( reader[ "FobSettingsDaysUntilExpiration" ] );

                                                int fobSettingsDateFirstApplied = Convert.ToInt32( reader[ "FobSettingsFirstApplied" ] );
                                                int fobSettingsDateLastApplied = Convert.ToInt32( reader[ "FobSettingsLastApplied" ] );

                                                // Treated as not deleted unless the database version
                                                // provides the column.
                                                int fobSettingsDeleted = 0;
                                                // Strictly greater than 29.6; on older schemas the
                                                // FobSettingsFobDeleted column is not read.
                                                if ( _dbVersion > new Version( 29, 6 ) )
                                                    fobSettingsDeleted = Convert.ToInt32( reader[ "FobSettingsFobDeleted" ] );

                                                // Both applied dates go through the same conversion
                                                // and fallback as the other time columns.
                                                DateTimeOffset dateWhenFirstApplied = TimeProvider.GetLocalTimeFromSeconds2KUTC( fobSettingsDateFirstApplied, DateTimeOffset.MinValue );
                                                DateTimeOffset dateWhenLastApplied = TimeProvider.GetLocalTimeFromSeconds2KUTC( fobSettingsDateLastApplied, DateTimeOffset.MinValue );

                                                #region Check if the date when this settings was most recently applied is greater than the date in the local cache's settings, for the same fob, if so, use that value for the new settings we will create from remote.
                                                // Matched by settings id, not fob id, so a local
                                                // settings object with a different id is never
                                                // merged here and is pushed as it is.
                                                if ( localFobSettingsThatAreMoreRecentRemotely.ContainsKey( fobSettingsId ) )
                                                {
                                                    var localFobSettingsInLocalCache = localFobSettingsThatAreMoreRecentRemotely[ fobSettingsId ];
                                                    // Strictly later local apply time wins; equal times
                                                    // count as no newer locally.
                                                    if ( localFobSettingsInLocalCache.DateWhenLastApplied > dateWhenLastApplied )
                                                    {
                                                        // Only the last-applied date is taken from the local
                                                        // copy; the first-applied date stays the remote one.
                                                        dateWhenLastApplied = localFobSettingsInLocalCache.DateWhenLastApplied;
                                                    }
                                                    else
                                                    {
                                                        // Remote is at least as recent, so these settings
                                                        // need no push.
                                                        localFobSettingsThatAreMoreRecentRemotely.Remove( fobSettingsId );
                                                    }
                                                }
                                                #endregion Check if the date when this settings was most recently applied is greater than the date in the local cache's settings, for the same fob, if so, use that value for the new settings we will create from remote.

                                                #endregion Get Settings

                                                // The ids are passed to GetUserOrStub as they are,
                                                // including null when the column held no Guid.
                                                user = UsersInfoProvider.Current.GetUserOrStub( fobSettingsManagerId );
                                                manager = UsersInfoProvider.Current.GetUserOrStub( fobSettingsUserId );
                                                IFobCategory fobCategory = FobCategoriesProvider.Current.GetCategory( fobSettingsCategory );
                                                // Unlike the reported constraints above, here any
                                                // name other than TotalAccesses, including an
                                                // unknown one, maps to VendorsPerDay.
                                                IFobConstraintsMode fcm = FobConstraintsModeFactory.TotalAccesses;
                                                if ( fcm.Name != fobSettingsConstraints )
                                                    fcm = FobConstraintsModeFactory.VendorsPerDay;

                                                // A zero deleted flag, which is also the value on
                                                // older schemas, builds normal settings; any other
                                                // value builds a delete record.
                                                if ( fobSettingsDeleted == 0 )
                                                {
                                                    fobSettings = FobSettingsFactory.CreateFobSettings( fobSettingsId, fob, fobSettingsDate, manager, user, fobSettingsRoute, fobCategory, fcm,
                                                        fobSettingsAccesses, fobSettingsStartHour, fobSettingsStopHour, fobSettingsDaysUntilExpiration, fobSettingsValidDow );
                                                    //Need to UnDelete fob if settings are not deleted and the fob is deleted!
                                                    if ( FobFactory.IsFobDeleted( fob ) )
                                                    {
                                                        // A remote row with live settings clears a deleted
                                                        // flag on the fob.
                                                        FobFactory.SetFobUnDeleted( fob );
                                                    }
                                                }
                                                else
                                                {
                                                    fobSettings = FobSettingsFactory.CreateFobDeleteRecord( fobSettingsId, fob, fobSettingsDate, manager, user, fobSettingsRoute, fobCategory, fcm,
                                                        fobSettingsAccesses, fobSettingsStartHour, fobSettingsStopHour, fobSettingsDaysUntilExpiration, fobSettingsValidDow );
                                                }

                                                // MarkFobSettingsApplied returns the settings object
                                                // that is stored and returned, so the reassignment
                                                // keeps its result.
                                                fobSettings = fobSettingsFactory.MarkFobSettingsApplied( fobSettings, dateWhenFirstApplied, dateWhenLastApplied );
                                                // Attaches the final settings to the fob before the
                                                // pair is added to the result.
                                                FobFactory.UpdateFobSettings( fob, fobSettings );
                                            }
                                            #endregion Set Fob Settings

                                            // One entry per remote row that produced an
                                            // IAutoTraqFob, in reader order.
                                            allFobsToReturn.Add( ComparableTuple.Create( fob, fobSettings ) );
                                        }
                                    }
                                }
                            }

                            // Runs after the reader has been disposed, on the still-open
                            // connection, with the dictionary holding local fobs newer than or
                            // absent from the remote rows.
                            if ( localFobsThatAreNewerRemotely.Count > 0 )
                            {
                                LogMessageVerbose( "Fob Synchronization: Found " + localFobsThatAreNewerRemotely.Count + " LOCAL FOBS that need to be synchronized remotely.." );
                                //Update remote database with local fob info
                                using ( IDbCommand cmd = conn.CreateCommand() )
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    cmd.CommandText = "TT_AT_syncFobInfo";
                                    // The returned parameter objects are kept so that each loop
                                    // pass only reassigns their values.
                                    IDataParameter paramInst = CreateParameter( cmd, "DBInstanceID", DbType.Guid );
                                    IDataParameter paramDistId = CreateParameter( cmd, "DistributorID", DbType.Int32 );
                                    IDataParameter paramFobCode = CreateParameter( cmd, "FobCode", DbType.Int32 );
                                    IDataParameter paramFobIndex = CreateParameter( cmd, "FobIndex", DbType.Int32 );
                                    IDataParameter paramFobType = CreateParameter( cmd, "FobType", DbType.String );
                                    IDataParameter paramFobTimeLastUploadedConstraints = CreateParameter( cmd, "TimeLastUploadedConstraintsUTC", DbType.Int32 );
                                    IDataParameter paramLowBatteryCount = CreateParameter( cmd, "LowBattery", DbType.Int32 );

                                    cmd.Prepare();
                                    // The instance id is the same for every row, so it is set once
                                    // outside the loop.
                                    paramInst.Value = DatabaseInstanceIDProvider.Current.GetID();

                                    // One ExecuteNonQuery per fob; an exception partway leaves
                                    // earlier fobs already sent.
                                    foreach ( IAutoTraqFob fob in localFobsThatAreNewerRemotely.Values )
                                    {
                                        paramDistId.Value = fob.Distributor.DistributorID;
                                        paramFobCode.Value = fob.KeyCode;
                                        paramFobIndex.Value = fob.KeyIndex;
                                        paramFobType.Value = fob.Type.TypeName;
                                        // Converts the local upload time into the integer form
                                        // that the remote columns use.
                                        paramFobTimeLastUploadedConstraints.Value = TimeProvider.ConvertToSeconds2KUTC( fob.LastUploadedConstraintsTime );
                                        paramLowBatteryCount.Value = fob.LowBatteryCount;
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                            else
                            {
                                LogMessageVerbose( "Fob Synchronization: NO LOCAL FOBS need to be synchronized remotely" );
                            }

                            // Contains local settings whose last-applied date is newer than the
                            // remote one, plus any whose id no remote row returned.
                            if ( localFobSettingsThatAreMoreRecentRemotely.Count > 0 )
                            {
                                LogMessageVerbose( "Fob Synchronization: Found " + localFobSettingsThatAreMoreRecentRemotely.Count + " LOCAL FOB SETTINGS that need to be synchronized remotely.." );
                                //Update remote database with local fob settings info
                                using ( IDbCommand cmd = conn.CreateCommand() )
                                {
                                    cmd.CommandType = CommandType.StoredProcedure;
                                    // Only the settings id and the two applied times are sent, not
                                    // the settings contents.
                                    cmd.CommandText = "TT_AT_syncFobSettings";
                                    IDataParameter paramInst = CreateParameter( cmd, "DBInstanceID", DbType.Guid );
                                    IDataParameter paramSettingsID = CreateParameter( cmd, "SettingsID", DbType.Guid );
                                    IDataParameter paramSettingsFirstApplied = CreateParameter( cmd, "TimeFirstAppliedUTC", DbType.Int32 );
                                    IDataParameter paramSettingsLastApplied = CreateParameter( cmd, "TimeLastAppliedUTC", DbType.Int32 );

                                    cmd.Prepare();
                                    // As with the fob update, the shared instance id is assigned
                                    // once before the loop.
                                    paramInst.Value = DatabaseInstanceIDProvider.Current.GetID();

                                    foreach ( IAutoTraqFobSettings fobSettings in localFobSettingsThatAreMoreRecentRemotely.Values )
                                    {
                                        paramSettingsID.Value = fobSettings.UniqueId;
                                        // Both dates are taken from the local settings object; the
                                        // first-applied date is sent even though only the
                                        // last-applied date was compared.
                                        paramSettingsFirstApplied.Value = TimeProvider.ConvertToSeconds2KUTC( fobSettings.DateWhenFirstApplied );
                                        paramSettingsLastApplied.Value = TimeProvider.ConvertToSeconds2KUTC( fobSettings.DateWhenLastApplied );
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                            }
                            else
                            {
                                LogMessageVerbose( "Fob Synchronization: NO LOCAL FOB SETTINGS need to be synchronized remotely" );
                            }
                        }

                        // Leaves the retry loop so the spin wait and contention log below run only
                        // after a failed TryEnter.
                        break;
                    }
                    // Reached only when TryEnter times out; it delays the next attempt without
                    // giving up the thread.
                    Thread.SpinWait( _SPIN_WAIT_TIME ); //spin wait, no yielding of thread
                    // Logged once for each failed attempt, so three timeouts give three entries.
                    LogFailure( "Lock contention detected - potential deadlock!" );
                }
            }
            catch
            {
                // Rethrows with the original stack; the finally block still runs first and
                // releases the lock.
                throw;
            }
            finally
            {
                // The monitor is exited only if this call entered it.
                if ( lockTaken )
                {
                    Monitor.Exit( _SYNC_OBJ );
                }
                else
                {
                    // After three failed attempts the method does not throw: it logs and returns
                    // the empty list.
                    LogFailure( "Unable to acquire lock!", true );
                }
            }

            // Holds the fobs read from the remote rows with their settings, after any newer local
            // times were merged in and pushed back.
            return allFobsToReturn;
        }
        #endregion //Methods
    }
}
