/*
 * Drives a two-page wizard whose single Next button means different things depending on which
 * panel is visible. Work that blocks, the cradle search and each server reply, finishes off the UI
 * thread and comes back through WhenOpen, so all field and control updates happen on the dialog's
 * thread. Each server reply triggers the next request from RequestCompleted, so only one request
 * is outstanding at a time. SetBusy and SetIdle bracket every wait by disabling Next and Find
 * Cradle. State shared between the steps is the cradle label, the server's record and the
 * customer-type list.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using CradleDevice = PeldaZo.Cradle.CradleDevice;
using CradleID = PeldaZo.Cradle.CradleID;
using CradleManager = PeldaZo.Cradle.CradleManager;

namespace PeldaZo.AutoTraq.Registration
{
    /// <summary>
    /// Registers this station with the registration server named by the app setting
    /// "RegistrationServer". The first page finds the docked cradle and asks for the station name; the
    /// server is then greeted (HELO), asked for the record it keeps for the cradle (STARTREG) and for
    /// its customer types; the second page shows the customer record to complete, and Register sends it
    /// (FINISHREG). OK means the server registered the station; the Registered* properties and
    /// RegistrationNumber then hold what it registered. Any failure or refusal is told to the user and
    /// ends the dialog with Cancel.
    /// </summary>
    public class SoftwareRegistrationDialog : Form
    {
        private Label lblTitle;
        private Panel pnlStation;
        private Label lblCradle;
        private Button btnFindCradle;
        private Label lblStationName;
        private TextBox txtStationName;
        private Panel pnlCustomer;
        private TextBox txtFirstName;
        private TextBox txtLastName;
        private TextBox txtAddress;
        private TextBox txtCity;
        private TextBox txtState;
        private TextBox txtZip;
        private TextBox txtCountry;
        private TextBox txtPhone;
        private TextBox txtEmail;
        private ComboBox cboCustomerType;
        private TextBox txtSoftwareLabel;
        private Label lblStatus;
        private Button btnNext;
        private Button btnCancel;

        /// <summary>
        /// Created by the first Next and reused for every later request, including FINISHREG from
        /// the second page.
        /// </summary>
        private Uplink uplink;
        /// <summary>
        /// The STARTREG result; compared by reference with the NotFound and InternalError instances
        /// to choose blank or prefilled pages.
        /// </summary>
        private ServerRegistrationInfo serverInfo;
        /// <summary>
        /// Kept in the same order as cboCustomerType.Items, so a combo index selects the matching
        /// CustomerType.
        /// </summary>
        private List<CustomerType> customerTypes = new List<CustomerType>();
        /// <summary>
        /// Null whenever no usable cradle is known; Next checks this before contacting the server.
        /// </summary>
        private string cradleLabel;

        private SoftwareRegistrationDialog()
        {
            this.InitializeComponent();

            // The station name defaults to the machine name but may be edited; SystemID is always
            // sent as the machine name.
            this.txtStationName.Text = Environment.MachineName;
            this.ConnectedCradleID = CradleID.Unavailable;

            this.btnFindCradle.Click += this.btnFindCradle_Click;
            this.btnNext.Click += this.btnNext_Click;
        }

        /// <summary>
        /// The constructor is private, so this factory is the only way to get the dialog.
        /// </summary>
        public static SoftwareRegistrationDialog GetRegistrationDialog()
        {
            return new SoftwareRegistrationDialog();
        }

        /// <summary>
        /// Set by each cradle search, even when registration later fails or is cancelled.
        /// </summary>
        public CradleID ConnectedCradleID { get; private set; }

        public string RegisteredCradleLabel { get; private set; }

        public string RegisteredStationName { get; private set; }

        public string RegisteredSoftwareLabel { get; private set; }

        public string RegistrationNumber { get; private set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Searching in OnShown means the window handle exists, so WhenOpen can deliver the
            // search result.
            this.FindCradle();
        }

        private void btnFindCradle_Click(object sender, EventArgs e)
        {
            this.FindCradle();
        }

        /// <summary>
        /// Looks for the docked cradle on another thread (probing the serial ports takes a while) and
        /// shows what it found.
        /// </summary>
        private void FindCradle()
        {
            this.SetBusy("Looking for the docked cradle..");
            ThreadPool.QueueUserWorkItem((_) =>
            {
                CradleDevice device = null;
                try
                {
                    string[] ports = CradleManager.EnumerateDevices();
                    if (ports != null && ports.Length > 0)
                    {
                        // Only the first port found is opened; any further cradles are ignored.
                        device = CradleManager.GetDevice(ports[0], "Registration");
                    }
                }
                catch
                {
                    // Any probing error is reported to the user the same way as finding no cradle.
                    device = null;
                }
                this.WhenOpen(() => this.CradleFound(device));
            });
        }

        private void CradleFound(CradleDevice device)
        {
            // A device whose ID equals CradleID.Unavailable counts as no cradle.
            if (device != null && !CradleID.Unavailable.Equals(device.CradleID))
            {
                this.ConnectedCradleID = device.CradleID;
                // Eight upper-case hex digits, zero-padded; for example, hardware ID 6699 gives
                // "00001A2B".
                this.cradleLabel = device.CradleID.HardwareID.ToString("X8");
                this.lblCradle.Text = string.Format("Cradle {0} found on {1}.", this.cradleLabel, device.COMPort);
            }
            else
            {
                this.ConnectedCradleID = CradleID.Unavailable;
                this.cradleLabel = null;
                this.lblCradle.Text = "No cradle was found. Dock the cradle, connect it to this computer and press Find Cradle.";
            }
            this.SetIdle("");
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            if (this.pnlStation.Visible)
            {
                // Both checks happen before any network work, so an empty or all-blank station
                // name never reaches the server.
                if (this.cradleLabel == null || this.txtStationName.Text.Trim().Length == 0)
                {
                    this.lblStatus.Text = "A docked cradle and a station name are needed.";
                    return;
                }

                this.SetBusy("Contacting the registration server..");
                this.uplink = new Uplink(new Uri(ConfigurationManager.AppSettings["RegistrationServer"]), false, null, 0);
                this.uplink.RequestComplete += this.uplink_RequestComplete;
                this.uplink.DoHELO(this.cradleLabel);
            }
            else
            {
                // Cloning the server's record keeps the fields this form does not show (Title,
                // Fax, the CustTypeInfo fields); below, only their nulls are replaced with empty
                // strings.
                var info = this.serverInfo == ServerRegistrationInfo.NotFound ? new ServerRegistrationInfo() : (ServerRegistrationInfo)this.serverInfo.Clone();
                info.Title = info.Title ?? "";
                info.FirstName = this.txtFirstName.Text;
                info.LastName = this.txtLastName.Text;
                info.Address = this.txtAddress.Text;
                info.City = this.txtCity.Text;
                info.State = this.txtState.Text;
                info.Zip = this.txtZip.Text;
                info.Country = this.txtCountry.Text;
                info.Phone = this.txtPhone.Text;
                info.Email = this.txtEmail.Text;
                info.Fax = info.Fax ?? "";
                // No selection, including an empty list after a failed GETCUSTTYPES, sends
                // CustomerType.Unknown.
                info.CustomerType = this.cboCustomerType.SelectedIndex >= 0 ? this.customerTypes[this.cboCustomerType.SelectedIndex] : CustomerType.Unknown;
                info.CustTypeInfo1 = info.CustTypeInfo1 ?? "";
                info.CustTypeInfo2 = info.CustTypeInfo2 ?? "";
                info.CustTypeInfo3 = info.CustTypeInfo3 ?? "";
                // Sent exactly as typed, while RegisteredSoftwareLabel below is trimmed and
                // upper-cased.
                info.SoftwareLabel = this.txtSoftwareLabel.Text;
                info.CradleLabel = this.cradleLabel;
                info.SystemID = Environment.MachineName;
                info.StationName = this.txtStationName.Text.Trim();

                this.SetBusy("Registering..");
                this.uplink.DoFinishRegistration(info);
            }
        }

        /// <summary>
        /// Uplink answers on pool threads; each answer is handled on the dialog's thread.
        /// </summary>
        private void uplink_RequestComplete(object sender, RequestCompleteEventArgs e)
        {
            this.WhenOpen(() => this.RequestCompleted(e));
        }

        /// <summary>
        /// Runs the step on the dialog's thread, unless the dialog was closed meanwhile.
        /// </summary>
        private void WhenOpen(Action step)
        {
            // BeginInvoke needs a live handle, so a result that arrives after the dialog has
            // closed is dropped instead of posted.
            if (this.IsHandleCreated && !this.IsDisposed)
            {
                this.BeginInvoke(step);
            }
        }

        /// <summary>
        /// Request names not listed here are ignored, and GETCUSTTYPES shows the second page
        /// without checking Success.
        /// </summary>
        private void RequestCompleted(RequestCompleteEventArgs e)
        {
            switch (e.Request)
            {
                case "HELO":
                    if (!e.Success)
                    {
                        this.Fail(e);
                        return;
                    }
                    this.uplink.DoStartRegistration(new StartRegistrationCommandParameters(this.cradleLabel, this.txtStationName.Text.Trim(), null));
                    break;
                case "STARTREG":
                    this.serverInfo = e.Result as ServerRegistrationInfo;
                    // serverInfo is stored before the checks, so a later page reads whatever this
                    // reply held.
                    if (!e.Success || this.serverInfo == null || this.serverInfo == ServerRegistrationInfo.InternalError)
                    {
                        this.Fail(e);
                        return;
                    }
                    this.uplink.DoGetCustomerTypes();
                    break;
                case "GETCUSTTYPES":
                    this.ShowCustomerPage(e.Result as Dictionary<int, string>);
                    break;
                case "FINISHREG":
                    string regNumber = e.Result as string;
                    if (!e.Success || string.IsNullOrWhiteSpace(regNumber))
                    {
                        this.Fail(e);
                        return;
                    }
                    this.RegisteredCradleLabel = this.cradleLabel;
                    this.RegisteredStationName = this.txtStationName.Text.Trim();
                    // For example, " ab12 " typed becomes "AB12".
                    this.RegisteredSoftwareLabel = this.txtSoftwareLabel.Text.Trim().ToUpper();
                    this.RegistrationNumber = regNumber.Trim();
                    MessageBox.Show(this, "This station is now registered.\r\n\r\nRegistration number: " + Helper.FormatRegistrationNumber(this.RegistrationNumber) + "\r\n\r\n" +
                                          "AutoTraq will close now; start it again to begin working.",
                                    "Registration Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // When the dialog is shown with ShowDialog, setting DialogResult closes it.
                    this.DialogResult = DialogResult.OK;
                    break;
            }
        }

        private void ShowCustomerPage(Dictionary<int, string> types)
        {
            // Both lists are rebuilt together so their indexes stay aligned.
            this.customerTypes.Clear();
            this.cboCustomerType.Items.Clear();
            if (types != null)
            {
                foreach (var type in types)
                {
                    this.customerTypes.Add(new CustomerType(type.Key, type.Value));
                    this.cboCustomerType.Items.Add(type.Value);
                }
            }

            // With NotFound the fields keep whatever they already held, blank on first display.
            if (this.serverInfo != ServerRegistrationInfo.NotFound)
            {
                this.txtFirstName.Text = this.serverInfo.FirstName;
                this.txtLastName.Text = this.serverInfo.LastName;
                this.txtAddress.Text = this.serverInfo.Address;
                this.txtCity.Text = this.serverInfo.City;
                this.txtState.Text = this.serverInfo.State;
                this.txtZip.Text = this.serverInfo.Zip;
                this.txtCountry.Text = this.serverInfo.Country;
                // A null phone becomes an empty string before formatting.
                this.txtPhone.Text = Helper.FormatPhoneNumber(this.serverInfo.Phone ?? "");
                this.txtEmail.Text = this.serverInfo.Email;
                this.txtSoftwareLabel.Text = this.serverInfo.SoftwareLabel;
            }

            this.pnlStation.Visible = false;
            this.pnlCustomer.Visible = true;
            this.btnNext.Text = "Register";
            this.SetIdle(this.serverInfo == ServerRegistrationInfo.NotFound ? "Please enter the customer details." : "Please check the customer details the server keeps.");
        }

        private void Fail(RequestCompleteEventArgs e)
        {
            // An exception means the request never completed; otherwise the server answered but
            // declined, or sent an empty or unusable result.
            string reason = e.Exception != null
                                ? "The registration server could not be reached (" + e.Exception.Message + ")."
                                : "The registration server refused to register this station.";
            this.SetIdle(reason);
            MessageBox.Show(this, reason + "\r\n\r\nAutoTraq cannot be used until this station is registered, and will close now.",
                            "Registration Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Cancel stays enabled, so the user can close the dialog while waiting.
        /// </summary>
        private void SetBusy(string status)
        {
            this.lblStatus.Text = status;
            this.btnNext.Enabled = false;
            this.btnFindCradle.Enabled = false;
            this.Cursor = Cursors.WaitCursor;
        }

        private void SetIdle(string status)
        {
            this.lblStatus.Text = status;
            this.btnNext.Enabled = true;
            this.btnFindCradle.Enabled = true;
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Each row is 30 pixels high, with the label 120 wide and the box at x=124; row 10 puts
        /// the software label at y=300. The row also becomes the tab index, and row 9 is left free
        /// for the customer-type combo at y=270 with TabIndex 9.
        /// </summary>
        private TextBox AddField(Panel panel, string label, int row, int width)
        {
            var lbl = new Label();
            lbl.Location = new Point(0, row * 30);
            lbl.Size = new Size(120, 24);
            lbl.Text = label;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            var txt = new TextBox();
            txt.Location = new Point(124, row * 30);
            txt.Size = new Size(width, 24);
            txt.TabIndex = row;
            panel.Controls.Add(lbl);
            panel.Controls.Add(txt);
            return txt;
        }

        /// <summary>
        /// Both panels sit at the same position and size; only one is visible at a time, which is
        /// what btnNext_Click uses to tell the pages apart.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle = new Label();
            this.pnlStation = new Panel();
            this.lblCradle = new Label();
            this.btnFindCradle = new Button();
            this.lblStationName = new Label();
            this.txtStationName = new TextBox();
            this.pnlCustomer = new Panel();
            this.cboCustomerType = new ComboBox();
            this.lblStatus = new Label();
            this.btnNext = new Button();
            this.btnCancel = new Button();
            this.pnlStation.SuspendLayout();
            this.pnlCustomer.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblTitle
            // 
            this.lblTitle.Font = new Font("Segoe UI", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblTitle.Location = new Point(16, 12);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new Size(480, 28);
            this.lblTitle.Text = "Register This AutoTraq Station";
            // 
            // pnlStation
            // 
            this.pnlStation.Controls.Add(this.lblCradle);
            this.pnlStation.Controls.Add(this.btnFindCradle);
            this.pnlStation.Controls.Add(this.lblStationName);
            this.pnlStation.Controls.Add(this.txtStationName);
            this.pnlStation.Location = new Point(16, 48);
            this.pnlStation.Name = "pnlStation";
            this.pnlStation.Size = new Size(480, 330);
            // 
            // lblCradle
            // 
            this.lblCradle.Location = new Point(0, 0);
            this.lblCradle.Name = "lblCradle";
            this.lblCradle.Size = new Size(480, 48);
            this.lblCradle.Text = "Looking for the docked cradle..";
            // 
            // btnFindCradle
            // 
            this.btnFindCradle.Location = new Point(360, 52);
            this.btnFindCradle.Name = "btnFindCradle";
            this.btnFindCradle.Size = new Size(120, 30);
            this.btnFindCradle.TabIndex = 1;
            this.btnFindCradle.Text = "Find Cradle";
            this.btnFindCradle.UseVisualStyleBackColor = true;
            // 
            // lblStationName
            // 
            this.lblStationName.Location = new Point(0, 100);
            this.lblStationName.Name = "lblStationName";
            this.lblStationName.Size = new Size(120, 24);
            this.lblStationName.Text = "Station name:";
            this.lblStationName.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // txtStationName
            // 
            this.txtStationName.Location = new Point(124, 100);
            this.txtStationName.Name = "txtStationName";
            this.txtStationName.Size = new Size(356, 24);
            this.txtStationName.TabIndex = 2;
            // 
            // pnlCustomer
            // 
            this.pnlCustomer.Location = new Point(16, 48);
            this.pnlCustomer.Name = "pnlCustomer";
            this.pnlCustomer.Size = new Size(480, 330);
            this.pnlCustomer.Visible = false;
            this.txtFirstName = this.AddField(this.pnlCustomer, "First name:", 0, 356);
            this.txtLastName = this.AddField(this.pnlCustomer, "Last name:", 1, 356);
            this.txtAddress = this.AddField(this.pnlCustomer, "Address:", 2, 356);
            this.txtCity = this.AddField(this.pnlCustomer, "City:", 3, 356);
            this.txtState = this.AddField(this.pnlCustomer, "State:", 4, 120);
            this.txtZip = this.AddField(this.pnlCustomer, "Zip:", 5, 120);
            this.txtCountry = this.AddField(this.pnlCustomer, "Country:", 6, 356);
            this.txtPhone = this.AddField(this.pnlCustomer, "Phone:", 7, 200);
            this.txtEmail = this.AddField(this.pnlCustomer, "E-mail:", 8, 356);
            this.txtSoftwareLabel = this.AddField(this.pnlCustomer, "Software label:", 10, 200);
            var lblCustomerType = new Label();
            lblCustomerType.Location = new Point(0, 270);
            lblCustomerType.Size = new Size(120, 24);
            lblCustomerType.Text = "Customer type:";
            lblCustomerType.TextAlign = ContentAlignment.MiddleLeft;
            this.pnlCustomer.Controls.Add(lblCustomerType);
            // 
            // cboCustomerType
            // 
            this.cboCustomerType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboCustomerType.Location = new Point(124, 270);
            this.cboCustomerType.Name = "cboCustomerType";
            this.cboCustomerType.Size = new Size(200, 24);
            this.cboCustomerType.TabIndex = 9;
            this.pnlCustomer.Controls.Add(this.cboCustomerType);
            // 
            // lblStatus
            // 
            this.lblStatus.ForeColor = SystemColors.GrayText;
            this.lblStatus.Location = new Point(16, 386);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(480, 40);
            // 
            // btnNext
            // 
            this.btnNext.Location = new Point(288, 432);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new Size(100, 30);
            this.btnNext.TabIndex = 20;
            this.btnNext.Text = "Next";
            this.btnNext.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(396, 432);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 30);
            this.btnCancel.TabIndex = 21;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // SoftwareRegistrationDialog
            // 
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Window;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(512, 476);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.pnlStation);
            this.Controls.Add(this.pnlCustomer);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.btnCancel);
            this.Font = new Font("Segoe UI", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SoftwareRegistrationDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "AutoTraq Registration";
            this.pnlStation.ResumeLayout(false);
            this.pnlStation.PerformLayout();
            this.pnlCustomer.ResumeLayout(false);
            this.pnlCustomer.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
