using System;
using System.Windows.Forms;
using PeldaZo.AutoTraq.Export;
using PeldaZo.AutoTraq.Providers;

namespace PeldaZo.AutoTraq.Dialogs
{
    /// <summary>
    /// "Export locks...": asks for the workbook's file and exports every lock of the remote
    /// database to it, showing the progress.
    /// </summary>
    internal static class ExportLocksDialog
    {
        /// <summary>
        /// The lock fields, all exported, in the order of the workbook's columns.
        /// </summary>
        internal static ExportField[] GetExportFields()
        {
            return new[]
            {
                new ExportField("LockID", "Lock ID", true),
                new ExportField("AssetTag", "Asset Number", true),
                new ExportField("CustomerTag", "Customer Number", true),
                new ExportField("SalesRoute", "Sales Route", true),
                new ExportField("ZoneRoute", "Zone Route", true),
                new ExportField("Address", "Address", true),
                new ExportField("Location", "Location", true),
                new ExportField("RouteFob", "Route Fob", true),
                new ExportField("ZoneFob", "Zone Fob", true),
                new ExportField("DateInService", "Date In Service", true),
            };
        }

        public static void Show(Form owner)
        {
            using (var saveDialog = new SaveFileDialog())
            {
                saveDialog.Title = "Export Locks";
                saveDialog.Filter = "Excel workbook (*.xls)|*.xls";
                saveDialog.FileName = "Locks";
                if (saveDialog.ShowDialog(owner) != DialogResult.OK)
                    return;

                var provider = new LocksExcelExportProvider(saveDialog.FileName, GetExportFields());
                ExportProgressDialog.ShowExport(owner, provider, () => LockInfoProvider.Current.ExportLocks(provider));
            }
        }
    }
}
