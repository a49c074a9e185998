/*
 * Keeps audit events in a local SQLite table, AuditTrailsTransient, until they are uploaded, and
 * maintains a few values in the Settings table. InsertAuditTrails writes a batch in sequence order
 * and skips any event whose EventID is already stored. GetAuditTrails rebuilds the stored rows
 * into event objects through the distributor, fob, lock and audit factories, DeleteAuditTrailEvent
 * removes one row, and HasAuditTrailsToUpload reports whether any rows remain. Those four call
 * EnsureInitialized and share _SYNC_OBJ: each tries Monitor.TryEnter up to three times and opens
 * its own connection, and if it never gets the lock it logs and returns without touching the
 * database. Access times are stored as integer seconds counted from 2000-01-01 and converted back
 * on read, while the two Settings methods open their own connection without taking the lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading;
using PeldaZo.Cradle.AuditTrails;
using PeldaZo.DBO;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Time;
using PeldaZo.DBO.Users;

namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockLocalDB
    {
        #region Methods

        /// <summary>
        /// Rewrites the primary administrator name and e-mail in Settings and raises
        /// PrimaryAdminAuthSequence by one. It does this only after VerifySettingsCRC accepts the
        /// current Settings contents on the same connection; if that check fails nothing is written
        /// and the caller gets no signal. The UPDATE has no WHERE clause, so it applies to every
        /// row of Settings.
        /// </summary>
        public void UpdatePrimaryAdminInfo(string primaryAdminName, string primaryAdminEmail)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                if (conn.State == ConnectionState.Open && VerifySettingsCRC(conn))
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // The counter is incremented from its stored value inside the statement,
                        // so every successful call advances it even when the name and e-mail are
                        // unchanged. Example: a stored 4 becomes 5, and the next call makes it 6.
                        command.CommandText = @"UPDATE Settings SET PrimaryAdminName = @PrimaryAdminName
                                                              , PrimaryAdminEmail = @PrimaryAdminEmail
                                                              , PrimaryAdminAuthSequence = PrimaryAdminAuthSequence + 1
                                               ";

                        command.Parameters.Add(new SQLiteParameter("PrimaryAdminName", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("PrimaryAdminEmail", DbType.String));

                        // Parameters are declared and the command prepared before any value is
                        // assigned; values are then set by parameter name, the same pattern every
                        // command in this class follows.
                        command.Prepare();

                        command.Parameters["PrimaryAdminName"].Value = primaryAdminName;
                        command.Parameters["PrimaryAdminEmail"].Value = primaryAdminEmail;

                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the stored LastFobRefreshRID forward to remoteRID but never backward, then reads
        /// the stored value back into _lastFobRefreshRID. The cached field therefore matches the
        /// database whether or not the update changed anything.
        /// </summary>
        public void SyncLastRefreshRID(long remoteRID)
        {
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();

                if (conn.State == ConnectionState.Open)
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // Example: with 10 stored, remoteRID 7 changes no row and the cache
                        // becomes 10; remoteRID 15 makes both the column and the cache 15. If the
                        // column holds NULL, the SQL comparison yields NULL, so that row is not
                        // updated.
                        command.CommandText = "UPDATE Settings SET LastFobRefreshRID = @remoteRID WHERE LastFobRefreshRID < @remoteRID";
                        command.Parameters.Add(new SQLiteParameter("remoteRID", DbType.Int64));

                        command.Prepare();

                        command.Parameters["remoteRID"].Value = remoteRID;

                        command.ExecuteNonQuery();
                    }
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = "SELECT LastFobRefreshRID FROM Settings";
                        object o = command.ExecuteScalar();
                        // When Settings has no row (ExecuteScalar returns null) or the column is
                        // NULL, _lastFobRefreshRID keeps whatever value it held before the call.
                        if (o != null && !(o is DBNull))
                        {
                            _lastFobRefreshRID = Convert.ToInt64(o);
                        }
                    }
                }
            }
        }

        #region Objects methods

        #region Audit Trails


        // Insert while preserving SequenceID
        public void InsertAuditTrails(Guid SessionId, IEnumerable<IAuditEvent> events, IUser uploadedBy, bool isconnected)
        {
            // Stores a batch of events in AuditTrailsTransient, tagging every row with SessionId,
            // the uploading user and the isconnected flag. Events are written one statement at a
            // time with no transaction around them, so rows written before an exception stay in
            // the table.
            EnsureInitialized();
            // insertCount, firstSeq and lastSeq feed only the log message written in the finally
            // block.
            int insertCount = 0;
            int firstSeq = 0;
            int lastSeq = 0;
            // gotLock tells the finally block whether Monitor.Exit is owed; spins counts the
            // failed attempts to get the lock.
            bool gotLock = false;
            int spins = 0;
            try
            {
                // At most three attempts: each TryEnter waits up to _SYNC_WAIT_TIME, and a failed
                // attempt spins _SPIN_WAIT_TIME iterations before retrying. After the third
                // failure the loop ends with gotLock false, nothing is written, and the finally
                // block logs the failure rather than throwing.
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        gotLock = true;

                        using (var conn = new SQLiteConnection(_connectionString))
                        {
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                using (var command = conn.CreateCommand())
                                {
                                    command.CommandType = CommandType.Text;

                                    // Writes the in-memory _lastAuditTrailsSequenceID to Settings
                                    // before the batch is inserted; this method copies the field
                                    // into the table but never changes the field itself.
                                    command.CommandText = @"UPDATE Settings 
                                                           SET LastAuditTrailsSequenceID = @LastAuditTrailsSequenceID";
                                    command.Parameters.Add(new SQLiteParameter("LastAuditTrailsSequenceID", DbType.Int32));

                                    command.Prepare();

                                    command.Parameters[0].Value = _lastAuditTrailsSequenceID;

                                    command.ExecuteNonQuery();
                                }
                                using (var command = conn.CreateCommand())
                                {
                                    command.CommandType = CommandType.Text;
                                    // INSERT ... SELECT ... WHERE NOT EXISTS makes the insert
                                    // idempotent per EventID. An event already present is skipped
                                    // without error, so sending the same batch again after a
                                    // partial failure adds only the missing rows.
                                    command.CommandText = @"INSERT INTO AuditTrailsTransient (SessionID
                                                                            , EventID
                                                                            , SequenceID
                                                                            , AccessTimestamp
                                                                            , DistributorID, FobCode,  FobIndex,  FobType
                                                                            , LockID
                                                                            , RouteFobDistributor, RouteFobCode, RouteFobIndex, RouteFobType
                                                                            , ZoneFobDistributor, ZoneFobCode, ZoneFobIndex, ZoneFobType
                                                                            , AccessType
                                                                            , UploadTimestamp
                                                                            , UploadFobDistributor
                                                                            , UploadFobCode
                                                                            , UploadFobIndex
                                                                            , UploadFobType
                                                                            , UploadUserID
                                                                            , Connected
                                                                            , IsTopEvent) 
                                            SELECT @SessionID as SessionID
                                                 , @EventID as EventID
                                                 , @SequenceID as SequenceID
                                                 , @AccessTimestamp as AccessTimestamp
                                                 , @DistributorID as DistributorID
                                                 , @FobCode as FobCode
                                                 , @FobIndex as FobIndex
                                                 , @FobType as FobType
                                                 , @LockID as LockID
                                                 , @RouteFobDistributor as RouteFobDistributor, @RouteFobCode as RouteFobCode, @RouteFobIndex as RouteFobIndex, @RouteFobType as RouteFobType
                                                 , @ZoneFobDistributor as ZoneFobDistributor, @ZoneFobCode as ZoneFobCode, @ZoneFobIndex as ZoneFobIndex, @ZoneFobType as ZoneFobType
                                                 , @AccessType as AccessType
                                                 , @UploadTimestamp as UploadTimestamp
                                                 , @UploadFobDistributor as UploadFobDistributor, @UploadFobCode as UploadFobCode, @UploadFobIndex as UploadFobIndex, @UploadFobType as UploadFobType
                                                 , @UploadUserID as UploadUserID
                                                 , @Connected as Connected
                                                 , @IsTopEvent as IsTopEvent
                                            WHERE NOT EXISTS (SELECT * FROM AuditTrailsTransient WHERE EventID = @EventID)";

                                    // Parameters are created and prepared once, and the loop below
                                    // only reassigns their values. Because a value stays from one
                                    // iteration to the next, every column that can be absent is
                                    // set explicitly for each event.
                                    command.Parameters.Add(new SQLiteParameter("SessionID", DbType.Guid));
                                    command.Parameters.Add(new SQLiteParameter("EventID", DbType.Guid));
                                    command.Parameters.Add(new SQLiteParameter("SequenceID", DbType.Int32));

                                    // Required to be seconds since 1/1/2000 UTC
                                    //   Send the UTC Time, converted to seconds, as 2000 is the base in UTC as in Local
                                    //   Acknowledge that there may be up to +/-2 seconds of slop
                                    command.Parameters.Add(new SQLiteParameter("AccessTimestamp", DbType.Int32));

                                    command.Parameters.Add(new SQLiteParameter("DistributorID", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("FobCode", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("FobIndex", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("FobType", DbType.String));

                                    command.Parameters.Add(new SQLiteParameter("LockID", DbType.Int32));

                                    command.Parameters.Add(new SQLiteParameter("RouteFobDistributor", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("RouteFobCode", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("RouteFobIndex", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("RouteFobType", DbType.String));

                                    command.Parameters.Add(new SQLiteParameter("ZoneFobDistributor", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("ZoneFobCode", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("ZoneFobIndex", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("ZoneFobType", DbType.String));

                                    command.Parameters.Add(new SQLiteParameter("AccessType", DbType.Int32));

                                    // Required to be seconds since 1/1/2000 UTC
                                    //   Send the UTC Time, converted to seconds, as 2000 is the base in UTC as in Local
                                    //   Acknowledge that there may be up to +/-2 seconds of slop
                                    command.Parameters.Add(new SQLiteParameter("UploadTimestamp", DbType.Int32));

                                    command.Parameters.Add(new SQLiteParameter("UploadFobDistributor", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("UploadFobCode", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("UploadFobIndex", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("UploadFobType", DbType.String));

                                    command.Parameters.Add(new SQLiteParameter("UploadUserID", DbType.Guid));
                                    command.Parameters.Add(new SQLiteParameter("Connected", DbType.Int32));
                                    command.Parameters.Add(new SQLiteParameter("IsTopEvent", DbType.Int32));

                                    command.Prepare();

                                    // SessionID is the same for the whole batch, so it is set once
                                    // outside the loop.
                                    command.Parameters["SessionID"].Value = SessionId;

                                    // Rows are written in ascending EventSequenceID. The direct
                                    // cast throws InvalidCastException for any event whose
                                    // PreProcessingInfo is not a
                                    // CustomAuditEventPreProcessingInfo, so every event in the
                                    // batch must carry that type.
                                    foreach (var evt in events.OrderBy(evt => ((CustomAuditEventPreProcessingInfo)evt.PreProcessingInfo).EventSequenceID))
                                    {
                                        command.Parameters["EventID"].Value = evt.EventID;

                                        #region Temp Fix for issue with an invalid sequence IDs (0) being saved in the local DB

                                        // Resetting SequenceID to 0 for each event keeps the
                                        // previous event's value from being reused; the value from
                                        // the preprocessing data overwrites it further down.
                                        command.Parameters["SequenceID"].Value = 0;
                                        #endregion // Temp Fix for an invalid sequence IDs (0) being saved in the local DB

                                        // Seconds from midnight on 2000-01-01 in the event's own
                                        // offset up to AccessTime, truncated to int. Example:
                                        // AccessTime 2000-01-01 00:01:30 +02:00 gives 90.
                                        // GetAuditTrails adds these seconds back onto the same
                                        // date at the offset current when it reads.
                                        command.Parameters["AccessTimestamp"].Value = (int)((evt.AccessTime - new DateTimeOffset(2000, 1, 1, 0, 0, 0, evt.AccessTime.Offset)).TotalSeconds);

                                        command.Parameters["DistributorID"].Value = evt.AccessFob.Distributor.DistributorID;
                                        command.Parameters["FobCode"].Value = evt.AccessFob.KeyCode;
                                        command.Parameters["FobIndex"].Value = evt.AccessFob.KeyIndex;
                                        command.Parameters["FobType"].Value = evt.AccessFob.Type.TypeName;

                                        command.Parameters["LockID"].Value = evt.AccessedLock.LockID;

                                        #region Temp fix for WDOR
                                        // Route and zone fobs are optional. When the lock has
                                        // none, all four matching columns get null values, and
                                        // GetAuditTrails rebuilds a fob only when all four of its
                                        // columns are non-null.
                                        bool routePresent = evt.AccessedLock != null && evt.AccessedLock.RouteFob != null;
                                        command.Parameters["RouteFobDistributor"].Value = routePresent ? evt.AccessedLock.RouteFob.Distributor.DistributorID : (long?)null;
                                        command.Parameters["RouteFobCode"].Value = routePresent ? evt.AccessedLock.RouteFob.KeyCode : (int?)null;
                                        command.Parameters["RouteFobIndex"].Value = routePresent ? evt.AccessedLock.RouteFob.KeyIndex : (int?)null;
                                        command.Parameters["RouteFobType"].Value = routePresent ? evt.AccessedLock.RouteFob.Type.TypeName : null;

                                        bool zonePresent = evt.AccessedLock != null && evt.AccessedLock.ZoneFob != null;

                                        command.Parameters["ZoneFobDistributor"].Value = zonePresent ? evt.AccessedLock.ZoneFob.Distributor.DistributorID : (long?)null;
                                        command.Parameters["ZoneFobCode"].Value = zonePresent ? evt.AccessedLock.ZoneFob.KeyCode : (int?)null;
                                        command.Parameters["ZoneFobIndex"].Value = zonePresent ? evt.AccessedLock.ZoneFob.KeyIndex : (int?)null;
                                        command.Parameters["ZoneFobType"].Value = zonePresent ? evt.AccessedLock.ZoneFob.Type.TypeName : null;

                                        #endregion // Temp fix for WDOR

                                        // The enum is stored as its integer value and cast back to
                                        // AccessType on read.
                                        command.Parameters["AccessType"].Value = (int)evt.AccessType;

                                        var preprocessingData = evt.PreProcessingInfo as CustomAuditEventPreProcessingInfo;
                                        if (preprocessingData != null)
                                        {
                                            // work-around for an issue where SEquenceId isn't coming through; hence no longer redundant
                                            command.Parameters["SequenceID"].Value = preprocessingData.EventSequenceID;

                                            // firstSeq keeps the first non-zero sequence ID seen,
                                            // and lastSeq the latest one, which is the highest
                                            // because of the ordering above. Example: sequences 5,
                                            // 6, 7 log firstSeq 5 and lastSeq 7.
                                            if (firstSeq == 0)
                                            {
                                                firstSeq = preprocessingData.EventSequenceID;
                                            }
                                            lastSeq = preprocessingData.EventSequenceID;

                                            // Required to be seconds since 1/1/2000 UTC
                                            //   Send the UTC Time, converted to seconds, as 2000 is the base in UTC as in Local
                                            //   Acknowledge that there may be up to +/-2 seconds of slop
                                            command.Parameters["UploadTimestamp"].Value = TimeProvider.ConvertToSeconds2KUTC(preprocessingData.UploadTime);

                                            var uploadFob = preprocessingData.UploadFob;
                                            if (uploadFob != null)
                                            {
                                                command.Parameters["UploadFobDistributor"].Value = uploadFob.Distributor.DistributorID;
                                                command.Parameters["UploadFobCode"].Value = uploadFob.KeyCode;
                                                command.Parameters["UploadFobIndex"].Value = uploadFob.KeyIndex;
                                                command.Parameters["UploadFobType"].Value = uploadFob.Type.TypeName;
                                            }
                                            else
                                            {
                                                // Clearing the upload fob columns keeps the previous
                                                // event's upload fob from carrying over into this
                                                // row.
                                                command.Parameters["UploadFobDistributor"].Value = null;
                                                command.Parameters["UploadFobCode"].Value = null;
                                                command.Parameters["UploadFobIndex"].Value = null;
                                                command.Parameters["UploadFobType"].Value = null;
                                            }
                                        }

                                        // A null uploader leaves UploadUserID empty;
                                        // GetAuditTrails reads an empty column back as Guid.Empty.
                                        command.Parameters["UploadUserID"].Value = uploadedBy != null ? uploadedBy.UserID : null;

                                        // Connected applies to the whole batch. Booleans are
                                        // stored as 1 or 0 and read back as true for any value
                                        // above 0.
                                        command.Parameters["Connected"].Value = isconnected ? 1 : 0;
                                        command.Parameters["IsTopEvent"].Value = preprocessingData.IsTop ? 1 : 0;

                                        // This should see inserted record count values of 1
                                        command.ExecuteNonQuery();
                                        // This counts statements run, including those the NOT
                                        // EXISTS clause skipped as duplicates, so the logged count
                                        // can exceed the rows actually added.
                                        insertCount++;
                                    }
                                }
                            }
                        }
                        // Leaves the retry loop after one successful pass and skips the spin wait
                        // that follows.
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    ++spins;
                } while (!gotLock && spins < 3);
            }
            catch
            {
                // Rethrows unchanged; the finally block still logs the counts and releases the
                // lock.
                throw;
            }
            finally
            {
                // Monitor.Exit may only be called by the thread that entered, so both the log line
                // and the release depend on gotLock.
                if (gotLock)
                {
                    LogMessage("Insterted {0} event records in the local database. First event sequence id = {1}; Last event sequence id = {2}; Database-level AuditEventsSequenceID = {3}",
                        insertCount, firstSeq, lastSeq, _lastAuditTrailsSequenceID);
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }
        }

        // Deletes the local audit event for the specified event ID
        public void DeleteAuditTrailEvent(Guid eventID)
        {
            // Removes the row for one event, which the log text below describes as already
            // processed and uploaded. An eventID that is not stored deletes nothing and raises no
            // error. It uses the same three-attempt lock loop as InsertAuditTrails, so if the lock
            // is never obtained nothing is deleted and no exception comes from this method.
            EnsureInitialized();
            bool gotLock = false;
            int spins = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        gotLock = true;

                        // reminder: opening the database is probably a good candidate to optimize for performance
                        using (var conn = new SQLiteConnection(_connectionString))
                        using (var command = conn.CreateCommand())
                        {
                            command.CommandType = CommandType.Text;
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                command.CommandText = "DELETE FROM AuditTrailsTransient WHERE EventID = @EventID";
                                command.Parameters.Add(new SQLiteParameter("EventID", DbType.Guid));

                                command.Prepare();

                                command.Parameters[0].Value = eventID;

                                command.ExecuteNonQuery();

                                conn.Close();
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    ++spins;
                } while (!gotLock && spins < 3);
            }
            catch (Exception ex)
            {
                // Logs the exception type, message and failing method, then rethrows; the finally
                // block still releases the lock.
                LogFailure("Error deleting local audit trail record (that was processed and uploaded to the remote database). {0}: {1} at {2}",
                    ex.GetType(), ex.Message, ex.TargetSite);
                throw;
            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }
        }

        // Called when reloading and sequencing audit trails for automated processing
        public IList<IAuditEvent> GetAuditTrails()
        {
            // Reads every pending row from AuditTrailsTransient, ordered by SessionID and then
            // SequenceID, and rebuilds each as an IAuditEvent. Rows stay in the table;
            // DeleteAuditTrailEvent removes them one by one. If the lock is never obtained, the
            // list comes back empty and no exception is thrown.
            EnsureInitialized();

            IList<IAuditEvent> auditTrails = new List<IAuditEvent>();
            bool gotLock = false;
            int spins = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        gotLock = true;

                        using (var conn = new SQLiteConnection(_connectionString))
                        using (var command = conn.CreateCommand())
                        {
                            command.CommandType = CommandType.Text;
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                command.CommandText = @"SELECT SessionID
                                                             , EventID
                                                             , SequenceID
                                                             , AccessTimestamp
                                                             , DistributorID, FobCode,  FobIndex,  FobType,  LockID, RouteFobDistributor, RouteFobCode,  RouteFobIndex,  RouteFobType, ZoneFobDistributor, ZoneFobCode,  ZoneFobIndex,  ZoneFobType, AccessType, UploadTimestamp, UploadFobDistributor, UploadFobCode, UploadFobIndex, UploadFobType
                                                             , UploadUserID
                                                             , Connected
                                                             , IsTopEvent
                                                          FROM AuditTrailsTransient 
                                                         ORDER BY SessionID
                                                                , SequenceID ASC";

                                using (var reader = command.ExecuteReader())
                                {
                                    // The base is midnight on 2000-01-01 at the current local
                                    // offset. Example: a stored 90 with a local offset of +02:00
                                    // gives 2000-01-01 00:01:30 +02:00. The result equals the
                                    // inserted time only when this offset matches the one the
                                    // event had when it was inserted.
                                    DateTimeOffset offset = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeProvider.GetLocalTime().Offset);
                                    while (reader.Read())
                                    {
                                        Guid sessionID = (Guid)reader["SessionID"];
                                        Guid eventID = (Guid)reader["EventID"];
                                        int seqID = Convert.ToInt32(reader["SequenceID"]);
                                        DateTimeOffset accessTime = offset.AddSeconds(Convert.ToInt32(reader["AccessTimestamp"]));

                                        AccessType accessType = (AccessType)Convert.ToInt32(reader["AccessType"]);

                                        var distributorID = Convert.ToInt32(reader["DistributorID"]);
                                        var fobCode = Convert.ToInt32(reader["FobCode"]);
                                        var fobIndex = Convert.ToInt32(reader["FobIndex"]);
                                        var fobType = (string)reader["FobType"];

                                        // The access fob is required, so it is rebuilt for every
                                        // row without DBNull checks.
                                        var dist = this.DistributorFactory.CreateDistributor(distributorID);
                                        var accessFobInfo = FobFactory.CreateFobInfo(dist, FobTypeFactory.FobTypeFrom(fobType), fobCode, fobIndex);

                                        // route and zone fobs are optional
                                        IFobInfo routeFobInfo = null;
                                        // A route fob is rebuilt only when all four route columns
                                        // are non-null; any partial set is treated as no route
                                        // fob. The locals distributorID, fobCode, fobIndex and
                                        // fobType are reused here because the access fob has
                                        // already been built from them.
                                        if (!(reader["RouteFobDistributor"] is DBNull) && !(reader["RouteFobCode"] is DBNull) && !(reader["RouteFobIndex"] is DBNull) && !(reader["RouteFobType"] is DBNull))
                                        {
                                            distributorID = Convert.ToInt32(reader["RouteFobDistributor"]);
                                            fobCode = Convert.ToInt32(reader["RouteFobCode"]);
                                            fobIndex = Convert.ToInt32(reader["RouteFobIndex"]);
                                            fobType = (string)reader["RouteFobType"];
                                            dist = this.DistributorFactory.CreateDistributor(distributorID);
                                            routeFobInfo = FobFactory.CreateFobInfo(dist, FobTypeFactory.FobTypeFrom(fobType), fobCode, fobIndex);
                                        }

                                        IFobInfo zoneFobInfo = null;
                                        if (!(reader["ZoneFobDistributor"] is DBNull) && !(reader["ZoneFobCode"] is DBNull) && !(reader["ZoneFobIndex"] is DBNull) && !(reader["ZoneFobType"] is DBNull))
                                        {
                                            distributorID = Convert.ToInt32(reader["ZoneFobDistributor"]);
                                            fobCode = Convert.ToInt32(reader["ZoneFobCode"]);
                                            fobIndex = Convert.ToInt32(reader["ZoneFobIndex"]);
                                            fobType = (string)reader["ZoneFobType"];
                                            dist = this.DistributorFactory.CreateDistributor(distributorID);
                                            zoneFobInfo = FobFactory.CreateFobInfo(dist, FobTypeFactory.FobTypeFrom(fobType), fobCode, fobIndex);
                                        }

                                        var lockID = Convert.ToInt32(reader["LockID"]);
                                        // The lock is rebuilt from LockID together with the route
                                        // and zone fobs, each of which is null when its columns
                                        // were empty.
                                        var thelock = this.LockFactory.CreateLockFromLockID(lockID, routeFobInfo, zoneFobInfo);

                                        IFobInfo uploadFobInfo = null;
                                        // The upload fob follows the same all-four-columns rule as
                                        // the route and zone fobs.
                                        if (!(reader["UploadFobDistributor"] is DBNull) && !(reader["UploadFobCode"] is DBNull) && !(reader["UploadFobIndex"] is DBNull) && !(reader["UploadFobType"] is DBNull))
                                        {
                                            distributorID = Convert.ToInt32(reader["UploadFobDistributor"]);
                                            fobCode = Convert.ToInt32(reader["UploadFobCode"]);
                                            fobIndex = Convert.ToInt32(reader["UploadFobIndex"]);
                                            fobType = (string)reader["UploadFobType"];
                                            dist = this.DistributorFactory.CreateDistributor(distributorID);
                                            uploadFobInfo = FobFactory.CreateFobInfo(dist, FobTypeFactory.FobTypeFrom(fobType), fobCode, fobIndex);
                                        }

                                        // optional value, defaults to empty Guid
                                        Guid uploadUserID = Guid.Empty;
                                        if (!(reader["UploadUserID"] is DBNull))
                                        {
                                            uploadUserID = (Guid)reader["UploadUserID"];
                                        }

                                        // Converts the stored seconds back into a local time,
                                        // using the current local time as the reference; this is
                                        // the reverse of ConvertToSeconds2KUTC in
                                        // InsertAuditTrails.
                                        DateTimeOffset uploadTimestamp = TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(reader["UploadTimestamp"]), TimeProvider.GetLocalTime());

                                        bool isConnected = Convert.ToInt32(reader["Connected"]) > 0;
                                        bool isTop = Convert.ToInt32(reader["IsTopEvent"]) > 0;

                                        // EventSequenceID is set after construction, so events
                                        // passed back to InsertAuditTrails sort and store with the
                                        // same sequence IDs.
                                        var eventPreprocessingData = new CustomAuditEventPreProcessingInfo(sessionID, uploadFobInfo, uploadTimestamp, isTop, AccessTimestampType.Calculated
                                            , null, accessTime, accessType, isConnected, uploadUserID);
                                        eventPreprocessingData.EventSequenceID = seqID;

                                        // The event is built from the preprocessing info's
                                        // AccessTime and AccessType, so those values and the
                                        // stored columns stay the same.
                                        var evt = AuditFactory.CreateEvent(eventPreprocessingData.AccessTime, accessFobInfo, thelock,
                                            eventPreprocessingData.AccessType, null, eventPreprocessingData);

                                        // verify the eventID is consistent; is a really simple integrity check and worth it
                                        if (eventID != evt.EventID)
                                        {
                                            // A mismatch between the stored EventID and the
                                            // rebuilt event's EventID only prints a console
                                            // warning; the event is still added to the result.
                                            Console.WriteLine(" *** WARNING ***** AUDIT TRAILS EVENT INFORATION CORRUPTED ***************** ");
                                        }
                                        auditTrails.Add(evt);
                                    }
                                }

                                conn.Close();
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    ++spins;
                } while (!gotLock && spins < 3);
            }
            catch (Exception ex)
            {
                LogFailure("Error getting audit trails that are pending to be uploaded remotely (from the local database). {0}: {1} at {2}",
                    ex.GetType(), ex.Message, ex.TargetSite);
                throw;
            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }
            // Empty when the table has no rows or when the lock was not obtained.
            return auditTrails;
        }

        // Allows users to check the state of processing
        public bool HasAuditTrailsToUpload()
        {
            // Reports whether AuditTrailsTransient holds any row, using COUNT(*) under the shared
            // lock. totaltmp stays 0 when the lock is not obtained after three attempts or the
            // reader returns no row, so both cases answer false.
            EnsureInitialized();

            int totaltmp = 0;
            bool gotLock = false;
            int spins = 0;
            try
            {
                do
                {
                    if (Monitor.TryEnter(_SYNC_OBJ, _SYNC_WAIT_TIME))
                    {
                        gotLock = true;

                        using (var conn = new SQLiteConnection(_connectionString))
                        using (var command = conn.CreateCommand())
                        {
                            command.CommandType = CommandType.Text;
                            conn.Open();

                            if (conn.State == ConnectionState.Open)
                            {
                                command.CommandText = @"SELECT COUNT(*) FROM AuditTrailsTransient";

                                using (var reader = command.ExecuteReader())
                                {
                                    if (reader.Read())
                                    {
                                        totaltmp = Convert.ToInt32(reader[0]);
                                    }
                                }

                                conn.Close();
                            }
                        }
                        break;
                    }
                    Thread.SpinWait(_SPIN_WAIT_TIME);
                    ++spins;
                } while (!gotLock && spins < 3);
            }
            catch (Exception ex)
            {
                // Logs the exception type, message and failing method, then rethrows; the finally
                // block still releases the lock.
                LogFailure("Error in call to determine whether local database has audit trails to upload to remote database. {0}: {1} at {2}",
                    ex.GetType(), ex.Message, ex.TargetSite);
                throw;
            }
            finally
            {
                if (gotLock)
                {
                    Monitor.Exit(_SYNC_OBJ);
                }
                else
                {
                    LogFailure("Unable to acquire lock!", true);
                }
            }
            // Example: a count of 3 returns true, and a count of 0 returns false.
            return totaltmp > 0;
        }

        #endregion // Auit Trails

        #endregion // Objects methods
        #endregion Methods
    }
}
