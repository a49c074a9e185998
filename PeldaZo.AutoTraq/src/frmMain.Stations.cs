using System;
using System.Windows.Forms;
using PeldaZo.AutoTraq.Dialogs;

namespace PeldaZo.AutoTraq
{
    public partial class frmMain
    {
        /// <summary>
        /// File menu: "Stations..." opens the stations window (the stations of the remote database
        /// and their settings).
        /// </summary>
        private void AddStationsMenuItem()
        {
            int index = this.mnuFile.DropDownItems.IndexOf(this.mnuFileExit);
            this.mnuFile.DropDownItems.Insert(index, new ToolStripMenuItem("&Stations...", null, this.mnuFileStations_Click));
            this.mnuFile.DropDownItems.Insert(index + 1, new ToolStripSeparator());
        }

        private void mnuFileStations_Click(object sender, EventArgs e)
        {
            using (var dialog = new StationsDialog())
            {
                dialog.ShowDialog(this);
            }
        }
    }
}
