/*
 * Uploads six audit events to the remote database through the bulk-insert token, then checks
 * filtered counts and the order of paged reads for each sort column in both directions. The first
 * instance runs the upload under a static lock. The samples and upload counts are kept in static
 * fields that every test reads. Events are ten minutes apart from the random Start, and each
 * sample records the lock and user it used. The expected orders are therefore computed from the
 * same arrays that were uploaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.DBO.HelperTypes;
using PeldaZo.AutoTraq.Providers;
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
    /// Six audit events uploaded with the bulk-insert token (on three locks with their tags, by three
    /// users, a day from now), then counted and read back in pages in every sort order.
    /// </summary>
    [Collection("RemoteDB")]
    public class AuditTrailsTests
    {
        /// <summary>
        /// Holds each uploaded event with the indexes of its lock and user, which the sort keys use
        /// to look up the tag, lock ID or last name.
        /// </summary>
        private sealed class Sample
        {
            public IAuditEvent Event;
            public int LockIndex;
            public int UserIndex;
        }

        // A day of its own in the next ten years, so that no other upload falls in the counted hours.
        private static readonly DateTimeOffset Start = RemoteDBTests.Seconds(DateTimeOffset.Now.AddDays(1 + new Random().Next(3650)));
        private static readonly int[] LockIDs = { 501, 502, 503 };
        /// <summary>
        /// The tags and last names are out of step with the lock IDs. Sorting by asset gives locks
        /// 503, 501, 502, and sorting by customer gives 502, 503, 501, so each column has its own
        /// order.
        /// </summary>
        private static readonly string[] AssetTags = { "A-2", "A-3", "A-1" };
        private static readonly string[] CustomerTags = { "C-3", "C-1", "C-2" };
        private static readonly string[] LastNames = { "Zeller", "Adams", "Miller" };
        private static readonly object SetupLock = new object();
        /// <summary>
        /// _samples is assigned only after the upload completes, so it serves as the flag that the
        /// setup has been done.
        /// </summary>
        private static List<Sample> _samples;
        private static int _firstUploads, _repeatedUploads;

        public AuditTrailsTests()
        {
            // xUnit creates an instance for each test, so the lock and null check keep the upload
            // to a single run.
            lock (SetupLock)
            {
                if (_samples == null)
                {
                    Upload();
                }
            }
        }

        private static void Upload()
        {
            IUser[] users = LastNames.Select(n => MockDB.Instance.CreateNewUser(UserType.Operator, "Pat", n, BasicPhysicalAddress.NONE, "", "", DateTimeOffset.Now)).ToArray();
            IDistributor distributor = DistributorFactory.Instance.CreateDistributor(1);
            IFobType route = DefaultFobTypeFactory.Instance.FobTypeFrom("AutoTraq Route");
            ILock[] locks = new ILock[3];
            for (int i = 0; i < 3; i++)
            {
                var info = new ATLockInfo { AssetTag = AssetTags[i], CustomerTag = CustomerTags[i], SalesRouteNumber = -1, ZoneRouteNumber = -1 };
                locks[i] = ((LockFactory)LockFactory.Instance).CreateLockFromLockID(LockIDs[i], info, false);
                MockDB.Instance.MarkLockInService(locks[i], DateTimeOffset.Now.AddDays(-1));
                MockDB.Instance.UpdateLock(locks[i], DateTimeOffset.Now, null, "TEST", false);
            }

            // Event i is stamped Start + 10·i minutes and uses lock lockOf[i] and user userOf[i].
            // For example, event 1 is code 1003 on lock 502 by Adams with Valid | LowBattery at
            // Start + 10 minutes. The fob codes are shuffled so that fob order matches neither
            // time order nor lock order.
            int[] codes = { 1005, 1003, 1001, 1006, 1002, 1004 };
            int[] lockOf = { 0, 1, 2, 0, 1, 2 };
            int[] userOf = { 0, 1, 2, 1, 2, 0 };
            AccessType[] types = { AccessType.Valid, AccessType.Valid | AccessType.LowBattery, AccessType.Unauthorized, AccessType.Valid, AccessType.Limited, AccessType.Unauthorized };
            var samples = new List<Sample>();
            Guid session = Guid.NewGuid();
            using (var token = (IDisposable)MockDB.Instance.GetBulkInsertAuditTrails())
            {
                var bulk = (MockDB.IBulkInsertAuditTrailsToken)token;
                for (int i = 0; i < codes.Length; i++)
                {
                    DateTimeOffset accessTime = Start.AddMinutes(10 * i);
                    var info = new CustomAuditEventPreProcessingInfo(session, null, DateTimeOffset.Now, true, AccessTimestampType.ServerTime, null, accessTime, types[i], true, Guid.Empty);
                    info.EventSequenceID = i;
                    IFobInfo fob = FobFactory.Instance.CreateFobInfo(distributor, route, codes[i], 1);
                    IAuditEvent evt = AuditTrailFactory.Instance.CreateEvent(accessTime, fob, locks[lockOf[i]], types[i], users[userOf[i]], info);
                    samples.Add(new Sample { Event = evt, LockIndex = lockOf[i], UserIndex = userOf[i] });
                    // This counts the inserts the token reports as done; all six are expected to
                    // succeed.
                    _firstUploads += bulk.InsertAuditTrailEvent(evt, users[userOf[i]]) ? 1 : 0;
                }
                // An event already in the database is not uploaded twice.
                _repeatedUploads = samples.Count(s => bulk.InsertAuditTrailEvent(s.Event, null));
            }
            _samples = samples;
        }

        private static int Count()
        {
            // The window runs from an hour before Start to two hours after, which covers all six
            // events; the last is at Start + 50 minutes.
            return AuditTrailsProvider.Current.GetAuditTrailsCount(Start.AddHours(-1), Start.AddHours(2), false, false, false, null, null, null, null);
        }

        [Fact]
        public void UploadedEventsAreCountedOnce()
        {
            Assert.Equal(6, _firstUploads);
            Assert.Equal(0, _repeatedUploads);
            Assert.Equal(6, Count());
            Assert.Equal(3, AuditTrailsProvider.Current.GetAuditTrailsCount(Start.AddHours(-1), Start.AddHours(2), false, false, true, null, null, null, null));
            // Lock 502 is lock index 1, which events 1 and 4 use, so the count is two. A-3 is the
            // asset tag of the same lock, so that filter also gives two.
            Assert.Equal(2, AuditTrailsProvider.Current.GetAuditTrailsCount(Start.AddHours(-1), Start.AddHours(2), false, false, false, null, 502, null, null));
            Assert.Equal(2, AuditTrailsProvider.Current.GetAuditTrailsCount(Start.AddHours(-1), Start.AddHours(2), false, false, false, null, null, "A-3", null));
        }

        /// <summary>
        /// Yields every sort column name with true and with false, so the theory covers each column
        /// in both directions; the name is parsed back to the enum in the test.
        /// </summary>
        public static IEnumerable<object[]> Orders()
        {
            foreach (string column in Enum.GetNames(typeof(SortColumn)))
            {
                yield return new object[] { column, true };
                yield return new object[] { column, false };
            }
        }

        [Theory]
        [MemberData(nameof(Orders))]
        public void EventsAreReadBackInPagesInTheChosenOrder(string columnName, bool ascending)
        {
            var column = (SortColumn)Enum.Parse(typeof(SortColumn), columnName);
            Func<Sample, IComparable> key;
            // Each key mirrors what the column sorts on: fob key code, user last name, lock ID,
            // asset or customer tag, or the access type as a number. Any other column falls back
            // to access time.
            switch (column)
            {
                case SortColumn.Fob: key = s => s.Event.AccessFob.KeyCode; break;
                case SortColumn.User: key = s => LastNames[s.UserIndex]; break;
                case SortColumn.LockID: key = s => LockIDs[s.LockIndex]; break;
                case SortColumn.Asset: key = s => AssetTags[s.LockIndex]; break;
                case SortColumn.Customer: key = s => CustomerTags[s.LockIndex]; break;
                case SortColumn.Status: key = s => (int)s.Event.AccessType; break;
                default: key = s => s.Event.AccessTime; break;
            }
            // Ties are broken by access time in the same direction. For example, ascending by lock
            // ID gives events 0 and 3 (501), then 1 and 4 (502), then 2 and 5 (503).
            var expected = ascending
                ? _samples.OrderBy(key).ThenBy(s => s.Event.AccessTime)
                : _samples.OrderByDescending(key).ThenByDescending(s => s.Event.AccessTime);

            var read = new List<IAuditEvent>();
            using (var token = AuditTrailsProvider.Current.GetAuditTrailsQueryToken(Start.AddHours(-1), Start.AddHours(2), false, false, false, null, null, null, null, column, ascending))
            {
                // Pages of four are requested from offset read.Count until an empty page comes
                // back, here 4, then 2, then 0. This also checks that paging neither skips nor
                // repeats events.
                for (IList<IAuditEvent> page; (page = token.GetAuditTrails(read.Count, 4, CancellationToken.None)).Count > 0; )
                {
                    read.AddRange(page);
                }
            }

            Assert.Equal(expected.Select(s => s.Event.EventID), read.Select(e => e.EventID));
            Assert.All(read, e => Assert.False(((CustomAuditEventPreProcessingInfo)e.PreProcessingInfo).CorruptionDetected));
            // Comparing last names checks that each event is read back with its user loaded.
            Assert.Equal(expected.Select(s => LastNames[s.UserIndex]), read.Select(e => e.User.LastName));
        }
    }
}
