using System;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;
using MELNERA.Events;
using PeldaZo.AutoTraq.Providers;

namespace PeldaZo.AutoTraq
{
    /// <summary>
    /// The main window's cradle: once shown it looks for the cradle, and each fob read there gets one
    /// line in the status bar, beside the state of the audit trails upload. File > Upload audit
    /// trails uploads what the local database holds (for example what was read while running
    /// isolated).
    /// </summary>
    public partial class frmMain
    {
        private CradleHost cradleHost;
        private UploadListener uploadListener;
        private ToolStripMenuItem mnuFileUploadAuditTrails;
        private ToolStripStatusLabel lblUploadStatus;

        private void InitializeCradle()
        {
            this.mnuFileUploadAuditTrails = new ToolStripMenuItem();
            this.mnuFileUploadAuditTrails.Name = "mnuFileUploadAuditTrails";
            this.mnuFileUploadAuditTrails.Text = "&Upload audit trails";
            this.mnuFileUploadAuditTrails.Click += this.mnuFileUploadAuditTrails_Click;
            this.mnuFile.DropDownItems.Insert(0, this.mnuFileUploadAuditTrails);
            this.mnuFile.DropDownOpening += this.mnuFile_DropDownOpening;
            this.lblUploadStatus = new ToolStripStatusLabel();
            this.lblUploadStatus.Name = "lblUploadStatus";
            this.stsMain.Items.Add(this.lblUploadStatus);

            this.uploadListener = new UploadListener(this);
            AuditTrailsProvider.Current.AttachEvent("AuditTrailsProviderStateChanged", this.uploadListener);

            this.cradleHost = new CradleHost();
            this.cradleHost.FobRead += (sender, e) => this.ShowStatus(e.Status);
            this.Shown += this.frmMain_ShownFindCradle;
        }

        private void frmMain_ShownFindCradle(object sender, EventArgs e)
        {
            const string looking = "Looking for the cradle...";
            this.lblStatus.Text = looking;
            Task.Factory.StartNew(() =>
            {
                var cradles = this.cradleHost.FindCradles(SerialPort.GetPortNames(), TimeSpan.FromSeconds(2));
                string text = cradles.Count == 0 ? "No cradle found" : string.Format("Cradle ready on {0}", cradles[0].COMPort);
                // unless a docked fob was read meanwhile
                this.BeginInvoke(new Action(() => this.lblStatus.Text = this.lblStatus.Text == looking ? text : this.lblStatus.Text));
            });
        }

        private void mnuFile_DropDownOpening(object sender, EventArgs e)
        {
            this.mnuFileUploadAuditTrails.Enabled = !AuditTrailsProvider.Current.IsUploadingAuditTrails()
                && AuditTrailsProvider.Current.HasLocalAuditTrailsToUpload();
        }

        private void mnuFileUploadAuditTrails_Click(object sender, EventArgs e)
        {
            if (!RemoteConnectionMonitor.Instance.IsConnected)
            {
                this.ShowStatus(this.lblUploadStatus, "Not connected to the remote database");
                return;
            }
            AuditTrailsProvider.Current.BeginUploadingAuditTrails();
        }

        private void ShowStatus(string text)
        {
            this.ShowStatus(this.lblStatus, text);
        }

        // callable from any thread
        private void ShowStatus(ToolStripStatusLabel label, string text)
        {
            if (this.IsDisposed || !this.IsHandleCreated)
            {
                return;
            }
            this.BeginInvoke(new Action(() => label.Text = text));
        }

        /// <summary>
        /// Listens to the audit trails provider for the window (the provider holds its listeners
        /// weakly, so the window keeps this one).
        /// </summary>
        private class UploadListener : IWeakEventTarget
        {
            private readonly frmMain form;

            public UploadListener(frmMain form)
            {
                this.form = form;
            }

            public IComparable TargetFriendlyID
            {
                get { return "frmMain"; }
            }

            public void WeakEventNotification(IWeakEventSource weakSource, string eventName, WeakEventArgs args)
            {
                string text = "Uploading audit trails...";
                if (!AuditTrailsProvider.Current.IsUploadingAuditTrails())
                {
                    // what failed to upload stays in the local database
                    text = AuditTrailsProvider.Current.HasLocalAuditTrailsToUpload() ? "Audit trails not all uploaded" : "Audit trails uploaded";
                }
                this.form.ShowStatus(this.form.lblUploadStatus, text);
            }
        }
    }
}
