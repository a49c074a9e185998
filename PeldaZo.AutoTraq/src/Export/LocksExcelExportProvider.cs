/*
 * Writes lock records into a new Excel workbook through COM automation and saves it to the given
 * path. NotifyExportStarted has to run first: it launches a hidden Excel instance, cuts the
 * workbook down to one sheet and writes the title block and column headings, keeping the
 * application, workbook and sheet in fields. ProcessExportedItemOverride then writes one row per
 * lock, picking values in the same field order used for the headings. NotifyExportFinishedOverride
 * saves the file, closes the workbook, quits Excel and clears those fields. Each intermediate COM
 * object is passed to ReleaseComObject once it has been used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PeldaZo.AutoTraq.DBO;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Excel;
using System.Reflection;
using PeldaZo.DBO.Locks;
using System.Threading;
using PeldaZo.AutoTraq.Logging;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PeldaZo.AutoTraq.Export
{
    public class LocksExcelExportProvider : LocksExportProviderBase
    {
        /// <summary>
        /// Maps a 1-based column number to its letter through index column - 1, so column 1 is A
        /// and column 5 is E; it covers the single-letter names A to Z.
        /// </summary>
        private static readonly string COLUMNS = @"ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        #region Private Data Members

        /// <summary>
        /// Destination file name handed to SaveAs when the export finishes.
        /// </summary>
        private string _path;
        /// <summary>
        /// The application, workbook and sheet are shared by every method below;
        /// NotifyExportStarted creates them, and NotifyExportFinishedOverride releases them and
        /// sets them to null.
        /// </summary>
        private Excel.Application xcl;
        private Excel.Workbook wbk;
        private Excel.Worksheet sht;

        /// <summary>
        /// First data row. Row 6 holds the column titles, and rows 1 to 5 hold the merged title, a
        /// spacer, the generation date and another spacer.
        /// </summary>
        private int reportStartRow = 7;

        #endregion

        #region Constructors

        public LocksExcelExportProvider( string filePath, IEnumerable<ExportField> fields )
            : base( fields )
        {
            _path = filePath;
        }

        #endregion

        #region Implementation of ExportProviderBase

        /// <summary>
        /// Does cleanup only when Excel was started; otherwise the incoming result is returned
        /// unchanged. A failed save logs the error, shows a message box and turns the result into
        /// ErrorSaving, but closing and quitting still go ahead. Each later step has its own try,
        /// so one failure does not skip the rest.
        /// </summary>
        protected override PeldaZo.DBO.ExportResult NotifyExportFinishedOverride( PeldaZo.DBO.ExportOperation op, PeldaZo.DBO.ExportResult result )
        {
            if ( xcl != null )
            {
                //save file
				try
				{
					// Saves under _path with every other option left at its default; this has to
					// come before Close, which discards changes.
					wbk.SaveAs( _path, Missing.Value, Missing.Value, Missing.Value,
						Missing.Value, Missing.Value, XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value );
				}
				catch ( Exception exx )
				{
					Log.LogError( "LocksExcelExportProvider", "Error saving exported file: {0}", Log.LinePrintException( exx ) );
					result = PeldaZo.DBO.ExportResult.ErrorSaving;

                    MessageBox.Show( "An error occured while attempting to save the exported file.\r\n\r\nPlease check to make sure you have permissions to access the destination folder and that Microsoft Excel is correctly installed on your computer", "Error Saving File", MessageBoxButtons.OK, MessageBoxIcon.Stop );
				}

                // The sheet is released before the workbook that owns it, and the workbook before
                // the application.
                if ( sht != null )
                {
                    ReleaseComObject( sht );
                    sht = null;
                }

                if ( wbk != null )
                {
                    // Close the workbook object.
					try
					{
						// Passing false closes without saving again, since the save above has
						// already run or failed.
						wbk.Close( false, Missing.Value, Missing.Value );
					}
					catch ( Exception ex )
					{
						Log.LogError( "LocksExcelExportProvider", "Error closing exported file: {0}", Log.LinePrintException( ex ) );
					}

                    ReleaseComObject( wbk );
                }

				wbk = null;

				try
				{
					// Turns back on the settings that NotifyExportStarted switched off, before the
					// instance is quit.
					xcl.ScreenUpdating = true;
					xcl.EnableEvents = true;
					xcl.DisplayStatusBar = true;
					xcl.DisplayAlerts = true;
				}
				catch ( Exception ex )
				{
					Log.LogError( "LocksExcelExportProvider", "Error restoring Excel settings: {0}", Log.LinePrintException( ex ) );
				}

				try
				{
					xcl.Quit();
				}
				catch ( Exception ex )
				{
					Log.LogError( "LocksExcelExportProvider", "Error closing Excel application: {0}", Log.LinePrintException( ex ) );
				}

                ReleaseComObject( xcl );
            }

            // Cleared even when xcl was already null, so a second call finds nothing to clean up.
            xcl = null;

            return result;
        }

        /// <summary>
        /// Must be called before any item is processed, because the other methods rely on the xcl,
        /// wbk and sht fields set here. It lays out rows 1 to 6 and ends with manual calculation,
        /// which stays in effect while items are written.
        /// </summary>
        public override void NotifyExportStarted( PeldaZo.DBO.ExportOperation op )
        {
            // Starts a new hidden instance with alerts, events, screen updating and the status bar
            // turned off; with alerts off, sht.Delete below does not stop to ask for confirmation.
            xcl = new Excel.Application();
            xcl.DisplayAlerts = false;
            xcl.Visible = false;
            xcl.ScreenUpdating = false;
            xcl.EnableEvents = false;
            xcl.DisplayStatusBar = false;

            // The Workbooks collection is a COM object of its own, so it is held in a local and
            // released in finally even if Add throws.
            Excel.Workbooks books = null;
            try
            {
                books = xcl.Workbooks;
                wbk = books.Add( Missing.Value );
            }
            finally
            {
                if ( books != null )
                {
                    ReleaseComObject( books );
                }
                books = null;
            }

            // get the worksheet
            Excel.Sheets shts = null;
            try
            {
                shts = xcl.Worksheets;

                // Sheets are 1-based, and the first sheet is deleted over and over until one
                // remains. sht serves as a temporary here and is set to null after each pass.
                while ( shts.Count > 1 )
                {
                    try
                    {
                        sht = shts[ 1 ] as Excel.Worksheet;
                        sht.Delete();
                    }
                    finally
                    {
                        if ( sht != null )
                        {
                            ReleaseComObject( sht );
                        }
                        sht = null;
                    }
                }

                // Adds a sheet if none is left; otherwise the remaining sheet becomes the report
                // sheet.
                if ( shts.Count == 0 )
                {
                    sht = shts.Add( Missing.Value, Missing.Value, Missing.Value, Missing.Value ) as Excel.Worksheet;
                }
                else
                {
                    sht = shts[ 1 ] as Excel.Worksheet;
                }
            }
            finally
            {
                if ( shts != null )
                {
                    ReleaseComObject( shts );
                }
                shts = null;
            }

            sht.Name = "Locks Report";

            // Counts the heading columns written. This loop and the one in
            // ProcessExportedItemOverride test the same keys in the same order and add the same
            // number of columns for each key, which keeps each value under its title.
            int columnCount = 0;

            foreach ( ExportField field in GetSelectedExportFields() )
            {
                if ( field.Selected || field.Mandatory )
                {
                    // Keys are compared without regard to case, and a key that matches no branch
                    // adds no column.
                    if ( String.Compare( field.Key, "LockID", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 16 );
                    }
                    else if ( String.Compare( field.Key, "AssetTag", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 27 );
                    }
                    else if ( String.Compare( field.Key, "CustomerTag", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 27 );
                    }
                    else if ( String.Compare( field.Key, "SalesRoute", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 15 );
                    }
                    else if ( String.Compare( field.Key, "ZoneRoute", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 15 );
                    }
                    else if ( String.Compare( field.Key, "Address", true ) == 0 )
                    {
                        // Address takes five columns, all with the same field title, to match the
                        // street, city, state, zip and country values in each row. For example,
                        // with only LockID and Address selected, the headings fill A6 through F6.
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 15 );

                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 12 );

                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 7 );

                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 7 );

                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 7 );
                    }
                    else if ( String.Compare( field.Key, "Location", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 27 );
                    }
                    else if ( String.Compare( field.Key, "RouteFob", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 16 );
                    }
                    else if ( String.Compare( field.Key, "ZoneFob", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 16 );
                    }
                    else if ( String.Compare( field.Key, "DateInService", true ) == 0 )
                    {
                        columnCount++;
                        SetFieldTitleAndWidth( reportStartRow - 1, columnCount, field, 13 );
                    }
                }
            }

            //bold report column titles
            Excel.Range wsRange = null;

            {
                // Bolds the heading row; with 6 columns the range is A6:F6.
                wsRange = sht.get_Range( String.Format( "A{0}:{1}{2}", reportStartRow - 1, COLUMNS[ columnCount -1 ], reportStartRow - 1 ), Missing.Value );

                Excel.Font font = wsRange.Font;
                font.Bold = true;
                ReleaseComObject( font );

                ReleaseComObject( wsRange );

                // Rows 1 and 2 are merged across all report columns into one bold cell that shows
                // the entry assembly's version.
                wsRange = sht.get_Range( String.Format( "A1:{0}2", COLUMNS[ columnCount - 1 ] ), Missing.Value );
                wsRange.Merge( Missing.Value );
                wsRange.Value2 = String.Format( "AutoTraq v{0} - Locks", Assembly.GetEntryAssembly().GetName().Version );
                wsRange.HorizontalAlignment = -4108;

                font = wsRange.Font;
                font.Bold = true;
                ReleaseComObject( font );

                ReleaseComObject( wsRange );

                wsRange = sht.get_Range( String.Format( "A3:{0}3", COLUMNS[ columnCount - 1 ] ), Missing.Value );

                // Row 3 is shrunk to height 5 as a thin gap. EntireRow returns a separate COM
                // object, so it is released on its own.
                Range row = wsRange.EntireRow;
                row.RowHeight = 5;
                ReleaseComObject( row );

                ReleaseComObject( wsRange );

                // Row 4 is merged across the report width and holds the bold generation date in
                // local time.
                wsRange = sht.get_Range( String.Format( "A4:{0}4", COLUMNS[ columnCount - 1 ] ), Missing.Value );

                wsRange.Merge( Missing.Value );
                wsRange.set_Value( Missing.Value, String.Format(
                    "Automatically Generated: {0}",
                    DateTimeHelper.GetLocalizedShortDateString( TimeProvider.GetLocalTime() ) ) );

                font = wsRange.Font;
                font.Bold = true;
                ReleaseComObject( font );

                ReleaseComObject( wsRange );

                wsRange = sht.get_Range( String.Format( "A5:{0}5", COLUMNS[ columnCount - 1 ] ), Missing.Value );

                row = wsRange.EntireRow;
                row.RowHeight = 5;
                ReleaseComObject( row );

                ReleaseComObject( wsRange );

                // Waits one second, then switches Excel to manual calculation for the rows that
                // follow.
                Thread.Sleep( 1000 );

                xcl.Calculation = XlCalculation.xlCalculationManual;
            }
        }

        /// <summary>
        /// Writes a heading into the cell at a 1-based row and column, then sets the width of that
        /// whole column; for example, column 3 becomes the range C:C. Each Range is released in its
        /// own finally, so if the first step throws, the cell is still released before the
        /// exception leaves.
        /// </summary>
        private void SetFieldTitleAndWidth( int row, int column, ExportField field, int width )
        {
            Excel.Range cell = null;

            try
            {
                cell = sht.Cells[ row, column ] as Excel.Range;
                cell.Value2 = field.Title;
            }
            finally
            {
                if ( cell != null )
                {
                    ReleaseComObject( cell );
                }

                cell = null;
            }

            try
            {
                cell = sht.Columns[ String.Format( "{0}:{0}", COLUMNS[ column - 1 ] ), Missing.Value ] as Excel.Range;
                cell.ColumnWidth = width;
            }
            finally
            {
                if ( cell != null )
                {
                    ReleaseComObject( cell );
                }

                cell = null;
            }
        }

        /// <summary>
        /// Writes one string into a single cell addressed by letter and row; row 8 and column 2
        /// give B8.
        /// </summary>
        private void SetValue( int row, int column, string value )
        {
            Excel.Range cell = null;

            try
            {
                string addr = String.Format( "{0}{1}", COLUMNS[ column - 1 ], row );
                cell = sht.get_Range( addr, addr );
                cell.Value2 = value;
            }
            finally
            {
                if ( cell != null )
                {
                    ReleaseComObject( cell );
                }

                cell = null;
            }
        }

        /// <summary>
        /// Writes a whole row in one call. The range runs from column A to the letter at
        /// values.Length - 1, and assigning the array to Value2 fills it from left to right; three
        /// values on row 9 fill A9:C9.
        /// </summary>
        private void SetValues( int row, string[] values )
        {
            Excel.Range cell = null;

            try
            {
                string from = String.Format( "{0}{1}", COLUMNS[ 0 ], row );
                string to = String.Format( "{0}{1}", COLUMNS[ values.Length - 1 ], row );

                cell = sht.get_Range( from, to );
                cell.Value2 = values;
            }
            finally
            {
                if ( cell != null )
                {
                    ReleaseComObject( cell );
                }

                cell = null;
            }
        }

        /// <summary>
        /// Works out every possible value first, then picks them in heading order. When dataItem is
        /// not a Lock, the text columns fall back to placeholders or empty strings, while LockID
        /// and the fobs are still read through ILock.
        /// </summary>
        protected override void ProcessExportedItemOverride( PeldaZo.DBO.ExportOperation op, ILock dataItem )
        {
            Lock lok = dataItem as Lock;

            //prepare data row
            string assetNo = lok != null ? ( lok.AssetTag ?? "- no asset -" ) : "- no asset -";

            string customerNo = lok != null ? ( lok.CustomerTag ?? string.Empty ) : string.Empty;
            // For a fob safe, the customer column shows the assigned user's full name, or stays
            // empty when nobody is assigned, in place of the customer tag.
            if ( lok != null && lok.IsFobSafe )
            {
                if ( lok.AssignedUser != null )
                    customerNo = lok.AssignedUser.GetFullName();
                else
                    customerNo = "";
            }

            string routeNo = lok != null ? lok.SalesRouteNumber.ToString() : string.Empty;
            string zoneNo = lok != null ? lok.ZoneRouteNumber.ToString() : string.Empty;
            // DateInService is converted to local time before formatting, like the date in the
            // header.
            string date = lok != null ? DateTimeHelper.GetLocalizedShortDateString( TimeProvider.ConvertToLocalTime( lok.DateInService ) ) : string.Empty;

            // Joins the street and the second address line with a space, so "12 Main" and "Unit 4"
            // give "12 Main Unit 4". With no LocationAddress, all five address parts are empty.
            string address = lok != null && lok.LocationAddress != null ? String.Format( "{0} {1}", lok.LocationAddress.Street, lok.LocationAddress.AddressLine2 ) : "";
            string city = lok != null && lok.LocationAddress != null && lok.LocationAddress.City != null ? lok.LocationAddress.City.ToString() : "";
            string state = lok != null && lok.LocationAddress != null && lok.LocationAddress.State != null ? lok.LocationAddress.State.ToString() : "";
            string zip = lok != null && lok.LocationAddress != null && lok.LocationAddress.ZipCode != null ? lok.LocationAddress.ZipCode.ToString() : "";
            string country = lok != null && lok.LocationAddress != null && lok.LocationAddress.Country != null ? lok.LocationAddress.Country.ToString() : "";

            string location = lok != null ? lok.LocationName : "";

            //add data row
            int rowIndex = reportStartRow + GetCurrentCount();

            // Collects the values in heading order. A missing route or zone fob leaves its cell
            // empty.
            List<string> data = new List<string>();
            foreach ( ExportField field in GetSelectedExportFields() )
            {
                if ( field.Selected || field.Mandatory )
                {
                    if ( String.Compare( field.Key, "LockID", true ) == 0 )
                    {
                        data.Add( dataItem.LockID.ToString() );
                    }
                    else if ( String.Compare( field.Key, "AssetTag", true ) == 0 )
                    {
                        data.Add( assetNo );
                    }
                    else if ( String.Compare( field.Key, "CustomerTag", true ) == 0 )
                    {
                        data.Add( customerNo );
                    }
                    else if ( String.Compare( field.Key, "SalesRoute", true ) == 0 )
                    {
                        data.Add( routeNo );
                    }
                    else if ( String.Compare( field.Key, "ZoneRoute", true ) == 0 )
                    {
                        data.Add( zoneNo );
                    }
                    else if ( String.Compare( field.Key, "Address", true ) == 0 )
                    {
                        // Adds five values in the order of the five Address heading columns.
                        data.Add( address );
                        data.Add( city );
                        data.Add( state );
                        data.Add( zip );
                        data.Add( country );
                    }
                    else if ( String.Compare( field.Key, "Location", true ) == 0 )
                    {
                        data.Add( location );
                    }
                    else if ( String.Compare( field.Key, "RouteFob", true ) == 0 )
                    {
                        data.Add( dataItem.RouteFob != null ? dataItem.RouteFob.KeyLabel : "" );
                    }
                    else if ( String.Compare( field.Key, "ZoneFob", true ) == 0 )
                    {
                        data.Add( dataItem.ZoneFob != null ? dataItem.ZoneFob.KeyLabel : "" );
                    }
                    else if ( String.Compare( field.Key, "DateInService", true ) == 0 )
                    {
                        data.Add( date );
                    }
                }
            }

            // The row index is reportStartRow plus the base class's GetCurrentCount, so a count of
            // 0 writes to row 7, the first row under the headings, and each higher count moves one
            // row down. The whole row goes out in a single range write.
            SetValues( rowIndex, data.ToArray() );
        }

        #endregion
    }
}
