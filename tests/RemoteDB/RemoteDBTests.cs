/*
 * Tests MockDB and the providers against a real remote database reached through RemoteDBFixture:
 * station registration, the database version check, the checksum columns and the caches that
 * follow them, fob and distributor sync, lock data read as of a date, and the response when the
 * connection is lost. The helpers create fobs, locks and users with fixed defaults. Unique names
 * or random IDs keep repeated runs from clashing with rows already in the shared database. The
 * tests share the "RemoteDB" collection with the export tests, so xUnit runs them one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MELNERA.Events;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.DBO.HelperTypes;
using PeldaZo.AutoTraq.Export;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.AutoTraq.Tests.Export;
using PeldaZo.Cradle.AuditTrails;
using PeldaZo.DBO;
using PeldaZo.DBO.Audit;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.DBO.Users;
using PeldaZo.Fobs.DBO;
using Xunit;
using AuditTrailFactory = PeldaZo.AutoTraq.DBO.AuditTrailFactory;
using DistributorFactory = PeldaZo.AutoTraq.DBO.DistributorFactory;
using FobFactory = PeldaZo.AutoTraq.DBO.FobFactory;
using LockFactory = PeldaZo.AutoTraq.DBO.LockFactory;
using SortColumn = PeldaZo.AutoTraq.Providers.AuditTrailsProvider.AuditTrailsSortColumns;

namespace PeldaZo.AutoTraq.Tests.RemoteDB
{
    /// <summary>
    /// MockDB and the providers against the remote schema on MariaDB (kind "MySQL").
    /// </summary>
    [Collection("RemoteDB")]
    public class RemoteDBTests
    {
        /// <summary>
        /// One timestamp, to the whole second, used by every test as its "now".
        /// </summary>
        private static readonly DateTimeOffset Now = Seconds(DateTimeOffset.Now);

        /// <summary>
        /// Rebuilds the value from its parts down to the second, keeping its offset. For example,
        /// 12:00:05.730 becomes 12:00:05, so values written and read back compare equal.
        /// </summary>
        internal static DateTimeOffset Seconds(DateTimeOffset t)
        {
            return new DateTimeOffset(t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second, t.Offset);
        }

        private static IAutoTraqFob Fob(int code, string type = "AutoTraq Route")
        {
            return (IAutoTraqFob)FobFactory.Instance.CreateFobInfo(DistributorFactory.Instance.CreateDistributor(1), DefaultFobTypeFactory.Instance.FobTypeFrom(type), code, 1);
        }

        /// <summary>
        /// Both route numbers are -1, and the asset and customer tags may be null.
        /// </summary>
        private static ILock Lock(int lockID, IFobInfo routeFob, string assetTag = null, string customerTag = null)
        {
            var info = new ATLockInfo { RouteFob = routeFob, AssetTag = assetTag, CustomerTag = customerTag, SalesRouteNumber = -1, ZoneRouteNumber = -1 };
            return ((LockFactory)LockFactory.Instance).CreateLockFromLockID(lockID, routeFob, null, info, false);
        }

        private static IUser User(string firstName, string lastName)
        {
            return MockDB.Instance.CreateNewUser(UserType.Operator, firstName, lastName, BasicPhysicalAddress.NONE, "", "", Now);
        }

        [Fact]
        public void RegisteredStationIsReadBackWithItsRemoteSettings()
        {
            var builder = new StationInfoBuilder();
            Guid stationID = Guid.NewGuid();
            builder.SetStationID(stationID);
            // The first six hex characters of the new station ID keep the name different on each
            // run.
            builder.SetStationName("Station " + stationID.ToString("N").Substring(0, 6));
            builder.SetCradleLabel("Cradle-7");
            builder.SetSoftwareLabel("AT");
            builder.SetMachineID("0000ABCD");
            builder.SetOperatingSystem("Linux");
            builder.SetSoftwareVersion("1.0");
            builder.SetTimezone(TimeZoneInfo.Utc);
            IStationInfo station = builder.Build();

            // A first registration has AutoPrint off; the update then turns it on in the database.
            Assert.False(MockDB.Instance.RegisterStation(station).AutoPrint);
            builder.SetAutoPrint(true);
            Assert.True(MockDB.Instance.UpdateRemoteStation(stationID, builder.Build()));

            IStationInfo listed = MockDB.Instance.GetRemoteStations().Single(s => s.StationID == stationID);
            Assert.Equal(station.StationName, listed.StationName);
            Assert.Equal("Cradle-7", listed.CradleLabel);
            Assert.True(listed.AutoPrint);
            // Registering again keeps the settings the database holds for the station.
            Assert.True(MockDB.Instance.RegisterStation(station).AutoPrint);
        }

        [Fact]
        public void DatabaseOfTheExpectedMajorVersionIsAcceptedAndListsTheInstance()
        {
            Assert.Contains("AutoTraq", MockDB.AttemptGetDatabaseNamesMySQL(RemoteDBFixture.Server));
            using (var connection = MockDB.AttemptConnectAndVerifyStructueMySQL(RemoteDBFixture.Server, "AutoTraq", false))
            {
                // MockDB.GetInstances must list the instance whose ID is Guid(1, 0, 0, eight zero
                // bytes); the checksum test updates that same row.
                Assert.Contains(MockDB.GetInstances(connection), i => i.Item1 == new Guid(1, 0, 0, new byte[8]));
            }
            // A database without the expected structure is refused with null, not an exception.
            Assert.Null(MockDB.AttemptConnectAndVerifyStructueMySQL(RemoteDBFixture.Server, "mysql", false));
            // Changing DBVersion to 30.0 makes the same database fail the check. The finally block
            // puts back 29.7 so later tests can still connect.
            RemoteDBFixture.Sql("UPDATE TT_AT_GlobalSettings SET DBVersion = @p0", "30.0");
            try
            {
                Assert.Null(MockDB.AttemptConnectAndVerifyStructueMySQL(RemoteDBFixture.Server, "AutoTraq", false));
            }
            finally
            {
                RemoteDBFixture.Sql("UPDATE TT_AT_GlobalSettings SET DBVersion = @p0", "29.7");
            }
        }

        /// <summary>
        /// Each case gives a checksum column of TT_AT_Settings, the MockDB method that checks it
        /// against its table, and a write to that table.
        /// </summary>
        public static IEnumerable<object[]> Checksums()
        {
            yield return new object[] { "FobCategoriesCRC", (Func<bool>)MockDB.Instance.EnsureFobCategoriesCRCInSyncWithTableData, (Action)(() => MockDB.Instance.CreateNewCategory("Checksum " + Guid.NewGuid(), "", Now)) };
            yield return new object[] { "FobsCRC", (Func<bool>)MockDB.Instance.EnsureFobsCRCInSyncWithTableData, (Action)(() => MockDB.Instance.InsertOrUpdateFob(Fob(new Random().Next(20000, 30000)))) };
            yield return new object[] { "UsersCRC", (Func<bool>)MockDB.Instance.EnsureUsersCRCInSyncWithTableData, (Action)(() => User("Check", "Sum")) };
        }

        [Theory]
        [MemberData(nameof(Checksums))]
        public void ChecksumIsKeptByWritesAndRepairedWhenStale(string column, Func<bool> ensureInSync, Action write)
        {
            write();
            Assert.True(ensureInSync());
            // Raising the stored checksum by one makes it stale for the instance row.
            RemoteDBFixture.Sql("UPDATE TT_AT_Settings SET " + column + " = " + column + " + 1 WHERE InstanceID = @p0", new Guid(1, 0, 0, new byte[8]).ToString());
            // The first check reports the mismatch; the second returns true, so the first one also
            // repaired the value.
            Assert.False(ensureInSync());
            Assert.True(ensureInSync());
        }

        [Fact]
        public void CategoriesCacheFollowsTheRemoteChecksum()
        {
            FobCategoriesProvider.Current.EnsureCachedFobCategoriesInSyncWithDatabase();
            IFobCategory category = MockDB.Instance.CreateNewCategory("Category " + Guid.NewGuid(), "kept", Now);
            int id = Convert.ToInt32(category.CategoryID);
            // A category created straight in the database is not in the provider's cache until the
            // next sync.
            Assert.Null(FobCategoriesProvider.Current.GetCategory(id));

            FobCategoriesProvider.Current.EnsureCachedFobCategoriesInSyncWithDatabase();
            Assert.Equal("kept", FobCategoriesProvider.Current.GetCategory(id).Description);
            Assert.Contains(MockLocalDB.Instance.GetFobCategories(), c => c.CategoryID.CompareTo(id) == 0);

            MockDB.Instance.MarkFobCategoryDeleted(category, Now);
            FobCategoriesProvider.Current.EnsureCachedFobCategoriesInSyncWithDatabase();
            // After it is marked deleted and synced, the category is listed only when deleted
            // categories are included.
            Assert.DoesNotContain(FobCategoriesProvider.Current.EnumerateCategories(false), c => c.CategoryID.CompareTo(id) == 0);
            Assert.Contains(FobCategoriesProvider.Current.EnumerateCategories(true), c => c.CategoryID.CompareTo(id) == 0);
        }

        [Fact]
        public void UsersCacheFollowsTheRemoteChecksum()
        {
            IUser user = User("Cached", "Person");
            // A user not yet cached comes back as a UserStub; after the sync the real record, with
            // its last name, is returned.
            Assert.IsType<UserStub>(UsersInfoProvider.Current.GetUserOrStub(user.UserID));

            UsersInfoProvider.Current.EnsureCachedUsersInSyncWithDatabase();
            IUser cached = UsersInfoProvider.Current.GetUserOrStub(user.UserID);
            Assert.IsNotType<UserStub>(cached);
            Assert.Equal("Person", cached.LastName);
        }

        [Fact]
        public void FobsAreSynchronizedWithTheirSettingsInForce()
        {
            IAutoTraqFob fob = Fob(new Random().Next(40000, 50000));
            MockDB.Instance.InsertOrUpdateFob(fob);
            var constraints = new ConstraintsBuilder { ConstraintsMode = DefaultFobConstraintsModeFactory.Instance.TotalAccesses, AccessesAllowed = 5, StartTime = 0, StopTime = 23, ValidDOW = 0x7F, DaysUntilExpiration = 30 };
            IFobCategory category = MockDB.Instance.CreateNewCategory("Fobs " + Guid.NewGuid(), "", Now);
            // The settings record takes effect at Now with route number 17.
            MockDB.Instance.InsertFobSettingsRecord(fob, Now, null, null, category, 17, constraints);

            FobsInfoProvider.Current.SynchFobs();
            Assert.True(FobsInfoProvider.Current.HasFob(fob));
            Assert.Contains(fob, FobsInfoProvider.Current.GetActiveFobs());
            Assert.Equal(17, FobsInfoProvider.Current.GetFobSettings(fob, Now.AddMinutes(1)).RouteNumber);
            // A day before the record starts there are no settings, so the result is null.
            Assert.Null(FobsInfoProvider.Current.GetFobSettings(fob, Now.AddDays(-1)));

            // Marking the fob deleted and syncing again removes it from the active fobs.
            MockDB.Instance.MarkFobDeleted(fob, Now.AddMinutes(1));
            FobsInfoProvider.Current.SynchFobs();
            Assert.DoesNotContain(fob, FobsInfoProvider.Current.GetActiveFobs());
        }

        [Fact]
        public void LocalDistributorsReachTheRemoteDatabase()
        {
            MockLocalDB.Instance.InsertOrUpdateDistributor(77, "Acme Vending");
            DistributorsInfoProvider.Current.SynchDistributors();
            // RemoteDBFixture.Sql returns the single value selected, here the name written through
            // the local database.
            Assert.Equal("Acme Vending", RemoteDBFixture.Sql("SELECT Name FROM TT_AT_Distributors WHERE DistributorID = @p0", 77));
        }

        [Fact]
        public void LockInformationIsReadAsOfADate()
        {
            int lockID = new Random().Next(10000, 20000);
            IFobInfo routeFob = Fob(601), otherFob = Fob(602);
            // The lock is in service from two days ago with no tags; the update at Now adds asset
            // tag T-1.
            MockDB.Instance.MarkLockInService(Lock(lockID, routeFob), Now.AddDays(-2));
            MockDB.Instance.UpdateLock(Lock(lockID, routeFob, "T-1"), Now, null, "TEST", false);

            // Three days back the lock was not in service yet, so the result is null.
            Assert.Null(LockInfoProvider.Current.GetLockInformation(lockID, Now.AddDays(-3)));
            // Between the two records the first one applies, and its null asset tag reads back as
            // "".
            Assert.Equal("", LockInfoProvider.Current.GetLockInformation(lockID, Now.AddDays(-1)).AssetTag);
            Assert.Equal("T-1", LockInfoProvider.Current.GetLockInformation(lockID, Now.AddMinutes(1)).AssetTag);

            // A lock seen with the fobs it has changes nothing; with another fob it starts a new span.
            Assert.False(LockInfoProvider.Current.MarkLockInServiceAndEnsureFobsUpdated(Lock(lockID, routeFob), routeFob, null, Now.AddMinutes(2)));
            // Reporting fob 602 instead of the stored 601 returns true, and from then on the
            // lock's route fob is 602.
            Assert.True(LockInfoProvider.Current.MarkLockInServiceAndEnsureFobsUpdated(Lock(lockID, routeFob), otherFob, null, Now.AddMinutes(3)));
            Assert.Equal(602, LockInfoProvider.Current.GetLockInformation(lockID, Now.AddMinutes(4)).RouteFob.KeyCode);
        }

        [Fact]
        public void UnreachableServerFailsTheCheckAndTheMonitorReportsTheLoss()
        {
            var listener = new Listener();
            Helper.TryAttachEvent(RemoteConnectionMonitor.Instance, RemoteConnectionMonitor.RemoteConnectionStateChangedEvent, listener);
            // While the server is still reachable, a hint of lost connection leaves the monitor
            // connected.
            RemoteConnectionMonitor.Instance.HintConnectionLost();
            Assert.True(RemoteConnectionMonitor.Instance.IsConnected);
            try
            {
                // Port 1 on this machine is not expected to answer, so the connection check fails.
                Assert.True(MockDB.Initialize("MySQL", "127.0.0.1:1", "AutoTraq"));
                Assert.False(MockDB.Instance.CheckDBConnection());
                // an audit trail export, which can neither count nor read the events, fails
                string path = Path.Combine(Path.GetTempPath(), "unreachable-" + Guid.NewGuid().ToString("N") + ".csv");
                // Reuses the export tests' helper and fields to show an export fails with Error
                // rather than hanging.
                Assert.Equal(ExportResult.Error, ExportTests.ExportAuditTrails(new AuditTrailsCSVExportProvider(path, ExportTests.Fields), null));
                File.Delete(path);

                RemoteConnectionMonitor.Instance.HintConnectionLost();
                // The second hint, now that the server cannot be reached, makes the monitor raise
                // its state-changed event within 20 seconds.
                Assert.True(listener.Changed.Wait(TimeSpan.FromSeconds(20)));
                Assert.False(RemoteConnectionMonitor.Instance.IsConnected);
            }
            finally
            {
                // Points MockDB back at the real server so the rest of the collection can run.
                Assert.True(MockDB.Initialize("MySQL", RemoteDBFixture.Server, "AutoTraq"));
            }
        }

        /// <summary>
        /// Weak-event target whose only task is to set Changed when any notification arrives.
        /// </summary>
        private sealed class Listener : IWeakEventTarget
        {
            public readonly ManualResetEventSlim Changed = new ManualResetEventSlim();

            public IComparable TargetFriendlyID
            {
                get { return "RemoteDBTests"; }
            }

            public void WeakEventNotification(IWeakEventSource weakSource, string eventName, WeakEventArgs args)
            {
                Changed.Set();
            }
        }
    }
}
