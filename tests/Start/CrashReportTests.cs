using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Tests.Mail;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.Start
{
    /// <summary>
    /// The crash report through Program's own crash handler: the newest log goes to the bug tracker
    /// stand-in (stubs/WebServices, reached through a proxy setting, over https) and the crash dialog shows the number
    /// the tracker answered. The dialog needs a display (test.sh gives one).
    /// </summary>
    public class CrashReportTests : IDisposable
    {
        private const int MiB = 1048576;

        // not in the temporary folder (nor in a checkout below it), whose attachments the crash handler
        // deletes after sending
        private readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "autotraq-tests", "crash-" + Guid.NewGuid().ToString("N"));
        private readonly WebServicesStandIn _webServices;

        public CrashReportTests()
        {
            _webServices = new WebServicesStandIn(Path.Combine(_folder, "web"));
            Log.InitLog(Path.Combine(_folder, "logs"));
        }

        public void Dispose()
        {
            _webServices.Dispose();
            Directory.Delete(_folder, true);
        }

        // Up to 50 KiB the newest log goes as is; a bigger one is zipped, whole while the zip stays under
        // 1 MiB, else (at 2 MiB or more) as its first and its last MiB.
        [Theory]
        [InlineData(0, false, new string[0])]
        [InlineData(48, false, new[] { "" })]
        [InlineData(48, true, new[] { ".part0", ".part1" })]
        public void Crash_SendsTheNewestLog_AndShowsTheNumberTheTrackerGave(int blocksOf64KiB, bool random, string[] zipEntrySuffixes)
        {
            var rnd = new Random(blocksOf64KiB);
            var bytes = new byte[49152];
            for (int i = 0; i < blocksOf64KiB; i++)
            {
                rnd.NextBytes(bytes);
                Log.LogError("TEST", "{0}", random ? Convert.ToBase64String(bytes) : new string('x', 65536));
            }
            string log = Log.GetLogFiles().First();

            string number = Crash(new InvalidOperationException("Test crash"));

            string bugs = Path.Combine(_folder, "web", "bugs");
            Assert.Equal(new[] { number }, Directory.GetDirectories(bugs).Select(Path.GetFileName));
            string attachment = Directory.GetFiles(Path.Combine(bugs, number)).Single(f => Path.GetFileName(f) != "report.txt");
            byte[] logBytes;
            using (var stream = File.Open(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                logBytes = copy.ToArray();
            }

            if (zipEntrySuffixes.Length == 0)
            {
                Assert.Equal(Path.GetFileName(log), Path.GetFileName(attachment));
                Assert.Equal(0, IndexOf(logBytes, File.ReadAllBytes(attachment)));
                return;
            }

            using (var zip = new ZipFile(attachment))
            {
                var entries = zip.Cast<ZipEntry>().ToList();
                Assert.Equal(zipEntrySuffixes.Select(s => Path.GetFileName(log) + s), entries.Select(e => e.Name));
                for (int i = 0; i < entries.Count; i++)
                {
                    byte[] part;
                    using (var input = zip.GetInputStream(entries[i]))
                    using (var copy = new MemoryStream())
                    {
                        input.CopyTo(copy);
                        part = copy.ToArray();
                    }
                    if (entries.Count == 2)
                    {
                        Assert.Equal(MiB, part.Length);
                    }
                    // the whole log and the first chunk start the file, the second chunk is its tail
                    int at = IndexOf(logBytes, part);
                    Assert.True(i == 0 ? at == 0 : at >= MiB, "chunk " + i + " found at " + at);
                }
            }
        }

        [Fact]
        public void Crash_SendsTheReportWhileAnAssemblyWithoutAFileIsLoaded()
        {
            AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Emitted"), System.Reflection.Emit.AssemblyBuilderAccess.Run);

            Assert.NotNull(Crash(new InvalidOperationException("Test crash")));
        }

        /// <summary>
        /// Where part stands in the log, looked for from the end, since the log only grows; -1 when it
        /// does not.
        /// </summary>
        private static int IndexOf(byte[] log, byte[] part)
        {
            for (int at = log.Length - part.Length; at >= 0; at--)
            {
                int i = 0;
                while (i < part.Length && log[at + i] == part[i])
                {
                    i++;
                }
                if (i == part.Length)
                {
                    return at;
                }
            }
            return -1;
        }

        /// <summary>
        /// Runs Program's crash handler on a thread of its own and closes the windows it opens there,
        /// returning the number the crash dialog showed (null when no crash dialog came).
        /// </summary>
        private static string Crash(Exception exc)
        {
            string number = null;
            var thread = new Thread(() =>
            {
                var timer = new System.Windows.Forms.Timer { Interval = 200 };
                timer.Tick += (s, e) =>
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => !f.InvokeRequired).ToList())
                    {
                        var dialog = form as CrashNotificationDialog;
                        if (dialog != null)
                        {
                            number = dialog.BugNumber;
                        }
                        form.Close();
                    }
                };
                timer.Start();
                typeof(Program).GetMethod("DoHandleException", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { exc });
                timer.Dispose();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return number;
        }
    }
}
