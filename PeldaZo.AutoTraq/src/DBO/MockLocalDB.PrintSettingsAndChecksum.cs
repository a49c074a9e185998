/*
 * Stores per-report print settings in the local SQLite database and keeps a checksum over the
 * single Settings row so that changes made outside these methods can be detected.
 * SetReportPrintSettings counts the rows for a report name, then updates or inserts on the same
 * connection. For the checksum, NotifyIsolatedStartup verifies the stored SettingsCRC, lowers or
 * zeroes the isolated-restart allowance, writes that allowance back, and only after a successful
 * check recomputes the CRC. Both checksum builders XOR together one SHA-256 hash per value, ending
 * with the first fixed drive's volume serial, so a stored CRC only matches on the same machine. A
 * separate interlocked counter hands out audit-trail sequence numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using System.Data.SQLite;
using System.Security.Cryptography;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// A cluster of functions that provides access to the database local to the AutoTraq software.
    /// </summary>
    internal partial class MockLocalDB
    {
        /// <summary>
        /// Upserts one report's print settings: a COUNT query decides between UPDATE and INSERT, so
        /// a report name maps to at most one row written through this method. Null properties are
        /// stored as SQL NULL rather than skipped, so an update also clears columns whose property
        /// is null. Nothing is written if the connection fails to reach the Open state.
        /// </summary>
        public void SetReportPrintSettings(string reportName, ReportPrintSettings reportPrintSettings)
        {
            // Declared outside the first command block because the second command reads it to
            // choose its statement.
            object rowsectionCountObj = null;
            using (var connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();
                if (connection.State == System.Data.ConnectionState.Open)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        command.CommandText = "SELECT COUNT(*) FROM PrintSettings WHERE ReportName = @ReportName";
                        command.Parameters.Add(new SQLiteParameter("ReportName", System.Data.DbType.String));

                        command.Prepare();
                        command.Parameters["ReportName"].Value = reportName;

                        // ExecuteScalar returns the COUNT value, normally a 64-bit integer, which
                        // Convert.ToInt32 handles below.
                        rowsectionCountObj = command.ExecuteScalar();
                    }

                    using (var command = connection.CreateCommand())
                    {
                        command.CommandType = System.Data.CommandType.Text;
                        // A null, DBNull or zero count selects INSERT. For example, a count of 1
                        // for "Invoice" selects UPDATE, and a count of 0 selects INSERT.
                        if (rowsectionCountObj != null && !(rowsectionCountObj is DBNull) && Convert.ToInt32(rowsectionCountObj) > 0)
                        {
                            command.CommandText =
@"UPDATE PrintSettings
                                                SET PrinterName = @PrinterName,
                                                    PaperSize = @PaperSize,
                                                    Orientation = @Orientation,
                                                    MarginTop = @MarginTop,
                                                    MarginBottom = @MarginBottom,
                                                    MarginLeft = @MarginLeft,
                                                    MarginRight = @MarginRight,
                                                    UseColor = @UseColor,
                                                    Quality = @Quality,
                                                    Duplex = @Duplex,
                                                    PaperSource = @PaperSource,
                                                    Fields = @Fields
                                                WHERE ReportName = @ReportName";
                        }
                        else
                        {
                            command.CommandText =
@"INSERT INTO PrintSettings 
                                                  (ReportName,
                                                   PrinterName,
                                                   PaperSize,
                                                   Orientation,
                                                   MarginTop,
                                                   MarginBottom,
                                                   MarginLeft,
                                                   MarginRight,
                                                   UseColor,
                                                   Quality,
                                                   Duplex,
                                                   PaperSource,                                                   
                                                   Fields)
                                               VALUES
                                                  (@ReportName,
                                                   @PrinterName,
                                                   @PaperSize,
                                                   @Orientation,
                                                   @MarginTop,
                                                   @MarginBottom,
                                                   @MarginLeft,
                                                   @MarginRight,
                                                   @UseColor,
                                                   @Quality,
                                                   @Duplex,
                                                   @PaperSource, 
                                                   @Fields)";
                        }
                        // Both statements use the same parameter names, so one set of parameters
                        // serves either branch. In the UPDATE, ReportName is used only in the
                        // WHERE clause.
                        command.Parameters.Add(new SQLiteParameter("ReportName", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("PrinterName", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("PaperSize", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("Orientation", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("MarginTop", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("MarginBottom", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("MarginLeft", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("MarginRight", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("UseColor", System.Data.DbType.Int32));
                        command.Parameters.Add(new SQLiteParameter("Quality", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("Duplex", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("PaperSource", System.Data.DbType.String));
                        command.Parameters.Add(new SQLiteParameter("Fields", System.Data.DbType.String));

                        // Parameters are declared and the command is prepared before any values
                        // are assigned, the same order the COUNT query uses.
                        command.Prepare();
                        command.Parameters["ReportName"].Value = reportName;
                        command.Parameters["PrinterName"].Value = reportPrintSettings.PrinterName == null ? System.DBNull.Value : reportPrintSettings.PrinterName;
                        command.Parameters["PaperSize"].Value = reportPrintSettings.PaperSize == null ? System.DBNull.Value : reportPrintSettings.PaperSize;
                        // The nullable flag becomes text: true gives "LANDSCAPE", false gives
                        // "PORTRAIT", and no value gives NULL.
                        if (reportPrintSettings.IsLandscape != null)
                            command.Parameters["Orientation"].Value = reportPrintSettings.IsLandscape.Value ? "LANDSCAPE" : "PORTRAIT";
                        else
                            command.Parameters["Orientation"].Value = System.DBNull.Value;
                        // Margins are bound to String-typed parameters whatever their property
                        // type, and only a null margin becomes SQL NULL.
                        command.Parameters["MarginTop"].Value = reportPrintSettings.MarginTop != null ? reportPrintSettings.MarginTop : System.DBNull.Value;
                        command.Parameters["MarginBottom"].Value = reportPrintSettings.MarginBottom != null ? reportPrintSettings.MarginBottom : System.DBNull.Value;
                        command.Parameters["MarginLeft"].Value = reportPrintSettings.MarginLeft != null ? reportPrintSettings.MarginLeft : System.DBNull.Value;
                        command.Parameters["MarginRight"].Value = reportPrintSettings.MarginRight != null ? reportPrintSettings.MarginRight : System.DBNull.Value;
                        // A nullable boolean is stored as an integer: true is 1, false is 0, no
                        // value is NULL.
                        command.Parameters["UseColor"].Value = reportPrintSettings.UseColor == null ? System.DBNull.Value : (reportPrintSettings.UseColor.Value ? 1 : 0);
                        command.Parameters["Quality"].Value = reportPrintSettings.Quality == null ? System.DBNull.Value : reportPrintSettings.Quality;
                        command.Parameters["Duplex"].Value = reportPrintSettings.Duplex == null ? System.DBNull.Value : reportPrintSettings.Duplex;
                        command.Parameters["PaperSource"].Value = reportPrintSettings.PaperSource == null ? System.DBNull.Value : reportPrintSettings.PaperSource;
                        // Fields is stored as one comma-joined string; for example
                        // ["Date","Total"] becomes "Date,Total", and an empty list is stored as
                        // NULL instead of an empty string.
                        command.Parameters["Fields"].Value = reportPrintSettings.Fields.Count <= 0 ? System.DBNull.Value : string.Join(",", reportPrintSettings.Fields);

                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Called on an isolated start to spend one of the allowed restarts. A valid checksum
        /// lowers the in-memory allowance by one, down to zero. An invalid checksum forfeits the
        /// whole allowance. The result is persisted either way.
        /// </summary>
        public void NotifyIsolatedStartup()
        {
            using (var connection = new SQLiteConnection(_connectionString))
            {
                connection.Open();

                bool wasCorrect = false;
                // Verification runs before the counter changes, because VerifySettingsCRC requires
                // the stored IsolatedRestarts to equal the current in-memory value.
                if (VerifySettingsCRC(connection))
                {
                    wasCorrect = true;
                    // The decrement stops at zero, so the allowance never goes negative. For
                    // example, 3 becomes 2, and 0 stays 0.
                    if (_numberOfIsolatedRestartsAllowed > 0)
                        _numberOfIsolatedRestartsAllowed--;
                }
                else
                {
                    // A failed check zeroes the allowance, and the stored CRC is left unchanged
                    // below, so later checks keep failing until the CRC is rewritten elsewhere.
                    _numberOfIsolatedRestartsAllowed = 0;
                }

                using (var command = connection.CreateCommand())
                {
                    command.CommandType = System.Data.CommandType.Text;
                    // The statement has no WHERE clause, so it updates every row of Settings,
                    // which is expected to hold one.
                    command.CommandText = "UPDATE Settings SET IsolatedRestarts = @IsolatedRestarts";
                    command.Parameters.Add(new SQLiteParameter("IsolatedRestarts", System.Data.DbType.Int32));

                    command.Prepare();
                    command.Parameters["IsolatedRestarts"].Value = _numberOfIsolatedRestartsAllowed;
                    command.ExecuteNonQuery();
                }

                // The new count must already be stored before the CRC is recomputed.
                // UpdateSettingsCRC returns without writing when the stored IsolatedRestarts
                // differs from the in-memory value, and ComputeSettingsCRC hashes the in-memory
                // value.
                if (wasCorrect) // recompute
                    UpdateSettingsCRC(connection);
            }
        }

        /// <summary>
        /// Returns true only when the first Settings row matches the in-memory database version,
        /// remote database kind, server, name and restart count, and its stored SettingsCRC equals
        /// a freshly computed one. A mismatch or an empty table returns false without logging. Any
        /// exception, such as casting a NULL column to string or Guid, is logged and also returns
        /// false.
        /// </summary>
        private bool VerifySettingsCRC(SQLiteConnection connection)
        {
            Guid stationId = Guid.Empty;
            Guid instanceId = Guid.Empty;
            int disabledate = 0;
            int isolatedRestarts = 0;
            string cradleLabel = null;
            string machineId = null;
            string software = null;
            string regnum = null;
            string timezone = null;

            try
            {

                // Reopens a connection that the caller passed in closed or broken, so this method
                // can also be used on its own.
                if (connection.State == System.Data.ConnectionState.Broken || connection.State == System.Data.ConnectionState.Closed)
                    connection.Open();

                using (var command = connection.CreateCommand())
                {

                    command.CommandType = System.Data.CommandType.Text;
                    command.CommandText =
@"SELECT DBVersion
                                         , InstanceID
                                         , InstanceName
                                         , StationID
                                         , CradleLabel
                                         , MachineID
                                         , SoftwareLabel
                                         , RegistrationNumber
                                         , DisableDate
                                         , Timezone
                                         , RemoteDBKind                                                          
                                         , RemoteDBServer
                                         , RemoteDBName
                                         , IsolatedRestarts
                                         , SettingsCRC
                                FROM Settings";

                    command.Prepare();

                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first row is examined; with no row, control falls through to
                        // the final false.
                        if (reader.Read()) // expect one row
                        {
                            // Column 0 is DBVersion. It must equal the current version, so a
                            // database written under another version fails the check.
                            if (Convert.ToInt32(reader[0]) != _currentDBVersion) //DBVersion
                                return false;

                            // A direct cast is used, so a NULL value here throws and is handled by
                            // the catch as a failed verification.
                            if ((string)reader["RemoteDBServer"] != _remoteDBServer)
                                return false;

                            if ((string)reader["RemoteDBName"] != _remoteDBName)
                                return false;

                            if ((string)reader["RemoteDBKind"] != _remoteDBKind)
                                return false;

                            // InstanceID is cast without a NULL check, so a NULL value also lands
                            // in the catch.
                            instanceId = (Guid) reader["InstanceID"];

                            // A NULL StationID leaves Guid.Empty, which is then hashed like any
                            // other GUID.
                            if (!(reader["StationID"] is DBNull))
                                stationId = (Guid)reader["StationID"];

                            cradleLabel = !(reader["CradleLabel"] is DBNull) ? (string)reader["CradleLabel"] : null;
                            machineId = !(reader["MachineID"] is DBNull) ? (string)reader["MachineID"] : null;
                            software = !(reader["SoftwareLabel"] is DBNull) ? (string)reader["SoftwareLabel"] : null;
                            regnum = !(reader["RegistrationNumber"] is DBNull) ? (string)reader["RegistrationNumber"] : null;

                            // A NULL DisableDate is hashed as 0, so NULL and a stored 0 give the
                            // same checksum.
                            disabledate = !(reader["DisableDate"] is DBNull) ? Convert.ToInt32(reader["DisableDate"]) : 0;
                            isolatedRestarts = !(reader["IsolatedRestarts"] is DBNull) ? Convert.ToInt32(reader["IsolatedRestarts"]) : 0;
                            // The stored count must equal the in-memory allowance, so a row whose
                            // counter was changed without this object fails before the hash is
                            // computed.
                            if (isolatedRestarts != _numberOfIsolatedRestartsAllowed)
                                 return false;

                            // A NULL timezone becomes an empty string, unlike the other text
                            // columns, which stay null.
                            timezone = !(reader["Timezone"] is DBNull) ? (string)reader["Timezone"] : string.Empty;

                            string settingsCRC = (string) reader["SettingsCRC"];

                            // The 32-byte hash is compared as its 44-character Base64 text, which
                            // is the same form UpdateSettingsCRC stores.
                            byte[] crcBytes = ComputeSettingsCRC(instanceId, stationId, cradleLabel, software, regnum, machineId, disabledate, timezone);
                            string crc = Convert.ToBase64String(crcBytes);
                            if (crc == settingsCRC)
                                return true;
                        }
                    }
                }
            }
            catch
            {
                // Only exceptions are logged; plain mismatches return false without a log entry.
                LogFailure("Settings CRC failed verification!");
            }
            return false;
        }

        /// <summary>
        /// Rewrites SettingsCRC from the current Settings row and in-memory values. If the database
        /// version, instance name, remote kind, server, name or restart count differs from this
        /// object's values, it returns without writing, so the old CRC stays in place. If the table
        /// is empty, default values are hashed, but the UPDATE has no row to change.
        /// </summary>
        private void UpdateSettingsCRC(SQLiteConnection connection)
        {
            Guid stationId = Guid.Empty;
            Guid instanceId = Guid.Empty;
            int disabledate = 0;
            int isolatedRestarts = 0;
            string cradleLabel = null;
            string machineId = null;
            string softwareLabel = null;
            string regnum = null;
            string timezone = null;            

            using (var command = connection.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                // SettingsCRC is not read here, because it is about to be replaced.
                command.CommandText =
@"SELECT DBVersion
                                         , InstanceID
                                         , InstanceName
                                         , StationID
                                         , CradleLabel
                                         , MachineID
                                         , SoftwareLabel
                                         , RegistrationNumber
                                         , DisableDate
                                         , Timezone
                                         , RemoteDBKind                                                          
                                         , RemoteDBServer
                                         , RemoteDBName
                                         , IsolatedRestarts
                                FROM Settings";

                command.Prepare();

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read()) // expect one row
                    {
                        if (Convert.ToInt32(reader[0]) != _currentDBVersion) //DBVersion
                            return;
                        
                        // InstanceName is compared here as an extra condition for writing;
                        // VerifySettingsCRC does not compare it.
                        if ((string)reader["InstanceName"] != _remoteDBInstanceName)
                            return;

                        if ((string)reader["RemoteDBServer"] != _remoteDBServer)
                            return;

                        if ((string)reader["RemoteDBName"] != _remoteDBName)
                            return;

                        if ((string)reader["RemoteDBKind"] != _remoteDBKind)
                            return;

                        instanceId = (Guid)reader["InstanceID"];

                        if (!(reader["StationID"] is DBNull))
                            stationId = (Guid)reader["StationID"];

                        cradleLabel = !(reader["CradleLabel"] is DBNull) ? (string)reader["CradleLabel"] : null;
                        machineId = !(reader["MachineID"] is DBNull) ? (string)reader["MachineID"] : null;
                        softwareLabel = !(reader["SoftwareLabel"] is DBNull) ? (string)reader["SoftwareLabel"] : null;
                        regnum = !(reader["RegistrationNumber"] is DBNull) ? (string)reader["RegistrationNumber"] : null;

                        disabledate = !(reader["DisableDate"] is DBNull) ? Convert.ToInt32(reader["DisableDate"]) : 0;
                        isolatedRestarts = !(reader["IsolatedRestarts"] is DBNull) ? Convert.ToInt32(reader["IsolatedRestarts"]) : 0;
                        // The same counter check as in verification. NotifyIsolatedStartup stores
                        // the new count first so that this check passes.
                        if (isolatedRestarts != _numberOfIsolatedRestartsAllowed)
                            return;

                        // Empty string for a NULL timezone, matching VerifySettingsCRC so both
                        // compute the same hash from the same row.
                        timezone = !(reader["Timezone"] is DBNull) ? (string)reader["Timezone"] : string.Empty;
                    }
                }
            }

            using (var command = connection.CreateCommand())
            {
                command.CommandType = System.Data.CommandType.Text;
                // The statement has no WHERE clause and writes the CRC to every Settings row.
                command.CommandText = "UPDATE Settings SET SettingsCRC = @SettingsCRC";
                command.Parameters.Add(new SQLiteParameter("SettingsCRC", System.Data.DbType.String));

                command.Prepare();

                byte[] crcBytes = ComputeSettingsCRC(instanceId, stationId, cradleLabel, softwareLabel, regnum, machineId, disabledate, timezone);
                string crc = Convert.ToBase64String(crcBytes);
                command.Parameters["SettingsCRC"].Value = crc;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds a checksum from a dictionary of settings keyed as "Settings.&lt;column&gt;", with
        /// the version passed in instead of taken from fields. It uses the same XOR-of-SHA-256
        /// scheme as ComputeSettingsCRC, but the timezone is hashed as a serialized TimeZoneInfo
        /// and the restart count comes from the dictionary.
        /// </summary>
        private byte[] ComputeOldSettingsCRC(int oldVersion, Dictionary<string, object> oldSettings)
        {
            SHA256 sha256Managed = SHA256.Create();
            byte[] settingsHash = null;

            byte[] intBytes = BitConverter.GetBytes(oldVersion);
            // The first hash becomes the accumulator itself. Each later ComputeHash call returns a
            // new 32-byte array, so the accumulator is not overwritten.
            byte[] hash = sha256Managed.ComputeHash(intBytes);
            settingsHash = hash;

            intBytes = Encoding.UTF8.GetBytes(GetInitialString(oldSettings, "Settings.RemoteDBKind"));
            hash = sha256Managed.ComputeHash(intBytes);
            // Each value's hash is folded in byte by byte with XOR; for example 0x5A ^ 0x3C gives
            // 0x66. Because XOR is order-independent, the order of the blocks does not change the
            // result.
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(GetInitialString(oldSettings, "Settings.RemoteDBServer"));
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(GetInitialString(oldSettings, "Settings.RemoteDBName"));
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);            

            Guid instanceID = GetInitialGuid(oldSettings, "Settings.InstanceID");
            intBytes = instanceID.ToByteArray();
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = GetInitialGuid(oldSettings, "Settings.StationID").ToByteArray();
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);            

            // Missing labels are hashed as the empty string, so an absent CradleLabel and an empty
            // one give the same contribution.
            intBytes = Encoding.UTF8.GetBytes(GetInitialString(oldSettings, "Settings.CradleLabel") ?? "");
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(GetInitialString(oldSettings, "Settings.SoftwareLabel") ?? "");
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(GetInitialString(oldSettings, "Settings.RegistrationNumber") ?? "");
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(GetInitialString(oldSettings, "Settings.MachineID") ?? "");
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = BitConverter.GetBytes(GetInitialNumber(oldSettings, "Settings.DisableDate"));
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            // Uses the local time zone unless the dictionary holds a TimeZoneInfo under
            // "Settings.Timezone"; a value of any other type is ignored.
            var timezone = TimeZoneInfo.Local;
            if (oldSettings.ContainsKey("Settings.Timezone") && oldSettings["Settings.Timezone"] is TimeZoneInfo)
                timezone = (TimeZoneInfo)oldSettings["Settings.Timezone"];
            intBytes = Encoding.UTF8.GetBytes(timezone.ToSerializedString());
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = BitConverter.GetBytes(GetInitialNumber(oldSettings, "Settings.IsolatedRestarts"));
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            // The drive serial ties this checksum to the current machine, as in
            // ComputeSettingsCRC.
            intBytes = Encoding.UTF8.GetBytes(GetFirstDiskVolumeLabel());
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            return settingsHash;
        }

        /// <summary>
        /// Produces the 32-byte value stored as SettingsCRC. It combines the given row values with
        /// the in-memory version, remote database kind, server and name, and the current restart
        /// allowance. Each value is hashed separately with SHA-256 and XORed in, followed by the
        /// first fixed drive's serial. Any change to one input, or running on another machine,
        /// changes the result.
        /// </summary>
        private byte[] ComputeSettingsCRC(Guid instanceId,
                                          Guid stationId,
                                          string cradleLabel,
                                          string softwareLabel,
                                          string registrationNumber,
                                          string machineId,
                                          int disabledate,
                                          string timezone)
        {            
            SHA256 sha256Managed = SHA256.Create();
            byte[] settingsHash = null;

            // BitConverter yields the 4 bytes of the int in machine byte order, so the hash
            // depends on that order.
            byte[] intBytes = BitConverter.GetBytes(_dbVersion);
            byte[] hash = sha256Managed.ComputeHash(intBytes);
            settingsHash = hash;
         
            // Remote database settings come from fields, not from the row. A row pointing at
            // another remote database therefore produces a different CRC.
            intBytes = Encoding.UTF8.GetBytes(_remoteDBKind);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(_remoteDBServer);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(_remoteDBName);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);            

            intBytes = instanceId.ToByteArray();
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            // An unset StationID is hashed as the 16 zero bytes of Guid.Empty.
            intBytes = stationId.ToByteArray();
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);            

            intBytes = Encoding.UTF8.GetBytes(cradleLabel);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(softwareLabel);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(registrationNumber);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(machineId);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            // DisableDate is hashed as a 4-byte int, with NULL already mapped to 0 by the callers.
            intBytes = BitConverter.GetBytes(disabledate);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            intBytes = Encoding.UTF8.GetBytes(timezone);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            // The restart count is taken from the field, not the row, so the value at call time
            // matters. NotifyIsolatedStartup decrements before recomputing, so the new CRC
            // reflects the lowered allowance.
            intBytes = BitConverter.GetBytes(_numberOfIsolatedRestartsAllowed);
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            // The drive serial is looked up on every call, so changing or reordering fixed drives
            // invalidates stored CRCs.
            intBytes = Encoding.UTF8.GetBytes(GetFirstDiskVolumeLabel());
            hash = sha256Managed.ComputeHash(intBytes);
            for (int i = 0; i < hash.Length; ++i)
                settingsHash[i] = (byte)(settingsHash[i] ^ hash[i]);

            return settingsHash;
        }

        /// <summary>
        /// Returns the volume serial number of the first ready fixed drive, sorted by drive name,
        /// as 8 uppercase hex digits. It returns an empty string if no such drive answers.
        /// </summary>
        public static string GetFirstDiskVolumeLabel()
        {
            var drivesInfo = DriveInfo.GetDrives();
            uint serialNum;
            uint serialNumLength;
            uint flags;
            StringBuilder volumename = new StringBuilder(256);
            StringBuilder fsname = new StringBuilder(256);
            // Sorting by Name makes the choice deterministic; for example "C:\" is tried before
            // "D:\". Drives that are not ready or not fixed are skipped.
            var firstdrives = from drive in drivesInfo orderby drive.Name 
                              where drive.DriveType == DriveType.Fixed && drive.IsReady
                              select drive;
            foreach (var drive in firstdrives)
            {
                // Buffer sizes are passed as capacity minus one, which is 255 for these
                // 256-character builders. Only the serial number is used; the volume and
                // file-system names are discarded.
                bool retval = GetVolumeInformation(drive.Name, volumename, (uint)volumename.Capacity - 1, out serialNum, 
                    out serialNumLength, out flags, fsname, (uint)fsname.Capacity - 1);
                // The first drive whose query succeeds wins; a failing drive falls through to the
                // next one. The "X8" format pads to eight digits, so 255 becomes "000000FF".
                if (retval == true)
                    return serialNum.ToString("X8");
            }
            // With no usable drive, the empty string is hashed, so the checksum still computes but
            // no longer depends on a disk.
            return string.Empty;
        }

        /// <summary>
        /// Hands out the next audit-trail sequence number. The increment is atomic, so concurrent
        /// callers each receive a distinct value; for example, a counter at 41 returns 42.
        /// </summary>
        public long NotifyAuditTrailsPreprocessedEvent()
        {
            return Interlocked.Increment(ref _lastAuditTrailsSequenceID);
        }
    }
}
