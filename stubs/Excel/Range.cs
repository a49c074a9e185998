// Stand-in for an Excel range (no Excel here): a rectangle of cells of a stand-in worksheet; what is set
// on it goes into the worksheet's cells, rows and columns.
using System;
using System.Globalization;

namespace Microsoft.Office.Interop.Excel
{
    public class Range
    {
        private readonly Worksheet _sheet;

        internal Range(Worksheet sheet, int top, int left, int bottom, int right)
        {
            _sheet = sheet;
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        internal int Top { get; private set; }

        internal int Left { get; private set; }

        internal int Bottom { get; private set; }

        internal int Right { get; private set; }

        /// <summary>
        /// Sets every cell of the range to the value, or, for an array, each row of the range to the array's
        /// items from the left; cells hidden by a merge keep no value.
        /// </summary>
        public object Value2
        {
            set
            {
                Array items = value as Array;
                for (int row = Top; row <= Bottom; row++)
                {
                    for (int column = Left; column <= Right; column++)
                    {
                        if (_sheet.IsCovered(row, column))
                            continue;

                        object item = items == null ? value : items.GetValue(column - Left);
                        _sheet.GetCell(row, column).Value = Convert.ToString(item, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        public void set_Value(object RangeValueDataType, object value)
        {
            Value2 = value;
        }

        /// <summary>
        /// Merges the range into one cell (Across is not supported).
        /// </summary>
        public void Merge(object Across)
        {
            _sheet.Merge(this);
        }

        public Font Font
        {
            get { return new Font(this); }
        }

        public Range EntireRow
        {
            get { return new Range(_sheet, Top, 1, Bottom, Worksheet.MaxColumns); }
        }

        /// <summary>
        /// Height of the range's rows, in points.
        /// </summary>
        public object RowHeight
        {
            set
            {
                for (int row = Top; row <= Bottom; row++)
                    _sheet.SetRowHeight(row, Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Width of the range's columns, in characters of the standard font.
        /// </summary>
        public object ColumnWidth
        {
            set
            {
                for (int column = Left; column <= Right; column++)
                    _sheet.SetColumnWidth(column, Convert.ToDouble(value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// An XlHAlign value (or its number); only centering is kept.
        /// </summary>
        public object HorizontalAlignment
        {
            set
            {
                bool centered = Convert.ToInt32(value, CultureInfo.InvariantCulture) == (int)XlHAlign.xlHAlignCenter;
                Format(delegate(Cell cell) { cell.Centered = centered; });
            }
        }

        /// <summary>
        /// The cell at [row, column] counted from the range's top left corner (1-based), or, given an address
        /// such as "C:C", that range of the sheet.
        /// </summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                string address = RowIndex as string;
                if (address != null)
                    return _sheet.get_Range(address, ColumnIndex);

                int row = Top + (int)RowIndex - 1;
                int column = Left + (int)ColumnIndex - 1;
                return new Range(_sheet, row, column, row, column);
            }
        }

        /// <summary>
        /// Applies a formatting change to every cell of the range.
        /// </summary>
        internal void Format(Action<Cell> change)
        {
            for (int row = Top; row <= Bottom; row++)
            {
                for (int column = Left; column <= Right; column++)
                    change(_sheet.GetCell(row, column));
            }
        }
    }
}
