// Stand-in for the Font of an Excel range (no Excel here): only boldness is kept.
using System;
using System.Globalization;

namespace Microsoft.Office.Interop.Excel
{
    public class Font
    {
        private readonly Range _range;

        internal Font(Range range)
        {
            _range = range;
        }

        public object Bold
        {
            set
            {
                bool bold = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                _range.Format(delegate(Cell cell) { cell.Bold = bold; });
            }
        }
    }
}
