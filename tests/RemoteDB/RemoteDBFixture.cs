/*
 * Builds the shared setup for tests in the "RemoteDB" collection. The constructor registers the
 * factories, installs a local database kept in a new temporary folder as the MockLocalDB
 * singleton, fixes the database instance ID and connects the remote database, in that order. xUnit
 * creates one fixture for the whole collection, so every test in it shares this state. Sql opens
 * its own administrator connection on each call, apart from MockDB. Dispose releases pooled SQLite
 * connections before it deletes the folder.
 */
using System;
using System.IO;
using System.Reflection;
using MySqlConnector;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.DBO.Factories;
using PeldaZo.DBO.Time;
using PeldaZo.Fobs.DBO;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.RemoteDB
{
    /// <summary>
    /// The remote database of kind "MySQL" on the MariaDB that scripts/mariadb.sh runs (port
    /// MARIADB_PORT, default 33306), the factories Program.RegisterFactories registers, and the
    /// station's local database (MockLocalDB.Instance) on a file in a temporary folder.
    /// </summary>
    public sealed class RemoteDBFixture : IDisposable
    {
        internal static readonly string Server = "127.0.0.1:" + (Environment.GetEnvironmentVariable("MARIADB_PORT") ?? "33306");
        /// <summary>
        /// Sql reaches the server through this socket file, not through Server's port.
        /// </summary>
        private static readonly string Socket = Path.Combine(Environment.GetEnvironmentVariable("MARIADB_DIR") ?? "/tmp/autotraq-mariadb", "mysqld.sock");
        /// <summary>
        /// A new GUID in "N" format (32 hex digits, no hyphens) gives each fixture its own folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "remotedb-" + Guid.NewGuid().ToString("N"));

        public RemoteDBFixture()
        {
            RegisterFactories();

            var localDB = new MockLocalDB(Path.Combine(_folder, "LocalDB.s3db"));
            // Sets the private static field by reflection, so that MockLocalDB.Instance returns
            // this database; the assertion two lines below checks it.
            typeof(MockLocalDB).GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, localDB);
            // HasFlag passes whenever InitSuccess is set, even if other result flags are set with
            // it.
            Assert.True(localDB.Initialize().HasFlag(MockLocalDB.DatabaseInitResult.InitSuccess));
            Assert.Same(localDB, MockLocalDB.Instance);

            // The ID is 00000001-0000-0000-0000-000000000000, set before the remote database is
            // initialized.
            DatabaseInstanceIDProvider.Current.SetID(new Guid(1, 0, 0, new byte[8]));
            Assert.True(MockDB.Initialize("MySQL", Server, "AutoTraq"));
        }

        /// <summary>
        /// What Program.RegisterFactories registers, with the basic clock in place of the station's
        /// (which reads the station settings).
        /// </summary>
        internal static void RegisterFactories()
        {
            Repository.RegisterFactory(BasicTimeProvider.Instance);
            Repository.RegisterFactory(DefaultFobTypeFactory.Instance);
            Repository.RegisterFactory(DefaultFobConstraintsModeFactory.Instance);
            Repository.RegisterFactory(DefaultFobSettingsTemplateFactory.Instance);
            Repository.RegisterFactory(DistributorFactory.Instance);
            Repository.RegisterFactory(UserFactory.Instance);
            Repository.RegisterFactory(FobFactory.Instance);
            Repository.RegisterFactory(LockFactory.Instance);
            Repository.RegisterFactory(AuditTrailFactory.Instance);
            Repository.RegisterFactory(FobCategoryFactory.Instance);
            Repository.RegisterFactory(DefaultAutoTraqFobSettingsFactory.Instance);
        }

        /// <summary>
        /// Runs a statement as the server's administrator (for looking behind the procedures).
        /// </summary>
        internal static object Sql(string sql, params object[] values)
        {
            // Logs in as root over the Unix socket, apart from MockDB's connection, so statements
            // can read tables behind the procedures.
            var builder = new MySqlConnectionStringBuilder { Server = Socket, ConnectionProtocol = MySqlConnectionProtocol.UnixSocket, UserID = "root", Database = "AutoTraq" };
            using (var connection = new MySqlConnection(builder.ConnectionString))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    // Parameters are named p0, p1, … in the order given, so the statement refers
                    // to them as @p0, @p1.
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                // Returns the first column of the first row, or null when the statement returns no
                // rows.
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // Pooled connections could keep the local database file open and make the delete below
            // fail.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }
    }

    /// <summary>
    /// Tests in this collection run one at a time, not alongside other collections, because they
    /// share the fixture's databases and singletons.
    /// </summary>
    [CollectionDefinition("RemoteDB", DisableParallelization = true)]
    public class RemoteDBCollection : ICollectionFixture<RemoteDBFixture>
    {
    }
}
