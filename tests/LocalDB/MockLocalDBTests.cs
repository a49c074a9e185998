/*
 * Exercises the local SQLite database class on a real file in a temporary folder. It covers
 * creation and reopening, the checksum, structure and version checks at start-up, and the schema
 * upgrade. It also covers the queue of audit trails awaiting upload, station and registration
 * settings, report print settings, and resync of distributors, fob categories and fobs. Tests open
 * the database through Open, which asserts the exact initialization flags. They tamper with or
 * inspect the file through Execute and Rows, which use their own connections. Dispose clears the
 * SQLite connection pools before deleting the folder so that pooled connections do not keep the
 * file in use.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.Cradle.AuditTrails;
using PeldaZo.DBO;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Time;
using PeldaZo.Fobs.DBO;
using Xunit;
using FobFactory = PeldaZo.AutoTraq.DBO.FobFactory;
using DistributorFactory = PeldaZo.AutoTraq.DBO.DistributorFactory;
using AuditTrailFactory = PeldaZo.AutoTraq.DBO.AuditTrailFactory;
using LockFactory = PeldaZo.AutoTraq.DBO.LockFactory;
using FobCategoryFactory = PeldaZo.AutoTraq.DBO.FobCategoryFactory;
using InitResult = PeldaZo.AutoTraq.DBO.MockLocalDB.DatabaseInitResult;

namespace PeldaZo.AutoTraq.Tests.LocalDB
{
    /// <summary>
    /// The local database through MockLocalDB on a file in a temporary folder.
    /// </summary>
    public class MockLocalDBTests : IDisposable
    {
        /// <summary>
        /// The folder name is unique to each class instance, and xUnit creates one instance per
        /// test, so tests never share a database file.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "localdb-" + Guid.NewGuid().ToString("N"));
        private readonly string _file;

        public MockLocalDBTests()
        {
            // The v3 subfolder does not exist yet. The first Initialize creates it together with
            // the file, and reports that with the CreatedNew flag.
            _file = Path.Combine(_folder, "v3", "LocalDB.s3db");
            RemoteDB.RemoteDBFixture.RegisterFactories();
        }

        public void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            // The check is needed because the folder is created by Initialize, not by this class,
            // so it is absent if a test fails before opening the database.
            if (Directory.Exists(_folder))
            {
                Directory.Delete(_folder, true);
            }
        }

        /// <summary>
        /// Each call builds a new MockLocalDB on the same file, so a second Open reads back what
        /// was written rather than in-memory state. The expected flags are compared as a whole, so
        /// any extra or missing flag fails the test.
        /// </summary>
        private MockLocalDB Open(InitResult expected)
        {
            var db = new MockLocalDB(_file);
            Assert.Equal(expected, db.Initialize());
            return db;
        }

        private void Execute(string sql, params object[] values)
        {
            using (var connection = new SQLiteConnection("Data Source=" + _file + ";Version=3;"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("p" + i, values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Builds station info with fixed values that StationSettingsAndRegistrationRoundTrip
        /// compares after reopening. Only the station ID and the isolated-restart count vary
        /// between calls.
        /// </summary>
        private static IStationInfo Station(Guid id, int isolatedRestarts)
        {
            var builder = new StationInfoBuilder();
            builder.SetStationID(id);
            builder.SetStationName("Dock 4");
            builder.SetCradleLabel("CR-0042");
            builder.SetSoftwareLabel("SW-7");
            builder.SetMachineID("M-0042");
            builder.SetTimezone(TimeZoneInfo.Utc);
            builder.SetAutoPrint(true);
            builder.SetExecuteUnattended(true);
            builder.SetDisableDate(new DateTimeOffset(2031, 5, 6, 7, 0, 0, TimeSpan.Zero));
            builder.SetLogLevelOverride(5);
            builder.SetCradleLogLevelOverride(4);
            builder.SetIsolatedRestartsAllowed(isolatedRestarts);
            return builder.Build();
        }

        private static IDistributor Distributor(int id, string name)
        {
            return DistributorFactory.Instance.CreateDistributor(id, name);
        }

        [Fact]
        public void FreshFileInitializesAndReopensWithItsSettings()
        {
            // A new file reports InitSuccess together with CreatedNew. It starts at schema version
            // 36 with an empty remote database kind, and already holds print settings for
            // AuditTrails.
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            Assert.Equal(36, db.DBVersion);
            Assert.Equal("", db.RemoteDBKind);
            Assert.NotNull(db.GetReportPrintSettings("AuditTrails"));

            db.SetRemoteDatabaseInstance("MySQL", "127.0.0.1", "AutoTraq", new Guid(1, 0, 0, new byte[8]), "Main");

            // A plain InitSuccess without CreatedNew shows that the file was kept, and the remote
            // database settings written above are read back.
            var again = Open(InitResult.InitSuccess);
            Assert.Equal(new[] { "MySQL", "127.0.0.1", "AutoTraq" }, new[] { again.RemoteDBKind, again.RemoteDBServer, again.RemoteDBName });
            Assert.Equal(36, again.DBVersion);
        }

        [Theory]
        [InlineData("UPDATE Settings SET RegistrationNumber = 'R-2'")]
        [InlineData("UPDATE Settings SET RemoteDBServer = 'elsewhere'")]
        [InlineData("UPDATE Settings SET IsolatedRestarts = 9")]
        public void ChangedSettingsRowFailsChecksumAndResetsTheCache(string change)
        {
            // Each theory case edits one column of the Settings row directly, so the stored
            // checksum no longer matches it.
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            db.SetRemoteDatabaseInstance("MySQL", "127.0.0.1", "AutoTraq", Guid.NewGuid(), "Main");
            db.ResyncDistributors(new[] { Distributor(7, "Seven") });

            Execute(change);

            // A failed checksum still initializes but resets the cache. The distributor synced
            // above is gone and the remote database kind is empty again.
            var reset = Open(InitResult.InitSuccess | InitResult.FailedCRC);
            Assert.Empty(reset.GetDistributors());
            Assert.Equal("", reset.RemoteDBKind);
            // The reset rewrites a matching checksum, so the next open succeeds with no extra
            // flag.
            Assert.Equal(InitResult.InitSuccess, new MockLocalDB(_file).Initialize());
        }

        [Theory]
        [InlineData("ALTER TABLE Distributors ADD COLUMN Extra INT", (int)InitResult.FailedStructure)]
        [InlineData("UPDATE Settings SET DBVersion = 37", (int)InitResult.FailedVersion)]
        [InlineData("DELETE FROM Settings", (int)InitResult.FailedRead)]
        public void UnusableFileIsReported(string change, int expected)
        {
            Open(InitResult.InitSuccess | InitResult.CreatedNew);
            Execute(change);

            // An extra column fails the structure check, version 37 is newer than 36 and fails the
            // version check, and an empty Settings table fails the read. Each of these results is
            // that single flag alone, without InitSuccess.
            Assert.Equal((InitResult)expected, new MockLocalDB(_file).Initialize());
        }

        [Fact]
        public void OlderVersionIsUpgradedKeepingItsSettings()
        {
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            db.SetRemoteDatabaseInstance("MySQL", "127.0.0.1", "AutoTraq", Guid.NewGuid(), "Main");
            // The time zone is three hours from UTC, so it differs from the UTC zone that Station
            // stores at registration. The final assertion therefore shows that the later station
            // settings update is what survives the upgrade.
            var zone = TimeZoneInfo.CreateCustomTimeZone("Station", TimeSpan.FromHours(3), "Station", "Station");
            db.UpdateRegistrationInformation(Station(Guid.NewGuid(), 0), "REG-0002");
            var builder = new StationInfoBuilder();
            builder.SetStationName("Dock 4");
            builder.SetTimezone(zone);
            db.UpdateStationSettings(builder.Build());
            db.SetReportPrintSettings("AuditTrails", new ReportPrintSettings("AuditTrails") { PrinterName = "PDF" });
            // The same settings as the previous schema version stored them: the checksum hashes the version in.
            byte[] crc = Convert.FromBase64String(Rows("SELECT SettingsCRC FROM Settings").Single());
            using (var sha = SHA256.Create())
            {
                // Each stored byte is XOR-ed with the SHA-256 bytes of 36 and of 35. This takes
                // the version-36 hash out and puts the version-35 hash in. The version is hashed
                // as the four bytes that BitConverter gives for the int.
                byte[] current = sha.ComputeHash(BitConverter.GetBytes(36)), previous = sha.ComputeHash(BitConverter.GetBytes(35));
                Execute("UPDATE Settings SET DBVersion = 35, SettingsCRC = @p0", Convert.ToBase64String(crc.Select((b, i) => (byte)(b ^ current[i] ^ previous[i])).ToArray()));
            }

            // Opening a version-35 file adds the Upgraded flag, raises the version to 36 and keeps
            // the printer set above.
            var upgraded = Open(InitResult.InitSuccess | InitResult.Upgraded);
            Assert.Equal(36, upgraded.DBVersion);
            Assert.Equal("PDF", upgraded.GetReportPrintSettings("AuditTrails").PrinterName);
            string registration;
            // A further open with no Upgraded flag shows the upgrade was written back, and that
            // the registration number and time zone came through it.
            var station = Open(InitResult.InitSuccess).GetStationSettings(out registration);
            Assert.Equal("REG-0002", registration);
            Assert.Equal(zone.ToSerializedString(), station.TimeZone.ToSerializedString());
        }

        [Fact]
        public void QueuedAuditTrailsComeBackInSequenceAndGoWhenDeleted()
        {
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            Guid session = Guid.NewGuid();
            var dist = DistributorFactory.Instance.CreateDistributor(12);
            var fob = FobFactory.Instance.CreateFobInfo(dist, DefaultFobTypeFactory.Instance.AutoTraqRoute, 4321, 2);
            // The events get access times of start plus 1, 2 and 3 minutes, lock IDs 501 to 503,
            // and sequence IDs 11 to 13.
            var start = new DateTimeOffset(2026, 3, 1, 8, 0, 0, DateTimeOffset.Now.Offset);
            // The list is reversed, so the events are inserted as sequence 13, 12, 11.
            // GetAuditTrails must return them as 11, 12, 13, which is the order the Reverse in the
            // assertion expects.
            var events = Enumerable.Range(1, 3).Select(i =>
            {
                var info = new CustomAuditEventPreProcessingInfo(session, fob, start.AddHours(1), i == 3, AccessTimestampType.Good,
                    null, start.AddMinutes(i), AccessType.Valid, true, Guid.Empty) { EventSequenceID = 10 + i };
                return AuditTrailFactory.Instance.CreateEvent(info.AccessTime, fob, LockFactory.Instance.CreateLockFromLockID(500 + i, null, null), info.AccessType, null, info);
            }).Reverse().ToList();

            // The same three events are inserted twice. The queue still returns three, not six, so
            // duplicates are not queued again.
            db.InsertAuditTrails(session, events, null, true);
            db.InsertAuditTrails(session, events, null, true);

            var queued = db.GetAuditTrails();
            Assert.Equal(events.Select(e => e.EventID).Reverse(), queued.Select(e => e.EventID));
            Assert.Equal(new[] { 501, 502, 503 }, queued.Select(e => e.AccessedLock.LockID));
            Assert.Equal(start.AddMinutes(2), queued[1].AccessTime);

            // The middle event is deleted first to show that deletion goes by event ID and leaves
            // the other two in order.
            db.DeleteAuditTrailEvent(queued[1].EventID);
            Assert.Equal(new[] { queued[0].EventID, queued[2].EventID }, db.GetAuditTrails().Select(e => e.EventID));
            db.DeleteAuditTrailEvent(queued[0].EventID);
            db.DeleteAuditTrailEvent(queued[2].EventID);
            // Once all three events are deleted, nothing is left to upload.
            Assert.False(db.HasAuditTrailsToUpload());
        }

        [Fact]
        public void StationSettingsAndRegistrationRoundTrip()
        {
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            Guid stationId = Guid.NewGuid();
            string registration;

            // Registration stores the station with 0 isolated restarts. The later settings update
            // with 3 is what the reopened file returns, along with the registration number.
            db.UpdateRegistrationInformation(Station(stationId, 0), "REG-0001");
            db.UpdateStationSettings(Station(stationId, 3));

            var reopened = Open(InitResult.InitSuccess);
            var station = reopened.GetStationSettings(out registration);
            Assert.Equal("REG-0001", registration);
            Assert.Equal(stationId, station.StationID);
            Assert.Equal(new object[] { "Dock 4", "CR-0042", "SW-7", true, true, 5, 4, 3 },
                new object[] { station.StationName, station.CradleLabel, station.SoftwareLabel, station.AutoPrint, station.ExecuteUnattended,
                    station.LogLevelOverride, station.CradleLogLevelOverride, station.IsolatedRestartsAllowed });
            Assert.Equal(new DateTimeOffset(2031, 5, 6, 7, 0, 0, TimeSpan.Zero), station.DisableDate);
            // After reopening, the same count is also exposed directly on the database object.
            Assert.Equal(3, reopened.IsolatedRestartsAllowed);

            // Choosing another remote database withdraws the isolated restarts, and the checksum follows.
            reopened.SetRemoteDatabaseInstance("MySQL", "127.0.0.1", "Other", Guid.NewGuid(), "Other");
            Assert.Equal(0, Open(InitResult.InitSuccess).IsolatedRestartsAllowed);
        }

        [Fact]
        public void IsolatedStartupsUseUpTheAllowance()
        {
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            // With an allowance of 2, one isolated startup leaves 1. The reopen shows that the
            // decrement was written to the file.
            db.UpdateStationSettings(Station(Guid.NewGuid(), 2));

            db.NotifyIsolatedStartup();
            Assert.Equal(1, Open(InitResult.InitSuccess).IsolatedRestartsAllowed);
        }

        [Fact]
        public void ReportPrintSettingsRoundTrip()
        {
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            var settings = new ReportPrintSettings("AuditTrails") { IsLandscape = true, MarginTop = 30, UseColor = false, Quality = "High", Duplex = "2" };
            settings.SetFileds(new[] { "Time", "Lock" });

            db.SetReportPrintSettings("AuditTrails", settings);

            // Properties not set above (printer, paper size, left margin and paper source) come
            // back null, and the field list keeps its order.
            var read = db.GetReportPrintSettings("AuditTrails");
            Assert.Equal(new object[] { null, null, true, 30, null, false, "High", "2", null },
                new object[] { read.PrinterName, read.PaperSize, read.IsLandscape, read.MarginTop, read.MarginLeft, read.UseColor, read.Quality, read.Duplex, read.PaperSource });
            Assert.Equal(new[] { "Time", "Lock" }, read.Fields);
            // A report with no stored settings gives null. AuditTrails has settings only because a
            // new file creates them.
            Assert.Null(db.GetReportPrintSettings("Locks"));
        }

        [Fact]
        public void DistributorsCategoriesAndFobsResync()
        {
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            db.ResyncDistributors(new[] { Distributor(1, "One"), Distributor(2, "Two") });
            db.InsertOrUpdateDistributor(2, "Deux");
            db.InsertOrUpdateDistributor(3, "Three");
            db.DeleteDistributor(Distributor(1, "One"));
            // Resync loads 1 and 2, InsertOrUpdate renames 2 to Deux and adds 3, and the delete
            // removes 1, which leaves 2:Deux and 3:Three. The result is sorted because the read
            // order is not part of the check.
            Assert.Equal(new[] { "2:Deux", "3:Three" }, db.GetDistributors().Select(d => d.DistributorID + ":" + d.Name).OrderBy(s => s));

            var now = BasicTimeProvider.Instance.GetLocalTime();
            db.ResyncFobCategories(new[] { FobCategoryFactory.Instance.CreateCategory(4, "Vending", "Vending routes", false, new SimpleTimingInfo(now, now)) });
            db.ResyncFobCategories(new[] { FobCategoryFactory.Instance.CreateCategory(5, "Service", "Service staff", false, new SimpleTimingInfo(now, now)) });
            // The second category resync replaces the first instead of adding to it, so only
            // category 5 remains.
            Assert.Equal(new[] { "5:Service:Service staff" }, db.GetFobCategories().Select(c => c.CategoryID + ":" + c.CategoryName + ":" + c.Description));

            // This builds two zone fobs, 701 and 702, whose settings have no category (the seventh
            // argument is null).
            var fobs = Enumerable.Range(1, 2).Select(i =>
            {
                var fob = (IAutoTraqFob)FobFactory.Instance.CreateFobInfo(Distributor(2, "Deux"), DefaultFobTypeFactory.Instance.AutoTraqZone, 700 + i, 1);
                var settings = DefaultAutoTraqFobSettingsFactory.Instance.CreateFobSettings(Guid.NewGuid(), fob, now, null, null, 1, null,
                    DefaultFobConstraintsModeFactory.Instance.TotalAccesses, 10, 0, 24, 30, (byte)0x7F);
                return ComparableTuple.Create(fob, settings);
            }).ToList();
            // Resyncing both fobs and then only the first leaves 701, deleting it leaves none, and
            // the insert brings back 702. The Category column holds 0 for the missing category.
            db.ResyncFobs(fobs);
            db.ResyncFobs(fobs.Take(1));
            db.DeleteFob(fobs[0].Item1);
            db.InsertOrUpdateFob(fobs[1].Item1, fobs[1].Item2);

            Assert.Equal(new[] { "702:0" }, Rows("SELECT FobCode, Category FROM Fobs"));
            // The fob sync has stamped LastSyncFobs, so it is no longer the minimum value.
            Assert.NotEqual(DateTimeOffset.MinValue, db.LastSyncFobs);
        }

        [Fact]
        public void StoredCategorySurvivesASecondWriteOfTheSameSettingsWithoutOne()
        {
            var db = Open(InitResult.InitSuccess | InitResult.CreatedNew);
            var now = BasicTimeProvider.Instance.GetLocalTime();
            var category = FobCategoryFactory.Instance.CreateCategory(5, "Service", "Service staff", false, new SimpleTimingInfo(now, now));
            var fob = (IAutoTraqFob)FobFactory.Instance.CreateFobInfo(Distributor(2, "Deux"), DefaultFobTypeFactory.Instance.AutoTraqZone, 703, 1);
            var id = Guid.NewGuid();
            // The same settings ID is written first with category 5 and then with none. The row
            // keeps 5, so a null category on a repeated write does not clear a stored one.
            foreach (var c in new[] { category, null })
            {
                db.InsertOrUpdateFob(fob, DefaultAutoTraqFobSettingsFactory.Instance.CreateFobSettings(id, fob, now, null, null, 1, c,
                    DefaultFobConstraintsModeFactory.Instance.TotalAccesses, 10, 0, 24, 30, (byte)0x7F));
            }
            Assert.Equal(new[] { "703:5" }, Rows("SELECT FobCode, Category FROM Fobs"));
        }

        /// <summary>
        /// Reads every row of a query on its own connection and joins each row's column values with
        /// colons, giving strings such as 702:0.
        /// </summary>
        private List<string> Rows(string sql)
        {
            var rows = new List<string>();
            using (var connection = new SQLiteConnection("Data Source=" + _file + ";Version=3;"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join(":", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i))));
                    }
                }
            }
            return rows;
        }
    }
}
