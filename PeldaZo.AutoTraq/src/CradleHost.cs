using System;
using System.Collections.Generic;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Providers;
using PeldaZo.Cradle;
using PeldaZo.DBO.Fobs;

namespace PeldaZo.AutoTraq
{
    /// <summary>
    /// Hosts the docked cradle for the main window: a fob put in the cradle is read, and an AutoTraq
    /// fob's audit trail is stored in the local database before the session clears the fob, then
    /// uploaded. FobRead tells what was read, once per fob, on the cradle's thread.
    /// </summary>
    internal class CradleHost
    {
        private readonly List<CradleDevice> _devices = new List<CradleDevice>();

        public event EventHandler<FobReadEventArgs> FobRead;

        /// <summary>
        /// Resets the cradle on each of the given serial ports (the window gives them all), listening
        /// before each reset, because a cradle reports its docked fob right after the reset (a probe
        /// through CradleManager.EnumerateDevices would read, and clear, an AutoTraq fob with nobody
        /// listening). Returns the cradles that answered within the timeout.
        /// </summary>
        public IList<CradleDevice> FindCradles(IEnumerable<string> ports, TimeSpan timeout)
        {
            List<KeyValuePair<CradleDevice, IAsyncResult>> probes = new List<KeyValuePair<CradleDevice, IAsyncResult>>();
            foreach (string port in ports)
            {
                CradleDevice device = CradleManager.GetDevice(port, "AutoTraq");
                this.Attach(device);
                probes.Add(new KeyValuePair<CradleDevice, IAsyncResult>(device, device.BeginResetCradle(null, null, timeout)));
            }

            foreach (KeyValuePair<CradleDevice, IAsyncResult> probe in probes)
            {
                try
                {
                    probe.Key.EndResetCradle(probe.Value);
                    Log.LogMessage("CradleHost", "Found {0}", probe.Key);
                    _devices.Add(probe.Key);
                }
                catch (Exception)
                {
                    this.Detach(probe.Key);
                }
            }
            return _devices.AsReadOnly();
        }

        private void Attach(CradleDevice device)
        {
            device.FobInfoAvailable += this.device_FobInfoAvailable;
            device.SessionEnd += this.device_SessionEnd;
        }

        private void Detach(CradleDevice device)
        {
            device.FobInfoAvailable -= this.device_FobInfoAvailable;
            device.SessionEnd -= this.device_SessionEnd;
        }

        private void device_FobInfoAvailable(object sender, FobInfoEventArgs e)
        {
            ATFobSession session = e.Session as ATFobSession;
            if (session == null)
            {
                return;
            }

            if (e.NewFobInfoParts == FobInfoParts.KeyCode)
            {
                // before the first record set is processed; the local store reads this pre-processor's info
                session.AuditTrailEventsPreProcessor = CustomAuditTrailEventPreProcessor.Instance;
            }
            else if ((e.NewFobInfoParts & FobInfoParts.ATCount) == FobInfoParts.ATCount)
            {
                CustomAuditTrailEventPreProcessor.Instance.PrepareForProcessing(session.CurrentATCount);
            }
            else if (e.NewFobInfoParts == FobInfoParts.ATEvents)
            {
                // the session clears the fob once this returns, so the events are stored first
                MockLocalDB.Instance.InsertAuditTrails(session.SessionID, session.GetCurrentATEvents(),
                    UsersInfoProvider.Current.AuthenticatedUser, RemoteConnectionMonitor.Instance.IsConnected);
                AuditTrailsProvider.Current.BeginUploadingAuditTrails();
            }
        }

        private void device_SessionEnd(object sender, SessionEndEventArgs e)
        {
            IFobInfo fob = e.Session.CurrentFobInfo;
            string text = fob == null ? "Unknown fob" : string.Format("{0} fob {1}", fob.Type, fob.KeyLabel);
            ATFobSession session = e.Session as ATFobSession;
            if (e.EndingMode != SessionEndingMode.Normal)
            {
                text += string.Format(": read failed ({0})", e.EndingMode);
            }
            else if (session != null && (session.CurrentFobInfoPartsAvailable & FobInfoParts.ATEvents) == FobInfoParts.ATEvents)
            {
                text += string.Format(": {0} audit trail events stored", session.GetCurrentATEvents().Count);
                text += e.Error == null ? ", fob cleared" : string.Empty;
            }
            else if (session != null && e.Error == null)
            {
                text += ": no audit trail events";
            }
            if (e.Error != null)
            {
                text += " (" + e.Error.Key + ")";
            }

            Log.LogMessage("CradleHost", "{0} on {1}", text, ((CradleDevice)sender).COMPort);
            EventHandler<FobReadEventArgs> handler = this.FobRead;
            if (handler != null)
            {
                handler(this, new FobReadEventArgs(text));
            }
        }
    }

    /// <summary>
    /// One fob that was read: the status line that says what was read.
    /// </summary>
    internal class FobReadEventArgs : System.EventArgs
    {
        public FobReadEventArgs(string status)
        {
            this.Status = status;
        }

        public string Status { get; private set; }
    }
}
