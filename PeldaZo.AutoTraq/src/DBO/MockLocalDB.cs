/*
 * Seeds and maintains the local SQLite settings data: the Settings table (written here as one
 * row), the PrintSettings rows and the UserTypes lookup. InsertInitialData turns a key/value
 * dictionary into those first rows, opening one connection from _connectionString for Settings and
 * print settings and a second for user types. The other methods each open their own connection,
 * read or update Settings, and mirror what they wrote into instance fields and
 * DatabaseInstanceIDProvider.Current. Most settings writes end with UpdateSettingsCRC on the same
 * connection, and SetRemoteDatabaseInstance and UpdateStationSettings first require
 * VerifySettingsCRC to pass. GetStationSettings reads back what the other methods store, such as
 * the serialized timezone and the disable-date seconds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO.Compression;
using System.Reflection;
using System.Data.SQLite;

using PeldaZo.DBO;
using PeldaZo.DBO.Time;
using PeldaZo.Locks.DBO;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// Local Database Handler
    /// </summary>
    internal partial class MockLocalDB
    {
        /// <summary>
        /// Insert the initial database data into the local database.<br/>
        /// NOTE: This should only need to be done once, when the local database is first created.
        /// </summary>
        private void InsertInitialData(Dictionary<string, Object> initialData)
        {
            // Replacing null with an empty dictionary lets the method run every lookup and both
            // insert phases instead of failing at the first access to a null dictionary.
            if (initialData == null)
            {
                // to force exception on missing keys in order to collect all the errors and throw an aggregate
                initialData = new Dictionary<string, Object>();
            }

            // timezone
            TimeZoneInfo prefTimeZone = TimeZoneInfo.Local;
            // Falls back to the machine's local zone unless the key exists and holds an actual
            // TimeZoneInfo; a value of any other type, such as a zone id string, is ignored rather
            // than parsed.
            if (initialData.ContainsKey("Settings.Timezone") && (initialData["Settings.Timezone"] is TimeZoneInfo))
            {
                prefTimeZone = (TimeZoneInfo)initialData["Settings.Timezone"];
            }

            // This connection covers both the Settings insert and the PrintSettings inserts; it is
            // disposed before the UserTypes phase, which opens a fresh connection.
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;
                    connection.Open();

                    // If the connection did not open, the Settings insert and the field updates
                    // are skipped, yet UpdateSettingsCRC below still runs on this connection.
                    if (connection.State == ConnectionState.Open)
                    {
                        // Columns given the literal '0' (Unattended, AutoPrint, DisableDate and
                        // the LastSync, LastFobRefreshRID and LastAuditTrailsSequenceID markers)
                        // start cleared; GetStationSettings reads DisableDate 0 as no disable date
                        // and Unattended and AutoPrint 0 as false.
                        command.CommandText = @"INSERT INTO Settings (
                                              InstanceID
                                            , InstanceName
                                            , DBVersion
                                            , StationName
                                            , StationID
                                            , CradleLabel
                                            , CradlePort
                                            , MachineID
                                            , SoftwareLabel
                                            , RegistrationNumber
                                            , Unattended
                                            , AutoPrint
                                            , DisableDate
                                            , Timezone
                                            , LogLevel
                                            , CradleLogLevel
                                            , LastSyncFobs 
                                            , LastSyncFobCategories
                                            , LastSyncDistributors
                                            , LastFobRefreshRID
                                            , LastAuditTrailsSequenceID
                                            , RemoteDBServer
                                            , RemoteDBName
                                            , RemoteDBKind
                                            , IsolatedRestarts
                                            , PrimaryAdminName
                                            , PrimaryAdminEmail
                                            , PrimaryAdminAuthToken
                                            , PrimaryAdminAuthSequence
                                            , SettingsCRC
                                          )
                                          VALUES (@InstanceID
                                            , @InstanceName
                                          , @DBVersion
                                          , @StationName
                                          , @StationID
                                          , @CradleLabel
                                          , @CradlePort
                                          , @MachineID
                                          , @SoftwareLabel
                                          , @RegistrationNumber
                                          , '0'
                                          , '0'
                                          , '0'
                                          , @Timezone
                                          , @LogLevel
                                          , @CradleLogLevel
                                          ,'0'
                                          ,'0'
                                          ,'0'
                                          ,'0'
                                          ,'0'
                                          , @RemoteDBServer
                                          , @RemoteDBName
                                          , @RemoteDBKind
                                          , @IsolatedRestarts
                                          , @PrimaryAdminName
                                          , @PrimaryAdminEmail
                                          , @PrimaryAdminAuthToken
                                          , @PrimaryAdminAuthSequence
                                          , @SettingsCRC
                                          )";
                        // Guids are bound through ToString, so InstanceID and StationID are stored
                        // as the Guid's text form rather than as a typed Guid parameter.
                        command.Parameters.AddWithValue("InstanceID", GetInitialGuid(initialData, "Settings.InstanceID").ToString());
                        // String settings fall back to an empty string, so these columns get ''
                        // rather than NULL when a lookup yields null.
                        command.Parameters.AddWithValue("InstanceName", GetInitialString(initialData, "Settings.InstanceName") ?? "");
                        // DBVersion records the version this code writes, never a value from
                        // initialData; _dbVersion is set to match once the insert succeeds.
                        command.Parameters.AddWithValue("DBVersion", _currentDBVersion.ToString());
                        command.Parameters.AddWithValue("StationName", GetInitialString(initialData, "Settings.StationName") ?? "");
                        command.Parameters.AddWithValue("StationID", GetInitialGuid(initialData, "Settings.StationID").ToString());
                        command.Parameters.AddWithValue("CradleLabel", GetInitialString(initialData, "Settings.CradleLabel") ?? "");
                        command.Parameters.AddWithValue("CradlePort", GetInitialString(initialData, "Settings.CradlePort") ?? "");
                        command.Parameters.AddWithValue("MachineID", GetInitialString(initialData, "Settings.MachineID") ?? "");
                        command.Parameters.AddWithValue("SoftwareLabel", GetInitialString(initialData, "Settings.SoftwareLabel") ?? "");
                        command.Parameters.AddWithValue("RegistrationNumber", GetInitialString(initialData, "Settings.RegistrationNumber") ?? "");
                        // Stored with TimeZoneInfo.ToSerializedString so GetStationSettings can
                        // rebuild the zone with FromSerializedString, including adjustment rules,
                        // not just an id.
                        command.Parameters.AddWithValue("Timezone", prefTimeZone.ToSerializedString());
                        // Numeric settings are turned into strings before binding; for example a
                        // LogLevel of 3 is bound as '3'.
                        command.Parameters.AddWithValue("LogLevel", Convert.ToString(GetInitialNumber(initialData, "Settings.LogLevel")));
                        command.Parameters.AddWithValue("CradleLogLevel", Convert.ToString(GetInitialNumber(initialData, "Settings.CradleLogLevel")));
                        command.Parameters.AddWithValue("RemoteDBServer", GetInitialString(initialData, "Settings.RemoteDBServer") ?? "");
                        command.Parameters.AddWithValue("RemoteDBName", GetInitialString(initialData, "Settings.RemoteDBName") ?? "");
                        command.Parameters.AddWithValue("RemoteDBKind", GetInitialString(initialData, "Settings.RemoteDBKind") ?? "");
                        command.Parameters.AddWithValue("IsolatedRestarts", Convert.ToString(GetInitialNumber(initialData, "Settings.IsolatedRestarts")));
                        command.Parameters.AddWithValue("PrimaryAdminName", GetInitialString(initialData, "Settings.PrimaryAdminName") ?? "");
                        command.Parameters.AddWithValue("PrimaryAdminEmail", GetInitialString(initialData, "Settings.PrimaryAdminEmail") ?? "");
                        command.Parameters.AddWithValue("PrimaryAdminAuthToken", GetInitialString(initialData, "Settings.PrimaryAdminAuthToken") ?? "");
                        command.Parameters.AddWithValue("PrimaryAdminAuthSequence", Convert.ToString(GetInitialNumber(initialData, "Settings.PrimaryAdminAuthSequence")));
                        // Same outcome as the ?? "" form used above: a null CRC lookup becomes an
                        // empty string; the helper is called a second time when the value is
                        // present.
                        command.Parameters.AddWithValue("SettingsCRC", (GetInitialString(initialData, "Settings.SettingsCRC") == null) ? "" : GetInitialString(initialData, "Settings.SettingsCRC"));
                        command.Prepare();
                        command.ExecuteNonQuery();

                        // Updated only after ExecuteNonQuery returns; there is no catch, so a
                        // failed insert throws out of the method and leaves _dbVersion as it was.
                        _dbVersion = _currentDBVersion;

                        // Only a non-empty instance Guid is pushed into
                        // DatabaseInstanceIDProvider.Current, so a dictionary without an instance
                        // ID leaves the provider's ID and name untouched.
                        Guid instanceID = GetInitialGuid(initialData, "Settings.InstanceID");
                        if (instanceID != Guid.Empty)
                        {
                            DatabaseInstanceIDProvider.Current.SetID(instanceID);
                            DatabaseInstanceIDProvider.Current.SetInstanceName(GetInitialString(initialData, "Settings.InstanceName"));
                        }

                        //save remote database information
                        _remoteDBServer = GetInitialString(initialData, "Settings.RemoteDBServer") ?? "";
                        // These fields mirror the remote columns just written, with the same
                        // empty-string fallback, so memory matches the row without re-reading it.
                        _remoteDBName = GetInitialString(initialData, "Settings.RemoteDBName") ?? "";
                        _remoteDBKind = GetInitialString(initialData, "Settings.RemoteDBKind") ?? "";
                        // Taken from the same Settings.InstanceName key that fed the InstanceName
                        // column.
                        _remoteDBInstanceName = GetInitialString(initialData, "Settings.InstanceName") ?? "";
                    }

                    // Runs on the still-open connection after the Settings insert and before any
                    // PrintSettings row exists.
                    UpdateSettingsCRC(connection);
                }

                #region Print Settings
                // A separate command is used for PrintSettings, and the open-state check is
                // repeated because this block runs even when the Settings block was skipped.
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.CommandType = CommandType.Text;

                    if (connection.State == ConnectionState.Open)
                    {
                        // One prepared statement is reused for every report row; only the
                        // parameter values change between executions.
                        command.CommandText = @"INSERT INTO PrintSettings (
                                                ReportName
                                              , PrinterName
                                              , PaperSize
                                              , Orientation
                                              , MarginTop
                                              , MarginBottom
                                              , MarginLeft
                                              , MarginRight
                                              , UseColor
                                              , Quality
                                              , Duplex
                                              , PaperSource
                                              , Fields)
                                          VALUES (@reportName, @printerName, @paperSize, @orientation, @marginTop, @marginBottom, @marginLeft, @marginRight, @useColor, @quality, @duplex, @paperSource, @fields)";
                        // Parameters are declared with their DbType up front so Prepare can run
                        // once before values are filled in per report.
                        command.Parameters.Add(new SQLiteParameter("reportName", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("printerName", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("paperSize", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("orientation", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("marginTop", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("marginBottom", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("marginLeft", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("marginRight", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("useColor", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("quality", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("duplex", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("paperSource", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("fields", DbType.String));
                        command.Prepare();

                        // IMPORTANT NOTE: add custom print settings here
                        List<String> allPrintSettings = new List<String>() { "AuditTrails" };
                        // ReportNames is a comma list; 'AuditTrails,Labels' gives two rows whose
                        // settings come from keys such as 'PrintSettings.AuditTrails.PrinterName'
                        // and 'PrintSettings.Labels.PrinterName'. Entries are not trimmed, so '
                        // Labels' would look up 'PrintSettings. Labels.PrinterName'. A missing key
                        // yields '', which splits into one empty entry.
                        String[] reportNames = (GetInitialString(initialData, "PrintSettings.ReportNames") ?? "").Split(new char[] { ',' });
                        if (reportNames.Length > 0)
                        {
                            foreach (String reportName in reportNames)
                            {
                                // Blank entries, from an empty list or from ',,' in it, are
                                // skipped, so no row is inserted with an empty ReportName.
                                if (!String.IsNullOrWhiteSpace(reportName))
                                {
                                    // The report name is stored exactly as it appears in the list,
                                    // including any surrounding spaces.
                                    command.Parameters["reportName"].Value = reportName;
                                    command.Parameters["printerName"].Value = GetInitialString(initialData, "PrintSettings." + reportName + ".PrinterName");
                                    // Optional string columns turn a null lookup into DBNull, so
                                    // the column stores SQL NULL.
                                    command.Parameters["paperSize"].Value = GetInitialString(initialData, "PrintSettings." + reportName + ".PaperSize") ?? (Object)DBNull.Value;
                                    command.Parameters["orientation"].Value = GetInitialString(initialData, "PrintSettings." + reportName + ".Orientation") ?? (Object)DBNull.Value;
                                    // Margins and UseColor take whatever GetInitialNumber returns
                                    // for the report-specific key, bound to Int32-typed
                                    // parameters.
                                    command.Parameters["marginTop"].Value = GetInitialNumber(initialData, "PrintSettings." + reportName + ".MarginTop");
                                    command.Parameters["marginBottom"].Value = GetInitialNumber(initialData, "PrintSettings." + reportName + ".MarginBottom");
                                    command.Parameters["marginLeft"].Value = GetInitialNumber(initialData, "PrintSettings." + reportName + ".MarginLeft");
                                    command.Parameters["marginRight"].Value = GetInitialNumber(initialData, "PrintSettings." + reportName + ".MarginRight");
                                    command.Parameters["useColor"].Value = GetInitialNumber(initialData, "PrintSettings." + reportName + ".UseColor");
                                    command.Parameters["quality"].Value = GetInitialString(initialData, "PrintSettings." + reportName + ".Quality") ?? (Object)DBNull.Value;
                                    command.Parameters["duplex"].Value = GetInitialString(initialData, "PrintSettings." + reportName + ".Duplex") ?? (Object)DBNull.Value;
                                    command.Parameters["paperSource"].Value = GetInitialString(initialData, "PrintSettings." + reportName + ".PaperSource") ?? (Object)DBNull.Value;
                                    command.Parameters["fields"].Value = GetInitialString(initialData, "PrintSettings." + reportName + ".Fields");
                                    // One row per list entry; a name repeated in the list leads to
                                    // one execution per occurrence.
                                    command.ExecuteNonQuery();

                                    // A report that received a row from initialData is crossed off
                                    // the required list so it does not also get a default row.
                                    if (allPrintSettings.Contains(reportName))
                                    {
                                        allPrintSettings.Remove(reportName);
                                    }
                                }
                            }
                        }

                        // create missing defaults for the Missing reports
                        foreach (String reportName in allPrintSettings)
                        {
                            // Each report still in the required list gets a row with only its name
                            // set and every setting NULL; with AuditTrails as the list's one
                            // entry, initialData that omits AuditTrails still yields one
                            // AuditTrails row.
                            command.Parameters["reportName"].Value = "AuditTrails";
                            command.Parameters["printerName"].Value = DBNull.Value;
                            command.Parameters["paperSize"].Value = DBNull.Value;
                            command.Parameters["orientation"].Value = DBNull.Value;
                            command.Parameters["marginTop"].Value = DBNull.Value;
                            command.Parameters["marginBottom"].Value = DBNull.Value;
                            command.Parameters["marginLeft"].Value = DBNull.Value;
                            command.Parameters["marginRight"].Value = DBNull.Value;
                            command.Parameters["useColor"].Value = DBNull.Value;
                            command.Parameters["quality"].Value = DBNull.Value;
                            command.Parameters["duplex"].Value = DBNull.Value;
                            command.Parameters["paperSource"].Value = DBNull.Value;
                            command.Parameters["fields"].Value = DBNull.Value;
                            command.ExecuteNonQuery();
                        }
                    }
                }
                #endregion
            }

            // MUST wait until local database is completely loaded to get a valid ID
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString))
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandType = CommandType.Text;
                // Opened only after the first connection has been disposed, which the note above
                // depends on.
                connection.Open();

                if (connection.State == ConnectionState.Open)
                {
                    // The provider is asked for its ID only now, after the Settings and print rows
                    // were written and their connection closed.
                    DatabaseInstanceIDProvider.Current.GetID();

                    // Four fixed user types are seeded; TypeID is the compact identifier and
                    // TypeName the display text, and the two differ only for the two admin types.
                    command.CommandText = "INSERT INTO UserTypes (TypeID, TypeName) VALUES ('Operator', 'Operator')";
                    command.ExecuteNonQuery();

                    command.CommandText = "INSERT INTO UserTypes (TypeID, TypeName) VALUES ('Supervisor','Supervisor')";
                    command.ExecuteNonQuery();

                    command.CommandText = "INSERT INTO UserTypes (TypeID, TypeName) VALUES ('LocalAdmin','Local Administrator')";
                    command.ExecuteNonQuery();

                    command.CommandText = "INSERT INTO UserTypes (TypeID, TypeName) VALUES ('GlobalAdmin','Global Administrator')";
                    command.ExecuteNonQuery();
                }
            }

            // Set only when the method reaches its end; an exception from any insert leaves the
            // flag unchanged.
            _isEmptyDatabase = true;
        }


        /// <summary>
        /// Saves the remote database connection information to the local database.
        /// </summary>
        /// <param name="remoteDBKind">
        /// <strong>Remote</strong> : Indicates where the database exists
        /// </param>
        /// <param name="server">
        /// <strong>Remote</strong> : Server name, IP Address or Connecting String
        /// </param>
        /// <param name="dbName">
        /// <strong>Remote</strong> : Database name, services name
        /// </param>
        /// <param name="dbInstID">
        /// <strong>Remote</strong> : Database Instance ID.
        /// </param>
        /// <param name="instanceName">
        /// <strong>Remote</strong> : Database Instance Name.
        /// </param>
        public void SetRemoteDatabaseInstance(string remoteDBKind, string server, string dbName, Guid dbInstID, string instanceName)
        {
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                // When the settings checksum does not verify, nothing is deleted or updated and
                // the method returns without signalling the caller.
                if (connection.State == ConnectionState.Open && this.VerifySettingsCRC(connection))
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // Each table is cleared by its own statement outside any transaction, so
                        // an exception part way through leaves the earlier tables already emptied.
                        command.CommandText = "DELETE FROM Distributors";
                        command.ExecuteNonQuery();
                        // MinValue resets the in-memory sync time to the earliest possible value,
                        // alongside the 0 the UPDATE below writes to the matching LastSync column.
                        _lastSyncDistributors = DateTimeOffset.MinValue;
                    }
                    using (SQLiteCommand command2 = connection.CreateCommand())
                    {
                        command2.CommandType = CommandType.Text;
                        command2.CommandText = "DELETE FROM Fobs";
                        command2.ExecuteNonQuery();
                        _lastSyncFobs = DateTimeOffset.MinValue;
                    }
                    using (SQLiteCommand command2 = connection.CreateCommand())
                    {
                        command2.CommandType = CommandType.Text;
                        command2.CommandText = "DELETE FROM FobCategories";
                        command2.ExecuteNonQuery();
                        _lastSyncFobCategories = DateTimeOffset.MinValue;
                    }
                    using (SQLiteCommand command3 = connection.CreateCommand())
                    {
                        command3.CommandType = CommandType.Text;
                        // AuditTrailsTransient is emptied as well, but has no sync marker to
                        // reset.
                        command3.CommandText = "DELETE FROM AuditTrailsTransient";
                        command3.ExecuteNonQuery();
                    }
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // No WHERE clause, so every Settings row is updated; InsertInitialData
                        // writes a single row. IsolatedRestarts is reset to 0 together with the
                        // sync columns.
                        command.CommandText = @"UPDATE Settings SET InstanceID = @InstanceID
                                              , InstanceName = @InstanceName
                                              , RemoteDBServer = @RemoteDBServer
                                              , RemoteDBName = @RemoteDBName
                                              , RemoteDBKind = @RemoteDBKind
                                              , LastSyncFobs = 0
                                              , LastSyncFobCategories = 0
                                              , LastSyncDistributors = 0
                                              , IsolatedRestarts = 0";
                        command.Parameters.Add(new SQLiteParameter("InstanceID", DbType.Guid));
                        command.Parameters.Add(new SQLiteParameter("InstanceName", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("RemoteDBServer", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("RemoteDBName", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("RemoteDBKind", DbType.String));
                        command.Prepare();

                        // Values are filled after Prepare; InstanceID goes in as a DbType.Guid
                        // parameter here.
                        command.Parameters["InstanceID"].Value = dbInstID;
                        command.Parameters["InstanceName"].Value = instanceName;
                        command.Parameters["RemoteDBServer"].Value = server;
                        command.Parameters["RemoteDBName"].Value = dbName;
                        command.Parameters["RemoteDBKind"].Value = remoteDBKind;
                        command.ExecuteNonQuery();

                        // Fields change only after the UPDATE succeeds, keeping memory consistent
                        // with the stored row.
                        _remoteDBName = dbName;
                        _remoteDBInstanceName = instanceName;
                        _remoteDBServer = server;
                        _remoteDBKind = remoteDBKind;
                        _numberOfIsolatedRestartsAllowed = 0;

                        // The shared provider is switched to the new instance last, after the row
                        // and the fields hold the new values.
                        DatabaseInstanceIDProvider.Current.SetID(dbInstID);
                        DatabaseInstanceIDProvider.Current.SetInstanceName(instanceName);
                    }

                    // The checksum is recomputed once, after all deletes and the update, on the
                    // same connection that VerifySettingsCRC checked.
                    UpdateSettingsCRC(connection);
                }
            }
        }

        /// <summary>
        /// Saves the remote database connection information to the local database.<br/>
        /// </summary>
        /// <param name="instanceName">
        /// <strong>Remote</strong> : Database Instance Name.
        /// </param>
        public void UpdateRemoteDatabaseInstanceName(string instanceName)
        {
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString))
            {
                connection.Open();
                if (connection.State == ConnectionState.Open)
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // Only InstanceName changes; InstanceID and the remote server, name and
                        // kind columns keep their current values.
                        command.CommandText = @"UPDATE Settings SET InstanceName = @InstanceName";
                        command.Parameters.Add(new SQLiteParameter("InstanceName", DbType.String));
                        command.Prepare();

                        command.Parameters["InstanceName"].Value = instanceName;
                        command.ExecuteNonQuery();

                        // The field and the provider's name take the new value only after the
                        // UPDATE has executed.
                        _remoteDBInstanceName = instanceName;

                        DatabaseInstanceIDProvider.Current.SetInstanceName(instanceName);
                    }
                }
            }
        }

        /// <summary>
        /// Get the station settings.
        /// </summary>
        /// <param name="registrationNumber">
        /// <strong>Remote</strong> : the registration number
        /// </param>
        /// <returns>
        /// A station info that was stored in the local database
        /// </returns>
        public IStationInfo GetStationSettings(out string registrationNumber)
        {
            // Returns null and sets registrationNumber to null when the connection does not open,
            // Settings has no row, or any type check below fails.
            using (SQLiteConnection connection = new SQLiteConnection(this._connectionString))
            {
                connection.Open();
                if (connection.State == ConnectionState.Open)
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;

                        // Reads only station-related columns; remote-database and checksum columns
                        // are not part of this query.
                        command.CommandText = @"SELECT StationID
                                                 , StationName
                                                 , CradleLabel
                                                 , SoftwareLabel
                                                 , RegistrationNumber
                                                 , MachineID
                                                 , Unattended
                                                 , AutoPrint
                                                 , DisableDate
                                                 , Timezone
                                                 , LogLevel
                                                 , CradleLogLevel
                                                 , IsolatedRestarts
                                              FROM Settings";
                        command.Prepare();

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            // Only the first row is used; any further rows are ignored.
                            if (reader.Read())
                            {
                                // The builder is built only on full success, so partially read
                                // settings are discarded.
                                StationInfoBuilder stationInfo = new StationInfoBuilder();

                                // Each listed column must already hold the exact CLR type; a NULL
                                // arrives as DBNull, fails its check and leads to a null result.
                                // The flag, date, log-level and restart columns are left out
                                // because each one handles NULL itself below.
                                if ((reader["StationID"] is Guid) &&
                                    (reader["RegistrationNumber"] is String) &&
                                    (reader["StationName"] is String) &&
                                    (reader["CradleLabel"] is String) &&
                                    (reader["SoftwareLabel"] is String) &&
                                    (reader["MachineID"] is String) &&
                                    (reader["Timezone"] is String))
                                {
                                    // station id
                                    stationInfo.SetStationID((Guid)reader["StationID"]);

                                    // time zone
                                    string timezone = (String)reader["Timezone"];
                                    // Reverses the ToSerializedString form written by
                                    // InsertInitialData and UpdateStationSettings; a malformed
                                    // string makes FromSerializedString throw, and that exception
                                    // leaves the method.
                                    TimeZoneInfo stationTimeZone = TimeZoneInfo.FromSerializedString(timezone);
                                    stationInfo.SetTimezone(stationTimeZone);

                                    // station settings
                                    stationInfo.SetStationName((String)reader["StationName"]);
                                    stationInfo.SetCradleLabel((String)reader["CradleLabel"]);
                                    stationInfo.SetSoftwareLabel((String)reader["SoftwareLabel"]);
                                    stationInfo.SetMachineID((String)reader["MachineID"]);
                                    // NULL and 0 both give false; the '0' text written at insert
                                    // converts to 0 through Convert.ToInt32, so a freshly seeded
                                    // database reads both flags as false.
                                    stationInfo.SetExecuteUnattended(reader["Unattended"] is System.DBNull == false && Convert.ToInt32(reader["Unattended"]) != 0);
                                    stationInfo.SetAutoPrint(reader["AutoPrint"] is System.DBNull == false && Convert.ToInt32(reader["AutoPrint"]) != 0);
                                    // DisableDate is a whole number of seconds after the fixed UTC
                                    // epoch built below; NULL is treated as 0.
                                    Int32 disableDateSecondsSinceBase = (reader["DisableDate"] is System.DBNull) ? 0 : Convert.ToInt32(reader["DisableDate"]);

                                    // A positive count becomes a real date: 86400 is one day after
                                    // the epoch, then ConvertTime moves it to the station's zone
                                    // offset. Zero or less, including the 0 written by
                                    // InsertInitialData and UpdateRegistrationInformation, gives
                                    // DateTimeOffset.MaxValue.
                                    if (disableDateSecondsSinceBase > 0)
                                    {
                                        DateTimeOffset secondsEpoch = new DateTimeOffset(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);
                                        stationInfo.SetDisableDate(TimeZoneInfo.ConvertTime(secondsEpoch.AddSeconds(disableDateSecondsSinceBase), stationTimeZone));
                                    }
                                    else
                                    {
                                        stationInfo.SetDisableDate(DateTimeOffset.MaxValue);
                                    }

                                    // NULL log levels and restart counts read as 0.
                                    stationInfo.SetLogLevelOverride((reader["LogLevel"] is System.DBNull) ? 0 : Convert.ToInt32(reader["LogLevel"]));
                                    stationInfo.SetCradleLogLevelOverride((reader["CradleLogLevel"] is System.DBNull) ? 0 : Convert.ToInt32(reader["CradleLogLevel"]));
                                    stationInfo.SetIsolatedRestartsAllowed((reader["IsolatedRestarts"] is System.DBNull) ? 0 : Convert.ToInt32(reader["IsolatedRestarts"]));

                                    // The out value is assigned only on this success path, just
                                    // before the built result is returned.
                                    registrationNumber = (String)reader["RegistrationNumber"];
                                    return stationInfo.Build();
                                }
                            }
                        }
                    }
                }
            }

            // Every failure path reaches here, and the out parameter has to be assigned before
            // returning.
            registrationNumber = null;
            return null;
        }

        /// <summary>
        /// Persists the registration information.
        /// </summary>
        /// <param name="stationInfo">
        /// <strong>Remote</strong> : the station that was registered.
        /// </param>
        /// <param name="registrationNumber">
        /// <strong>Remote</strong> : the registration number given by the registration server.
        /// </param>
        public void UpdateRegistrationInformation(IStationInfo stationInfo, String registrationNumber)
        {
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();

                // If the connection does not open, nothing is written and UpdateSettingsCRC is not
                // called.
                if (connection.State == ConnectionState.Open)
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;

                        // Besides storing the identity fields, this resets IsolatedRestarts and
                        // DisableDate to 0, which GetStationSettings reads back as no restarts
                        // allowed and a DisableDate of DateTimeOffset.MaxValue; timezone, flags
                        // and log levels keep their values.
                        command.CommandText = @"UPDATE Settings SET StationID = @StationId
                                                             , StationName = @StationName
                                                             , CradleLabel = @CradleLabel
                                                             , SoftwareLabel = @SoftwareLabel
                                                             , RegistrationNumber = @RegistrationNumber
                                                             , MachineID = @MachineID
                                                             , IsolatedRestarts = 0
                                                             , DisableDate = 0";
                        command.Parameters.Add(new SQLiteParameter("StationId", DbType.Guid));
                        command.Parameters.Add(new SQLiteParameter("StationName", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("CradleLabel", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("SoftwareLabel", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("RegistrationNumber", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("MachineID", DbType.String));
                        command.Prepare();

                        // Values come straight from stationInfo, while the registration number is
                        // the separately passed argument.
                        command.Parameters["StationId"].Value = stationInfo.StationID;
                        command.Parameters["StationName"].Value = stationInfo.StationName;
                        command.Parameters["CradleLabel"].Value = stationInfo.CradleLabel;
                        command.Parameters["SoftwareLabel"].Value = stationInfo.SoftwareLabel;
                        command.Parameters["RegistrationNumber"].Value = registrationNumber;
                        command.Parameters["MachineID"].Value = stationInfo.MachineID;
                        command.ExecuteNonQuery();

                        // Keeps the in-memory restart allowance equal to the 0 just written to the
                        // row.
                        _numberOfIsolatedRestartsAllowed = 0;
                    }

                    // Refreshed after the update, on the same connection.
                    UpdateSettingsCRC(connection);
                }
            }
        }

        /// <summary>
        /// Updates the station settings.
        /// </summary>
        /// <param name="stationInfo">
        /// <strong>Remote</strong> : the station settings that was registered.
        /// </param>
        public void UpdateStationSettings(IStationInfo stationInfo)
        {
            using (SQLiteConnection connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();

                // As in SetRemoteDatabaseInstance, a failed checksum check skips the update and
                // the CRC refresh without signalling the caller.
                if (connection.State == ConnectionState.Open && this.VerifySettingsCRC(connection))
                {
                    using (SQLiteCommand command = connection.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        // Registration identity columns (StationID, CradleLabel, SoftwareLabel,
                        // MachineID, RegistrationNumber) are left alone; StationName is the only
                        // one of the station identity fields this update writes.
                        command.CommandText = @"UPDATE Settings SET Unattended = @Unattended
                                                              , AutoPrint = @AutoPrint
                                                              , DisableDate = @DisableDate
                                                              , StationName = @StationName
                                                              , Timezone = @Timezone
                                                              , LogLevel = @LogLevel
                                                              , CradleLogLevel = @CradleLogLevel
                                                              , IsolatedRestarts = @IsolatedRestartsAllowed";
                        command.Parameters.Add(new SQLiteParameter("Unattended", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("AutoPrint", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("DisableDate", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("StationName", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("Timezone", DbType.String));
                        command.Parameters.Add(new SQLiteParameter("LogLevel", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("CradleLogLevel", DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("IsolatedRestartsAllowed", DbType.Int32));
                        command.Prepare();

                        // Boolean flags go into Int32 parameters, and GetStationSettings reads any
                        // non-zero value back as true.
                        command.Parameters["Unattended"].Value = stationInfo.ExecuteUnattended;
                        command.Parameters["AutoPrint"].Value = stationInfo.AutoPrint;
                        // Converted through TimeProvider into the stored seconds count, which
                        // GetStationSettings adds back onto its fixed epoch.
                        command.Parameters["DisableDate"].Value = this.TimeProvider.ConvertToSeconds2KUTC(stationInfo.DisableDate);
                        command.Parameters["StationName"].Value = stationInfo.StationName;
                        // Uses the same serialized zone form as the initial insert, so
                        // FromSerializedString can read it back.
                        command.Parameters["Timezone"].Value = stationInfo.TimeZone.ToSerializedString();
                        command.Parameters["LogLevel"].Value = stationInfo.LogLevelOverride;
                        command.Parameters["CradleLogLevel"].Value = stationInfo.CradleLogLevelOverride;
                        command.Parameters["IsolatedRestartsAllowed"].Value = stationInfo.IsolatedRestartsAllowed;

                        command.ExecuteNonQuery();

                        // The in-memory allowance follows the stored value only after the update
                        // has executed.
                        _numberOfIsolatedRestartsAllowed = stationInfo.IsolatedRestartsAllowed;
                    }

                    UpdateSettingsCRC(connection);
                }
            }
        }
    }
}
