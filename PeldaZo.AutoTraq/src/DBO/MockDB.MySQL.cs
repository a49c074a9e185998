using System;
using System.Collections.Generic;
using System.Data;
using MySqlConnector;

namespace PeldaZo.AutoTraq.DBO
{
    /// <summary>
    /// The remote database kind "MySQL" (MySQL or MariaDB through MySqlConnector): the connection
    /// and the counterparts of the static SQL Server tests. The server is "host" or "host:port".
    /// </summary>
    internal partial class MockDB
    {
        private static MySqlConnection CreateMySqlConnection(string serverName, string dbName, uint connectTimeout, bool pooling)
        {
            var connectionStringBuilder = new MySqlConnectionStringBuilder();
            connectionStringBuilder.ApplicationName = "PeldaZo.AutoTraq";
            string[] hostAndPort = (serverName ?? "").Split(':');
            connectionStringBuilder.Server = hostAndPort[0];
            if (hostAndPort.Length > 1)
            {
                connectionStringBuilder.Port = uint.Parse(hostAndPort[1]);
            }
            connectionStringBuilder.UserID = "TT_AutoTraq_User";
            connectionStringBuilder.Password = "DB_PASSWORD_PLACEHOLDER";
            if (dbName != null)
            {
                connectionStringBuilder.Database = dbName;
            }
            connectionStringBuilder.ConnectionTimeout = connectTimeout;
            connectionStringBuilder.PersistSecurityInfo = false;
            connectionStringBuilder.Pooling = pooling;
            return new MySqlConnection(connectionStringBuilder.ConnectionString);
        }

        /// <summary>
        /// The names of the databases the login can see; those read before a failure are kept.
        /// </summary>
        public static IList<String> AttemptGetDatabaseNamesMySQL(string serverName)
        {
            IList<String> names = new List<String>();
            try
            {
                using (var connection = CreateMySqlConnection(serverName, null, 3, false))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = "SHOW DATABASES";
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                names.Add(reader.GetString(0));
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return names;
        }

        /// <summary>
        /// An open connection to the database when its schema's major version is the expected one,
        /// else null (after the version dialog when asked for).
        /// </summary>
        public static IDbConnection AttemptConnectAndVerifyStructueMySQL(string serverName, string dbName, bool displayVersionWarnings)
        {
            MySqlConnection connection = null;
            try
            {
                connection = CreateMySqlConnection(serverName, dbName, 5, false);
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT DBVersion FROM TT_AT_GlobalSettings";
                    var version = new Version((string)command.ExecuteScalar());
                    if (version.Major == DatabaseInstanceIDProvider.CurrentDatabaseVersion.Major)
                    {
                        return connection;
                    }
                    if (displayVersionWarnings)
                    {
                        Dialogs.DBVersionDifferencesDialog.ShowNotification(version, DatabaseInstanceIDProvider.CurrentDatabaseVersion, dbName, null, true, null);
                    }
                }
            }
            catch
            {
            }
            if (connection != null)
            {
                connection.Close();
            }
            return null;
        }
    }
}
