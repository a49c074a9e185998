// Stand-in for Excel's Sheets collection of a workbook (no Excel here); indexes are 1-based as in Excel.
using System.Collections.Generic;

namespace Microsoft.Office.Interop.Excel
{
    public class Sheets
    {
        private readonly List<Worksheet> _sheets = new List<Worksheet>();
        private int _created;

        /// <summary>
        /// Creates the collection with count sheets, named Sheet1, Sheet2, ... in order.
        /// </summary>
        internal Sheets(int count)
        {
            while (_created < count)
            {
                _created++;
                _sheets.Add(new Worksheet(this, "Sheet" + _created));
            }
        }

        public int Count
        {
            get { return _sheets.Count; }
        }

        public object this[object Index]
        {
            get { return _sheets[(int)Index - 1]; }
        }

        /// <summary>
        /// Adds one new sheet ("SheetN") in front of the others; Before, After, Count and Type are not supported.
        /// </summary>
        public object Add(object Before, object After, object Count, object Type)
        {
            _created++;
            Worksheet sheet = new Worksheet(this, "Sheet" + _created);
            _sheets.Insert(0, sheet);
            return sheet;
        }

        internal void Remove(Worksheet sheet)
        {
            _sheets.Remove(sheet);
        }
    }
}
