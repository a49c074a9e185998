/*
 * Shows a modal progress window for an export that runs on a worker thread. ShowExport subscribes
 * to the provider's item and finish events, starts the export and shows the dialog. Those events
 * are marshalled to the owner's thread and passed to UpdateProgress and NotifyComplete while the
 * dialog is visible. The exportPending flag decides whether closing gives OK or Cancel, and a
 * Cancel result makes ShowExport cancel the provider. After the dialog closes, ShowExport keeps
 * pumping messages until the provider signals that it has finished.
 */
using System;
using System.Windows.Forms;
using PeldaZo.AutoTraq.Export;
using PeldaZo.DBO;

namespace PeldaZo.AutoTraq.Dialogs
{
    using System.Diagnostics;

    public class ExportProgressDialog : Form
    {
        //Stop watch to display export time
        private Stopwatch stopWatch;

        private System.ComponentModel.IContainer components;
        private Button btnCancel;
        private ProgressBar pbExportProgress;
        private Label lblExportStatus;
        private Label lblETA;

        /// <summary>
        /// Cleared by NotifyComplete, or when a continuous progress report reaches Maximum; while
        /// it is true, closing the dialog counts as a cancel.
        /// </summary>
        private bool exportPending = true;

        public ExportProgressDialog(int totalCount)
        {
            this.InitializeComponent();

            this.stopWatch = new Stopwatch();

            // A count of zero or less selects marquee mode, in which UpdateProgress shows elapsed
            // time instead of an ETA and never marks the export complete.
            if (totalCount <= 0)
            {
                //unknown # of rows total so only displaying marquee for now
                this.pbExportProgress.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                this.pbExportProgress.Style = ProgressBarStyle.Continuous;
                this.pbExportProgress.Minimum = 0;
                this.pbExportProgress.Maximum = totalCount;
                this.pbExportProgress.Value = 0;
            }

            this.lblExportStatus.Text = "Exporting..";
            this.lblExportStatus.ForeColor = System.Drawing.SystemColors.GrayText;

            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += this.btnCancel_Click;
            this.FormClosing += this.FormClosingHandler;
        }

        private void FormClosingHandler(object sender, FormClosingEventArgs e)
        {
            // Once the export is no longer pending, closing makes ShowDialog return OK without a
            // prompt.
            if (!this.exportPending)
            {
                //we are done just closing..
                this.DialogResult = DialogResult.OK;
                return;
            }

            // Only a user close, from the title bar or from btnCancel calling Close, asks for
            // confirmation; any other close reason falls through to Cancel directly.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                DialogResult dr = MessageBox.Show(
                    "The export is still pending!" + "\r\n" + "\r\n" + "Would you like to cancel now?",
                    "Cancel Export?",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (dr == DialogResult.No)
                {
                    // Keeps the dialog open and the export running.
                    e.Cancel = true;
                    return;
                }
            }

            // ShowExport reads this result and cancels the provider.
            this.DialogResult = DialogResult.Cancel;
        }

        public void UpdateProgress(int currentCount)
        {
            // Reports may arrive off the UI thread; Invoke re-enters this method synchronously on
            // the dialog's thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<int>(this.UpdateProgress), currentCount);
                return;
            }
            
            // The stopwatch starts at the first report rather than at construction, so ETA and
            // elapsed time count from the first exported item. If the user declines a cancel after
            // btnCancel stopped it, the next report restarts it.
            if (!this.stopWatch.IsRunning)
            {
                this.stopWatch.Start();
            }

            if (this.pbExportProgress.Style != ProgressBarStyle.Marquee)
            {
                // A count at or above Maximum is treated as completion, and Value is only assigned
                // below Maximum.
                if (currentCount < this.pbExportProgress.Maximum)
                {
                    this.pbExportProgress.Value = currentCount;

                    // Guards the division below against a zero count.
                    if (currentCount > 0)
                    {
                        // Average milliseconds per item times the items left, in long integer
                        // arithmetic. For example, 5000 ms elapsed after 40 of 100 items gives
                        // 5000/40 = 125, times 60 = 7500 ms, which the branches below show as
                        // "ETA: 7 seconds..".
                        var baseEta = TimeSpan.FromMilliseconds((this.stopWatch.ElapsedMilliseconds / currentCount) *
                                                                       (this.pbExportProgress.Maximum - currentCount));

                        if (baseEta.TotalHours > 2)
                        {
                            this.lblETA.Text = "ETA: Over two hours!";
                        }
                        else if (baseEta.TotalMinutes > 1)
                        {
                            this.lblETA.Text = string.Format("ETA: {0} minutes..", (int)baseEta.TotalMinutes);
                        }
                        else if (baseEta.TotalSeconds > 2)
                        {
                            this.lblETA.Text = string.Format("ETA: {0} seconds..", (int)baseEta.TotalSeconds);
                        }
                        else
                        {
                            this.lblETA.Text = "ETA: a few seconds..";
                        }
                    }

                }
                else
                {
                    this.pbExportProgress.Style = ProgressBarStyle.Continuous;
                    this.btnCancel.Text = "Close";
                    this.lblExportStatus.Text = "Export Complete!";
                    this.exportPending = false;
                }
            }
            else
            {
                // Marquee mode has no total to estimate from, so the label shows the stopwatch's
                // elapsed time instead.
                this.lblETA.Text = "Time Elapsed: " + this.stopWatch.Elapsed;
            }

            this.lblETA.Visible = true;
        }

        public void NotifyComplete(ExportResult result)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<ExportResult>(this.NotifyComplete), result);
                return;
            }

            // Freezes the time shown in the finished label below.
            this.stopWatch.Stop();

            this.pbExportProgress.Style = ProgressBarStyle.Continuous;
            // Fills the bar in either mode; in marquee mode Maximum keeps the ProgressBar default,
            // so the bar still shows full.
            this.pbExportProgress.Value = this.pbExportProgress.Maximum;
            this.btnCancel.Text = "Close";
            this.btnCancel.Image = global::PeldaZo.AutoTraq.Properties.Resources.accept;

            if (result == ExportResult.Success)
            {
                this.lblExportStatus.Text = "Export completed successfully!";
                this.lblExportStatus.ForeColor = System.Drawing.Color.Green;
            }
            else if (result == ExportResult.Cancelled)
            {
                this.lblExportStatus.Text = "Export cancelled by user";
                this.lblExportStatus.ForeColor = System.Drawing.SystemColors.GrayText;
            }
            else
            {
                // Any result other than Success or Cancelled is reported as an error.
                this.lblExportStatus.Text = "Export aborted due to an error!";
                this.lblExportStatus.ForeColor = System.Drawing.Color.Red;
            }

            this.lblETA.Text = "Finished in " + this.stopWatch.Elapsed;
            this.lblETA.Visible = true;
            this.exportPending = false;
        }
        
        /// <summary>
        /// Starts the export through startExport and shows its progress until the user closes
        /// the dialog; closing it while the export is pending cancels the export. Returns once the
        /// provider has finished.
        /// </summary>
        internal static void ShowExport<T>(Form owner, ExportProviderBase<T> provider, Func<ExportOperation> startExport)
        {
            ExportProgressDialog dialog = null;
            // Set by the provider's finish event; ShowExport does not return until then, even
            // after the dialog has closed.
            var finished = new System.Threading.ManualResetEvent(false);

            // The provider reports from its worker thread without waiting: the reports reach the
            // dialog on the owner's thread, and only while the dialog is shown.
            provider.ItemExported += count => owner.BeginInvoke(new Action(() =>
            {
                // Reports that arrive after the dialog has been closed or disposed are dropped.
                if (!dialog.IsDisposed && dialog.Visible) dialog.UpdateProgress(count);
            }));
            provider.ExportFinished += result =>
            {
                owner.BeginInvoke(new Action(() =>
                {
                    if (!dialog.IsDisposed && dialog.Visible) dialog.NotifyComplete(result);
                }));
                // Signalled after the final update is queued, so the wait loop below can end.
                finished.Set();
            };

            // The export starts before the dialog exists, because the item count it returns sizes
            // the progress bar.
            ExportOperation op = startExport();
            using (dialog = new ExportProgressDialog(op.AvailableItemsCount))
            {
                // ShowDialog blocks until the dialog closes; FormClosingHandler returns Cancel
                // only while the export was still pending.
                if (dialog.ShowDialog(owner) == DialogResult.Cancel)
                    provider.Cancel();

                // A cancelled export stops at its next item; the provider then closes its file.
                while (!finished.WaitOne(20))
                    Application.DoEvents();
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Stops the clock before closing; FormClosingHandler then decides between OK and
            // Cancel.
            this.stopWatch.Stop();
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the designer's component container along with the form.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The button text, status text and ETA label visibility set here are
        /// replaced at runtime by the constructor and the progress methods.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExportProgressDialog));
            this.btnCancel = new Button();
            this.pbExportProgress = new ProgressBar();
            this.lblExportStatus = new Label();
            this.lblETA = new Label();
            this.SuspendLayout();
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this.btnCancel.BackColor = System.Drawing.Color.WhiteSmoke;
            this.btnCancel.FlatStyle = FlatStyle.Popup;
            this.btnCancel.Image = global::PeldaZo.AutoTraq.Properties.Resources.cancel;
            this.btnCancel.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.btnCancel.Location = new System.Drawing.Point(335, 82);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(97, 32);
            this.btnCancel.TabIndex = 0;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.btnCancel.TextImageRelation = TextImageRelation.ImageBeforeText;
            this.btnCancel.UseVisualStyleBackColor = false;
            // 
            // pbExportProgress
            // 
            this.pbExportProgress.Anchor = ((AnchorStyles)((AnchorStyles.Left | AnchorStyles.Right)));
            this.pbExportProgress.Location = new System.Drawing.Point(12, 45);
            this.pbExportProgress.Name = "pbExportProgress";
            this.pbExportProgress.Size = new System.Drawing.Size(420, 23);
            this.pbExportProgress.TabIndex = 1;
            // 
            // lblExportStatus
            // 
            this.lblExportStatus.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.lblExportStatus.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblExportStatus.Location = new System.Drawing.Point(12, 20);
            this.lblExportStatus.Name = "lblExportStatus";
            this.lblExportStatus.Size = new System.Drawing.Size(420, 21);
            this.lblExportStatus.TabIndex = 2;
            this.lblExportStatus.Text = "Export Operation Information";
            this.lblExportStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblETA
            // 
            this.lblETA.AutoSize = true;
            this.lblETA.ForeColor = System.Drawing.SystemColors.GrayText;
            this.lblETA.Location = new System.Drawing.Point(12, 80);
            this.lblETA.Name = "lblETA";
            this.lblETA.Size = new System.Drawing.Size(58, 17);
            this.lblETA.TabIndex = 3;
            this.lblETA.Text = "ETA 0.00";
            this.lblETA.Visible = false;
            // 
            // ExportProgressDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(444, 126);
            this.Controls.Add(this.lblETA);
            this.Controls.Add(this.lblExportStatus);
            this.Controls.Add(this.pbExportProgress);
            this.Controls.Add(this.btnCancel);
            this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = System.Drawing.SystemColors.WindowText;
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new Padding(4);
            this.MinimumSize = new System.Drawing.Size(460, 160);
            this.Name = "ExportProgressDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Export Progress";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    }
}
