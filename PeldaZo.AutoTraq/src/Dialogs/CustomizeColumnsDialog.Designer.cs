namespace PeldaZo.AutoTraq.Dialogs {
	partial class CustomizeColumnsDialog {
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing) {
			if (disposing && (this.components != null)) {
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CustomizeColumnsDialog));
			this.label1 = new System.Windows.Forms.Label();
			this.chkAssetNumber = new System.Windows.Forms.CheckBox();
			this.chkCustomerNumber = new System.Windows.Forms.CheckBox();
			this.chkLocation = new System.Windows.Forms.CheckBox();
			this.chkLockID = new System.Windows.Forms.CheckBox();
			this.btnAccept = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.chkSalesRoute = new System.Windows.Forms.CheckBox();
			this.chkZoneRoute = new System.Windows.Forms.CheckBox();
			this.chkAddress = new System.Windows.Forms.CheckBox();
			this.chkAddressStreet = new System.Windows.Forms.CheckBox();
			this.chkAddressCity = new System.Windows.Forms.CheckBox();
			this.chkAddressState = new System.Windows.Forms.CheckBox();
			this.chkAddressZip = new System.Windows.Forms.CheckBox();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(201, 17);
			this.label1.TabIndex = 0;
			this.label1.Text = "Choose which columns to display";
			// 
			// chkAssetNumber
			// 
			this.chkAssetNumber.AutoSize = true;
			this.chkAssetNumber.Location = new System.Drawing.Point(32, 34);
			this.chkAssetNumber.Name = "chkAssetNumber";
			this.chkAssetNumber.Size = new System.Drawing.Size(110, 21);
			this.chkAssetNumber.TabIndex = 8;
			this.chkAssetNumber.Text = "Asset Number";
			this.chkAssetNumber.UseVisualStyleBackColor = true;
			// 
			// chkCustomerNumber
			// 
			this.chkCustomerNumber.AutoSize = true;
			this.chkCustomerNumber.Location = new System.Drawing.Point(32, 59);
			this.chkCustomerNumber.Name = "chkCustomerNumber";
			this.chkCustomerNumber.Size = new System.Drawing.Size(135, 21);
			this.chkCustomerNumber.TabIndex = 9;
			this.chkCustomerNumber.Text = "Customer Number";
			this.chkCustomerNumber.UseVisualStyleBackColor = true;
			// 
			// chkLocation
			// 
			this.chkLocation.AutoSize = true;
			this.chkLocation.Location = new System.Drawing.Point(32, 84);
			this.chkLocation.Name = "chkLocation";
			this.chkLocation.Size = new System.Drawing.Size(76, 21);
			this.chkLocation.TabIndex = 10;
			this.chkLocation.Text = "Location";
			this.chkLocation.UseVisualStyleBackColor = true;
			// 
			// chkLockID
			// 
			this.chkLockID.AutoSize = true;
			this.chkLockID.Location = new System.Drawing.Point(32, 109);
			this.chkLockID.Name = "chkLockID";
			this.chkLockID.Size = new System.Drawing.Size(69, 21);
			this.chkLockID.TabIndex = 11;
			this.chkLockID.Text = "Lock ID";
			this.chkLockID.UseVisualStyleBackColor = true;
			// 
			// btnAccept
			// 
			this.btnAccept.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnAccept.BackColor = System.Drawing.Color.WhiteSmoke;
			this.btnAccept.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnAccept.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnAccept.ForeColor = System.Drawing.Color.Black;
			this.btnAccept.Image = global::PeldaZo.AutoTraq.Properties.Resources.accept;
			this.btnAccept.Location = new System.Drawing.Point(155, 301);
			this.btnAccept.Name = "btnAccept";
			this.btnAccept.Size = new System.Drawing.Size(75, 32);
			this.btnAccept.TabIndex = 6;
			this.btnAccept.Text = "Accept";
			this.btnAccept.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.btnAccept.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this.btnAccept.UseVisualStyleBackColor = false;
			this.btnAccept.Click += new System.EventHandler(this.btnAccept_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.BackColor = System.Drawing.Color.WhiteSmoke;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
			this.btnCancel.ForeColor = System.Drawing.Color.Black;
			this.btnCancel.Image = global::PeldaZo.AutoTraq.Properties.Resources.cancel;
			this.btnCancel.Location = new System.Drawing.Point(79, 301);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(75, 32);
			this.btnCancel.TabIndex = 7;
			this.btnCancel.Text = "Cancel";
			this.btnCancel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.btnCancel.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this.btnCancel.UseVisualStyleBackColor = false;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// chkSalesRoute
			// 
			this.chkSalesRoute.AutoSize = true;
			this.chkSalesRoute.Location = new System.Drawing.Point(32, 134);
			this.chkSalesRoute.Name = "chkSalesRoute";
			this.chkSalesRoute.Size = new System.Drawing.Size(95, 21);
			this.chkSalesRoute.TabIndex = 12;
			this.chkSalesRoute.Text = "Sales Route";
			this.chkSalesRoute.UseVisualStyleBackColor = true;
			// 
			// chkZoneRoute
			// 
			this.chkZoneRoute.AutoSize = true;
			this.chkZoneRoute.Location = new System.Drawing.Point(32, 159);
			this.chkZoneRoute.Name = "chkZoneRoute";
			this.chkZoneRoute.Size = new System.Drawing.Size(94, 21);
			this.chkZoneRoute.TabIndex = 13;
			this.chkZoneRoute.Text = "Zone Route";
			this.chkZoneRoute.UseVisualStyleBackColor = true;
			// 
			// chkAddress
			// 
			this.chkAddress.AutoSize = true;
			this.chkAddress.Location = new System.Drawing.Point(32, 184);
			this.chkAddress.Name = "chkAddress";
			this.chkAddress.Size = new System.Drawing.Size(75, 21);
			this.chkAddress.TabIndex = 14;
			this.chkAddress.Text = "Address";
			this.chkAddress.UseVisualStyleBackColor = true;
			this.chkAddress.CheckedChanged += new System.EventHandler(this.chkAddress_CheckedChanged);
			// 
			// chkAddressStreet
			// 
			this.chkAddressStreet.AutoSize = true;
			this.chkAddressStreet.Location = new System.Drawing.Point(58, 207);
			this.chkAddressStreet.Name = "chkAddressStreet";
			this.chkAddressStreet.Size = new System.Drawing.Size(61, 21);
			this.chkAddressStreet.TabIndex = 15;
			this.chkAddressStreet.Text = "Street";
			this.chkAddressStreet.UseVisualStyleBackColor = true;
			this.chkAddressStreet.CheckedChanged += new System.EventHandler(this.chkAddressStreet_CheckedChanged);
			// 
			// chkAddressCity
			// 
			this.chkAddressCity.AutoSize = true;
			this.chkAddressCity.Location = new System.Drawing.Point(58, 226);
			this.chkAddressCity.Name = "chkAddressCity";
			this.chkAddressCity.Size = new System.Drawing.Size(48, 21);
			this.chkAddressCity.TabIndex = 16;
			this.chkAddressCity.Text = "City";
			this.chkAddressCity.UseVisualStyleBackColor = true;
			this.chkAddressCity.CheckedChanged += new System.EventHandler(this.chkAddressCity_CheckedChanged);
			// 
			// chkAddressState
			// 
			this.chkAddressState.AutoSize = true;
			this.chkAddressState.Location = new System.Drawing.Point(58, 245);
			this.chkAddressState.Name = "chkAddressState";
			this.chkAddressState.Size = new System.Drawing.Size(56, 21);
			this.chkAddressState.TabIndex = 17;
			this.chkAddressState.Text = "State";
			this.chkAddressState.UseVisualStyleBackColor = true;
			this.chkAddressState.CheckedChanged += new System.EventHandler(this.chkAddressState_CheckedChanged);
			// 
			// chkAddressZip
			// 
			this.chkAddressZip.AutoSize = true;
			this.chkAddressZip.Location = new System.Drawing.Point(58, 265);
			this.chkAddressZip.Name = "chkAddressZip";
			this.chkAddressZip.Size = new System.Drawing.Size(45, 21);
			this.chkAddressZip.TabIndex = 18;
			this.chkAddressZip.Text = "Zip";
			this.chkAddressZip.UseVisualStyleBackColor = true;
			this.chkAddressZip.CheckedChanged += new System.EventHandler(this.chkAddressZip_CheckedChanged);
			// 
			// CustomizeColumnsDialog
			// 
			this.AcceptButton = this.btnAccept;
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(242, 345);
			this.Controls.Add(this.chkAddressZip);
			this.Controls.Add(this.chkAddressState);
			this.Controls.Add(this.chkAddressCity);
			this.Controls.Add(this.chkAddressStreet);
			this.Controls.Add(this.chkAddress);
			this.Controls.Add(this.chkZoneRoute);
			this.Controls.Add(this.chkSalesRoute);
			this.Controls.Add(this.chkLockID);
			this.Controls.Add(this.chkLocation);
			this.Controls.Add(this.chkCustomerNumber);
			this.Controls.Add(this.chkAssetNumber);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnAccept);
			this.Controls.Add(this.label1);
			this.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.ForeColor = System.Drawing.SystemColors.WindowText;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
			this.Name = "CustomizeColumnsDialog";
			this.Text = "Customize Columns";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnAccept;
		internal System.Windows.Forms.CheckBox chkAssetNumber;
		internal System.Windows.Forms.CheckBox chkCustomerNumber;
		internal System.Windows.Forms.CheckBox chkLocation;
		internal System.Windows.Forms.CheckBox chkLockID;
		internal System.Windows.Forms.CheckBox chkSalesRoute;
		internal System.Windows.Forms.CheckBox chkZoneRoute;
		internal System.Windows.Forms.CheckBox chkAddress;
		internal System.Windows.Forms.CheckBox chkAddressStreet;
		internal System.Windows.Forms.CheckBox chkAddressCity;
		internal System.Windows.Forms.CheckBox chkAddressState;
		internal System.Windows.Forms.CheckBox chkAddressZip;
	}
}
