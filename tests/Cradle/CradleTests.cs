/*
 * Tests that start simulated cradles with command-line style options (fob kind, key code, stored
 * access records, cradle ID or fault) and read the docked fob through CradleManager and
 * CradleDevice. Most tests go through ReadFob, which resets the cradle, gathers every event the
 * device raises into a SessionRecord and waits for the session to end. The assertions then check
 * the key code, the decoded audit events, the errors and the ending mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using PeldaZo.Cradle;
using PeldaZo.DBO.Audit;
using Xunit;

namespace PeldaZo.AutoTraq.Tests.Cradle
{
    /// <summary>
    /// Reads fobs through CradleManager and CradleDevice from the simulated cradle on a PTY.
    /// </summary>
    public class CradleTests
    {
        /// <summary>
        /// Runs once, before the first test in the class touches a cradle, so the factories are
        /// registered before any fob is decoded.
        /// </summary>
        static CradleTests()
        {
            RemoteDB.RemoteDBFixture.RegisterFactories();
        }

        [Fact]
        public void EnumerateDevicesFindsTheCradlesThatAnswerAndTheirIdentity()
        {
            // Both cradles run at once; the one with the silent fault must be left out of the
            // enumeration. The other must be listed with the hex cradle ID it was given, which
            // reads back as 0x2468ACE0.
            using (SimulatedCradle silent = new SimulatedCradle("--fob", "standard-route", "--key", "12345678", "--fault", "silent"))
            using (SimulatedCradle cradle = new SimulatedCradle("--fob", "standard-route", "--key", "12345678", "--cradle-id", "2468ACE0"))
            {
                string[] ports = CradleManager.EnumerateDevices();

                Assert.Contains(cradle.Port, ports);
                Assert.DoesNotContain(silent.Port, ports);
                Assert.NotEqual(CradleState.NotConnected, CradleManager.GetDeviceState(cradle.Port));
                Assert.Equal(0x2468ACE0, CradleManager.GetDevice(cradle.Port, null).CradleID.HardwareID);
            }
        }

        [Theory]
        [InlineData("standard-zone", "12345678")]
        [InlineData("economy", "10203040")]
        [InlineData("autotraq-route", "13456789")]
        public void ReadsTheDockedFobsKeyCode(string kind, string key)
        {
            using (SimulatedCradle cradle = new SimulatedCradle("--fob", kind, "--key", key))
            {
                SessionRecord session = ReadFob(cradle);

                FobInfoEventArgs keyCode = session.FobInfo.First();
                Assert.Same(FobInfoParts.KeyCode, keyCode.NewFobInfoParts);
                // BitConverter writes the bytes as uppercase hex with dashes between them, so
                // removing the dashes turns bytes 12 34 56 78 into "12345678", the string passed
                // as --key.
                Assert.Equal(key, BitConverter.ToString(keyCode.FobInfo.EncodedBytes).Replace("-", string.Empty));
                // Dashes and spaces are dropped and case is ignored, so "standard-zone" becomes
                // "standardzone" and a type named "Standard Zone" becomes "StandardZone", and the
                // two match.
                Assert.Equal(kind.Replace("-", string.Empty), keyCode.FobInfo.Type.ToString().Replace(" ", string.Empty), true);
                Assert.Equal(SessionEndingMode.Normal, session.End.EndingMode);
                Assert.Null(session.End.Error);
            }
        }

        [Fact]
        public void DownloadsAnAutoTraqFobsAuditTrailAndClearsIt()
        {
            // The times fall on whole minutes because records carry them as yyyyMMddHHmm, which
            // has no seconds; this one is 08:30 three days ago.
            DateTime first = DateTime.Today.AddDays(-3).AddHours(8).AddMinutes(30);
            DateTime second = DateTime.Today.AddDays(-1).AddHours(17).AddMinutes(5);
            // Each --record value is lock ID, time and access type, separated by slashes.
            using (SimulatedCradle cradle = new SimulatedCradle("--fob", "autotraq-route", "--key", "13456789",
                "--record", "51525354/" + first.ToString("yyyyMMddHHmm") + "/Accepted",
                "--record", "61626364/" + second.ToString("yyyyMMddHHmm") + "/Denied"))
            {
                SessionRecord session = ReadFob(cradle);

                List<IAuditEvent> events = session.Events;
                Assert.Equal(2, events.Count);
                Assert.Equal(first, events[0].AccessTime.DateTime);
                Assert.Equal(AccessType.Accepted, events[0].AccessType);
                Assert.Equal(second, events[1].AccessTime.DateTime);
                Assert.Equal(AccessType.Denied, events[1].AccessType);
                Assert.Contains(session.FobInfo, e => e.NewFobInfoParts == FobInfoParts.ATEvents);
                Assert.Equal(SessionEndingMode.Normal, session.End.EndingMode);

                // read again: the fob has no records left
                SessionRecord again = ReadFob(cradle);
                Assert.Equal(0, ((ATFobSession)again.End.Session).CurrentATCount);
                Assert.DoesNotContain(again.FobInfo, e => e.NewFobInfoParts == FobInfoParts.PartialATEvents);
            }
        }

        [Fact]
        public void DecodesAnAutoTraqZoneFobsAccessTime()
        {
            DateTime time = DateTime.Today.AddDays(-2).AddHours(10);
            using (SimulatedCradle cradle = new SimulatedCradle("--fob", "autotraq-zone", "--key", "03456789",
                "--record", "51525354/" + time.ToString("yyyyMMddHHmm") + "/Accepted"))
            {
                Assert.Equal(time, ReadFob(cradle).Events.Single().AccessTime.DateTime);
            }
        }

        [Fact]
        public void DecodesAnAccessAfterTheLeapDayOfTheRefreshYear()
        {
            // 1 March 2024 follows the 29 February of a leap year, so a decoder that skipped the
            // leap day would be a day off here.
            DateTime time = new DateTime(2024, 3, 1, 10, 0, 0);
            using (SimulatedCradle cradle = new SimulatedCradle("--fob", "autotraq-route", "--key", "13456789",
                "--record", "51525354/" + time.ToString("yyyyMMddHHmm") + "/Accepted"))
            {
                Assert.Equal(time, ReadFob(cradle).Events.Single().AccessTime.DateTime);
            }
        }

        // two accesses in one minute by one fob: on locks that differ only in the first byte of their
        // ID, or of types that differ only above their first byte
        [Theory]
        [InlineData("61525354", "Accepted", "Accepted")]
        [InlineData("51525354", "ClearValidationPeriod", "NextOpenAccepted")]
        public void GivesTwoAccessesInTheSameMinuteTheirOwnIDs(string secondLock, string firstType, string secondType)
        {
            string time = DateTime.Today.AddDays(-1).AddHours(9).ToString("yyyyMMddHHmm");
            using (SimulatedCradle cradle = new SimulatedCradle("--fob", "autotraq-route", "--key", "13456789",
                "--record", "51525354/" + time + "/" + firstType,
                "--record", secondLock + "/" + time + "/" + secondType))
            {
                List<IAuditEvent> events = ReadFob(cradle).Events;

                Assert.Equal(2, events.Count);
                // Both records share the fob, the minute and everything but the one byte named
                // above, so equal IDs would show that the differing byte was lost.
                Assert.NotEqual(events[0].EventID, events[1].EventID);
            }
        }

        [Fact]
        public void LeavesOutAFobSafesTopRecordAndReadsOn()
        {
            DateTime time = DateTime.Today.AddDays(-1).AddHours(9);
            // 3A231233 is the fob safe 7F000001 as the fob stores it
            using (SimulatedCradle cradle = new SimulatedCradle("--fob", "autotraq-route", "--key", "13456789",
                "--record", "3A231233/" + time.ToString("yyyyMMddHHmm") + "/Accepted",
                "--record", "51525354/" + time.AddHours(1).ToString("yyyyMMddHHmm") + "/Accepted"))
            {
                SessionRecord session = ReadFob(cradle);

                // Only the record an hour later comes through, and the session still ends
                // normally.
                Assert.Equal(time.AddHours(1), session.Events.Single().AccessTime.DateTime);
                Assert.Equal(SessionEndingMode.Normal, session.End.EndingMode);
            }
        }

        [Theory]
        [InlineData("bad-checksum", "Invalid Initial Message Received", SessionEndingMode.Error)]
        [InlineData("bad-reply", "Invalid Message Received (Unknown Message or Bad Checksum)", SessionEndingMode.CommandTimeout)]
        public void EndsTheSessionWhenTheFobsMessagesFailTheirChecksum(string fault, string error, SessionEndingMode ending)
        {
            using (SimulatedCradle cradle = new SimulatedCradle("--fob", "autotraq-route", "--key", "13456789", "--fault", fault))
            {
                SessionRecord session = ReadFob(cradle);

                Assert.Contains(error, session.Errors.Select(e => e.Key));
                Assert.Equal(ending, session.End.EndingMode);
                // A timeout event is expected exactly in the case whose session ends with
                // CommandTimeout.
                Assert.Equal(ending == SessionEndingMode.CommandTimeout, session.TimedOut);
            }
        }

        // resets the cradle, which then reports its fob, and records the session until it ends
        private static SessionRecord ReadFob(SimulatedCradle cradle)
        {
            // Each handler below writes into the one SessionRecord for this read.
            CradleDevice device = CradleManager.GetDevice(cradle.Port, null);
            SessionRecord session = new SessionRecord();
            EventHandler<FobInfoEventArgs> fobInfo = (s, e) => session.FobInfo.Add(e);
            EventHandler<SessionErrorEventArgs> error = (s, e) => session.Errors.Add(e.Error);
            EventHandler<OperationTimeoutEventArgs> timeout = (s, e) => session.TimedOut = true;
            EventHandler<SessionEndEventArgs> end = (s, e) =>
            {
                session.End = e;
                session.Ended.Set();
            };
            device.FobInfoAvailable += fobInfo;
            device.SessionError += error;
            device.OperationTimeout += timeout;
            device.SessionEnd += end;
            try
            {
                // Begin and End are called back to back, so this blocks until the reset finishes;
                // the session then goes on and is awaited through the SessionEnd handler.
                device.EndResetCradle(device.BeginResetCradle(null, null, TimeSpan.FromSeconds(5)));
                // Waits up to 30 seconds; on failure the message carries the simulator's log.
                Assert.True(session.Ended.WaitOne(TimeSpan.FromSeconds(30)), "The session did not end: " + cradle.Log);
            }
            finally
            {
                // The handlers are removed even after a failed wait, so none of this read's
                // handlers stay attached to the device for a later read.
                device.FobInfoAvailable -= fobInfo;
                device.SessionError -= error;
                device.OperationTimeout -= timeout;
                device.SessionEnd -= end;
            }
            return session;
        }

        private class SessionRecord
        {
            internal readonly List<FobInfoEventArgs> FobInfo = new List<FobInfoEventArgs>();
            internal readonly List<ErrorMessage> Errors = new List<ErrorMessage>();
            internal readonly ManualResetEvent Ended = new ManualResetEvent(false);
            internal bool TimedOut;
            internal SessionEndEventArgs End;

            internal List<IAuditEvent> Events
            {
                get
                {
                    // Only PartialATEvents parts are gathered; their Data is cast to a list of
                    // audit events and joined in the order the parts arrived, and ATEvents parts
                    // add nothing.
                    return FobInfo.Where(e => e.NewFobInfoParts == FobInfoParts.PartialATEvents)
                        .SelectMany(e => (IList<IAuditEvent>)e.Data).ToList();
                }
            }
        }
    }
}
