// Stand-in for an Excel workbook (no Excel here): its sheets in memory; SaveAs writes them as a
// SpreadsheetML 2003 XML workbook, whatever the file name's extension.
using System;
using System.Text;
using System.Xml;

namespace Microsoft.Office.Interop.Excel
{
    public class Workbook
    {
        internal const string SpreadsheetNamespace = "urn:schemas-microsoft-com:office:spreadsheet";

        private readonly Workbooks _owner;
        private readonly Sheets _sheets;

        internal Workbook(Workbooks owner)
        {
            _owner = owner;
            // A new workbook here always gets three sheets, unlike Excel, which takes the count
            // from the application's SheetsInNewWorkbook setting.
            _sheets = new Sheets(3);
        }

        internal Sheets Worksheets
        {
            get { return _sheets; }
        }

        /// <summary>
        /// Writes the workbook to Filename as SpreadsheetML 2003; the other arguments are not used.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = new UTF8Encoding(false);

            using (XmlWriter xml = XmlWriter.Create((string)Filename, settings))
            {
                xml.WriteStartDocument();
                xml.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                xml.WriteStartElement("Workbook", SpreadsheetNamespace);
                xml.WriteAttributeString("xmlns", "ss", null, SpreadsheetNamespace);

                xml.WriteStartElement("", "Styles", SpreadsheetNamespace);
                WriteStyle(xml, "Default", false, false);
                WriteStyle(xml, "b", true, false);
                WriteStyle(xml, "c", false, true);
                WriteStyle(xml, "bc", true, true);
                xml.WriteEndElement();

                for (int i = 1; i <= _sheets.Count; i++)
                    ((Worksheet)_sheets[i]).WriteTo(xml);

                xml.WriteEndElement();
                xml.WriteEndDocument();
            }
        }

        /// <summary>
        /// Closes the workbook without saving it (the exporters save with SaveAs first).
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            // SaveChanges is ignored, so nothing is written even when it is true, unlike Excel,
            // which saves the workbook first in that case.
            _owner.Remove(this);
        }

        private static void WriteStyle(XmlWriter xml, string id, bool bold, bool centered)
        {
            xml.WriteStartElement("", "Style", SpreadsheetNamespace);
            xml.WriteAttributeString("ss", "ID", SpreadsheetNamespace, id);
            if (centered)
            {
                xml.WriteStartElement("", "Alignment", SpreadsheetNamespace);
                xml.WriteAttributeString("ss", "Horizontal", SpreadsheetNamespace, "Center");
                xml.WriteEndElement();
            }
            if (bold)
            {
                xml.WriteStartElement("", "Font", SpreadsheetNamespace);
                xml.WriteAttributeString("ss", "Bold", SpreadsheetNamespace, "1");
                xml.WriteEndElement();
            }
            xml.WriteEndElement();
        }
    }
}
