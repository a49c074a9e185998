/*
 * Tests that audit events and locks written once into the shared remote database come back out of
 * the CSV and Excel exporters with the chosen columns, the right rows, and the right result for
 * success, cancellation and failure. The first instance constructed uploads two locks and four
 * events, guarded by a static flag under a lock, and every test then starts an export through Run,
 * which waits for the provider's ExportFinished event. Each test instance writes into its own
 * temporary folder, which Dispose deletes. The Excel files are read back with ReadSheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.DBO.HelperTypes;
using PeldaZo.AutoTraq.Dialogs;
using PeldaZo.AutoTraq.Export;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.AutoTraq.Tests.RemoteDB;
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

namespace PeldaZo.AutoTraq.Tests.Export
{
    /// <summary>
    /// Audit events on two locks (three on lock 8101, one on 8102) exported through
    /// AuditTrailsProvider.ExportAuditTrails to CSV and Excel, and the locks through
    /// LockInfoProvider.ExportLocks to Excel (the Excel stand-in writes SpreadsheetML).
    /// </summary>
    [Collection("RemoteDB")]
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Start is five days ahead with its fraction of a second dropped. Exports cover one hour
        /// either side of it, so the four events, at 0, 10, 20 and 30 minutes past Start, all fall
        /// inside the window.
        /// </summary>
        private static readonly DateTimeOffset Start = RemoteDBTests.Seconds(DateTimeOffset.Now.AddDays(5));
        private static readonly object SetupLock = new object();
        /// <summary>
        /// Static, so the upload runs once per test run even though xUnit builds a new instance for
        /// every test.
        /// </summary>
        private static bool _uploaded;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "export-" + Guid.NewGuid().ToString("N"));

        // Lock ID, asset and address are shown; the customer number is not.
        internal static readonly ExportField[] Fields =
        {
            new ExportField("AccessTime", "Access Time", true),
            new ExportField("UserName", "User", true),
            new ExportField("AccessType", "Status", true),
            new ExportField("AccessLockID", "Lock ID", false) { Selected = true },
            new ExportField("AccessLockAssetTag", "Asset Number", false) { Selected = true },
            new ExportField("AccessLockCustomerTag", "Customer Number", false),
            new ExportField("AccessLockAddress", "Address", false) { Selected = true },
        };

        /// <summary>
        /// The address fills five cells, so its title repeats five times. The customer number is
        /// absent because that field is not selected.
        /// </summary>
        private static readonly string[] Header = { "Access Time", "User", "Status", "Lock ID", "Asset Number", "Address", "Address", "Address", "Address", "Address" };

        public ExportTests()
        {
            Directory.CreateDirectory(_folder);
            // Two instances may be constructed at once; the lock keeps them from both seeing
            // _uploaded false and uploading twice.
            lock (SetupLock)
            {
                if (!_uploaded)
                {
                    Upload();
                    _uploaded = true;
                }
            }
        }

        public void Dispose()
        {
            // Recursive, because each test leaves its export file in the folder.
            Directory.Delete(_folder, true);
        }

        private static void Upload()
        {
            IUser user = MockDB.Instance.CreateNewUser(UserType.Operator, "Sam", "Export", BasicPhysicalAddress.NONE, "", "", DateTimeOffset.Now);
            IFobType route = DefaultFobTypeFactory.Instance.FobTypeFrom("AutoTraq Route");
            ILock[] locks = new ILock[2];
            for (int i = 0; i < 2; i++)
            {
                // For i = 0 this gives lock 8101 with EX-0, CU-0, routes 10 and 20, and 1 Main St
                // with code 62700. For i = 1 it gives 8102 with EX-1, CU-1, 11, 21 and 62701,
                // which the locks test expects.
                var info = new ATLockInfo { AssetTag = "EX-" + i, CustomerTag = "CU-" + i, SalesRouteNumber = 10 + i, ZoneRouteNumber = 20 + i,
                    LocationAddress = new BasicPhysicalAddress((i + 1) + " Main St", "Springfield", "IL", "6270" + i) };
                locks[i] = ((LockFactory)LockFactory.Instance).CreateLockFromLockID(8101 + i, info, false);
                MockDB.Instance.MarkLockInService(locks[i], DateTimeOffset.Now.AddDays(-1));
                MockDB.Instance.UpdateLock(locks[i], DateTimeOffset.Now, null, "TEST", false);
            }

            Guid session = Guid.NewGuid();
            // The events are inserted through a bulk token; leaving the using block disposes it
            // once all four are added.
            using (var token = (IDisposable)MockDB.Instance.GetBulkInsertAuditTrails())
            {
                for (int i = 0; i < 4; i++)
                {
                    DateTimeOffset accessTime = Start.AddMinutes(10 * i);
                    var info = new CustomAuditEventPreProcessingInfo(session, null, DateTimeOffset.Now, true, AccessTimestampType.ServerTime, null, accessTime, AccessType.Valid, true, Guid.Empty);
                    info.EventSequenceID = i;
                    IFobInfo fob = FobFactory.Instance.CreateFobInfo(DistributorFactory.Instance.CreateDistributor(1), route, 2001 + i, 1);
                    // i / 3 puts events 0 to 2 on lock 8101 and event 3 on 8102. Filtering by 8101
                    // therefore yields three rows, and no filter yields four.
                    IAuditEvent evt = AuditTrailFactory.Instance.CreateEvent(accessTime, fob, locks[i / 3], AccessType.Valid, user, info);
                    Assert.True(((MockDB.IBulkInsertAuditTrailsToken)token).InsertAuditTrailEvent(evt, user));
                }
            }
        }

        /// <summary>
        /// Runs the export that start begins and waits for the provider to report its result.
        /// </summary>
        private static ExportResult Run<T>(ExportProviderBase<T> provider, Func<ExportOperation> start)
        {
            var finished = new ManualResetEventSlim();
            ExportResult result = ExportResult.Pending;
            // Subscribing before start() means a result reported before start returns is not
            // missed. The result is read only after Set, so the returned value is the one the
            // handler stored.
            provider.ExportFinished += r => { result = r; finished.Set(); };
            start();
            // Fails the test rather than hanging if no ExportFinished arrives within 60 seconds.
            Assert.True(finished.Wait(TimeSpan.FromSeconds(60)));
            return result;
        }

        internal static ExportResult ExportAuditTrails(AuditTrailsExportProviderBase provider, int? lockID)
        {
            // A null lockID exports every event in the window. The rows come back in access-time
            // order, the order ExpectedRow assumes.
            return Run(provider, () => AuditTrailsProvider.Current.ExportAuditTrails(provider, Start.AddHours(-1), Start.AddHours(1),
                false, false, false, null, lockID, null, null, SortColumn.AccessTime, true));
        }

        /// <summary>
        /// The cells of the first sheet's rows from the given row on, as SpreadsheetML holds them.
        /// </summary>
        private static List<string[]> ReadSheet(string path, string sheetName, int firstRow)
        {
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            XElement sheet = XDocument.Load(path).Root.Elements(ss + "Worksheet").Single();
            Assert.Equal(sheetName, (string)sheet.Attribute(ss + "Name"));
            var rows = new List<string[]>();
            int row = 0;
            foreach (XElement rowElement in sheet.Descendants(ss + "Row"))
            {
                // An ss:Index attribute jumps to that row number, and without one the row follows
                // the last. If the first row has Index 6, the next row without an index is 7.
                row = (int?)rowElement.Attribute(ss + "Index") ?? row + 1;
                // Earlier rows are skipped; both Excel tests pass 6 and find the header row there.
                if (row < firstRow)
                    continue;
                var cells = new List<string>();
                foreach (XElement cell in rowElement.Elements(ss + "Cell"))
                {
                    // A cell with ss:Index skips empty columns. For example, Index 3 on the first
                    // cell adds two "" entries before its own data.
                    int column = (int?)cell.Attribute(ss + "Index") ?? cells.Count + 1;
                    while (cells.Count < column - 1)
                        cells.Add("");
                    // A cell without a Data element reads as "", the same as a skipped cell.
                    cells.Add((string)cell.Element(ss + "Data") ?? "");
                }
                rows.Add(cells.ToArray());
            }
            return rows;
        }

        private static string[] ExpectedRow(int i)
        {
            // Expected row for uploaded event i, which is always on lock 8101. Its time is printed
            // to the minute, and the address is split into five cells, the last one empty.
            return new[] { Start.AddMinutes(10 * i).ToString("yyyy-MM-dd HH:mm"), "Sam Export", "Success", "8101", "EX-0", "1 Main St ", "Springfield", "IL", "62700", "" };
        }

        [Fact]
        public void CsvExportHoldsTheFilteredEventsWithTheChosenColumns()
        {
            string path = Path.Combine(_folder, "audit.csv");
            Assert.Equal(ExportResult.Success, ExportAuditTrails(new AuditTrailsCSVExportProvider(path, Fields), 8101));

            string[] lines = File.ReadAllLines(path);
            // The file opens with a version line and a blank line; the header is therefore the
            // third line and the events start at the fourth.
            Assert.StartsWith("AutoTraq v", lines[0]);
            Assert.Equal("", lines[1]);
            Assert.Equal(string.Join(",", Header), lines[2]);
            Assert.Equal(Enumerable.Range(0, 3).Select(i => string.Join(",", ExpectedRow(i))), lines.Skip(3));
        }

        [Fact]
        public void ExcelExportHoldsTheFilteredEventsWithTheChosenColumns()
        {
            string path = Path.Combine(_folder, "audit.xls");
            Assert.Equal(ExportResult.Success, ExportAuditTrails(new AuditTrailsExcelExportProvider(path, Fields), 8101));

            List<string[]> rows = ReadSheet(path, "Audit Trails Report", 6);
            Assert.Equal(Header, rows[0]);
            Assert.Equal(Enumerable.Range(0, 3).Select(ExpectedRow), rows.Skip(1));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void CancelledExportReportsCancelled(int itemsBeforeCancel)
        {
            string path = Path.Combine(_folder, "cancelled.csv");
            var provider = new AuditTrailsCSVExportProvider(path, Fields);
            // With 0 the provider is cancelled before the export starts. With 1 it is cancelled on
            // the first ItemExported, after one row is written.
            if (itemsBeforeCancel == 0)
                provider.Cancel();
            else
                provider.ItemExported += count => provider.Cancel();

            Assert.Equal(ExportResult.Cancelled, ExportAuditTrails(provider, null));
            // Three lines of preamble and header plus one line per row written before the cancel,
            // so 3 or 4 lines.
            Assert.Equal(3 + itemsBeforeCancel, File.ReadAllLines(path).Length);
        }

        [Fact]
        public void ExportThatCannotCreateItsFileReportsAnErrorAndTheNextExportRuns()
        {
            // The missing subfolder makes creating the file fail.
            string path = Path.Combine(_folder, "missing", "audit.csv");
            Assert.Equal(ExportResult.Error, ExportAuditTrails(new AuditTrailsCSVExportProvider(path, Fields), null));

            path = Path.Combine(_folder, "audit.csv");
            Assert.Equal(ExportResult.Success, ExportAuditTrails(new AuditTrailsCSVExportProvider(path, Fields), null));
            // Three preamble lines plus all four events, showing the export after a failed one
            // runs normally.
            Assert.Equal(7, File.ReadAllLines(path).Length);
        }

        [Fact]
        public void LocksExportHoldsTheLocks()
        {
            string path = Path.Combine(_folder, "locks.xls");
            var provider = new LocksExcelExportProvider(path, ExportLocksDialog.GetExportFields());
            Assert.Equal(ExportResult.Success, Run(provider, () => LockInfoProvider.Current.ExportLocks(provider)));

            List<string[]> rows = ReadSheet(path, "Locks Report", 6);
            // Distinct folds the repeated address titles, so the header matches the field titles
            // one to one.
            Assert.Equal(ExportLocksDialog.GetExportFields().Select(f => f.Title), rows[0].Distinct());
            Assert.Equal(MockDB.Instance.GetLocks().Select(l => l.LockID.ToString()).OrderBy(id => id), rows.Skip(1).Select(r => r[0]).OrderBy(id => id));
            // Lock 8102's row begins with its ID, asset and customer tags, its sales and zone
            // route numbers, and then the five address cells.
            Assert.Equal(new[] { "8102", "EX-1", "CU-1", "11", "21", "2 Main St ", "Springfield", "IL", "62701", "" }, rows.Single(r => r[0] == "8102").Take(10));
        }
    }
}
