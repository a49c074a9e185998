/*
 * Reads pages of audit-trail events from a remote database and writes audit events back to it one
 * at a time. The retrieve token runs a paged query and turns each row into an audit event,
 * building its fob, lock, user and upload details. The bulk-insert token first runs an existence
 * check for each event, then runs the insert procedure. Both tokens keep one connection and reuse
 * prepared commands, rebuilding them when the connection is not open. Access times are stored as
 * whole seconds since 2000-01-01 midnight. Each token's Dispose releases its commands and closes
 * its connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Data;
using PeldaZo.AutoTraq;
using PeldaZo.AutoTraq.Logging;

using PeldaZo.Locks;
using PeldaZo.DBO;
using PeldaZo.DBO.Users;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Time;
using PeldaZo.Cradle.AuditTrails;

namespace PeldaZo.AutoTraq.DBO
{
    internal partial class MockDB
    {
        private sealed partial class RetrieveAuditTrailsToken : IRetrieveAuditTrailsToken, IDisposable
        {
            /// <summary>
            /// Returns up to countLimit events starting at offset, in the order the reader yields
            /// them. If cancellation is requested before the query runs, the result is an empty
            /// list. If it is requested during reading, the rows read so far are returned.
            /// </summary>
            public IList<PeldaZo.DBO.Audit.IAuditEvent> GetAuditTrails(int offset, int countLimit, System.Threading.CancellationToken cancellationToken)
            {
                // Holding _syncRoot for the whole call stops Dispose from releasing the command
                // and connection while a query or read is in progress on them.
                lock (_syncRoot)
                {
                    // The disposed check happens inside the lock, so a token disposed by another
                    // thread is seen here and the call fails before touching the nulled command.
                    if (_disposed)
                    {
                        Log.LogError(
                                     "RemoteDB",
                                     String.Format(
                                                   "Attempt to retrieve audit trails using disposed token {0} failed (token already disposed)!",
                                                   _tokenId
                                                  )
                                    );
                        throw new ObjectDisposedException(
                                                          "RetrieveAuditTrailsToken #" + _tokenId,
                                                          "Cannot access a disposed RetrieveAuditTrailsToken (token id: " + _tokenId + ")"
                                                         );
                    }
                    Log.LogMessage("RemoteDB", "Getting audit trails (from {0}, {1} records) using token: {2}",
                        offset, countLimit, _tokenId);

                    // A closed or broken connection is rebuilt through PrepareCommand before the
                    // parameters are set, so the command used below belongs to an open connection.
                    if (_connection.State != ConnectionState.Open)
                    {
                        PrepareCommand();
                    }

                    var data = new List<PeldaZo.DBO.Audit.IAuditEvent>();

                    // Everything that touches the database sits inside this try. The catch below
                    // turns cancellation-related failures into a normal return of the partial
                    // list.
                    try
                    {
                        ((IDataParameter)_queryCommand.Parameters["countLimit"])
                                   .Value = countLimit;

                        ((IDataParameter)_queryCommand.Parameters["startOffset"])
                                   .Value = offset;
                        
                        // The paging parameters are set first, so a later call with cancellation
                        // cleared still runs with its own offset and limit.
                        if (cancellationToken.IsCancellationRequested == false)
                        {
                            using (var reader = _queryCommand.ExecuteReader())
                            {
                                // These flags record whether the optional lock-location and
                                // address columns are in this result set. The row loop reads those
                                // columns by name only when the matching flag is set.
                                bool isEventLockDataAvailable = false;
                                bool isLocationAddressAvaialble = false;
                                // Any one of Location, LockSalesRoute or LockZoneRoute turns on
                                // the lock-data branch, which then reads all three.
                                // LockAddressStreet alone turns on reading all six address
                                // columns.
                                for (int idx = 0; idx < reader.FieldCount; idx++)
                                {
                                    if (reader.GetName(idx) == "Location" ||
                                        reader.GetName(idx) == "LockSalesRoute" ||
                                        reader.GetName(idx) == "LockZoneRoute")
                                    {
                                        isEventLockDataAvailable = true;
                                    }

                                    if (reader.GetName(idx) == "LockAddressStreet")
                                    {
                                        isLocationAddressAvaialble = true;
                                    }
                                }
                                // Cancellation is checked before each Read, so a request stops at
                                // a row boundary and the already built events stay in data.
                                while (cancellationToken.IsCancellationRequested == false && reader.Read())
                                {
                                    var sessionId = (Guid)reader["SessionID"];
                                    var eventId = (Guid)reader["EventID"];
                                    var sequenceId = Convert.ToInt32(reader["SequenceID"]);
                                    // The epoch takes the current local offset, not the offset
                                    // stored with the row, so access times come back at today's
                                    // local offset.
                                    var epochTime = new DateTimeOffset(
                                        2000, 1, 1, 0, 0, 0,
                                        _dbInstance.TimeProvider.GetLocalTime().Offset);
                                    // Example: an AccessTimestamp of 90061 with a local offset of
                                    // +01:00 gives 2000-01-02 01:01:01 +01:00, which is one day,
                                    // one hour, one minute and one second after the epoch.
                                    var accessTime =
                                        epochTime.AddSeconds(Convert.ToInt32(reader["AccessTimestamp"]));
                                    int accessType = Convert.ToInt32(reader["AccessType"]);

                                    // The access fob columns are converted without DBNull checks.
                                    // A null here makes Convert throw, and that exception is
                                    // rethrown unless its message mentions cancellation.
                                    int distributorId = Convert.ToInt32(reader["AccessFobDistributorID"]);
                                    int fobCode = Convert.ToInt32(reader["AccessFobCode"]);
                                    int fobIndex = Convert.ToInt32(reader["AccessFobIndex"]);
                                    string fobTypeName = (string)reader["AccessFobType"];
                                    var fobDistributor = _dbInstance.DistributorFactory.CreateDistributor(distributorId);

                                    var accessFob = _dbInstance.FobFactory.CreateFobInfo(fobDistributor, _dbInstance.FobTypeFactory.FobTypeFrom(fobTypeName), fobCode, fobIndex);

                                    int lockID = Convert.ToInt32(reader["AccessedLockID"]);

                                    // The lock details are gathered into lockInfo first, because
                                    // LockFactory receives them together with the lock id when the
                                    // lock object is created.
                                    var lockInfo = new HelperTypes.ATLockInfo();

                                    lockInfo.AssetTag = reader["AssetTag"] is DBNull
                                            ? null
                                            : (string) reader["AssetTag"];
                                    lockInfo.CustomerTag = reader["CustomerTag"] is DBNull
                                        ? null
                                        : (string)reader["CustomerTag"];
                                    // AssignedUser is left unset when the column is null. A
                                    // non-null id goes through GetUserOrStub without first and
                                    // last names.
                                    if (!(reader["LockAssignedUserID"] is DBNull))
                                    {
                                        lockInfo.AssignedUser = PeldaZo.AutoTraq.Providers.UsersInfoProvider.Current.GetUserOrStub((Guid)reader["LockAssignedUserID"]);
                                    }
                                    // When the location columns are present, a null Location
                                    // becomes a null name and null route columns become 0. For
                                    // example, a null LockSalesRoute with LockZoneRoute 7 gives
                                    // routes 0 and 7.
                                    if (isEventLockDataAvailable)
                                    {
                                        lockInfo.LocationName = reader["Location"] is DBNull
                                            ? null
                                            : (string)reader["Location"];

                                        lockInfo.SalesRouteNumber = reader["LockSalesRoute"] is DBNull
                                            ? 0
                                            : Convert.ToInt32(reader["LockSalesRoute"]);

                                        lockInfo.ZoneRouteNumber = reader["LockZoneRoute"] is DBNull
                                            ? 0
                                            : Convert.ToInt32(reader["LockZoneRoute"]);
                                    }

                                    // Each address part maps DBNull to null on its own, and a
                                    // BasicPhysicalAddress is built even when all six parts are
                                    // null.
                                    if (isLocationAddressAvaialble)
                                    {
                                        string locstreet = reader["LockAddressStreet"] is DBNull
                                            ? null
                                            : (string)reader["LockAddressStreet"];

                                        string locline2 = reader["LockAddressLine2"] is DBNull
                                            ? null
                                            : (string)reader["LockAddressLine2"];

                                        string loccity = reader["LockAddressCity"] is DBNull
                                            ? null
                                            : (string)reader["LockAddressCity"];

                                        string locstate = reader["LockAddressState"] is DBNull
                                            ? null
                                            : (string)reader["LockAddressState"];

                                        string loczip = reader["LockAddressZip"] is DBNull
                                            ? null
                                            : (string)reader["LockAddressZip"];

                                        string loccountry = reader["LockAddressCountry"] is DBNull
                                            ? null
                                            : (string)reader["LockAddressCountry"];

                                        lockInfo.LocationAddress = new BasicPhysicalAddress(locstreet, locline2, loccity, locstate, loczip, loccountry);
                                    }

                                    // The lock is created only after lockInfo is complete, because
                                    // whatever it copies from lockInfo is fixed at this point.
                                    var accessedLock = _dbInstance.LockFactory.CreateLockFromLockID(lockID, lockInfo, false);

                                    // The upload fob is built only when all four upload columns
                                    // are non-null. One null among them, such as UploadFobType,
                                    // leaves uploadFob null.
                                    IFobInfo uploadFob = null;
                                    if (!(reader["UploadFobDistributorID"] is DBNull)
                                        && !(reader["UploadFobCode"] is DBNull)
                                        && !(reader["UploadFobIndex"] is DBNull)
                                        && !(reader["UploadFobType"] is DBNull))
                                    {
                                        // Reusing the access fob variables is safe here because
                                        // accessFob has already been built from their earlier
                                        // values.
                                        distributorId = Convert.ToInt32(reader["UploadFobDistributorID"]);
                                        fobCode = Convert.ToInt32(reader["UploadFobCode"]);
                                        fobIndex = Convert.ToInt32(reader["UploadFobIndex"]);
                                        fobTypeName = (string)reader["UploadFobType"];

                                        fobDistributor = _dbInstance.DistributorFactory.CreateDistributor(distributorId);

                                        uploadFob = _dbInstance.FobFactory.CreateFobInfo(fobDistributor, _dbInstance.FobTypeFactory.FobTypeFrom(fobTypeName), fobCode, fobIndex);
                                    }
                                    // With a non-null AccessUserID, the first and last names are
                                    // passed so GetUserOrStub can build a stub with them. Either
                                    // name may be null. A null id leaves user null.
                                    IUser user = null;
                                    if (!(reader["AccessUserID"] is DBNull))
                                    {
                                        var userFirstName = reader["FirstName"] is DBNull
                                                ? null
                                                : (string)reader["FirstName"];
                                        var userLastName = reader["LastName"] is DBNull
                                            ? null
                                            : (string)reader["LastName"];

                                        user = PeldaZo.AutoTraq.Providers.UsersInfoProvider.Current.GetUserOrStub((Guid)reader["AccessUserID"], userFirstName, userLastName);
                                    }

                                    // A null UploadUserID is read back as Guid.Empty. The insert
                                    // path maps Guid.Empty back to DBNull, so the two directions
                                    // agree.
                                    var uploadUserID = Guid.Empty;
                                    if (!(reader["UploadUserID"] is DBNull))
                                    {
                                        uploadUserID = (Guid)reader["UploadUserID"];
                                    }
                                    // UploadTimestamp is converted without a DBNull check. The
                                    // conversion goes through the time provider's
                                    // seconds-since-2000 UTC routine, with DateTimeOffset.MinValue
                                    // as its second argument.
                                    DateTimeOffset uploadTime = _dbInstance.TimeProvider.GetLocalTimeFromSeconds2KUTC(Convert.ToInt32(reader["UploadTimestamp"]), DateTimeOffset.MinValue);
                                    // Any positive Connected value counts as connected. For
                                    // example, 1 and 2 both give true, while 0 gives false.
                                    bool wasConnected = Convert.ToInt32(reader["Connected"]) > 0;
                                    // The preprocessing record carries the session, upload fob,
                                    // upload time and user, access time, access type and
                                    // connection flag. Its timestamp type is always ServerTime for
                                    // events read back from the database.
                                    var processingInfo = new CustomAuditEventPreProcessingInfo(
                                        sessionId, uploadFob, uploadTime, false, AccessTimestampType.ServerTime,
                                        null, accessTime, (PeldaZo.DBO.Audit.AccessType)accessType, wasConnected,
                                        uploadUserID);
                                    // The sequence id is set separately after construction, and
                                    // the insert path writes it back to the SequenceID column.
                                    processingInfo.EventSequenceID = sequenceId;

                                    // The event is created from processingInfo's access time and
                                    // type, not from the local variables, so what the event holds
                                    // is what the preprocessing record holds.
                                    var auditEvent = _dbInstance.AuditFactory.CreateEvent(processingInfo.AccessTime, accessFob, accessedLock, processingInfo.AccessType, user, processingInfo);
                                    // The factory's EventID is compared with the stored EventID.
                                    // On a mismatch the event is still returned, but it is flagged
                                    // through CorruptionDetected and logged as a warning.
                                    if (eventId != auditEvent.EventID)
                                    {
                                        processingInfo.CorruptionDetected = true;

                                        Log.LogWarning("RemoteDB", "Potential Audit Event Corruption Detected for event {0} (database id: {1})", auditEvent.EventID, eventId);
                                    }
                                    data.Add(auditEvent);
                                }

                                // The reader is closed explicitly before the using block disposes
                                // it.
                                reader.Close();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only exceptions whose lower-cased message contains "cancelled" or
                        // "canceled" are swallowed, covering both spellings. All other exceptions
                        // propagate with their original stack trace.
                        string message = ex.Message.ToLower();
                        if(!message.Contains("cancelled") && !message.Contains("canceled"))
                        {
                            throw;
                        }
                    }

                    // The list returned may be empty or partial when cancellation stopped the
                    // work.
                    return data;
                }
            }

            /// <summary>
            /// The state is checked once without the lock and again inside it. Two concurrent
            /// Dispose calls therefore release the command and connection only once, and the lock
            /// also waits for any running GetAuditTrails to finish.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (!this._disposed)
                {
                    if (disposing)
                    {
                        lock (_syncRoot)
                        {
                            if (!_disposed)
                            {
                                // Each release step swallows its own exception, so a failing
                                // command Dispose still lets the connection be closed.
                                try
                                {
                                    if (this._queryCommand != null)
                                    {
                                        this._queryCommand.Dispose();
                                    }
                                }
                                catch
                                {
                                }

                                try
                                {
                                    if (this._connection != null)
                                    {
                                        this._connection.Close();
                                    }
                                }
                                catch
                                {
                                }

                                // _disposed is set inside the lock, so GetAuditTrails waiting on
                                // the same lock sees it and throws ObjectDisposedException.
                                _disposed = true;
                            }
                        }
                    }

                    // Note disposing has been done.
                    this._queryCommand = null;
                    // The references are cleared even when disposing is false, and in that case
                    // nothing is released.
                    this._connection = null;
                    this._disposed = true;

                }

            }
            /// <summary>
            /// GC.SuppressFinalize after the managed release means a finalizer, if the type has
            /// one, will not run Dispose again.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// Inserts audit events one per call through a prepared stored procedure, after an
        /// existence check that skips duplicates. The connection is supplied from outside, and the
        /// commands are built lazily on first use.
        /// </summary>
        private sealed class BulkInsertAuditTrailsToken : IBulkInsertAuditTrailsToken, IDisposable
        {
            /// <summary>
            /// Remote database versions strictly above 29.1 also get AccessType in the existence
            /// check. Because Version treats a missing build number as lower than 0, a version of
            /// 29.1.0 already counts as above 29.1.
            /// </summary>
            private static readonly Version Version29_1 = new Version(29, 1);

            private bool _disposed;
            /// <summary>
            /// The connection passed to the constructor is closed by Dispose.
            /// </summary>
            private IDbConnection _connection;

            /// <summary>
            /// The two prepared commands are reused for every insert. Their parameter values are
            /// overwritten on each call, not recreated.
            /// </summary>
            private IDbCommand _insertCommand;
            private IDbCommand _checkCommand;

            private System.Xml.XmlWriter _xmlLogWriter;

            private PeldaZo.DBO.Time.TimeProvider _timeProvider;
            /// <summary>
            /// The remote version is fixed for the token's lifetime, so the AccessType check
            /// parameter is either present for every call or absent for every call.
            /// </summary>
            private Version _remoteDBVersion;

            /// <summary>
            /// The constructor only stores its arguments. The connection is opened and the commands
            /// are built on the first InsertAuditTrailEvent call.
            /// </summary>
            public BulkInsertAuditTrailsToken(IDbConnection connection, TimeProvider timeProvider, Version remoteDBVersion)
            {
                _connection = connection;
                _timeProvider = timeProvider;
                _remoteDBVersion = remoteDBVersion;
            }

            /// <summary>
            /// Opens the connection if needed, releases any earlier commands, and builds and
            /// prepares the insert and check commands. The parameter names must match the names
            /// InsertAuditTrailEvent looks up.
            /// </summary>
            private void PrepareBulkCommand()
            {
                if (_connection != null)
                {
                    if (_connection.State != ConnectionState.Open)
                    {
                        _connection.Open();
                    }

                    // Earlier commands are released before being replaced, and disposal failures
                    // are ignored so that rebuilding can continue.
                    if (_insertCommand != null)
                    {
                        try
                        {
                            _insertCommand.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    if (_checkCommand != null)
                    {
                        try
                        {
                            _checkCommand.Dispose();
                        }
                        catch
                        {
                        }
                    }
                    _insertCommand = _connection.CreateCommand();

                    _insertCommand.CommandType = CommandType.StoredProcedure;
                    _insertCommand.CommandText = "TT_AT_insertAuditTrailsEvent";

                    // The insert command gets twenty parameters. Access-side values are set on
                    // every call, while the upload, session and trust values are set only when the
                    // event carries CustomAuditEventPreProcessingInfo.
                    CreateParameter(_insertCommand, "DBInstanceID", DbType.Guid, false);
                    CreateParameter(_insertCommand, "EventID", DbType.Guid, false);
                    CreateParameter(_insertCommand, "AccessTimestamp", DbType.Int32, false);
                    CreateParameter(_insertCommand, "AccessFobDistributorID", DbType.Int32, false);
                    CreateParameter(_insertCommand, "AccessFobCode", DbType.Int32, false);
                    CreateParameter(_insertCommand, "AccessFobIndex", DbType.Int32, false);
                    CreateParameter(_insertCommand, "AccessFobType", DbType.String, false, 128);
                    CreateParameter(_insertCommand, "AccessUserID", DbType.Guid, true);
                    CreateParameter(_insertCommand, "AccessedLockID", DbType.Int32, false);
                    CreateParameter(_insertCommand, "AccessType", DbType.Int32, false);
                    CreateParameter(_insertCommand, "UploadTimestamp", DbType.Int32, true);
                    CreateParameter(_insertCommand, "UploadFobDistributorID", DbType.Int32, true);
                    CreateParameter(_insertCommand, "UploadFobCode", DbType.Int32, true);
                    CreateParameter(_insertCommand, "UploadFobIndex", DbType.Int32, true);
                    CreateParameter(_insertCommand, "UploadFobType", DbType.String, true, 128);
                    CreateParameter(_insertCommand, "UploadUserID", DbType.Guid, true);
                    CreateParameter(_insertCommand, "Connected", DbType.Int32, true);
                    CreateParameter(_insertCommand, "SessionID", DbType.Guid, true);
                    CreateParameter(_insertCommand, "SequenceID", DbType.Int32, true);
                    CreateParameter(_insertCommand, "Trusted", DbType.Int32, true);

                    // Prepare runs only after all parameters and their sizes are defined,
                    // including the 128 size of the string fob type.
                    _insertCommand.Prepare();

                    // The check command identifies an event by instance, lock, access time and
                    // access fob, and by access type only on newer databases. The EventID is not
                    // part of the check.
                    _checkCommand = _connection.CreateCommand();

                    _checkCommand.CommandType = CommandType.StoredProcedure;
                    _checkCommand.CommandText = "TT_AT_checkAuditTrailsEventExists";
                    
                    CreateParameter(_checkCommand, "DBInstanceID", DbType.Guid, false);
                    CreateParameter(_checkCommand, "AccessLockID", DbType.Int32, false);
                    CreateParameter(_checkCommand, "AccessTimestamp", DbType.Int32, false);
                    CreateParameter(_checkCommand, "AccessFobDistributorID", DbType.Int32, false);
                    CreateParameter(_checkCommand, "AccessFobCode", DbType.Int32, false);
                    CreateParameter(_checkCommand, "AccessFobIndex", DbType.Int32, false);
                    CreateParameter(_checkCommand, "AccessFobType", DbType.String, false, 128);

                    // Example: with 29.1 the check has 7 parameters, and with 29.2 or 30.0 it has
                    // 8.
                    if (_remoteDBVersion > Version29_1)
                    {
                        CreateParameter(_checkCommand, "AccessType", DbType.Int32, false);
                    }

                    _checkCommand.Prepare();
                }
            }

            /// <summary>
            /// Returns false and logs a skip when the check reports an existing event. It throws
            /// when the check returns null or DBNull. Otherwise it inserts the event, logs the
            /// upload and returns true.
            /// </summary>
            public bool InsertAuditTrailEvent(IAuditEvent auditevent, IUser accessUser)
            {
                // A closed connection triggers a rebuild of both commands, which also happens on
                // the first call since the constructor leaves them null.
                if (_connection.State != ConnectionState.Open)
                {
                    PrepareBulkCommand();
                }
                ((IDataParameter)_checkCommand.Parameters["DBInstanceID"]).Value =
                    DatabaseInstanceIDProvider.Current.GetID();

                ((IDataParameter)_checkCommand.Parameters["AccessLockID"]).Value =
                    auditevent.AccessedLock.LockID;
                // The epoch uses the event's own offset, so the result is the same wall-clock
                // difference. Example: 2000-01-01 01:00:30 +02:00 gives 3630 seconds. The cast to
                // Int32 drops fractional seconds.
                DateTimeOffset epochTime = new DateTimeOffset(
                    2000, 1, 1, 0, 0, 0,
                    auditevent.AccessTime.Offset);
                ((IDataParameter)_checkCommand.Parameters["AccessTimestamp"]).Value =
                    (Int32)(auditevent.AccessTime - epochTime).TotalSeconds;
                ((IDataParameter)_checkCommand.Parameters["AccessFobDistributorID"]).Value =
                    auditevent.AccessFob.Distributor.DistributorID;
                ((IDataParameter)_checkCommand.Parameters["AccessFobCode"]).Value =
                    auditevent.AccessFob.KeyCode;
                ((IDataParameter)_checkCommand.Parameters["AccessFobIndex"]).Value =
                    auditevent.AccessFob.KeyIndex;
                ((IDataParameter)_checkCommand.Parameters["AccessFobType"]).Value =
                    auditevent.AccessFob.Type.TypeName;

                // This must follow the same version test as PrepareBulkCommand, because on older
                // versions the AccessType parameter does not exist.
                if (_remoteDBVersion > Version29_1)
                {
                    ((IDataParameter)_checkCommand.Parameters["AccessType"]).Value =
                    auditevent.AccessType;
                }

                // The scalar is read as a count. Any value above 0 means the event is already
                // stored.
                object result = _checkCommand.ExecuteScalar();

                // A result of 0 or below falls through to the insert, while null or DBNull is
                // treated as a failed check.
                if (result != null && !(result is DBNull))
                {
                    if (Convert.ToInt32(result) > 0)
                    {
                        Log.LogDBO(
                                   "REMOTEDB/BulkInsertAuditTrailsToken.Insert",
                                   5,
                                   GenerateEventLogInfo(auditevent, accessUser, false)
                                  );
                        // A duplicate is logged at level 5 as SKIPPED, and nothing is inserted.
                        return false;
                    }
                }
                else
                    {
                        Log.LogDBO(
                            "REMOTEDB/BulkInsertAuditTrailsToken.Insert",
                            1,
                            "Error determining whether the current audit event is recent enough to add to remote database. AuditEventId: " + auditevent.EventID
                            );
                        Log.LogDBO(
                            "REMOTEDB/BulkInsertAuditTrailsToken.Insert",
                            4,
                            GenerateEventLogInfo(auditevent, accessUser, false)
                            );

                        // Before throwing, the failure and the event details are logged at levels
                        // 1 and 4, so the event can be identified from the logs.
                        throw new Exception("Error determining whether the current Audit Event is recent enough to add..");
                    }
                
                ((IDataParameter)_insertCommand.Parameters["DBInstanceID"]).Value =
                    DatabaseInstanceIDProvider.Current.GetID();

                ((IDataParameter)_insertCommand.Parameters["EventID"]).Value =
                    auditevent.EventID;
                // The stored seconds are computed the same way as in the check. This keeps the
                // check and the insert aligned on the same AccessTimestamp.
                DateTimeOffset epoch = new DateTimeOffset(
                    2000, 1, 1, 0, 0, 0,
                    auditevent.AccessTime.Offset);
                ((IDataParameter)_insertCommand.Parameters["AccessTimestamp"]).Value =
                    (Int32)(auditevent.AccessTime - epoch).TotalSeconds;
                ((IDataParameter)_insertCommand.Parameters["AccessFobDistributorID"]).Value =
                    auditevent.AccessFob.Distributor.DistributorID;
                ((IDataParameter)_insertCommand.Parameters["AccessFobCode"]).Value =
                    auditevent.AccessFob.KeyCode;
                ((IDataParameter)_insertCommand.Parameters["AccessFobIndex"]).Value =
                    auditevent.AccessFob.KeyIndex;
                ((IDataParameter)_insertCommand.Parameters["AccessFobType"]).Value =
                    auditevent.AccessFob.Type.TypeName;

                // A null access user is written as DBNull, not skipped, so no user id from an
                // earlier call is carried into this row.
                if (accessUser != null)
                {
                    ((IDataParameter)_insertCommand.Parameters["AccessUserID"]).Value =
                        accessUser.UserID;
                }
                else
                {
                    ((IDataParameter)_insertCommand.Parameters["AccessUserID"]).Value =
                        DBNull.Value;
                }

                ((IDataParameter)_insertCommand.Parameters["AccessedLockID"]).Value =
                    auditevent.AccessedLock.LockID;
                ((IDataParameter)_insertCommand.Parameters["AccessType"]).Value =
                    auditevent.AccessType;

                // The session, sequence, upload and trust values come only from
                // CustomAuditEventPreProcessingInfo. Other preprocessing types do not set these
                // parameters.
                var preprocInfo = auditevent.PreProcessingInfo as CustomAuditEventPreProcessingInfo;

                if (preprocInfo != null)
                {
                    ((IDataParameter)_insertCommand.Parameters["SessionID"]).Value = preprocInfo.SessionID;
                    ((IDataParameter)_insertCommand.Parameters["SequenceID"]).Value = preprocInfo.EventSequenceID;
                    ((IDataParameter)_insertCommand.Parameters["UploadTimestamp"]).Value =
                        _timeProvider.ConvertToSeconds2KUTC(preprocInfo.UploadTime);
                    // Without an upload fob, all four upload fob parameters are set to DBNull
                    // together. This matches the read path, which rebuilds an upload fob only when
                    // all four are non-null.
                    var uploadFob = preprocInfo.UploadFob;
                    if (uploadFob != null)
                    {
                        ((IDataParameter)_insertCommand.Parameters["UploadFobDistributorID"]).Value =
                            uploadFob.Distributor.DistributorID;
                        ((IDataParameter)_insertCommand.Parameters["UploadFobCode"]).Value =
                            uploadFob.KeyCode;
                        ((IDataParameter)_insertCommand.Parameters["UploadFobIndex"]).Value =
                            uploadFob.KeyIndex;
                        ((IDataParameter)_insertCommand.Parameters["UploadFobType"]).Value =
                            uploadFob.Type.TypeName;
                    }
                    else
                    {
                        ((IDataParameter)_insertCommand.Parameters["UploadFobDistributorID"]).Value =
                            DBNull.Value;
                        ((IDataParameter)_insertCommand.Parameters["UploadFobCode"]).Value =
                            DBNull.Value;
                        ((IDataParameter)_insertCommand.Parameters["UploadFobIndex"]).Value =
                            DBNull.Value;
                        ((IDataParameter)_insertCommand.Parameters["UploadFobType"]).Value =
                            DBNull.Value;
                    }

                    ((IDataParameter)_insertCommand.Parameters["UploadUserID"]).Value =
                        preprocInfo.UploadUserID != Guid.Empty ? preprocInfo.UploadUserID : DBNull.Value;
                    ((IDataParameter)_insertCommand.Parameters["Connected"]).Value = preprocInfo.WasConnected ? 1 : 0;
                    ((IDataParameter)_insertCommand.Parameters["Trusted"]).Value = preprocInfo.IsTop ? 1 : 0;
                }
        
                // The insert runs only after the check has returned a count of 0 or below.
                _insertCommand.ExecuteNonQuery();

                Log.LogDBO(
                            "REMOTEDB/BulkInsertAuditTrailsToken.Insert",
                            5,
                            GenerateEventLogInfo(auditevent, accessUser, true)
                          );
                // Returning true tells the caller that a row was written, while false means the
                // existence check found a duplicate.
                return true;
            }

            /// <summary>
            /// Logs the event as SKIPPED at level 5 without any database work. The access user is
            /// passed as null.
            /// </summary>
            public void NotifySkipped(PeldaZo.DBO.Audit.IAuditEvent auditEvent)
            {
                Log.LogDBO(
                            "REMOTEDB/BulkInsertAuditTrailsToken.NotifySkipped",
                            5,
                            GenerateEventLogInfo(auditEvent, null, false)
                          );
            }

            /// <summary>
            /// Writes the caller's text into the same level-5 upload log as inserts and skips.
            /// </summary>
            public void NotifyComment(string comment)
            {
                Log.LogDBO(
                            "REMOTEDB/BulkInsertAuditTrailsToken.NotifyComment",
                            5,
                            comment
                          );
            }

            private System.Xml.XmlWriter CreateEventWriter()
            {
                System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = System.Text.Encoding.UTF8;
                string filename = String.Format("_UPLOAD_REPORT_{1:yyyy}{1:MM}{1:dd}-{1:HH}{1:mm}-{0}.xml", System.Guid.NewGuid(), DateTimeOffset.Now);
                var writer = System.Xml.XmlWriter.Create(filename, settings);

                writer.WriteStartDocument();
                writer.WriteStartElement("UploadATSession");
                return writer;
            }

            /// <summary>
            /// Builds a one-line description of the event for the log, marked UPLOADED or SKIPPED,
            /// with preprocessing details when the event has CustomAuditEventPreProcessingInfo.
            /// </summary>
            private string GenerateEventLogInfo(IAuditEvent auditTrail, IUser accessUser, bool isUploaded)
            {
                var preprocInfo = auditTrail.PreProcessingInfo as CustomAuditEventPreProcessingInfo;

                string result = "AuditTrailEvent";
                if (isUploaded)
                {
                    result += " UPLOADED ";
                }
                else
                {
                    result += " SKIPPED ";
                }

                result += "Id: " + auditTrail.EventID.ToString() + "; Access Time: " + auditTrail.AccessTime.ToString() +
                    "; Access Type: " + auditTrail.AccessType.ToString();
                result += "; Fob: " + auditTrail.AccessFob.ToString();

                // For AutoTraq fobs, the key index is appended after a dash, following the fob's
                // own text.
                if (auditTrail.AccessFob.IsAutotraq())
                {
                    result += "-" + auditTrail.AccessFob.KeyIndex.ToString();
                }

                result += "; Lock: " + auditTrail.AccessedLock.ToString();

                if (auditTrail.AccessedLock != null && auditTrail.AccessedLock.RouteFob != null)
                {
                    result += "; LockRtFob: " + auditTrail.AccessedLock.RouteFob.ToString();
                }

                if (auditTrail.AccessedLock != null && auditTrail.AccessedLock.ZoneFob != null)
                {
                    result += "; LockZnFob: " + auditTrail.AccessedLock.ZoneFob.ToString();
                }

                // These fields are added only for CustomAuditEventPreProcessingInfo, so events
                // with other preprocessing types log only the id, times, fob and lock.
                if (preprocInfo != null)
                {
                    result += "; SeqID: " + preprocInfo.EventSequenceID.ToString();
                    result += "; Top: " + preprocInfo.IsTop.ToString();
                    result += "; TSTyp: " + preprocInfo.TimestampType.ToString();
                    result += "; Upload: " + preprocInfo.UploadTime.ToString();
                    result += "; Session: " + preprocInfo.SessionID.ToString();
                }

                return result;
            }

            private static void WriteTempEvent(System.Xml.XmlWriter writer, IAuditEvent auditTrail, IUser accessUser,
                bool isUploaded)
            {
                if (writer == null)
                {
                    return;
                }

                var preprocInfo = auditTrail.PreProcessingInfo as CustomAuditEventPreProcessingInfo;

                writer.WriteStartElement("AuditTrailEvent");
                writer.WriteAttributeString("EventID", auditTrail.EventID.ToString());
                writer.WriteAttributeString("AccessTime", auditTrail.AccessTime.ToString());
                writer.WriteAttributeString("AccessStatus", auditTrail.AccessType.ToString());
                writer.WriteAttributeString("IsATFob", auditTrail.AccessFob.IsAutotraq().ToString());

                if (preprocInfo != null)
                {
                    writer.WriteAttributeString("SequenceID", preprocInfo.EventSequenceID.ToString());
                    writer.WriteAttributeString("IsTopElement", preprocInfo.IsTop.ToString());
                    writer.WriteAttributeString("TSStat", preprocInfo.TimestampType.ToString());
                    writer.WriteAttributeString("DateUploaded", preprocInfo.UploadTime.ToString());
                    writer.WriteAttributeString("Session", preprocInfo.SessionID.ToString());
                }

                writer.Flush();

                writer.WriteComment(isUploaded ? "-------- UPLOADED ----------" : "------- SKIPPED ------");

                if (preprocInfo!=null &&  preprocInfo.UploadFob != null)
                {
                    var test = preprocInfo.UploadFob.EncodedBytes;
                }

                {
                    var test = auditTrail.AccessFob.EncodedBytes;

                    writer.WriteStartElement("Fob");

                    writer.WriteValue(auditTrail.AccessFob.ToString());

                    writer.WriteEndElement();
                }
                {
                    writer.WriteStartElement("Lock");
                    
                    if (auditTrail.AccessedLock != null && auditTrail.AccessedLock.RouteFob != null)
                    {
                        writer.WriteAttributeString("LockRouteFob", auditTrail.AccessedLock.RouteFob.ToString());
                    }
                    else
                    {
                        writer.WriteAttributeString("LockRouteFob", "---");
                    }

                    if (auditTrail.AccessedLock != null && auditTrail.AccessedLock.ZoneFob != null)
                    {
                        writer.WriteAttributeString("LockZoneFob", auditTrail.AccessedLock.ZoneFob.ToString());
                    }
                    else
                    {
                        writer.WriteAttributeString("LockZoneFob", "---");
                    }

                    writer.WriteValue(auditTrail.AccessedLock.ToString());

                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }

            /// <summary>
            /// Releases both commands, closes the connection and closes the XML writer when
            /// disposing. Each step has its own try, so a failure in one does not stop the later
            /// steps.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (!this._disposed)
                {
                    if (disposing)
                    {
                        // Dispose the managed state.
                        try
                        {
                            if (this._insertCommand != null)
                            {
                                this._insertCommand.Dispose();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (this._checkCommand != null)
                            {
                                this._checkCommand.Dispose();
                            }
                        }
                        catch
                        {
                        }

                        // The connection is closed after both commands are disposed, so the
                        // commands are released while their connection is still available.
                        try
                        {
                            if (this._connection != null)
                            {
                                this._connection.Close();
                            }
                        }
                        catch
                        {
                        }

                        try
                        {
                            if (this._xmlLogWriter != null)
                            {
                                this._xmlLogWriter.Close();
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Note disposing has been done.
                    this._insertCommand = null;
                    // The references are cleared and the token is marked disposed even when
                    // disposing is false, and a second Dispose call then does nothing.
                    this._checkCommand = null;
                    this._connection = null;
                    this._xmlLogWriter = null;
                    this._disposed = true;
                }
            }

            /// <summary>
            /// GC.SuppressFinalize follows the managed release, so a finalizer, if the type has
            /// one, does not repeat the cleanup.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
        /// <summary>
        /// The contract for upload tokens. InsertAuditTrailEvent returns true when it inserts the
        /// event and false when the event already exists, and the notify methods only write log
        /// entries. Disposing the token ends the upload and closes its connection.
        /// </summary>
        public interface IBulkInsertAuditTrailsToken : IDisposable
        {
            bool InsertAuditTrailEvent(IAuditEvent auditevent, IUser accessUser);
            void NotifySkipped(IAuditEvent auditevent);
            void NotifyComment(string comment);
        }
    }
}
