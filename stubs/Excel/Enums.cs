// Stand-in for the Excel constants the exporters use (values as in Excel).
namespace Microsoft.Office.Interop.Excel
{
    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    public enum XlCalculation
    {
        xlCalculationManual = -4135
    }

    public enum XlHAlign
    {
        xlHAlignCenter = -4108
    }
}
