/*
 * Runs the cradle simulator script as a child process on a /dev/ttyUSB number that doesn't exist
 * yet. The constructor blocks until the script prints its ready line on standard error and the
 * device file appears. Everything the script writes to standard error is kept for Log, and a
 * failed start includes it in its message. Dispose stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace PeldaZo.AutoTraq.Tests.Cradle
{
    /// <summary>
    /// Starts the simulated cradle (stubs/CradleSimulator/start.sh: socat and the simulator) on the
    /// next free /dev/ttyUSB&lt;n&gt;, and stops it again. The test run needs LD_PRELOAD set to
    /// stubs/ptyserial/libptyserial.so (test.sh does that).
    /// </summary>
    internal sealed class SimulatedCradle : IDisposable
    {
        /// <summary>
        /// Shared by all instances and incremented before use, so the first number tried is 41.
        /// </summary>
        private static int _nextPort = 40;

        private readonly Process _socat;
        private readonly StringBuilder _log = new StringBuilder();
        private readonly ManualResetEvent _ready = new ManualResetEvent(false);

        internal SimulatedCradle(params string[] simulatorArgs)
        {
            // Interlocked stops cradles started at the same time on different threads from taking
            // the same number. Numbers whose device file already exists are skipped.
            int n = Interlocked.Increment(ref _nextPort);
            while (File.Exists("/dev/ttyUSB" + n))
            {
                n = Interlocked.Increment(ref _nextPort);
            }
            this.Port = "/dev/ttyUSB" + n;

            string root = Path.GetDirectoryName(typeof(SimulatedCradle).Assembly.Location);
            // Walks up from the test assembly's folder to the folder holding AutoTraq.slnx, and
            // builds the script path from there.
            while (!File.Exists(Path.Combine(root, "AutoTraq.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }

            // The script receives the port number first, then the simulator arguments joined by
            // spaces.
            ProcessStartInfo start = new ProcessStartInfo("bash",
                string.Format("{0}/stubs/CradleSimulator/start.sh {1} {2}", root, n, string.Join(" ", simulatorArgs)));
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            _socat = Process.Start(start);
            // This handler runs on a reader thread, and the lock keeps it from racing with Log. At
            // the end of the stream Data is null, which appends only an empty line.
            _socat.ErrorDataReceived += (s, e) =>
            {
                lock (_log)
                {
                    _log.AppendLine(e.Data);
                }
                if (e.Data != null && e.Data.Contains("simulator: ready"))
                {
                    _ready.Set();
                }
            };
            _socat.BeginErrorReadLine();

            // A missing ready line after 20 seconds or a missing device file both count as a
            // failed start, reported with the captured output.
            if (!_ready.WaitOne(TimeSpan.FromSeconds(20)) || !File.Exists(this.Port))
            {
                throw new InvalidOperationException("The simulated cradle did not start: " + this.Log);
            }
        }

        internal string Port { get; private set; }

        internal string Log
        {
            get
            {
                lock (_log)
                {
                    return _log.ToString();
                }
            }
        }

        /// <summary>
        /// Sends SIGTERM through the kill command, then waits up to five seconds for the script to
        /// exit. Nothing is sent if the process has already ended.
        /// </summary>
        public void Dispose()
        {
            // socat ends the simulator and removes its link when it is asked to stop
            if (!_socat.HasExited)
            {
                Process.Start("kill", "-TERM " + _socat.Id).WaitForExit();
                _socat.WaitForExit(5000);
            }
        }
    }
}
