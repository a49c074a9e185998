/*
 * Checks that the application log and the cradle log both filter messages by level and write to
 * the newest file in the log folder. Each test makes a fresh temporary folder with an older,
 * backdated log file and points the log at that folder. It sets both levels, then writes one
 * message that should be kept and one that should be dropped through each path. Finally it reads
 * the first file that GetLogFiles returns.
 */
using System;
using System.IO;
using System.Linq;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.Cradle;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.LocalDB
{
    public class LogTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "logs-" + Guid.NewGuid().ToString("N"));
        private readonly string _marker = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The cradle library's static level is captured here and put back in Dispose, because the
        /// test overwrites it.
        /// </summary>
        private readonly int _cradleLevel = CradleManager.LogLevel;

        public void Dispose()
        {
            CradleManager.LogLevel = _cradleLevel;
            Directory.Delete(_folder, true);
        }

        // A level of 0 or below is the configured one, negated; the level in force is the magnitude.
        [Theory]
        [InlineData(-2, 2, 3)]
        [InlineData(4, 4, 5)]
        public void LinesAreWrittenUpToTheLevelToTheNewestFile(int level, int kept, int dropped)
        {
            Directory.CreateDirectory(_folder);
            string older = Path.Combine(_folder, "AutoTraq_20200101.log");
            File.WriteAllText(older, "");
            // Backdating makes this the oldest file. The test can then check that it sorts last
            // and that the log writes to a newer one.
            File.SetLastWriteTimeUtc(older, new DateTime(2020, 1, 1));
            Log.InitLog(_folder);
            Log.SetLogLevel(level);
            Log.SetCradleLogLevel(level);
            // With the cradle manager's own level at the maximum, the kept/dropped split that the
            // test asserts comes from the level set through Log.SetCradleLogLevel.
            CradleManager.LogLevel = int.MaxValue;

            // For -2 the level in force is 2, so a level-2 message is written and a level-3 one is
            // not. For 4, level 4 passes and level 5 does not.
            Log.LogMessageVerbose(kept, "TEST", "verbose kept {0}", _marker);
            Log.LogMessageVerbose(dropped, "TEST", "verbose dropped {0}", _marker);
            CradleManager.LogCradleMessage(Guid.Empty, "ttyUSB0", CradleState.NotConnected, "TEST", (LogLevel)kept, "cradle kept {0}", _marker);
            CradleManager.LogCradleMessage(Guid.Empty, "ttyUSB0", CradleState.NotConnected, "TEST", (LogLevel)dropped, "cradle dropped {0}", _marker);

            var files = Log.GetLogFiles().ToList();
            Assert.Equal(older, files.Last());
            string text;
            // The file is opened with FileShare.ReadWrite because the log may still have it open
            // for writing.
            using (var reader = new StreamReader(new FileStream(files.First(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                text = reader.ReadToEnd();
            }
            Assert.Contains("verbose kept " + _marker, text);
            Assert.Contains("cradle kept " + _marker, text);
            // Both dropped messages share this prefix, so one check covers the verbose path and
            // the cradle path.
            Assert.DoesNotContain("dropped " + _marker, text);
        }
    }
}
