/*
 * Shows a fixed-size, topmost crash notice with an icon, a fixed message, a bold report number
 * line and a Close button that both Enter and Escape trigger with OK; the number line is filled
 * only through BugNumber.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PeldaZo.AutoTraq.Dialogs;
using PeldaZo.AutoTraq.Properties;

namespace PeldaZo.AutoTraq
{
    /// <summary>
    /// Tells the user that AutoTraq crashed and that a report went to PeldaZo, with the number the
    /// bug tracker gave it (an empty number when none came back). The program exits after it.
    /// </summary>
    public class CrashNotificationDialog : ResizableDialog
    {
        private PictureBox picRobot;
        private Label lblMessage;
        private Label lblBugNumber;
        private Button btnClose;

        private string bugNumber = "";

        public CrashNotificationDialog()
        {
            this.InitializeComponent();

            this.BugNumber = "";
        }

        public string BugNumber
        {
            get { return this.bugNumber; }
            set
            {
                // Null is stored as empty, so the getter never returns null and the Length test
                // below cannot throw.
                this.bugNumber = value ?? "";
                this.lblBugNumber.Text = this.bugNumber.Length > 0
                                            ? "Report number: " + this.bugNumber
                                            : "No report number came back.";
            }
        }

        private void InitializeComponent()
        {
            this.picRobot = new PictureBox();
            this.lblMessage = new Label();
            this.lblBugNumber = new Label();
            this.btnClose = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.picRobot)).BeginInit();
            this.SuspendLayout();
            // 
            // picRobot
            // 
            this.picRobot.Image = Resources.roboterror48;
            this.picRobot.Location = new Point(16, 16);
            this.picRobot.Name = "picRobot";
            this.picRobot.Size = new Size(48, 48);
            this.picRobot.SizeMode = PictureBoxSizeMode.Zoom;
            this.picRobot.TabStop = false;
            // 
            // lblMessage
            // 
            this.lblMessage.Location = new Point(80, 16);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(404, 100);
            this.lblMessage.Text = "AutoTraq ran into an unexpected problem and has to close.\r\n\r\n" +
                                   "A report of the problem was sent to PeldaZo. Please quote its number when you contact PeldaZo Technical Support.";
            // 
            // lblBugNumber
            // 
            this.lblBugNumber.Font = new Font("Segoe UI", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblBugNumber.Location = new Point(80, 124);
            this.lblBugNumber.Name = "lblBugNumber";
            this.lblBugNumber.Size = new Size(404, 22);
            // 
            // btnClose
            // 
            this.btnClose.DialogResult = DialogResult.OK;
            this.btnClose.Location = new Point(384, 160);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(100, 30);
            this.btnClose.TabIndex = 0;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // CrashNotificationDialog
            // 
            this.AcceptButton = this.btnClose;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Window;
            this.CancelButton = this.btnClose;
            this.ClientSize = new Size(500, 204);
            this.Controls.Add(this.picRobot);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.lblBugNumber);
            this.Controls.Add(this.btnClose);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CrashNotificationDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "AutoTraq Has Crashed";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.picRobot)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
