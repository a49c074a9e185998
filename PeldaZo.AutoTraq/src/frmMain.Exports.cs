/*
 * Adds the audit trails and locks export entries to the main window's File menu and handles their
 * clicks; each entry opens its dialog owned by the main window.
 */
using System;
using System.Windows.Forms;
using PeldaZo.AutoTraq.Dialogs;
using PeldaZo.AutoTraq.Properties;

namespace PeldaZo.AutoTraq
{
    public partial class frmMain
    {
        /// <summary>
        /// File menu: "Audit Trails..." opens the audit trails window (view, columns, export);
        /// "Export Locks..." exports the locks to an Excel workbook.
        /// </summary>
        private void AddExportMenuItems()
        {
            // Exit must already be in the menu. Inserting at its index, then at index+1 and
            // index+2, keeps the three new items in order just above it.
            int index = this.mnuFile.DropDownItems.IndexOf(this.mnuFileExit);
            this.mnuFile.DropDownItems.Insert(index, new ToolStripMenuItem("&Audit Trails...", Resources._16_history, this.mnuFileAuditTrails_Click));
            this.mnuFile.DropDownItems.Insert(index + 1, new ToolStripMenuItem("Export &Locks...", Resources._16_export, this.mnuFileExportLocks_Click));
            this.mnuFile.DropDownItems.Insert(index + 2, new ToolStripSeparator());
        }

        private void mnuFileAuditTrails_Click(object sender, EventArgs e)
        {
            // The dialog is disposed once the modal ShowDialog returns.
            using (var dialog = new AuditTrailsDialog())
            {
                dialog.ShowDialog(this);
            }
        }

        private void mnuFileExportLocks_Click(object sender, EventArgs e)
        {
            ExportLocksDialog.Show(this);
        }
    }
}
