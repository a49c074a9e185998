/*
 * Tests the path from a fob on a simulated cradle through CradleHost into the local store, the
 * upload to the remote database and the printout. ReadFob builds a host, finds the single cradle,
 * waits for FobRead and then for the upload the read started. RemoteCount then counts remote audit
 * trails in a time window. The tests share the random Start time, the RemoteConnectionMonitor
 * instance, the current AuditTrailsProvider and the station settings, so each one first waits for
 * a connection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.AutoTraq.Tests.Cradle;
using PeldaZo.Cradle;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.CradleHost
{
    /// <summary>
    /// Fobs read from the simulated cradle through the main window's CradleHost, with the local
    /// database, the remote database on MariaDB and the printer (CUPS with the cups-pdf queue that
    /// scripts/cups-pdf.sh makes the default, writing into CUPS_PDF_DIR).
    /// </summary>
    [Collection("RemoteDB")]
    public class CradleHostTests
    {
        private static readonly string PdfFolder = Environment.GetEnvironmentVariable("CUPS_PDF_DIR") ?? "/tmp/autotraq-pdf";

        // a day and minute of its own in the last year, so that no other upload falls in the window
        private static readonly DateTime Start = DateTime.Today.AddDays(-2 - new Random().Next(300)).AddMinutes(new Random().Next(600));

        private static FobReadEventArgs ReadFob(params string[] simulatorArgs)
        {
            using (SimulatedCradle cradle = new SimulatedCradle(simulatorArgs))
            {
                var host = new PeldaZo.AutoTraq.CradleHost();
                FobReadEventArgs read = null;
                var done = new ManualResetEventSlim();
                host.FobRead += (s, e) =>
                {
                    read = e;
                    done.Set();
                };
                // Only the simulator's port is searched, with a 5-second limit, and exactly one
                // cradle must answer.
                Assert.Single(host.FindCradles(new[] { cradle.Port }, TimeSpan.FromSeconds(5)));
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "No fob was read: " + cradle.Log);

                // the upload the fob started
                WaitUploaded();
                return read;
            }
        }

        private static string Record(string lockID, DateTime time, string accessType)
        {
            // For example, lock "51525354" at 10:00 on 1 March 2024 with "Accepted" gives
            // "51525354/202403011000/Accepted".
            return lockID + "/" + time.ToString("yyyyMMddHHmm") + "/" + accessType;
        }

        private static int RemoteCount(DateTime from, DateTime to, bool onlyInvalid)
        {
            // The window and the onlyInvalid flag are the only filters passed; every other
            // argument is left false or null.
            return AuditTrailsProvider.Current.GetAuditTrailsCount(from, to, false, false, onlyInvalid, null, null, null, null);
        }

        private static void WaitUploaded()
        {
            // Polls every 100 ms for up to 30 seconds and returns without failing, so a stalled
            // upload shows up in the caller's later assertions.
            var until = DateTime.UtcNow.AddSeconds(30);
            while (AuditTrailsProvider.Current.IsUploadingAuditTrails() && DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
            }
        }

        // an earlier test may have left the connection monitor disconnected; its timer finds the server again
        private static void WaitConnected()
        {
            // After the hint, it polls every 200 ms for up to 40 seconds and fails if the monitor
            // still reports no connection.
            RemoteConnectionMonitor.Instance.HintConnectionLost();
            var until = DateTime.UtcNow.AddSeconds(40);
            while (!RemoteConnectionMonitor.Instance.IsConnected && DateTime.UtcNow < until)
            {
                Thread.Sleep(200);
            }
            Assert.True(RemoteConnectionMonitor.Instance.IsConnected);
        }

        [Fact]
        public void AnAutoTraqFobsAuditTrailIsStoredUploadedAndClearedFromTheFob()
        {
            WaitConnected();

            FobReadEventArgs read = ReadFob("--fob", "autotraq-route", "--key", "13456789",
                "--record", Record("51525354", Start, "Accepted"),
                "--record", Record("61626364", Start.AddMinutes(30), "Denied"),
                "--record", Record("71525354", Start.AddMinutes(40), "BatteryLowAccept"));

            Assert.Equal("AutoTraq Route fob BQR1929: 3 audit trail events stored, fob cleared", read.Status);
            Assert.False(AuditTrailsProvider.Current.HasLocalAuditTrailsToUpload());
            // the denied access to a lock not yet in service is not trusted and not uploaded; an
            // accepted one with a low battery is
            Assert.Equal(2, RemoteCount(Start.AddMinutes(-1), Start.AddHours(2), false));
            Assert.Equal(0, RemoteCount(Start.AddMinutes(-1), Start.AddHours(2), true));
        }

        [Fact]
        public void WhatIsReadWhileDisconnectedStaysStoredUntilUploaded()
        {
            WaitConnected();
            // The disconnect is simulated after the wait, so this read is stored locally and not
            // uploaded.
            RemoteConnectionMonitor.Instance.MockSimulateDisconnect();
            DateTime time = Start.AddHours(5);

            Assert.EndsWith("1 audit trail events stored, fob cleared", ReadFob("--fob", "autotraq-route", "--key", "13456789",
                "--record", Record("81828384", time, "Accepted")).Status);
            Assert.True(AuditTrailsProvider.Current.HasLocalAuditTrailsToUpload());

            // the "Upload audit trails" command once the server is back
            WaitConnected();
            // The upload is started by hand once the connection is back, and WaitUploaded waits
            // for it.
            AuditTrailsProvider.Current.BeginUploadingAuditTrails();
            WaitUploaded();
            Assert.False(AuditTrailsProvider.Current.HasLocalAuditTrailsToUpload());
            Assert.Equal(1, RemoteCount(time.AddMinutes(-1), time.AddMinutes(1), false));
        }

        [Fact]
        public void WithAutoPrintOnTheUploadedEventsArePrinted()
        {
            WaitConnected();
            StationSettings station = StationSettings.CurrentSettings;
            // The station is registered under the same cradle ID that the cradle tests give their
            // simulator.
            station.UpdateRegistration(new CradleID(0x2468ACE0), "Cradle-G", "Station G", "AT", "TEST-REG-G");
            // PDFs that exist before the read are remembered, so only a file written by this print
            // job counts.
            string[] before = Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf") : new string[0];
            SetAutoPrint(station, true);
            try
            {
                Assert.True(station.AutoPrint);
                ReadFob("--fob", "autotraq-route", "--key", "13456789", "--record", Record("71727374", Start.AddHours(3), "Accepted"));

                string text = PdfText(before);
                Assert.Contains("Audit Trails AutoPrint", text);
                Assert.Contains("Lock: 877748550", text);
                Assert.Contains(Start.AddHours(3).ToString(" HH:mm"), text);
            }
            finally
            {
                // AutoPrint is switched off again even on failure, so later tests don't print.
                SetAutoPrint(station, false);
            }
        }

        // what the start's synchronisation keeps locally from the remote settings, read back by the station
        private static void SetAutoPrint(StationSettings station, bool autoPrint)
        {
            // The station's current ID, name and time zone are written back unchanged, with only
            // AutoPrint set; Reload must return true for the station to pick it up.
            var settings = new StationInfoBuilder();
            settings.SetStationID(station.StationID);
            settings.SetStationName(station.StationName);
            settings.SetTimezone(station.TimeZone);
            settings.SetAutoPrint(autoPrint);
            MockLocalDB.Instance.UpdateStationSettings(settings.Build());
            Assert.True(station.Reload());
        }

        // the text of the PDF that cups-pdf writes for the print job
        private static string PdfText(string[] before)
        {
            // Polls every 500 ms for up to 60 seconds for a PDF that was not in the list taken
            // before.
            var until = DateTime.UtcNow.AddSeconds(60);
            string pdf = null;
            while (pdf == null && DateTime.UtcNow < until)
            {
                Thread.Sleep(500);
                pdf = Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf").Except(before).FirstOrDefault() : null;
            }
            Assert.True(pdf != null, "No PDF came out in " + PdfFolder);
            Thread.Sleep(1000);
            // The path is quoted so a folder with spaces still works, and "-" makes pdftotext
            // write the text to standard output.
            var start = new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string text = process.StandardOutput.ReadToEnd();
                // The output is read to the end before waiting for exit.
                process.WaitForExit();
                return text;
            }
        }

        [Theory]
        [InlineData("standard-route", "12345678", "Standard Route fob BGE1656")]
        [InlineData("economy", "10203040", "Economy fob TU0064")]
        public void AFobsIdentityIsShown(string kind, string key, string status)
        {
            // Without records the read only reports the fob's type and identity.
            Assert.Equal(status, ReadFob("--fob", kind, "--key", key).Status);
        }
    }
}
