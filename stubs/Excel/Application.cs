// Stand-in for Excel's Application object (no Excel here): the settings the exporters switch, the open
// workbooks, the sheets of the active workbook, and Quit.
namespace Microsoft.Office.Interop.Excel
{
    public class Application
    {
        private readonly Workbooks _workbooks;

        public Application()
        {
            _workbooks = new Workbooks();
        }

        public bool DisplayAlerts { get; set; }

        public bool Visible { get; set; }

        public bool ScreenUpdating { get; set; }

        public bool EnableEvents { get; set; }

        public bool DisplayStatusBar { get; set; }

        public XlCalculation Calculation { get; set; }

        public Workbooks Workbooks
        {
            get { return _workbooks; }
        }

        /// <summary>
        /// The sheets of the active workbook (the one added last and still open), as in Excel.
        /// </summary>
        public Sheets Worksheets
        {
            get { return _workbooks.ActiveWorkbook == null ? null : _workbooks.ActiveWorkbook.Worksheets; }
        }

        /// <summary>
        /// Closes every open workbook without saving.
        /// </summary>
        public void Quit()
        {
            while (_workbooks.ActiveWorkbook != null)
                _workbooks.ActiveWorkbook.Close(false, null, null);
        }
    }
}
