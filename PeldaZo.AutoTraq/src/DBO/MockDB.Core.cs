/*
 * Keeps the remote database settings in static fields that Initialize sets, and builds a fresh,
 * unopened connection from them for every query, so no connection is shared between calls.
 * Initialize has to run first: EnsureInitialized makes the count, token and bulk insert methods
 * throw until Initialize has at least built a connection. Queries call stored procedures with
 * unprefixed parameters from CreateParameter and send times as seconds since the 2000 epoch in
 * UTC. On a DbException they hint the connection monitor and rethrow. Audit trail retrieval and
 * bulk insert go to token objects, each given its own new connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// The core of the remote database access: the connection to the kind of server chosen
    /// ("MSSQL" through SqlClient, "MySQL" through MySqlConnector), the parameters, the locking
    /// and logging helpers and the factories the queries build their objects with.
    /// </summary>
    internal partial class MockDB
    {
        private readonly object _SYNC_OBJ = new object();
        private readonly int _SYNC_WAIT_TIME = 10000;
        private readonly int _SPIN_WAIT_TIME = 1000;

        /// <summary>
        /// Epoch for the server's time values: a count of n seconds means this instant plus n, e.g.
        /// 3600 is one hour after it.
        /// </summary>
        private static readonly DateTimeOffset _seconds2KEpochUTC = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
        /// <summary>
        /// Static, so one flag covers the single instance; Initialize sets it as soon as a
        /// connection object could be built, before any open is attempted.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Null until a version read succeeds in Initialize or CheckDBConnection; later failures
        /// leave the last value in place.
        /// </summary>
        private Version _dbVersion = null;

        /// <summary>
        /// Private, so the only instance is the one Instance returns through _lazyinstance.
        /// </summary>
        private MockDB()
        {
        }

        private static MockDB LazyCreateInstance()
        {
            return new MockDB();
        }

        public static MockDB Instance
        {
            get { return _lazyinstance.Value; }
        }

        /// <summary>
        /// Connects to the remote database of the given kind ("MSSQL" or "MySQL") and reads its
        /// schema version. False when the kind is not served; a database that cannot be reached still
        /// counts, so the station can start isolated (the connection monitor sees it come back).
        /// </summary>
        public static bool Initialize(string remoteDBKind, string server, string dbName)
        {
            // Cleared first so that a failed call leaves the flag false even after an earlier
            // success.
            _isInitialized = false;
            // The kind, server and name are stored before the first connection is built, because
            // GetDBConnection and PhysicalLocation read them.
            _databaseKind = remoteDBKind;
            _serverName = server;
            _databaseName = dbName;
            try
            {
                using (IDbConnection connection = Instance.GetDBConnection())
                {
                    // Set before Open: only an unsupported kind, which GetDBConnection throws for,
                    // leaves it false; a server that is down or a failing version query is caught
                    // below with the flag already true.
                    _isInitialized = true;
                    connection.Open();
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = "SELECT DBVersion FROM TT_AT_GlobalSettings";
                        // The stored text is parsed as a Version, e.g. "3.1" becomes 3.1; a NULL
                        // or malformed value throws and is logged like a connection failure, and
                        // _dbVersion keeps its previous value.
                        Instance._dbVersion = new Version((string)command.ExecuteScalar());
                    }
                }
                // _currentDBVersion is only logged next to the server's version; nothing here
                // rejects a mismatch.
                Log.LogMessage("RemoteDB", "Connected to the remote database {0} (version {1}, expected {2}).", Instance.PhysicalLocation, Instance._dbVersion, _currentDBVersion);
            }
            catch (Exception ex)
            {
                // Logged as an error and not rethrown; the return value reports only whether the
                // kind could be used.
                Log.LogError("RemoteDB", "Unable to initialize the remote database {0}: {1}", Instance.PhysicalLocation, Log.LinePrintException(ex));
            }
            return _isInitialized;
        }

        public static bool IsInitialized
        {
            get { return _isInitialized; }
        }

        public Version DBVersion
        {
            get { return _dbVersion; }
        }

        public string PhysicalLocation
        {
            // Text for log lines, e.g. "MSSQL: server1/Traq", built from the fields as stored.
            get { return _databaseKind + ": " + _serverName + "/" + _databaseName; }
        }

        /// <summary>
        /// A new, unopened connection to the remote database; the caller opens and disposes it.
        /// </summary>
        private IDbConnection GetDBConnection()
        {
            // The match is exact and case-sensitive; any other string, including null, reaches the
            // default branch and throws.
            switch (_databaseKind)
            {
                case "MSSQL":
                    // ConnectTimeout of 5 seconds makes an unreachable server fail quickly;
                    // Encrypt with TrustServerCertificate false means the server certificate must
                    // validate, and PersistSecurityInfo false keeps the password out of the
                    // connection's ConnectionString once it is open.
                    var connectionStringBuilder = new SqlConnectionStringBuilder();
                    connectionStringBuilder.ApplicationName = "PeldaZo.AutoTraq";
                    connectionStringBuilder.DataSource = _serverName;
                    connectionStringBuilder.UserID = "TT_AutoTraq_User";
                    connectionStringBuilder.Password = "DB_PASSWORD_PLACEHOLDER";
                    connectionStringBuilder.InitialCatalog = _databaseName;
                    connectionStringBuilder.ConnectTimeout = 5;
                    connectionStringBuilder.Encrypt = true;
                    connectionStringBuilder.PersistSecurityInfo = false;
                    connectionStringBuilder.TrustServerCertificate = false;
                    return new SqlConnection(connectionStringBuilder.ToString());
                case "MySQL":
                    // Same 5-second timeout as SQL Server; true turns pooling on, unlike the
                    // one-off probes of the MySQL part, which pass false.
                    return CreateMySqlConnection(_serverName, _databaseName, 5, true);
                default:
                    throw new InvalidOperationException("Remote database kind not supported: " + _databaseKind);
            }
        }

        /// <summary>
        /// Creates a parameter without a value (DBNull until one is set) and adds it to the command.
        /// The name carries no prefix.
        /// </summary>
        private static IDataParameter CreateParameter(IDbCommand cmd, string name, DbType type, bool isNullable = false, int size = 0)
        {
            IDbDataParameter parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            // The size is set only when positive, so numeric and Guid parameters keep the
            // provider's default; string filters pass 512.
            if (size > 0)
            {
                parameter.Size = size;
            }
            // With DBNull as the default, a parameter whose Value is never assigned reaches the
            // procedure as SQL NULL.
            parameter.Value = DBNull.Value;
            // Added before returning, so callers only assign Value on the result, as in
            // GetAuditTrailsCount.
            cmd.Parameters.Add(parameter);
            return parameter;
        }

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("The remote database is not initialized.");
            }
        }

        private void LogMessageVerbose(string format, params object[] args)
        {
            Log.LogMessageVerbose(3, "RemoteDB", format, args);
        }

        /// <summary>
        /// Logs a failure; with throwException set it also throws InvalidOperationException (used
        /// when the connection lock could not be acquired).
        /// </summary>
        private void LogFailure(string message, bool throwException = false)
        {
            Log.LogError("RemoteDB", "{0}", message);
            // The error is logged before the throw, so it is recorded even when a caller catches
            // the exception.
            if (throwException)
            {
                throw new InvalidOperationException(message);
            }
        }

        private TimeProvider TimeProvider
        {
            // Looked up in the repository on every access rather than cached; the same holds for
            // each factory property below.
            get { return (TimeProvider)Repository.GetFactory(typeof(TimeProvider)); }
        }

        private DistributorFactory DistributorFactory
        {
            get { return (DistributorFactory)Repository.GetFactory(typeof(DistributorFactory)); }
        }

        private FobFactory FobFactory
        {
            get { return (FobFactory)Repository.GetFactory(typeof(FobFactory)); }
        }

        private FobTypeFactory FobTypeFactory
        {
            get { return (FobTypeFactory)Repository.GetFactory(typeof(FobTypeFactory)); }
        }

        private FobCategoryFactory FobCategoryFactory
        {
            get { return (FobCategoryFactory)Repository.GetFactory(typeof(FobCategoryFactory)); }
        }

        private AutoTraqFobSettingsFactory FobSettingsFactory
        {
            get { return (AutoTraqFobSettingsFactory)Repository.GetFactory(typeof(AutoTraqFobSettingsFactory)); }
        }

        private FobConstraintsModeFactory FobConstraintsModeFactory
        {
            get { return (FobConstraintsModeFactory)Repository.GetFactory(typeof(FobConstraintsModeFactory)); }
        }

        private UserFactory UserFactory
        {
            get { return (UserFactory)Repository.GetFactory(typeof(UserFactory)); }
        }

        private LockFactory LockFactory
        {
            get { return (LockFactory)Repository.GetFactory(typeof(LockFactory)); }
        }

        private AuditTrailFactory AuditFactory
        {
            get { return (AuditTrailFactory)Repository.GetFactory(typeof(AuditTrailFactory)); }
        }

        /// <summary>
        /// True when a connection to the remote database opens and answers with its schema version
        /// (read again here, since a station that started isolated never read it); never throws.
        /// </summary>
        public bool CheckDBConnection()
        {
            try
            {
                using (IDbConnection connection = GetDBConnection())
                {
                    connection.Open();
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = "SELECT DBVersion FROM TT_AT_GlobalSettings";
                        _dbVersion = new Version((string)command.ExecuteScalar());
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // A failed check is logged only at verbose level 3, not as an error, and reported
                // through the false result.
                LogMessageVerbose("Remote database connection check failed: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The server's current time in UTC, or DateTimeOffset.MinValue when it cannot be read.
        /// </summary>
        public DateTimeOffset GetServerTimeUTC()
        {
            try
            {
                // EnsureInitialized sits inside the try, so an uninitialized database also yields
                // MinValue instead of an exception, unlike GetAuditTrailsCount.
                EnsureInitialized();
                using (IDbConnection connection = GetDBConnection())
                {
                    connection.Open();
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "TT_AT_getServerTimeUTC";
                        // The procedure returns whole seconds since the epoch; e.g. 86400 gives
                        // one day after it. Convert.ToInt32 throws above Int32.MaxValue, which the
                        // catch turns into MinValue.
                        return _seconds2KEpochUTC.AddSeconds(Convert.ToInt32(command.ExecuteScalar()));
                    }
                }
            }
            catch (Exception ex)
            {
                LogFailure("Unable to get the server time: " + ex.Message);
                return DateTimeOffset.MinValue;
            }
        }

        /// <summary>
        /// Counts the audit trails that the retrieval tokens with the same filters return.
        /// </summary>
        public int GetAuditTrailsCount(DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag)
        {
            LogMessageVerbose("Counting audit trails from {0} to {1}", start, end);
            // Outside the try: an uninitialized database throws InvalidOperationException to the
            // caller, and the catch below never sees it.
            EnsureInitialized();
            try
            {
                using (IDbConnection connection = GetDBConnection())
                {
                    connection.Open();
                    using (IDbCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.StoredProcedure;
                        command.CommandText = "TT_AT_getAuditTrailsCount";
                        // The identifier comes from DatabaseInstanceIDProvider.Current on each
                        // call.
                        CreateParameter(command, "DBInstanceID", DbType.Guid).Value = DatabaseInstanceIDProvider.Current.GetID();
                        // Both bounds go through TimeProvider as seconds since the 2000 epoch in
                        // UTC, the same scale the server's time uses.
                        CreateParameter(command, "StartTime", DbType.Int32, true).Value = TimeProvider.ConvertToSeconds2KUTC(start);
                        CreateParameter(command, "EndTime", DbType.Int32, true).Value = TimeProvider.ConvertToSeconds2KUTC(end);
                        // Only the base UTC offset of the local zone, in seconds, e.g. 3600 for a
                        // zone one hour ahead; daylight saving is not included.
                        CreateParameter(command, "AccessTimezoneOffset", DbType.Int32, true).Value = (int)TimeProvider.LocalTimeZone.BaseUtcOffset.TotalSeconds;
                        // Each boolean filter is sent as 1 or 0 in an Int32 parameter.
                        CreateParameter(command, "OnlyATAndP1", DbType.Int32, true).Value = onlyATandP1 ? 1 : 0;
                        // An absent user or lock filter stays NULL rather than a default Guid or
                        // zero.
                        CreateParameter(command, "FilterUserID", DbType.Guid, true).Value = filterUserID.HasValue ? filterUserID.Value : DBNull.Value;
                        CreateParameter(command, "FilterLockID", DbType.Int32, true).Value = filterLockID.HasValue ? filterLockID.Value : DBNull.Value;
                        // A null tag is sent as NULL; the parameters are declared with a size of
                        // 512.
                        CreateParameter(command, "FilterCustomerTag", DbType.String, true, 512).Value = filterCustomerTag ?? (object)DBNull.Value;
                        CreateParameter(command, "FilterAssetTag", DbType.String, true, 512).Value = filterAssetTag ?? (object)DBNull.Value;
                        CreateParameter(command, "FilterOnlyValid", DbType.Int32, true).Value = filterOnlyValid ? 1 : 0;
                        CreateParameter(command, "FilterOnlyInvalid", DbType.Int32, true).Value = filterOnlyInvalid ? 1 : 0;
                        // Convert.ToInt32 accepts whichever numeric type the procedure's scalar
                        // comes back as.
                        return Convert.ToInt32(command.ExecuteScalar());
                    }
                }
            }
            catch (DbException)
            {
                // Only a DbException hints that the connection was lost; the bare throw rethrows
                // it with its original stack trace, and other exceptions pass through without the
                // hint.
                RemoteConnectionMonitor.Instance.HintConnectionLost();
                throw;
            }
        }

        /// <summary>
        /// Each ordering wrapper only picks the sort word that becomes part of the procedure name;
        /// the filters pass through unchanged.
        /// </summary>
        public IRetrieveAuditTrailsToken CreateRetriveAuditTrailsOrderedByAccessTimeToken(DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag, bool sortAscending)
        {
            return CreateRetrieveAuditTrailsToken("AccessTime", start, end, onlyATandP1, filterOnlyValid, filterOnlyInvalid, filterUserID, filterLockID, filterAssetTag, filterCustomerTag, sortAscending);
        }

        public IRetrieveAuditTrailsToken CreateRetriveAuditTrailsOrderedByFobToken(DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag, bool sortAscending)
        {
            return CreateRetrieveAuditTrailsToken("Fob", start, end, onlyATandP1, filterOnlyValid, filterOnlyInvalid, filterUserID, filterLockID, filterAssetTag, filterCustomerTag, sortAscending);
        }

        public IRetrieveAuditTrailsToken CreateRetriveAuditTrailsOrderedByUserToken(DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag, bool sortAscending)
        {
            return CreateRetrieveAuditTrailsToken("User", start, end, onlyATandP1, filterOnlyValid, filterOnlyInvalid, filterUserID, filterLockID, filterAssetTag, filterCustomerTag, sortAscending);
        }

        public IRetrieveAuditTrailsToken CreateRetriveAuditTrailsOrderedByLockToken(DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag, bool sortAscending)
        {
            return CreateRetrieveAuditTrailsToken("Lock", start, end, onlyATandP1, filterOnlyValid, filterOnlyInvalid, filterUserID, filterLockID, filterAssetTag, filterCustomerTag, sortAscending);
        }

        public IRetrieveAuditTrailsToken CreateRetriveAuditTrailsOrderedByAssetToken(DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag, bool sortAscending)
        {
            return CreateRetrieveAuditTrailsToken("Asset", start, end, onlyATandP1, filterOnlyValid, filterOnlyInvalid, filterUserID, filterLockID, filterAssetTag, filterCustomerTag, sortAscending);
        }

        public IRetrieveAuditTrailsToken CreateRetriveAuditTrailsOrderedByCustomerToken(DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag, bool sortAscending)
        {
            return CreateRetrieveAuditTrailsToken("Customer", start, end, onlyATandP1, filterOnlyValid, filterOnlyInvalid, filterUserID, filterLockID, filterAssetTag, filterCustomerTag, sortAscending);
        }

        public IRetrieveAuditTrailsToken CreateRetriveAuditTrailsOrderedByAccessTypeToken(DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag, bool sortAscending)
        {
            return CreateRetrieveAuditTrailsToken("AccessType", start, end, onlyATandP1, filterOnlyValid, filterOnlyInvalid, filterUserID, filterLockID, filterAssetTag, filterCustomerTag, sortAscending);
        }

        /// <summary>
        /// The token queries through the procedure for its sort column and direction, e.g.
        /// TT_AT_getAuditTrailsOrderedByLockDesc, on a connection of its own that it opens itself.
        /// </summary>
        private IRetrieveAuditTrailsToken CreateRetrieveAuditTrailsToken(string sortColumn, DateTimeOffset start, DateTimeOffset end, bool onlyATandP1, bool filterOnlyValid, bool filterOnlyInvalid,
            Guid? filterUserID, int? filterLockID, string filterAssetTag, string filterCustomerTag, bool sortAscending)
        {
            EnsureInitialized();
            // E.g. "AccessTime" with sortAscending true gives
            // TT_AT_getAuditTrailsOrderedByAccessTimeAsc; the wrappers above pass fixed words, not
            // caller text.
            string procedure = "TT_AT_getAuditTrailsOrderedBy" + sortColumn + (sortAscending ? "Asc" : "Desc");
            // The connection is new and not opened here; sortAscending is passed along as well as
            // folded into the procedure name.
            return new RetrieveAuditTrailsToken(GetDBConnection(), this, start, end, onlyATandP1, filterOnlyValid, filterOnlyInvalid,
                filterUserID, filterLockID, filterAssetTag, filterCustomerTag, sortAscending, procedure);
        }

        public IBulkInsertAuditTrailsToken GetBulkInsertAuditTrails()
        {
            EnsureInitialized();
            // The token gets the version read at connect time, which is still null when no version
            // read has succeeded.
            return new BulkInsertAuditTrailsToken(GetDBConnection(), TimeProvider, DBVersion);
        }
    }
}
