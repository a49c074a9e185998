using System;
using System.Drawing;
using System.Windows.Forms;

namespace PeldaZo.AutoTraq.Dialogs
{
	/// <summary>
	/// Tells the user that the remote database's schema version is not the one this program
	/// expects, so the database is not used.
	/// </summary>
	public class DBVersionDifferencesDialog : ResizableDialog
	{
		private DBVersionDifferencesDialog(string message)
		{
			this.Text = "Remote Database Version";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ClientSize = new Size(440, 150);
			this.MinimizeBox = false;
			this.MaximizeBox = false;

			var lblMessage = new Label();
			lblMessage.Text = message;
			lblMessage.Location = new Point(12, 12);
			lblMessage.Size = new Size(416, 90);
			lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;

			var btnOK = new Button();
			btnOK.Text = "OK";
			btnOK.DialogResult = DialogResult.OK;
			btnOK.Location = new Point(353, 115);
			btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

			this.Controls.Add(lblMessage);
			this.Controls.Add(btnOK);
			this.AcceptButton = btnOK;
		}

		/// <summary>
		/// Shows the notice (modal when asked for) for the database found with another version.
		/// </summary>
		public static void ShowNotification(Version foundVersion, Version expectedVersion, string databaseName, string serverName, bool modal, IWin32Window owner)
		{
			string message = string.Format(
				"The remote database \"{0}\"{1} has the structure version {2}, but this version of AutoTraq requires version {3}.x." +
				"\r\n\r\nThe database cannot be used until its structure and AutoTraq are of the same version.",
				databaseName, string.IsNullOrEmpty(serverName) ? "" : " on " + serverName, foundVersion, expectedVersion.Major);
			var dialog = new DBVersionDifferencesDialog(message);
			if (modal)
			{
				dialog.ShowDialog(owner);
				dialog.Dispose();
			}
			else
			{
				dialog.Show(owner);
			}
		}
	}
}
