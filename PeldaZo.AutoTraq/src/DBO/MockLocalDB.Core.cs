/*
 * Keeps the station's SQLite database: Initialize creates, checks, upgrades or resets the file and
 * loads the Settings row into fields held in memory. Every operation opens its own connection from
 * the stored connection string, so none stays open between calls. Settings travel in a dictionary
 * keyed "Settings.Column" or "PrintSettings.report.Column": ReadSettings and ReadPrintSettings
 * fill it, while LoadSettings and ResetDatabase consume it through the GetInitial helpers. The
 * schema check compares each table's stored CREATE text with CreateStatements after collapsing
 * white space, and a reset drops all tables before recreating them in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// The core of the local database: the file, its start-up checks and the state kept in memory.
    /// </summary>
    internal partial class MockLocalDB
    {
        #region Fields

        private const string _LOG_CATEGORY = "LocalDB";

        private readonly string _dbFilePath;
        /// <summary>
        /// Built once from the path; Version=3 selects the SQLite 3 file format.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Set only at the end of Initialize; EnsureInitialized throws while it is false.
        /// </summary>
        private bool _isInitialized;
        private bool _isEmptyDatabase;
        private int _dbVersion;

        /// <summary>
        /// Empty rather than null until LoadSettings runs, which also maps missing values to empty.
        /// </summary>
        private string _remoteDBServer = "";
        private string _remoteDBName = "";
        private string _remoteDBKind = "";
        private string _remoteDBInstanceName = "";
        private int _numberOfIsolatedRestartsAllowed;

        /// <summary>
        /// MinValue marks a kind of data that was never synced; LoadSettings and ResetDatabase use
        /// the same marker.
        /// </summary>
        private DateTimeOffset _lastSyncDistributors = DateTimeOffset.MinValue;
        private DateTimeOffset _lastSyncFobs = DateTimeOffset.MinValue;
        private DateTimeOffset _lastSyncFobCategories = DateTimeOffset.MinValue;
        /// <summary>
        /// Zero means no marker yet; ResetDatabase sets both back to zero.
        /// </summary>
        private long _lastFobRefreshRID;
        private long _lastAuditTrailsSequenceID;

        private Guid _currentAppSessionId;
        private bool _currentAppSessionIsInteractive;
        private string _currentAppSessionHighestUserType;

        /// <summary>
        /// One lock per database for the cache and queue methods: each waits this many milliseconds
        /// per attempt and spins between its three attempts.
        /// </summary>
        private readonly object _SYNC_OBJ = new object();
        private readonly int _SYNC_WAIT_TIME = 5000;
        private readonly int _SPIN_WAIT_TIME = 1000;

        /// <summary>
        /// Win32 call that returns a volume's label, serial number, maximum component length, flags
        /// and file system name; the two StringBuilder buffers must be allocated with the sizes
        /// passed.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        static extern bool GetVolumeInformation(string Volume,
            StringBuilder VolumeName, uint VolumeNameSize, out uint SerialNumber,
            out uint SerialNumberLength, out uint flags,
            StringBuilder fs, uint fs_size);

        #endregion

        #region Construction and properties

        /// <summary>
        /// Only the path and connection string are stored; nothing touches the file until
        /// Initialize.
        /// </summary>
        internal MockLocalDB(string dbFilePath)
        {
            _dbFilePath = dbFilePath;
            _connectionString = "Data Source=" + dbFilePath + ";Version=3;";
        }

        public static MockLocalDB Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Schema version of the open file (the current one once Initialize succeeded).
        /// </summary>
        public int DBVersion
        {
            get { return _dbVersion; }
        }

        public string RemoteDBKind
        {
            get { return _remoteDBKind; }
        }

        public string RemoteDBServer
        {
            get { return _remoteDBServer; }
        }

        public string RemoteDBName
        {
            get { return _remoteDBName; }
        }

        public int IsolatedRestartsAllowed
        {
            get { return _numberOfIsolatedRestartsAllowed; }
        }

        public DateTimeOffset LastSyncDistributors
        {
            get { return _lastSyncDistributors; }
            set { _lastSyncDistributors = value; }
        }

        public DateTimeOffset LastSyncFobCategories
        {
            get { return _lastSyncFobCategories; }
            set { _lastSyncFobCategories = value; }
        }

        public DateTimeOffset LastSyncFobs
        {
            get { return _lastSyncFobs; }
            set { _lastSyncFobs = value; }
        }

        // The factories are registered after the local database is initialized, so each is looked
        // up when it is used.
        private TimeProvider TimeProvider
        {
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

        private LockFactory LockFactory
        {
            get { return (LockFactory)Repository.GetFactory(typeof(LockFactory)); }
        }

        private AuditTrailFactory AuditFactory
        {
            get { return (AuditTrailFactory)Repository.GetFactory(typeof(AuditTrailFactory)); }
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Opens the local database: a missing file is created, an older schema is upgraded keeping
        /// the settings, and settings whose checksum does not verify on this computer are reset
        /// together with the whole cache.
        /// </summary>
        public DatabaseInitResult Initialize()
        {
            // The lock is held for the whole start-up, so the cache and queue methods that take
            // the same lock wait until the file is created, upgraded or reset.
            lock (_SYNC_OBJ)
            {
                // Cleared first; every early return below leaves it false.
                _isInitialized = false;
                DatabaseInitResult result;

                if (!File.Exists(_dbFilePath))
                {
                    try
                    {
                        // GetFullPath first so that a bare file name still yields a directory;
                        // CreateDirectory does nothing when the directory exists.
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_dbFilePath)));
                        // CreateFile writes an empty file; ResetDatabase then builds the tables in
                        // it.
                        SQLiteConnection.CreateFile(_dbFilePath);
                        // An empty dictionary gives every setting its default, e.g. zero isolated
                        // restarts and no sync markers.
                        ResetDatabase(new Dictionary<string, object>());
                        result = DatabaseInitResult.InitSuccess | DatabaseInitResult.CreatedNew;
                    }
                    catch (Exception ex)
                    {
                        LogFailure("Error creating the local database {0}: {1}", _dbFilePath, Log.LinePrintException(ex));
                        return DatabaseInitResult.FailedCannotCreate;
                    }
                }
                else
                {
                    Dictionary<string, object> settings;
                    try
                    {
                        // Any read error, such as a missing Settings table or a file that is not
                        // SQLite, is reported as FailedRead.
                        settings = ReadSettings();
                    }
                    catch (Exception ex)
                    {
                        LogFailure("Error reading the local database {0}: {1}", _dbFilePath, Log.LinePrintException(ex));
                        return DatabaseInitResult.FailedRead;
                    }
                    // A Settings table without a row is also FailedRead, and the file is left as
                    // it is.
                    if (settings == null)
                    {
                        return DatabaseInitResult.FailedRead;
                    }

                    // A missing version reads as 0, so such a file counts as older and goes
                    // through Upgrade.
                    int version = GetInitialNumber(settings, "Settings.DBVersion");
                    // A newer file is refused and not modified.
                    if (version > _currentDBVersion)
                    {
                        LogFailure("The local database has version {0}, newer than this software's {1}.", version, _currentDBVersion);
                        return DatabaseInitResult.FailedVersion;
                    }

                    // Older files go straight to Upgrade without the structure check, which
                    // compares only against the current statements.
                    if (version < _currentDBVersion)
                    {
                        result = Upgrade(version, settings);
                    }
                    else if (!IsStructureCurrent())
                    {
                        LogFailure("The local database tables do not have the expected structure.");
                        return DatabaseInitResult.FailedStructure;
                    }
                    else
                    {
                        // The settings are loaded before the checksum check; VerifySettingsCRC
                        // gets a connection that is closed again before any reset.
                        LoadSettings(settings);
                        bool verified;
                        using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
                        {
                            connection.Open();
                            verified = VerifySettingsCRC(connection);
                        }

                        if (verified)
                        {
                            result = DatabaseInitResult.InitSuccess;
                        }
                        else
                        {
                            // A checksum failure is not fatal: the cache is rebuilt empty and the
                            // caller sees InitSuccess together with FailedCRC.
                            LogFailure("The local settings failed their checksum; the local cache is reset.");
                            ResetDatabase(new Dictionary<string, object>());
                            result = DatabaseInitResult.InitSuccess | DatabaseInitResult.FailedCRC;
                        }
                    }
                }

                // Success is read from the InitSuccess bit, so combined results such as
                // InitSuccess|Upgraded or InitSuccess|FailedCRC count as initialized.
                _isInitialized = (result & DatabaseInitResult.InitSuccess) != 0;
                return result;
            }
        }

        /// <summary>
        /// Rebuilds an older file in the current schema, carrying the settings over when their old
        /// checksum verifies; otherwise the result is the same as a checksum failure.
        /// </summary>
        private DatabaseInitResult Upgrade(int oldVersion, Dictionary<string, object> oldSettings)
        {
            try
            {
                // The print settings are added to oldSettings first so that they travel with the
                // other settings into ResetDatabase.
                ReadPrintSettings(oldSettings);

                string oldCRC = GetInitialString(oldSettings, "Settings.SettingsCRC");
                // The stored value must equal the Base64 text of the checksum bytes computed for
                // that version; a missing stored value is null and never matches, so it counts as
                // a failure.
                if (oldCRC != Convert.ToBase64String(ComputeOldSettingsCRC(oldVersion, oldSettings)))
                {
                    LogFailure("The local settings of version {0} failed their checksum; the local cache is reset.", oldVersion);
                    ResetDatabase(new Dictionary<string, object>());
                    return DatabaseInitResult.InitSuccess | DatabaseInitResult.FailedCRC;
                }

                // Drops the old tables, creates the current ones and passes the old values on as
                // initial data.
                ResetDatabase(oldSettings);
                LogMessage("The local database was upgraded from version {0} to {1}.", oldVersion, _currentDBVersion);
                return DatabaseInitResult.InitSuccess | DatabaseInitResult.Upgraded;
            }
            catch (Exception ex)
            {
                LogFailure("Error upgrading the local database from version {0}: {1}", oldVersion, Log.LinePrintException(ex));
                // Any exception during the upgrade is reported as FailedVersion, the same result
                // as a newer file.
                return DatabaseInitResult.FailedVersion;
            }
        }

        /// <summary>
        /// ResetDatabase runs these in this order after the drops, and IsStructureCurrent checks
        /// exactly these tables, so a new table has to be listed here for both.
        /// </summary>
        private static IEnumerable<string> CreateStatements()
        {
            return new string[] { createUserTypesTable, createSettingsTable, createAuditTrailsTable, createDistributorsTable,
                createFobCategoriesTable, createFobsTable, createFobRefreshHistoryTable, createAppSessionsTable, createPrintSettingsTable };
        }

        private static string TableName(string createStatement)
        {
            // The third word of the statement, e.g. "CREATE TABLE Settings(" splits into CREATE,
            // TABLE and Settings, since "(" is a separator too; a statement with IF NOT EXISTS
            // would yield IF.
            return createStatement.Split(new char[] { ' ', '\t', '\r', '\n', '(' }, StringSplitOptions.RemoveEmptyEntries)[2];
        }

        /// <summary>
        /// Drops every table, creates the current schema and stores the given settings (missing
        /// values take their defaults).
        /// </summary>
        private void ResetDatabase(Dictionary<string, object> initialData)
        {
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    // All names are read, and the reader closed, before any DROP runs on the same
                    // connection.
                    List<string> tables = new List<string>();
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        // SQLite's own sqlite_ tables are left out of the drop list.
                        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                tables.Add(reader.GetString(0));
                            }
                        }
                    }
                    // Each name is double-quoted with inner quotes doubled, e.g. my"t becomes
                    // "my""t"; all drops run before all creates.
                    foreach (string statement in tables.Select(t => "DROP TABLE \"" + t.Replace("\"", "\"\"") + "\"").Concat(CreateStatements()))
                    {
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = statement;
                            command.ExecuteNonQuery();
                        }
                    }
                    // Drops and creates commit together; if a statement throws, the transaction is
                    // disposed uncommitted and the old tables remain.
                    transaction.Commit();
                }
            }

            // The fields are reset only after the commit; with the empty dictionary of a checksum
            // failure the restart allowance becomes 0.
            _numberOfIsolatedRestartsAllowed = GetInitialNumber(initialData, "Settings.IsolatedRestarts");
            _lastSyncDistributors = _lastSyncFobs = _lastSyncFobCategories = DateTimeOffset.MinValue;
            _lastFobRefreshRID = 0;
            _lastAuditTrailsSequenceID = 0;
            // Runs after the commit, outside that transaction.
            InsertInitialData(initialData);
        }

        /// <summary>
        /// Compares each table's stored definition with this build's CREATE statement (white space
        /// aside).
        /// </summary>
        private bool IsStructureCurrent()
        {
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                foreach (string statement in CreateStatements())
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandText = "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @name";
                        command.Parameters.Add(new SQLiteParameter("name", DbType.String));
                        command.Parameters["name"].Value = TableName(statement);
                        object sql = command.ExecuteScalar();
                        // A missing table makes ExecuteScalar return null, which fails the string
                        // test; the first mismatch ends the scan with false.
                        if (!(sql is string) || NormalizeSql((string)sql) != NormalizeSql(statement))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        private static string NormalizeSql(string sql)
        {
            // E.g. "CREATE TABLE T (\n  a INT\n);" becomes "CREATE TABLE T ( a INT )"; only white
            // space runs are collapsed, so "(a" and "( a" still differ, and case counts.
            return String.Join(" ", sql.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).TrimEnd(';', ' ');
        }

        /// <summary>
        /// The Settings row as "Settings.Column" entries (NULL columns left out, the time zone as a
        /// TimeZoneInfo); null when there is no row.
        /// </summary>
        private Dictionary<string, object> ReadSettings()
        {
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Only the first row is read; any further rows are ignored.
                    command.CommandText = "SELECT * FROM Settings";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        if (!reader.Read())
                        {
                            return null;
                        }

                        Dictionary<string, object> settings = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object value = reader.GetValue(i);
                            // NULL columns are left out so that the GetInitial helpers give their
                            // defaults for them.
                            if (!(value is DBNull))
                            {
                                settings["Settings." + reader.GetName(i)] = value;
                            }
                        }

                        if (settings.ContainsKey("Settings.Timezone"))
                        {
                            try
                            {
                                // The zone is stored as TimeZoneInfo's serialized text; text that
                                // does not parse removes the key instead of failing start-up.
                                settings["Settings.Timezone"] = TimeZoneInfo.FromSerializedString(Convert.ToString(settings["Settings.Timezone"]));
                            }
                            catch (Exception)
                            {
                                settings.Remove("Settings.Timezone");
                            }
                        }
                        return settings;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the stored report print settings as "PrintSettings.ReportNames" and
        /// "PrintSettings.[report].[Column]" entries.
        /// </summary>
        private void ReadPrintSettings(Dictionary<string, object> settings)
        {
            List<string> reportNames = new List<string>();
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // Without the table nothing is added, not even the ReportNames entry.
                    command.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'PrintSettings'";
                    if (Convert.ToInt32(command.ExecuteScalar()) == 0)
                    {
                        return;
                    }
                }
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM PrintSettings";
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The report name is used as stored, e.g. report Daily with column
                            // PaperSize gives "PrintSettings.Daily.PaperSize".
                            string reportName = Convert.ToString(reader["ReportName"]);
                            reportNames.Add(reportName);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                object value = reader.GetValue(i);
                                if (!(value is DBNull) && reader.GetName(i) != "ReportName")
                                {
                                    settings["PrintSettings." + reportName + "." + reader.GetName(i)] = value;
                                }
                            }
                        }
                    }
                }
            }
            // Comma-joined, e.g. "Daily,Weekly"; an empty string when the table has no rows.
            settings["PrintSettings.ReportNames"] = String.Join(",", reportNames);
        }

        /// <summary>
        /// Takes the remote database, the instance, the isolated restart allowance and the sync
        /// markers from a current Settings row.
        /// </summary>
        private void LoadSettings(Dictionary<string, object> settings)
        {
            _dbVersion = GetInitialNumber(settings, "Settings.DBVersion");
            _remoteDBServer = GetInitialString(settings, "Settings.RemoteDBServer") ?? "";
            _remoteDBName = GetInitialString(settings, "Settings.RemoteDBName") ?? "";
            _remoteDBKind = GetInitialString(settings, "Settings.RemoteDBKind") ?? "";
            _remoteDBInstanceName = GetInitialString(settings, "Settings.InstanceName") ?? "";
            _numberOfIsolatedRestartsAllowed = GetInitialNumber(settings, "Settings.IsolatedRestarts");

            // The same 2000 epoch in UTC that the remote database's times use.
            DateTimeOffset secondsEpoch = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
            int seconds = GetInitialNumber(settings, "Settings.LastSyncDistributors");
            // Zero or a missing value means never synced and maps to MinValue; e.g. 3600 becomes
            // one hour after the epoch, converted to local time.
            _lastSyncDistributors = seconds > 0 ? secondsEpoch.AddSeconds(seconds).ToLocalTime() : DateTimeOffset.MinValue;
            seconds = GetInitialNumber(settings, "Settings.LastSyncFobs");
            _lastSyncFobs = seconds > 0 ? secondsEpoch.AddSeconds(seconds).ToLocalTime() : DateTimeOffset.MinValue;
            seconds = GetInitialNumber(settings, "Settings.LastSyncFobCategories");
            _lastSyncFobCategories = seconds > 0 ? secondsEpoch.AddSeconds(seconds).ToLocalTime() : DateTimeOffset.MinValue;
            // Read with Convert.ToInt64 to match the long fields; GetInitialNumber would throw
            // above Int32.MaxValue.
            _lastFobRefreshRID = settings.ContainsKey("Settings.LastFobRefreshRID") ? Convert.ToInt64(settings["Settings.LastFobRefreshRID"]) : 0;
            _lastAuditTrailsSequenceID = settings.ContainsKey("Settings.LastAuditTrailsSequenceID") ? Convert.ToInt64(settings["Settings.LastAuditTrailsSequenceID"]) : 0;

            Guid instanceID = GetInitialGuid(settings, "Settings.InstanceID");
            // The provider is updated only when an ID is stored, and then the instance name goes
            // with it; otherwise what it holds is left alone.
            if (instanceID != Guid.Empty)
            {
                DatabaseInstanceIDProvider.Current.SetID(instanceID);
                DatabaseInstanceIDProvider.Current.SetInstanceName(_remoteDBInstanceName);
            }
        }

        private static string GetInitialString(Dictionary<string, object> initialData, string key)
        {
            object value;
            // A missing key, null and DBNull all count as absent.
            if (!initialData.TryGetValue(key, out value) || value == null || value is DBNull)
            {
                return null;
            }
            return Convert.ToString(value);
        }

        private static Guid GetInitialGuid(Dictionary<string, object> initialData, string key)
        {
            object value;
            if (!initialData.TryGetValue(key, out value) || value == null || value is DBNull)
            {
                return Guid.Empty;
            }
            // Accepts a Guid or its text form; malformed text throws FormatException.
            return value is Guid ? (Guid)value : new Guid(Convert.ToString(value));
        }

        private static int GetInitialNumber(Dictionary<string, object> initialData, string key)
        {
            object value;
            if (!initialData.TryGetValue(key, out value) || value == null || value is DBNull)
            {
                return 0;
            }
            // Convert.ToInt32 takes SQLite's Int64 values and numeric strings; values outside the
            // Int32 range throw OverflowException.
            return Convert.ToInt32(value);
        }

        #endregion

        #region Print settings

        /// <summary>
        /// The stored print settings of a report (the inverse of SetReportPrintSettings); null when
        /// the report has none.
        /// </summary>
        public ReportPrintSettings GetReportPrintSettings(string reportName)
        {
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandText = @"SELECT PrinterName, PaperSize, Orientation, MarginTop, MarginBottom, MarginLeft, MarginRight,
                                                   UseColor, Quality, Duplex, PaperSource, Fields
                                              FROM PrintSettings WHERE ReportName = @ReportName";
                    command.Parameters.Add(new SQLiteParameter("ReportName", DbType.String));
                    command.Parameters["ReportName"].Value = reportName;

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // No row for the report gives null, not an empty settings object.
                        if (!reader.Read())
                        {
                            return null;
                        }

                        ReportPrintSettings settings = new ReportPrintSettings(reportName);
                        // The as cast gives null both for NULL and for a value that is not text.
                        settings.PrinterName = reader["PrinterName"] as string;
                        settings.PaperSize = reader["PaperSize"] as string;
                        if (!(reader["Orientation"] is DBNull))
                        {
                            // Only the exact text LANDSCAPE sets landscape and any other value
                            // means portrait; NULL leaves IsLandscape at its default.
                            settings.IsLandscape = Convert.ToString(reader["Orientation"]) == "LANDSCAPE";
                        }
                        // NULL margins stay null, so unset and zero margins remain distinct.
                        settings.MarginTop = reader["MarginTop"] is DBNull ? null : Convert.ToInt32(reader["MarginTop"]);
                        settings.MarginBottom = reader["MarginBottom"] is DBNull ? null : Convert.ToInt32(reader["MarginBottom"]);
                        settings.MarginLeft = reader["MarginLeft"] is DBNull ? null : Convert.ToInt32(reader["MarginLeft"]);
                        settings.MarginRight = reader["MarginRight"] is DBNull ? null : Convert.ToInt32(reader["MarginRight"]);
                        // Any non-zero integer counts as true.
                        settings.UseColor = reader["UseColor"] is DBNull ? null : Convert.ToInt32(reader["UseColor"]) != 0;
                        settings.Quality = reader["Quality"] as string;
                        settings.Duplex = reader["Duplex"] as string;
                        settings.PaperSource = reader["PaperSource"] as string;
                        if (!(reader["Fields"] is DBNull))
                        {
                            // Split on commas with empty entries dropped, e.g. "Date,,User" gives
                            // Date and User.
                            settings.SetFileds(Convert.ToString(reader["Fields"]).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                        }
                        return settings;
                    }
                }
            }
        }

        #endregion

        #region Helpers

        private void EnsureInitialized()
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("The local database has not been initialized.");
            }
        }

        private void LogFailure(string message, bool critical)
        {
            // The other overload takes a format and arguments; a call with a message and a bool,
            // such as LogFailure("x", true), resolves here.
            Log.LogError(_LOG_CATEGORY, critical ? "Critical: " + message : message);
        }

        private void LogFailure(string format, params object[] args)
        {
            // Calls with only a format string, or a format and arguments, resolve here rather than
            // to the bool overload.
            Log.LogError(_LOG_CATEGORY, format, args);
        }

        private void LogMessage(string format, params object[] args)
        {
            Log.LogMessage(_LOG_CATEGORY, format, args);
        }

        #endregion
    }
}
