using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using MSExcel = Microsoft.Office.Interop.Excel;

using PeldaZo.DBO;
using PeldaZo.DBO.Audit;
using PeldaZo.AutoTraq.DBO;
using PeldaZo.DBO.Fobs;
using PeldaZo.DBO.Locks;
using PeldaZo.AutoTraq.Logging;
using PeldaZo.AutoTraq.Providers;

namespace PeldaZo.AutoTraq.Export
{
  /// <summary>
  /// Implements an export provider that leverages COM automation to
  /// launch and generate audit trails data into Excel format.
  /// </summary>
  public class AuditTrailsExcelExportProvider : AuditTrailsExportProviderBase
  {


    /// <summary>
    /// Column letters are looked up by index, so at most 26 columns (A to Z) can be addressed; a
    /// 27th column would index past the end of this string.
    /// </summary>
    private static readonly string COLUMNS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";


    private string _path;
    private MSExcel.Application xcl = null;
    private MSExcel.Workbook wbk;
    private MSExcel.Worksheet sht;
    /// <summary>
    /// Layout: rows 1-2 hold the merged title, row 3 is a thin spacer, row 4 holds the date, row 5
    /// is a spacer, row 6 holds the headers, and data starts at row 7.
    /// </summary>
    private int reportStartRow = 7;


    public AuditTrailsExcelExportProvider(string filePath, IEnumerable<ExportField> fields)
      : base (fields)
    {

      this._path = filePath;

    }


    /// <summary>
    /// Teardown order: save, release the sheet, close the workbook, restore the application
    /// settings, quit, then release the application. A failure in any step is logged and the
    /// remaining steps still run.
    /// </summary>
    protected override ExportResult NotifyExportFinishedOverride(ExportOperation op, ExportResult result) {

      // Finish
      if (this.xcl != null) {


        try {

          // Save
          this.wbk.SaveAs(
            this._path, Missing.Value, Missing.Value, Missing.Value,
            Missing.Value, Missing.Value, MSExcel.XlSaveAsAccessMode.xlNoChange,
            Missing.Value, Missing.Value, Missing.Value, Missing.Value,
            Missing.Value);

        } catch (Exception ex) {

          // Log
          Log.LogError("AuditTrailsExcelExportProvider", "Error saving exported file: {0}",
            Log.LinePrintException(ex));

          // Mark this as an error and show the user a message
          result = ExportResult.Failure;
          // A save failure is turned into a failed result and shown to the user; the COM objects
          // are still released below.
          MessageBox.Show("An error occured while attempting to save the exported file.\r\n\r\nPlease check to make sure you have permissions to access the destination folder and that Microsoft Excel is correctly installed on your computer",
            "Error Saving File", MessageBoxButtons.OK, MessageBoxIcon.Error);

        }


        // Now release comobjects
        if (this.sht != null) {

          // Release
          ReleaseComObject(this.sht);
          this.sht = null;

        }


        // Tell the workbook to close as well
        if (this.wbk != null) {

          // Close
          try {
            // Closed without saving again, because SaveAs above has already written the file.
            this.wbk.Close(false, Missing.Value, Missing.Value);
          } catch (Exception ex) {

            // Log
            Log.LogError("AuditTrailsExcelExportProvider", "Error closing exported file: {0}",
              Log.LinePrintException(ex));

          }


          // Release
          ReleaseComObject(this.wbk);

        }


        // Drop the workbook
        this.wbk = null;


        // Restore the COM automation options (no, really, just in case).
        try {

          // Restore
          this.xcl.ScreenUpdating = true;
          // These settings are restored before Quit because they were switched off in
          // NotifyExportStarted.
          this.xcl.EnableEvents = true;
          this.xcl.DisplayStatusBar = true;
          this.xcl.DisplayAlerts = true;

        } catch (Exception ex) {

          // Log
          Log.LogError("AuditTrailsExcelExportProvider", "Error restoring Excel settings: {0}",
            Log.LinePrintException(ex));

        }


        // Close the application
        try {

          // Quit
          this.xcl.Quit();

        } catch (Exception ex) {

          // Log
          Log.LogError("AuditTrailsExcelExportProvider", "Error closing Excel application: {0}",
            Log.LinePrintException(ex));

        }

        // Release comobject
        ReleaseComObject(this.xcl);

      }


      // Finish
      this.xcl = null;



      // Well
      return result;

    }


    /// <summary>
    /// Starts a hidden Excel instance, reduces the workbook to one sheet, writes the headers,
    /// widths, title and date rows, and then switches calculation to manual.
    /// </summary>
    public override void NotifyExportStarted(ExportOperation op) {

      // First, create a new Excel Sheet.
      this.xcl = new MSExcel.Application();
      // With alerts off, Excel does not stop for prompts during automation, such as the
      // confirmation when a sheet is deleted.
      this.xcl.DisplayAlerts = false;
      this.xcl.Visible = false;
      this.xcl.ScreenUpdating = false;
      this.xcl.EnableEvents = false;
      this.xcl.DisplayStatusBar = false;

      // First get the workbooks object
      MSExcel.Workbooks wbs = null;
      // The Workbooks collection is released right after use so it holds no extra COM reference
      // once the export finishes.
      try { 

        // And...
        wbs = this.xcl.Workbooks;
        this.wbk = wbs.Add(Missing.Value);

      } finally {

        // Cleanup
        if (wbs != null)
          ReleaseComObject(wbs);
        wbs = null;

      }


      // Get the worksheet - we need a worksheet to work on...
      MSExcel.Sheets wshs = null;
      try {

        // Delete everything but the first worksheet
        wshs = this.xcl.Worksheets;
        // Always deletes the sheet at index 1, so the list shifts down each time until only one
        // sheet is left.
        while (wshs.Count > 1) {

          try {

            // Delete all but the first
            this.sht = wshs[1] as MSExcel.Worksheet;
            this.sht.Delete();

          } finally {

            // Cleanup
            if (this.sht != null)
              ReleaseComObject(this.sht);
            this.sht = null;

          }
        }


        // If we need one sheet, add it, otherwise return the first sheet
        if (wshs.Count == 0)
          this.sht = wshs.Add(Missing.Value, Missing.Value, Missing.Value, Missing.Value) as MSExcel.Worksheet;
        else
          this.sht = wshs[1] as MSExcel.Worksheet;

      } finally {

        // Cleanup
        if (wshs != null)
          ReleaseComObject(wshs);
        wshs = null;

      }


      // Seet up the title of the worksheet
      this.sht.Name = "Audit Trails Report";


      // Now look at all of the fields that are selected and put those down and divide the columns
      int currentColumn = 0;
      // Builds the header row in the same order as ProcessExportedItemOverride fills its values,
      // since columns are matched by position.
      foreach (ExportField fld in this.GetSelectedExportFields()) {

        // If this field is selected, set the width of this column and put down the title
        if (fld.Selected || fld.Mandatory) {

          // Based on the emum
          if (String.Compare(fld.Key, "AccessFob", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 14);

          }else if (String.Compare(fld.Key, "AccessLockID", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 10);

          }else if (String.Compare(fld.Key, "AccessLockAssetTag", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 24);

          }else if (String.Compare(fld.Key, "AccessLockCustomerTag", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 24);

          }else if (String.Compare(fld.Key, "AccessLockLocation", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 24);

          }else if (String.Compare(fld.Key, "AccessLockSalesRoute", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 15);

          }else if (String.Compare(fld.Key, "AccessLockZoneRoute", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 15);

          }else if (String.Compare(fld.Key, "AccessLockAddress", true) == 0){

            // The address takes five consecutive columns with their own widths, each headed by the
            // same title.
            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 15);
            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 12);
            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 10);
            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 10);
            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 10);

          }else if (String.Compare(fld.Key, "AccessTime", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 17);

          }else if (String.Compare(fld.Key, "AccessType", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 8);

          }else if (String.Compare(fld.Key, "UserName", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 20);

          }else if (String.Compare(fld.Key, "EventID", true) == 0){

            currentColumn++;
            this.SetFieldTitleAndWidth(this.reportStartRow - 1, currentColumn, fld, 36);

          }
        }
      }


      // Put down the column heading background
      // Set up the first row
      MSExcel.Range rng = this.sht.get_Range(
        String.Format("A{0}:{1}{2}",
          this.reportStartRow - 1,
          AuditTrailsExcelExportProvider.COLUMNS[currentColumn - 1],
          this.reportStartRow - 1), Missing.Value);

      // Set up
      MSExcel.Font fnt = rng.Font;
      fnt.Bold = true;
      ReleaseComObject(fnt);
      ReleaseComObject(rng);


      // Put the title on the top
      rng = this.sht.get_Range(
        String.Format("A1:{0}2", AuditTrailsExcelExportProvider.COLUMNS[currentColumn - 1]),
        Missing.Value);
      // Cells A1 through the last column, rows 1 and 2, are merged so the title is centered across
      // the report width.
      rng.Merge(Missing.Value);
      rng.Value2 = String.Format("AutoTraq v{0} - Audit Trails",
        Assembly.GetEntryAssembly().GetName().Version);
      rng.HorizontalAlignment = MSExcel.XlHAlign.xlHAlignCenter;

      // Now configure to be 1 row taller
      fnt = rng.Font;
      fnt.Bold = true;
      ReleaseComObject(fnt);
      ReleaseComObject(rng);

      // Set the height of the next row to be a bit smaller
      rng = this.sht.get_Range(
        String.Format("A3:{0}3", AuditTrailsExcelExportProvider.COLUMNS[currentColumn - 1]),
        Missing.Value);
      MSExcel.Range rng2 = rng.EntireRow;
      // A height of 5 makes row 3 a thin spacer between the title and the date.
      rng2.RowHeight = 5;
      ReleaseComObject(rng2);
      ReleaseComObject(rng);


      // Put the date next
      rng = this.sht.get_Range(
        String.Format("A4:{0}4", AuditTrailsExcelExportProvider.COLUMNS[currentColumn - 1]),
        Missing.Value);
      rng.Merge(Missing.Value);
      rng.set_Value(Missing.Value,
        String.Format("Automatically Generated: {0}",
          DateTimeHelper.GetLocalizedShortDateString(TimeProvider.GetLocalTime())));
      fnt = rng.Font;
      fnt.Bold = true;
      ReleaseComObject(fnt);
      ReleaseComObject(rng);

      // Set the height of the next row to be a bit smaller
      rng = this.sht.get_Range(
        String.Format("A5:{0}5", COLUMNS[currentColumn - 1]),
        Missing.Value);
      rng2 = rng.EntireRow;
      rng2.RowHeight = 5;
      ReleaseComObject(rng2);
      ReleaseComObject(rng);



      // Okay, go ahead and let Excel properly draw by doing something
      Thread.Sleep(1000);
      // Let it calculate manually
      this.xcl.Calculation = MSExcel.XlCalculation.xlCalculationManual;

    }


    /// <summary>
    /// Writes a header title and sets that column's width; column is 1-based, and each temporary
    /// range is released before the next one is taken.
    /// </summary>
    private void SetFieldTitleAndWidth(int row, int column, ExportField field, int width) {

      // Create a new range that is the cell number
      MSExcel.Range rng = null;
      try {

        // Set the value
        rng = this.sht.Cells[row, column] as MSExcel.Range;
        rng.Value2 = field.Title;

      } finally {

        // Cleanup
        if (rng != null)
          ReleaseComObject(rng);
        rng = null;

      }


      // Now get the column for the size
      try {

        // Set the width
        rng = this.sht.Columns[String.Format("{0}:{0}",
          AuditTrailsExcelExportProvider.COLUMNS[column - 1]), Missing.Value] as MSExcel.Range;
        rng.ColumnWidth = width;

      } finally {


        // Cleanup
        if (rng != null)
          ReleaseComObject(rng);
        rng = null;

      }
    }


    /// <summary>
    /// Writes a single cell, with row and column both 1-based.
    /// </summary>
    private void SetValue(int row, int column, string value) {

      // Create a new range that is the cell number
      MSExcel.Range rng = null;
      try {

        // Set the value
        rng = this.sht.Cells[row, column] as MSExcel.Range;
        rng.Value2 = value;

      } finally {


        // Cleanup
        if (rng != null)
          ReleaseComObject(rng);
        rng = null;

      }

    }


    /// <summary>
    /// Writes the whole row in one range assignment rather than one call per cell. values must hold
    /// between 1 and 26 items, or the column-letter lookup goes out of range.
    /// </summary>
    private void SetValues(int row, string[] values) {

      // Create a new range that is the first to last cell number
      MSExcel.Range rng = null;
      try {

        // Build the range descriptors
        string startRange = String.Format("{0}{1}",
          AuditTrailsExcelExportProvider.COLUMNS[0], row);
        string endRange = String.Format("{0}{1}",
          AuditTrailsExcelExportProvider.COLUMNS[values.Length - 1], row);

        // Set the range
        rng = this.sht.get_Range(startRange, endRange);
        // The string array fills the range from column A to the last column, one value per cell,
        // in order.
        rng.Value2 = values;

      } finally {

        // Cleanup
        if (rng != null)
          ReleaseComObject(rng);
        rng = null;

      }

    }


    protected override void ProcessExportedItemOverride(ExportOperation op, IAuditEvent dataItem) {

      // Cast to known
      var auditEvent = dataItem as AuditEvent;

      // Calculate things for the record:
      bool isKeypadFobSafe = auditEvent.AccessedLock.IsFobSafe
        && auditEvent.AccessFob.Type.CompareTo(
             auditEvent.AccessFob.Type.GetFactory().FobSafeKeypadEmulator) == 0;

      // First get the lock, then look up the lock
      var lock_ = auditEvent.AccessedLock as Lock;

      string assetTag = lock_ == null ? "- no asset -" : lock_.AssetTag ?? "- no asset -";
      string customerTag = lock_ == null ? String.Empty : lock_.CustomerTag ?? String.Empty;
      string location = lock_ == null ? String.Empty : lock_.LocationName ?? String.Empty;
      string salesRoute = lock_ == null ? String.Empty : lock_.SalesRouteNumber.ToString();
      string zoneRoute = lock_ == null ? String.Empty : lock_.ZoneRouteNumber.ToString();
      string address1 = lock_ == null || lock_.LocationAddress == null? String.Empty : String.Format("{0} {1}", lock_.LocationAddress.Street, lock_.LocationAddress.AddressLine2);
      string address2 = lock_ == null || lock_.LocationAddress == null || lock_.LocationAddress.City == null? String.Empty : lock_.LocationAddress.City;
      string address3 = lock_ == null || lock_.LocationAddress == null || lock_.LocationAddress.State == null? String.Empty : lock_.LocationAddress.State;
      string address4 = lock_ == null || lock_.LocationAddress == null || lock_.LocationAddress.ZipCode == null? String.Empty : lock_.LocationAddress.ZipCode;
      string address5 = lock_ == null || lock_.LocationAddress == null || lock_.LocationAddress.Country == null? String.Empty : lock_.LocationAddress.Country;
      string userName = auditEvent == null ||  auditEvent.User == null? "No User Assigned" : auditEvent.User.GetFullName();
      string accessFobLabel = string.Empty;
      if(auditEvent != null && auditEvent.AccessFob != null){
        if(auditEvent.AccessFob is IAutoTraqFob){
            accessFobLabel = String.Format("{0}-{1}", auditEvent.AccessFob.KeyLabel, auditEvent.AccessFob.KeyIndex);
        }else{
            accessFobLabel = String.Format("{0}", auditEvent.AccessFob.KeyLabel);
        }
      }

      string accessFobTime = auditEvent == null ? String.Empty : auditEvent.AccessTime.ToString("yyyy-MM-dd HH:mm");
      if(!auditEvent.AccessFob.IsAutotraq() && !isKeypadFobSafe)
      {
        accessFobTime = "---";
      }

      string accessType = auditEvent == null ? "N/A" : this.FormatAccessType(auditEvent.AccessType);

      // Nuke the above for keypad fobs
      if (auditEvent.AccessedLock.IsFobSafe) {

        // Get the lock info, make sure there is no user, and set the installed lock.
        Lock foundLock = LockInfoProvider.Current.GetLockInformation(
          auditEvent.AccessedLock.LockID, auditEvent.AccessTime);
        assetTag = "FOB SAFE";
        if (foundLock.AssignedUser != null)
          customerTag = foundLock.AssignedUser.GetFullName();
        else
          customerTag = "";

        // Yeah, these are lies:
        if (isKeypadFobSafe) {

          userName = "KeyPad Access";
          accessType = "Unlocked";

        } else {

          accessType = "Locked";

        }
      }



      // Get the starting row based on the current count
      int row = this.reportStartRow + this.GetCurrentCount();


      // Look up the selected and insert:
      List<string> values = new List<string>();

      // Write the headers
      foreach (ExportField field in this.GetSelectedExportFields()) {

        // If this field is selected, include it.
        if (field.Selected || field.Mandatory) {


          // Map based on fieldKey
          if (String.Compare(field.Key, "AccessFob", true) == 0) {
            values.Add(accessFobLabel);
          } else if (String.Compare(field.Key, "AccessLockID", true) == 0) {
            values.Add(auditEvent.AccessedLock.LockID.ToString());
          } else if (String.Compare(field.Key, "AccessLockAssetTag", true) == 0) {
            values.Add(assetTag);
          } else if (String.Compare(field.Key, "AccessLockCustomerTag", true) == 0) {
            values.Add(customerTag);
          } else if (String.Compare(field.Key, "AccessLockLocation", true) == 0) {
            values.Add(location);
          } else if (String.Compare(field.Key, "AccessLockSalesRoute", true) == 0) {
            values.Add(salesRoute);
          } else if (String.Compare(field.Key, "AccessLockZoneRoute", true) == 0) {
            values.Add(zoneRoute);
          } else if (String.Compare(field.Key, "AccessLockAddress", true) == 0) {

            // Five address values, matching the five header columns set up in NotifyExportStarted.
            values.Add(address1);
            values.Add(address2);
            values.Add(address3);
            values.Add(address4);
            values.Add(address5);

          } else if (String.Compare(field.Key, "AccessTime", true) == 0) {

            values.Add(accessFobTime);

          } else if (String.Compare(field.Key, "AccessType", true) == 0) {

            values.Add(accessType);

          } else if (String.Compare(field.Key, "UserName", true) == 0) {

            values.Add(userName);

          } else if (String.Compare(field.Key, "EventID", true) == 0) {

            values.Add(auditEvent.EventID.ToString());

          }
        }
      }

      // Put all of the values down in the appropriate rows
      this.SetValues(row, values.ToArray());


    }


  }


}
