/*
 * Shows a column picker whose checkboxes are internal, so the caller reads their state after the
 * dialog closes. Accept and Cancel both just close the form, and the DialogResult set on each
 * button tells the caller which one was pressed. Address acts as a parent over Street, City, State
 * and Zip. Ticking or clearing it copies that state to all four parts, and any change to a part
 * recomputes the parent as Checked, Indeterminate or Unchecked.
 */
using System;
using System.Windows.Forms;


namespace PeldaZo.AutoTraq.Dialogs {
	public partial class CustomizeColumnsDialog : Form {
		/// <summary>
		/// True only while chkAddress_CheckedChanged is copying its state into the four parts. The
		/// part handlers return early while it is set.
		/// </summary>
		private bool updatingAddressParts;

		public CustomizeColumnsDialog() {
			this.InitializeComponent();
		}

		//========================================================================
		// EVENT HANDLERS
		//========================================================================
		#region Event Handlers
		private void btnCancel_Click(object sender, EventArgs e) {
			this.Close();
		}

		private void btnAccept_Click(object sender, EventArgs e) {
			// The caller tells Accept from Cancel by the form's DialogResult, which comes from
			// btnAccept's DialogResult, not from anything done here.
			this.Close();
		}

		private void chkAddress_CheckedChanged(object sender, EventArgs e) {
			// Without the flag, unchecking Address clears Street while City is still ticked.
			// Street's handler then sets Address to Indeterminate, which reads as Checked and
			// re-enters this handler. Indeterminate is set by the parts, so it copies nothing.
			if (this.chkAddress.CheckState == CheckState.Indeterminate) return;
			this.updatingAddressParts = true;
			// At this point the state is Checked or Unchecked, so Checked maps directly onto each
			// part.
			this.chkAddressStreet.Checked = this.chkAddress.Checked;
			this.chkAddressCity.Checked = this.chkAddress.Checked;
			this.chkAddressState.Checked = this.chkAddress.Checked;
			this.chkAddressZip.Checked = this.chkAddress.Checked;
			// Cleared after all four parts are set, so a later click on a single part again
			// recomputes the parent.
			this.updatingAddressParts = false;
		}

		private void chkAddressStreet_CheckedChanged(object sender, EventArgs e) {
			if (this.updatingAddressParts) return;
			// Example: Street and Zip ticked, City and State clear gives checkAll false and
			// checkAny true, so Address becomes Indeterminate. With all four clear it becomes
			// Unchecked.
			bool checkAll = this.chkAddressStreet.Checked && this.chkAddressCity.Checked && this.chkAddressState.Checked && this.chkAddressZip.Checked;
			bool checkAny = this.chkAddressStreet.Checked || this.chkAddressCity.Checked || this.chkAddressState.Checked || this.chkAddressZip.Checked;
			this.chkAddress.CheckState = checkAll ? CheckState.Checked : (checkAny ? CheckState.Indeterminate : CheckState.Unchecked);
		}

		/// <summary>
		/// Same computation as the Street handler, raised when City changes.
		/// </summary>
		private void chkAddressCity_CheckedChanged(object sender, EventArgs e) {
			if (this.updatingAddressParts) return;
			bool checkAll = this.chkAddressStreet.Checked && this.chkAddressCity.Checked && this.chkAddressState.Checked && this.chkAddressZip.Checked;
			bool checkAny = this.chkAddressStreet.Checked || this.chkAddressCity.Checked || this.chkAddressState.Checked || this.chkAddressZip.Checked;
			this.chkAddress.CheckState = checkAll ? CheckState.Checked : (checkAny ? CheckState.Indeterminate : CheckState.Unchecked);
		}

		private void chkAddressState_CheckedChanged(object sender, EventArgs e) {
			if (this.updatingAddressParts) return;
			bool checkAll = this.chkAddressStreet.Checked && this.chkAddressCity.Checked && this.chkAddressState.Checked && this.chkAddressZip.Checked;
			bool checkAny = this.chkAddressStreet.Checked || this.chkAddressCity.Checked || this.chkAddressState.Checked || this.chkAddressZip.Checked;
			this.chkAddress.CheckState = checkAll ? CheckState.Checked : (checkAny ? CheckState.Indeterminate : CheckState.Unchecked);
		}

		private void chkAddressZip_CheckedChanged(object sender, EventArgs e) {
			if (this.updatingAddressParts) return;
			bool checkAll = this.chkAddressStreet.Checked && this.chkAddressCity.Checked && this.chkAddressState.Checked && this.chkAddressZip.Checked;
			bool checkAny = this.chkAddressStreet.Checked || this.chkAddressCity.Checked || this.chkAddressState.Checked || this.chkAddressZip.Checked;
			this.chkAddress.CheckState = checkAll ? CheckState.Checked : (checkAny ? CheckState.Indeterminate : CheckState.Unchecked);
		}
		#endregion

		
	}
}
