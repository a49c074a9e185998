/*
 * Guides the user through a chain of choices: database kind and server, then the server's database
 * names, then a database whose structure is checked and whose instances are read, then one
 * instance to save. Changing an earlier choice clears everything after it, so Save is enabled only
 * once an instance from the currently listed database is selected. The instances field runs
 * parallel to the instance combo box, index for index, so the Save handler can recover the ID
 * behind the chosen name. Kind and server are prefilled from the values saved in MockLocalDB.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.AutoTraq.Properties;

namespace PeldaZo.AutoTraq.Dialogs
{
    /// <summary>
    /// Lets the user choose the remote database: its kind, the server, one of the server's databases
    /// (whose structure is checked) and one of the instances it holds. OK saves the choice in the local
    /// database; Cancel leaves everything as it was.
    /// </summary>
    public class ConfigureLocalDatabaseDialog : ResizableDialog
    {
        private PictureBox picDatabase;
        private Label lblIntro;
        private Label lblKind;
        private ComboBox cboKind;
        private Label lblServer;
        private TextBox txtServer;
        private Button btnListDatabases;
        private Label lblDatabase;
        private ComboBox cboDatabase;
        private Label lblInstance;
        private ComboBox cboInstance;
        private Label lblStatus;
        private Button btnSave;
        private Button btnCancel;

        /// <summary>
        /// Kept in the same order as cboInstance items; Key is the instance ID, Value is the name
        /// shown in the combo box.
        /// </summary>
        private List<KeyValuePair<Guid, string>> instances = new List<KeyValuePair<Guid, string>>();

        public ConfigureLocalDatabaseDialog()
        {
            this.InitializeComponent();

            this.cboKind.Items.AddRange(new object[] { "MSSQL", "MySQL" });
            // MSSQL is the default; a null saved kind becomes an empty string, which is never an
            // item, so the default stays.
            this.cboKind.SelectedIndex = 0;
            // Offer the saved choice again, when there is one.
            if (this.cboKind.Items.Contains(MockLocalDB.Instance.RemoteDBKind ?? ""))
            {
                this.cboKind.SelectedItem = MockLocalDB.Instance.RemoteDBKind;
            }
            this.txtServer.Text = MockLocalDB.Instance.RemoteDBServer ?? "";

            // Handlers are attached only after prefilling, so setting the saved kind and server
            // above does not clear anything.
            this.cboKind.SelectedIndexChanged += this.ServerChanged;
            this.txtServer.TextChanged += this.ServerChanged;
            this.btnListDatabases.Click += this.btnListDatabases_Click;
            this.cboDatabase.SelectedIndexChanged += this.cboDatabase_SelectedIndexChanged;
            this.cboInstance.SelectedIndexChanged += this.cboInstance_SelectedIndexChanged;
            this.btnSave.Click += this.btnSave_Click;
        }

        /// <summary>
        /// The list is DropDownList with index 0 preselected, so this is always one of the two
        /// strings added in the constructor.
        /// </summary>
        private string Kind
        {
            get { return (string)this.cboKind.SelectedItem; }
        }

        private void ServerChanged(object sender, EventArgs e)
        {
            this.cboDatabase.Items.Clear();
            // Any change to kind or server makes the listed databases and instances stale.
            this.ClearInstances("");
        }

        /// <summary>
        /// Clears both instance collections together to keep their indexes aligned, and disables
        /// Save until a new instance is selected.
        /// </summary>
        private void ClearInstances(string status)
        {
            this.instances.Clear();
            this.cboInstance.Items.Clear();
            this.btnSave.Enabled = false;
            this.lblStatus.Text = status;
        }

        private void btnListDatabases_Click(object sender, EventArgs e)
        {
            // Resets first, so clicking twice does not append the names a second time.
            this.ServerChanged(sender, e);
            string server = this.txtServer.Text.Trim();
            // A blank or whitespace-only server leaves the lists empty without contacting
            // anything.
            if (server.Length == 0)
            {
                return;
            }

            this.Cursor = Cursors.WaitCursor;
            IList<string> names = null;
            switch (this.Kind)
            {
                case "MSSQL":
                    names = MockDB.AttemptGetDatabaseNames(server);
                    break;
                case "MySQL":
                    names = MockDB.AttemptGetDatabaseNamesMySQL(server);
                    break;
            }
            this.Cursor = Cursors.Default;

            foreach (var name in names)
            {
                this.cboDatabase.Items.Add(name);
            }
            // For example, a server returning no names leaves the database list empty and shows
            // the second message.
            this.lblStatus.Text = names.Count > 0 ? "Choose the AutoTraq database." : "No database could be listed on this server.";
        }

        private void cboDatabase_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Drops the previous database's instances before loading this one's.
            this.ClearInstances("");
            if (this.cboDatabase.SelectedItem == null)
            {
                return;
            }

            this.Cursor = Cursors.WaitCursor;
            string server = this.txtServer.Text.Trim();
            string dbName = (string)this.cboDatabase.SelectedItem;
            IDbConnection connection = null;
            switch (this.Kind)
            {
                case "MSSQL":
                    connection = MockDB.AttemptConnectAndVerifyStructueMSSQL(server, dbName, true);
                    break;
                case "MySQL":
                    connection = MockDB.AttemptConnectAndVerifyStructueMySQL(server, dbName, true);
                    break;
            }

            if (connection != null)
            {
                try
                {
                    // Preselects the instance whose ID equals the current provider's ID; setting
                    // SelectedIndex raises cboInstance_SelectedIndexChanged, which enables Save.
                    foreach (var instance in MockDB.GetInstances(connection))
                    {
                        this.instances.Add(new KeyValuePair<Guid, string>(instance.Item1, instance.Item2));
                        this.cboInstance.Items.Add(instance.Item2);
                        if (instance.Item1 == DatabaseInstanceIDProvider.Current.GetID())
                        {
                            this.cboInstance.SelectedIndex = this.cboInstance.Items.Count - 1;
                        }
                    }
                }
                finally
                {
                    // Runs even if reading instances throws, so the verified connection is always
                    // closed.
                    connection.Close();
                }
            }
            this.Cursor = Cursors.Default;

            // A null connection means connecting or the structure check failed, so no instances
            // were read.
            if (connection == null)
            {
                this.lblStatus.Text = "This is not an AutoTraq database of a version this program can use.";
            }
            else if (this.instances.Count == 0)
            {
                this.lblStatus.Text = "This database holds no AutoTraq instance.";
            }
            else
            {
                this.lblStatus.Text = "Database structure verified. Choose the instance.";
            }
        }

        private void cboInstance_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.btnSave.Enabled = this.cboInstance.SelectedIndex >= 0;
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Relies on the parallel ordering: selecting the third name, index 2, yields the third
            // stored ID/name pair.
            var instance = this.instances[this.cboInstance.SelectedIndex];
            MockLocalDB.Instance.SetRemoteDatabaseInstance(this.Kind, this.txtServer.Text.Trim(), (string)this.cboDatabase.SelectedItem, instance.Key, instance.Value);
            DatabaseInstanceIDProvider.Current.SetInstanceName(instance.Value);

            // Setting DialogResult closes the modal dialog with OK; Cancel closes through
            // btnCancel's own DialogResult without saving.
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Enter triggers List Databases, not Save, because AcceptButton is btnListDatabases; Save
        /// starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.picDatabase = new PictureBox();
            this.lblIntro = new Label();
            this.lblKind = new Label();
            this.cboKind = new ComboBox();
            this.lblServer = new Label();
            this.txtServer = new TextBox();
            this.btnListDatabases = new Button();
            this.lblDatabase = new Label();
            this.cboDatabase = new ComboBox();
            this.lblInstance = new Label();
            this.cboInstance = new ComboBox();
            this.lblStatus = new Label();
            this.btnSave = new Button();
            this.btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.picDatabase)).BeginInit();
            this.SuspendLayout();
            // 
            // picDatabase
            // 
            this.picDatabase.Image = Resources.databasewarning;
            this.picDatabase.Location = new Point(16, 16);
            this.picDatabase.Name = "picDatabase";
            this.picDatabase.Size = new Size(48, 48);
            this.picDatabase.SizeMode = PictureBoxSizeMode.Zoom;
            this.picDatabase.TabStop = false;
            // 
            // lblIntro
            // 
            this.lblIntro.Location = new Point(80, 16);
            this.lblIntro.Name = "lblIntro";
            this.lblIntro.Size = new Size(400, 48);
            this.lblIntro.Text = "Choose the remote AutoTraq database this station works with: the server, the database and its instance.";
            // 
            // lblKind
            // 
            this.lblKind.Location = new Point(16, 80);
            this.lblKind.Name = "lblKind";
            this.lblKind.Size = new Size(100, 24);
            this.lblKind.Text = "Kind:";
            this.lblKind.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // cboKind
            // 
            this.cboKind.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboKind.Location = new Point(120, 80);
            this.cboKind.Name = "cboKind";
            this.cboKind.Size = new Size(140, 24);
            this.cboKind.TabIndex = 0;
            // 
            // lblServer
            // 
            this.lblServer.Location = new Point(16, 114);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new Size(100, 24);
            this.lblServer.Text = "Server:";
            this.lblServer.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtServer
            // 
            this.txtServer.Location = new Point(120, 114);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new Size(220, 24);
            this.txtServer.TabIndex = 1;
            // 
            // btnListDatabases
            // 
            this.btnListDatabases.Location = new Point(348, 112);
            this.btnListDatabases.Name = "btnListDatabases";
            this.btnListDatabases.Size = new Size(132, 28);
            this.btnListDatabases.TabIndex = 2;
            this.btnListDatabases.Text = "List Databases";
            this.btnListDatabases.UseVisualStyleBackColor = true;
            // 
            // lblDatabase
            // 
            this.lblDatabase.Location = new Point(16, 148);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new Size(100, 24);
            this.lblDatabase.Text = "Database:";
            this.lblDatabase.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // cboDatabase
            // 
            this.cboDatabase.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboDatabase.Location = new Point(120, 148);
            this.cboDatabase.Name = "cboDatabase";
            this.cboDatabase.Size = new Size(360, 24);
            this.cboDatabase.TabIndex = 3;
            // 
            // lblInstance
            // 
            this.lblInstance.Location = new Point(16, 182);
            this.lblInstance.Name = "lblInstance";
            this.lblInstance.Size = new Size(100, 24);
            this.lblInstance.Text = "Instance:";
            this.lblInstance.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // cboInstance
            // 
            this.cboInstance.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboInstance.Location = new Point(120, 182);
            this.cboInstance.Name = "cboInstance";
            this.cboInstance.Size = new Size(360, 24);
            this.cboInstance.TabIndex = 4;
            // 
            // lblStatus
            // 
            this.lblStatus.ForeColor = SystemColors.GrayText;
            this.lblStatus.Location = new Point(16, 216);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(464, 24);
            this.lblStatus.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // btnSave
            // 
            this.btnSave.Enabled = false;
            this.btnSave.Image = Resources.accept;
            this.btnSave.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnSave.Location = new Point(272, 252);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new Size(100, 30);
            this.btnSave.TabIndex = 5;
            this.btnSave.Text = "Save";
            this.btnSave.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Image = Resources.cancel;
            this.btnCancel.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnCancel.Location = new Point(380, 252);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 30);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // ConfigureLocalDatabaseDialog
            // 
            this.AcceptButton = this.btnListDatabases;
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Window;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(496, 298);
            this.Controls.Add(this.picDatabase);
            this.Controls.Add(this.lblIntro);
            this.Controls.Add(this.lblKind);
            this.Controls.Add(this.cboKind);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.btnListDatabases);
            this.Controls.Add(this.lblDatabase);
            this.Controls.Add(this.cboDatabase);
            this.Controls.Add(this.lblInstance);
            this.Controls.Add(this.cboInstance);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.btnCancel);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ConfigureLocalDatabaseDialog";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Configure Remote Database";
            ((System.ComponentModel.ISupportInitialize)(this.picDatabase)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
