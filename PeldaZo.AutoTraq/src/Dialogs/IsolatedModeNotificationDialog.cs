/*
 * Offers the start-up choice for an unreachable remote database and reports it through
 * DialogResult and UserRequestedDatabaseConfiguration, which the caller reads after ShowDialog
 * returns. Continuing is allowed by default. A caller sets AllowIsolatedMode to false before
 * showing the form to disable that button and reveal the red notice. Only the continue button
 * records an isolated start in MockLocalDB. Exit closes with Cancel through the designer's
 * DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Properties;

namespace PeldaZo.AutoTraq.Dialogs
{
    /// <summary>
    /// Shown at start-up when the saved remote database could not be reached. The user continues in
    /// isolated mode (OK; this spends one of the station's isolated starts), asks to configure another
    /// database (OK with UserRequestedDatabaseConfiguration set), or exits (Cancel).
    /// </summary>
    public class IsolatedModeNotificationDialog : ResizableDialog
    {
        private PictureBox picWarning;
        private Label lblMessage;
        private Label lblIsolatedNotAllowed;
        private Button btnContinueIsolated;
        private Button btnConfigure;
        private Button btnExit;

        public IsolatedModeNotificationDialog()
        {
            this.InitializeComponent();

            // This runs after InitializeComponent so the setter hides the notice label, which the
            // designer leaves visible.
            this.AllowIsolatedMode = true;
            this.btnContinueIsolated.Click += this.btnContinueIsolated_Click;
            this.btnConfigure.Click += this.btnConfigure_Click;
        }

        /// <summary>
        /// False when the station has no isolated starts left: continuing is then not offered.
        /// </summary>
        public bool AllowIsolatedMode
        {
            // The button's Enabled state is the only store of this flag.
            get { return this.btnContinueIsolated.Enabled; }
            set
            {
                this.btnContinueIsolated.Enabled = value;
                this.lblIsolatedNotAllowed.Visible = !value;
            }
        }

        /// <summary>
        /// This stays false after Exit, so it only tells apart the two OK outcomes.
        /// </summary>
        public bool UserRequestedDatabaseConfiguration { get; private set; }

        private void btnContinueIsolated_Click(object sender, EventArgs e)
        {
            // The start is recorded before DialogResult is set, because setting it closes the
            // modal form.
            MockLocalDB.Instance.NotifyIsolatedStartup();

            this.UserRequestedDatabaseConfiguration = false;
            this.DialogResult = DialogResult.OK;
        }

        private void btnConfigure_Click(object sender, EventArgs e)
        {
            // An OK result here does not mean isolated mode, so callers must check this flag
            // before continuing.
            this.UserRequestedDatabaseConfiguration = true;
            this.DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            this.picWarning = new PictureBox();
            this.lblMessage = new Label();
            this.lblIsolatedNotAllowed = new Label();
            this.btnContinueIsolated = new Button();
            this.btnConfigure = new Button();
            this.btnExit = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.picWarning)).BeginInit();
            this.SuspendLayout();
            // 
            // picWarning
            // 
            this.picWarning.Image = Resources.databasewarning;
            this.picWarning.Location = new Point(16, 16);
            this.picWarning.Name = "picWarning";
            this.picWarning.Size = new Size(48, 48);
            this.picWarning.SizeMode = PictureBoxSizeMode.Zoom;
            this.picWarning.TabStop = false;
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new Point(80, 16);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(464, 112);
            this.lblMessage.Text = "The remote database saved for this station could not be reached.\r\n\r\n" +
                                   "AutoTraq can start in isolated mode: fobs are still read and their audit trails kept on this computer " +
                                   "until the remote database can be reached again. Only a limited number of isolated starts is allowed.";
            // 
            // lblIsolatedNotAllowed
            // 
            this.lblIsolatedNotAllowed.ForeColor = Color.DarkRed;
            this.lblIsolatedNotAllowed.Location = new Point(80, 134);
            this.lblIsolatedNotAllowed.Name = "lblIsolatedNotAllowed";
            this.lblIsolatedNotAllowed.Size = new Size(464, 22);
            this.lblIsolatedNotAllowed.Text = "This station has no isolated starts left.";
            // 
            // btnContinueIsolated
            // 
            this.btnContinueIsolated.Location = new Point(16, 172);
            this.btnContinueIsolated.Name = "btnContinueIsolated";
            this.btnContinueIsolated.Size = new Size(204, 30);
            this.btnContinueIsolated.TabIndex = 0;
            this.btnContinueIsolated.Text = "Continue In Isolated Mode";
            this.btnContinueIsolated.UseVisualStyleBackColor = true;
            // 
            // btnConfigure
            // 
            this.btnConfigure.Location = new Point(228, 172);
            this.btnConfigure.Name = "btnConfigure";
            this.btnConfigure.Size = new Size(216, 30);
            this.btnConfigure.TabIndex = 1;
            this.btnConfigure.Text = "Configure Another Database";
            this.btnConfigure.UseVisualStyleBackColor = true;
            // 
            // btnExit
            // 
            this.btnExit.DialogResult = DialogResult.Cancel;
            this.btnExit.Location = new Point(452, 172);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new Size(88, 30);
            this.btnExit.TabIndex = 2;
            this.btnExit.Text = "Exit";
            this.btnExit.UseVisualStyleBackColor = true;
            // 
            // IsolatedModeNotificationDialog
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Window;
            this.CancelButton = this.btnExit;
            this.ClientSize = new Size(560, 218);
            this.Controls.Add(this.picWarning);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.lblIsolatedNotAllowed);
            this.Controls.Add(this.btnContinueIsolated);
            this.Controls.Add(this.btnConfigure);
            this.Controls.Add(this.btnExit);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "IsolatedModeNotificationDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Remote Database Not Available";
            ((System.ComponentModel.ISupportInitialize)(this.picWarning)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
