/*
 * Builds a fixed 420x220 splash window with a logo, a spinner image, a status line and a version
 * line. The status line starts with its designer text and changes only through UpdateStatus.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PeldaZo.AutoTraq.Properties;

namespace PeldaZo.AutoTraq
{
    /// <summary>
    /// The start-up splash: logo, spinner and one status line. Program creates and pumps it on a pool
    /// thread while the start runs on the UI thread, so UpdateStatus marshals itself to the splash's
    /// own thread.
    /// </summary>
    internal class frmSplashScreen : Form
    {
        private PictureBox picLogo;
        private PictureBox picSpinner;
        private Label lblStatus;
        private Label lblVersion;

        public frmSplashScreen()
        {
            this.InitializeComponent();

            // The version comes from the assembly that declares this form, and Version.ToString
            // writes all four of its parts.
            this.lblVersion.Text = "Version " + typeof(frmSplashScreen).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Shows the text as the current step of the start. Callable from any thread; a call from
        /// another thread is queued to the splash's thread and returns at once.
        /// </summary>
        public void UpdateStatus(string text)
        {
            // Before the form's handle exists, InvokeRequired is false, so the text is then set
            // directly on the calling thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string>(this.UpdateStatus), text);
                return;
            }

            this.lblStatus.Text = text;
            // Refresh repaints the label now rather than when a later paint message is handled.
            this.lblStatus.Refresh();
        }

        private void InitializeComponent()
        {
            this.picLogo = new PictureBox();
            this.picSpinner = new PictureBox();
            this.lblStatus = new Label();
            this.lblVersion = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.picSpinner)).BeginInit();
            this.SuspendLayout();
            // 
            // picLogo
            // 
            this.picLogo.Image = Resources.PeldaZoLogoFull;
            this.picLogo.Location = new Point(20, 20);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new Size(380, 120);
            this.picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            this.picLogo.TabStop = false;
            // 
            // picSpinner
            // 
            this.picSpinner.Image = Resources.circle_spinner;
            this.picSpinner.Location = new Point(20, 156);
            this.picSpinner.Name = "picSpinner";
            this.picSpinner.Size = new Size(24, 24);
            this.picSpinner.SizeMode = PictureBoxSizeMode.Zoom;
            this.picSpinner.TabStop = false;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new Point(52, 156);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(348, 24);
            this.lblStatus.Text = "Starting Up..";
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lblVersion
            // 
            this.lblVersion.ForeColor = SystemColors.GrayText;
            this.lblVersion.Location = new Point(20, 190);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(380, 18);
            this.lblVersion.TextAlign = ContentAlignment.MiddleRight;
            // 
            // frmSplashScreen
            // 
            this.BackColor = SystemColors.Window;
            this.ClientSize = new Size(420, 220);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.picSpinner);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblVersion);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.ControlBox = false;
            this.Name = "frmSplashScreen";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "AutoTraq";
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.picSpinner)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
