// Stand-in for Excel's Workbooks collection (no Excel here): Add opens a new workbook in memory.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbooks
    {
        private readonly List<Workbook> _open = new List<Workbook>();

        internal Workbooks()
        {
        }

        /// <summary>
        /// The workbook added last that is still open, or null.
        /// </summary>
        internal Workbook ActiveWorkbook
        {
            get { return _open.Count == 0 ? null : _open[_open.Count - 1]; }
        }

        /// <summary>
        /// Opens a new workbook with Excel's default three sheets; a template is not supported.
        /// </summary>
        public Workbook Add(object Template)
        {
            Workbook book = new Workbook(this);
            _open.Add(book);
            return book;
        }

        internal void Remove(Workbook book)
        {
            _open.Remove(book);
        }
    }
}
