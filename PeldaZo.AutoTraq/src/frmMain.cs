/*
 * The constructor builds the menu and status strip, then lets the partial parts add the cradle,
 * export and stations entries. BeforeFirstActivation is raised from both OnActivated and OnShown,
 * and a flag keeps it to one raising.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PeldaZo.AutoTraq.Properties;

namespace PeldaZo.AutoTraq
{
    /// <summary>
    /// The main window: a menu from which the jobs are started and a status area. It raises
    /// BeforeFirstActivation once, just before it is first activated; Program closes the splash
    /// there. Closing it ends the session.
    /// </summary>
    public partial class frmMain : Form
    {
        private MenuStrip mnuMain;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuFileExit;
        private StatusStrip stsMain;
        private ToolStripStatusLabel lblStatus;

        private bool firstActivationRaised = false;

        public event EventHandler BeforeFirstActivation;

        public frmMain()
        {
            // This must run first, because the later calls use mnuFile, mnuFileExit, stsMain and
            // lblStatus. The result is Upload, Audit Trails, Export Locks, separator, Stations,
            // separator, Exit.
            this.InitializeComponent();
            this.InitializeCradle();

            this.mnuFileExit.Click += this.mnuFileExit_Click;
            this.AddExportMenuItems();
            this.AddStationsMenuItem();
        }

        protected override void OnActivated(EventArgs e)
        {
            // The event is raised before the base call, so its handlers run ahead of the Activated
            // subscribers.
            this.RaiseBeforeFirstActivation();
            base.OnActivated(e);
        }

        protected override void OnShown(EventArgs e)
        {
            // Without a window manager (e.g. under Xvfb) a shown form may never be activated, so the
            // first showing counts as well; whichever comes first raises the event.
            this.RaiseBeforeFirstActivation();
            base.OnShown(e);
        }

        private void RaiseBeforeFirstActivation()
        {
            if (this.firstActivationRaised)
            {
                return;
            }

            // The flag is set before the handlers are invoked, so a reentrant activation or
            // showing during them returns early.
            this.firstActivationRaised = true;
            if (this.BeforeFirstActivation != null)
            {
                this.BeforeFirstActivation(this, EventArgs.Empty);
            }
        }

        private void mnuFileExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void InitializeComponent()
        {
            this.mnuMain = new MenuStrip();
            this.mnuFile = new ToolStripMenuItem();
            this.mnuFileExit = new ToolStripMenuItem();
            this.stsMain = new StatusStrip();
            this.lblStatus = new ToolStripStatusLabel();
            this.mnuMain.SuspendLayout();
            this.stsMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnuMain
            // 
            this.mnuMain.Items.AddRange(new ToolStripItem[] { this.mnuFile });
            this.mnuMain.Location = new Point(0, 0);
            this.mnuMain.Name = "mnuMain";
            this.mnuMain.Size = new Size(784, 24);
            this.mnuMain.TabIndex = 0;
            // 
            // mnuFile
            // 
            this.mnuFile.DropDownItems.AddRange(new ToolStripItem[] { this.mnuFileExit });
            this.mnuFile.Name = "mnuFile";
            this.mnuFile.Text = "&File";
            // 
            // mnuFileExit
            // 
            this.mnuFileExit.Name = "mnuFileExit";
            this.mnuFileExit.Image = Resources.cancel;
            this.mnuFileExit.Text = "E&xit";
            // 
            // stsMain
            // 
            this.stsMain.Items.AddRange(new ToolStripItem[] { this.lblStatus });
            this.stsMain.Location = new Point(0, 539);
            this.stsMain.Name = "stsMain";
            this.stsMain.Size = new Size(784, 22);
            this.stsMain.TabIndex = 1;
            // 
            // lblStatus
            // 
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Spring = true;
            this.lblStatus.Text = "Ready";
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // frmMain
            // 
            this.ClientSize = new Size(784, 561);
            this.Controls.Add(this.stsMain);
            this.Controls.Add(this.mnuMain);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.MainMenuStrip = this.mnuMain;
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "AutoTraq";
            this.mnuMain.ResumeLayout(false);
            this.mnuMain.PerformLayout();
            this.stsMain.ResumeLayout(false);
            this.stsMain.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
