// Stand-in for an Excel worksheet (no Excel here): its cells, row heights, column widths and merged areas
// are kept in memory and written out by Workbook.SaveAs as one SpreadsheetML 2003 Worksheet element.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Microsoft.Office.Interop.Excel
{
    public class Worksheet
    {
        /// <summary>
        /// Size of a SpreadsheetML 2003 sheet.
        /// </summary>
        internal const int MaxRows = 65536;
        internal const int MaxColumns = 256;

        private readonly Sheets _owner;
        private readonly SortedDictionary<int, SortedDictionary<int, Cell>> _rows = new SortedDictionary<int, SortedDictionary<int, Cell>>();
        private readonly SortedDictionary<int, double> _rowHeights = new SortedDictionary<int, double>();
        private readonly SortedDictionary<int, double> _columnWidths = new SortedDictionary<int, double>();
        private readonly List<Range> _mergedAreas = new List<Range>();

        internal Worksheet(Sheets owner, string name)
        {
            _owner = owner;
            Name = name;
        }

        public string Name { get; set; }

        /// <summary>
        /// All cells of the sheet; Cells[row, column] is one cell (1-based).
        /// </summary>
        public Range Cells
        {
            get { return new Range(this, 1, 1, MaxRows, MaxColumns); }
        }

        /// <summary>
        /// All columns of the sheet; Columns["C:C", Missing.Value] is column C.
        /// </summary>
        public Range Columns
        {
            get { return new Range(this, 1, 1, MaxRows, MaxColumns); }
        }

        /// <summary>
        /// The range at an A1-style address ("A7", "A6:L6", "C:C"), or the smallest range holding the two
        /// addresses Cell1 and Cell2 when Cell2 is an address too.
        /// </summary>
        public Range get_Range(object Cell1, object Cell2)
        {
            Range first = ParseAddress((string)Cell1);
            string second = Cell2 as string;
            if (second == null)
                return first;

            Range last = ParseAddress(second);
            return new Range(this, Math.Min(first.Top, last.Top), Math.Min(first.Left, last.Left),
                Math.Max(first.Bottom, last.Bottom), Math.Max(first.Right, last.Right));
        }

        /// <summary>
        /// Removes the sheet from its workbook.
        /// </summary>
        public void Delete()
        {
            _owner.Remove(this);
        }

        internal Cell GetCell(int row, int column)
        {
            SortedDictionary<int, Cell> cells;
            if (!_rows.TryGetValue(row, out cells))
            {
                cells = new SortedDictionary<int, Cell>();
                _rows.Add(row, cells);
            }

            Cell cell;
            if (!cells.TryGetValue(column, out cell))
            {
                cell = new Cell();
                cells.Add(column, cell);
            }
            return cell;
        }

        /// <summary>
        /// True for a cell inside a merged area other than the area's top left cell (which holds its value).
        /// </summary>
        internal bool IsCovered(int row, int column)
        {
            foreach (Range area in _mergedAreas)
            {
                if (row >= area.Top && row <= area.Bottom && column >= area.Left && column <= area.Right
                    && (row != area.Top || column != area.Left))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Merges the area into one cell; as in Excel, only the value of its top left cell is kept.
        /// </summary>
        internal void Merge(Range area)
        {
            _mergedAreas.Add(area);
            GetCell(area.Top, area.Left);
            foreach (KeyValuePair<int, SortedDictionary<int, Cell>> row in _rows)
            {
                foreach (KeyValuePair<int, Cell> cell in row.Value)
                {
                    if (IsCovered(row.Key, cell.Key))
                        cell.Value.Value = null;
                }
            }
        }

        internal void SetRowHeight(int row, double points)
        {
            _rowHeights[row] = points;
        }

        internal void SetColumnWidth(int column, double characters)
        {
            _columnWidths[column] = characters;
        }

        internal void WriteTo(XmlWriter xml)
        {
            string ns = Workbook.SpreadsheetNamespace;

            xml.WriteStartElement("", "Worksheet", ns);
            xml.WriteAttributeString("ss", "Name", ns, Name);
            xml.WriteStartElement("", "Table", ns);

            // Excel's column width counts characters of the standard font (7 pixels each, plus 5 pixels of
            // padding); SpreadsheetML takes points (3/4 of a pixel).
            foreach (KeyValuePair<int, double> width in _columnWidths)
            {
                xml.WriteStartElement("", "Column", ns);
                xml.WriteAttributeString("ss", "Index", ns, width.Key.ToString(CultureInfo.InvariantCulture));
                xml.WriteAttributeString("ss", "Width", ns, ((width.Value * 7 + 5) * 0.75).ToString(CultureInfo.InvariantCulture));
                xml.WriteEndElement();
            }

            SortedSet<int> rowNumbers = new SortedSet<int>(_rows.Keys);
            rowNumbers.UnionWith(_rowHeights.Keys);
            foreach (int rowNumber in rowNumbers)
            {
                xml.WriteStartElement("", "Row", ns);
                xml.WriteAttributeString("ss", "Index", ns, rowNumber.ToString(CultureInfo.InvariantCulture));
                double height;
                if (_rowHeights.TryGetValue(rowNumber, out height))
                    xml.WriteAttributeString("ss", "Height", ns, height.ToString(CultureInfo.InvariantCulture));

                SortedDictionary<int, Cell> cells;
                if (_rows.TryGetValue(rowNumber, out cells))
                {
                    foreach (KeyValuePair<int, Cell> cell in cells)
                    {
                        if (!IsCovered(rowNumber, cell.Key))
                            WriteCell(xml, rowNumber, cell.Key, cell.Value);
                    }
                }
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
            xml.WriteEndElement();
        }

        private void WriteCell(XmlWriter xml, int row, int column, Cell cell)
        {
            string ns = Workbook.SpreadsheetNamespace;

            xml.WriteStartElement("", "Cell", ns);
            xml.WriteAttributeString("ss", "Index", ns, column.ToString(CultureInfo.InvariantCulture));
            if (cell.Bold || cell.Centered)
                xml.WriteAttributeString("ss", "StyleID", ns, (cell.Bold ? "b" : "") + (cell.Centered ? "c" : ""));

            foreach (Range area in _mergedAreas)
            {
                if (area.Top == row && area.Left == column)
                {
                    xml.WriteAttributeString("ss", "MergeAcross", ns, (area.Right - area.Left).ToString(CultureInfo.InvariantCulture));
                    xml.WriteAttributeString("ss", "MergeDown", ns, (area.Bottom - area.Top).ToString(CultureInfo.InvariantCulture));
                }
            }

            if (cell.Value != null)
            {
                xml.WriteStartElement("", "Data", ns);
                xml.WriteAttributeString("ss", "Type", ns, "String");
                xml.WriteString(cell.Value);
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }

        /// <summary>
        /// Parses "A7", "A6:L6" or "C:C" (a column without a row number means the whole column).
        /// </summary>
        private Range ParseAddress(string address)
        {
            string[] corners = address.Split(':');
            int left, top, right, bottom;
            ParseCorner(corners[0], out left, out top);
            ParseCorner(corners[corners.Length - 1], out right, out bottom);

            if (top == 0)
                top = 1;
            if (bottom == 0)
                bottom = MaxRows;
            return new Range(this, top, left, bottom, right);
        }

        private static void ParseCorner(string corner, out int column, out int row)
        {
            column = 0;
            row = 0;
            foreach (char c in corner.Trim().ToUpperInvariant())
            {
                if (c >= 'A' && c <= 'Z')
                    column = column * 26 + (c - 'A' + 1);
                else if (c >= '0' && c <= '9')
                    row = row * 10 + (c - '0');
            }
        }
    }

    /// <summary>
    /// One cell of a stand-in worksheet: its text and the formatting the exporters set.
    /// </summary>
    internal class Cell
    {
        public string Value;
        public bool Bold;
        public bool Centered;
    }
}
