/*
 * Builds a fixed-size warning form that can only be created and shown through the static
 * ShowNotification, because the constructor is private. ShowNotification fills the message label
 * with the database's location, both versions and the side that needs upgrading, shows the form
 * modally, and disposes it when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PeldaZo.AutoTraq.Properties;

namespace PeldaZo.AutoTraq.Dialogs
{
    /// <summary>
    /// Warns that a database's major version differs from the one this build of AutoTraq expects,
    /// so it cannot be used until one of them is upgraded.
    /// </summary>
    public class DBVersionDifferencesDialog : ResizableDialog
    {
        private PictureBox picWarning;
        private Label lblMessage;
        private Button btnOK;

        private DBVersionDifferencesDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Shows the warning modally. serverName may be null; isRemoteDatabase tells whether the
        /// database is the remote one (else the local one); owner may be null.
        /// </summary>
        public static void ShowNotification(Version databaseVersion, Version expectedVersion, string dbName, string serverName, bool isRemoteDatabase, IWin32Window owner)
        {
            // A new form is built on each call, and the using block disposes it and its controls
            // once ShowDialog returns.
            using (var dlg = new DBVersionDifferencesDialog())
            {
                // A null or empty serverName adds nothing, so the sentence then names only the
                // database.
                string where = string.IsNullOrEmpty(serverName) ? "" : " on " + serverName;
                // Only the Major parts are compared. With database 2.5 and expected 3.0, 2 < 3
                // gives "the database is". With 4.0 against 3.1, or with equal majors, it gives
                // "AutoTraq is".
                dlg.lblMessage.Text = string.Format("The {0} database \"{1}\"{2} has version {3}, but this version of AutoTraq works with version {4}.\r\n\r\n" +
                                                    "The database cannot be used until {5} upgraded. Please contact your administrator.",
                                                    isRemoteDatabase ? "remote" : "local",
                                                    dbName, where, databaseVersion, expectedVersion,
                                                    databaseVersion.Major < expectedVersion.Major ? "the database is" : "AutoTraq is");
                // OK is both AcceptButton and CancelButton, so Enter and Esc close the form too.
                // The dialog result is not used.
                dlg.ShowDialog(owner);
            }
        }

        private void InitializeComponent()
        {
            this.picWarning = new PictureBox();
            this.lblMessage = new Label();
            this.btnOK = new Button();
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
            this.lblMessage.Size = new Size(404, 104);
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(384, 132);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(100, 30);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // DBVersionDifferencesDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Window;
            this.CancelButton = this.btnOK;
            this.ClientSize = new Size(500, 176);
            this.Controls.Add(this.picWarning);
            this.Controls.Add(this.lblMessage);
            this.Controls.Add(this.btnOK);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DBVersionDifferencesDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Database Version Differs";
            ((System.ComponentModel.ISupportInitialize)(this.picWarning)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
