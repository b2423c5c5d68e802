// Stand-in for Microsoft Excel's interop (Microsoft.Office.Interop.Excel): only the types, members
// and enum values ConvertExcel uses. As in the real interop these are interfaces: ConvertExcel gets
// its Application only from COM (Activator.CreateInstance of Excel's CLSID), which no stand-in can
// serve. Off Windows Type.GetTypeFromCLSID gives null, so the Excel path cannot run here.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetType
    {
        xlChart = -4109,
        xlDialogSheet = -4116,
        xlExcel4IntlMacroSheet = 4,
        xlExcel4MacroSheet = 3,
        xlWorksheet = -4167,
    }

    /// <summary>
    /// Declares no values here, unlike the interop enum, which names Excel's paper sizes; a
    /// PaperSize read from Excel still carries Excel's number, which then matches no name in this
    /// enum.
    /// </summary>
    public enum XlPaperSize
    {
    }

    public enum XlPageOrientation
    {
        xlLandscape = 2,
    }

    public enum XlWindowView
    {
        xlPageBreakPreview = 2,
    }

    public enum XlFixedFormatType
    {
        xlTypePDF = 0,
    }

    public enum XlFixedFormatQuality
    {
        xlQualityStandard = 0,
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1,
    }

    public enum XlFindLookIn
    {
        xlValues = -4163,
    }

    public enum XlSearchOrder
    {
        xlByColumns = 2,
    }

    public enum XlSearchDirection
    {
        xlPrevious = 2,
    }

    public interface Application
    {
        Workbooks Workbooks { get; }
        bool DisplayAlerts { get; set; }
        Window ActiveWindow { get; }
        Range Intersect(Range arg1, Range arg2, params object[] args);
        void Quit();
    }

    public interface Workbooks
    {
        /// <summary>
        /// Takes the trailing arguments as a params array here, where the interop declares each of
        /// Open's later parameters (WriteResPassword, IgnoreReadOnlyRecommended and the others) as
        /// its own optional parameter.
        /// </summary>
        Workbook Open(string filename, object updateLinks, object readOnly, object format, object password, params object[] args);
    }

    public interface Workbook
    {
        Sheets Sheets { get; }
        bool HasPassword { get; }
        void ExportAsFixedFormat(XlFixedFormatType type, object filename, object quality, object includeDocProperties, object ignorePrintAreas, object from, object to, object openAfterPublish, object fixedFormatExtClassPtr);
        void SaveAs(object filename, object fileFormat, object password, object writeResPassword, object readOnlyRecommended, object createBackup, XlSaveAsAccessMode accessMode, params object[] args);
        void Close(object saveChanges, object filename, object routeWorkbook);
    }

    public interface Sheets
    {
        int Count { get; }
        object this[object index] { get; }
    }

    public interface Window
    {
        XlWindowView View { get; set; }
    }

    public interface _Worksheet
    {
        void Activate();
        Range Range { get; }
    }

    public interface Worksheet : _Worksheet
    {
        string Name { get; }
        XlSheetType Type { get; }
        PageSetup PageSetup { get; }
        HPageBreaks HPageBreaks { get; }
        VPageBreaks VPageBreaks { get; }
        Range UsedRange { get; }
        Range Cells { get; }
        Shapes Shapes { get; }
    }

    public interface Chart
    {
        string Name { get; }
        PageSetup PageSetup { get; }
        void Activate();
    }

    public interface DialogSheet
    {
        string Name { get; }
        PageSetup PageSetup { get; }
    }

    public interface PageSetup
    {
        Pages Pages { get; }
        XlPaperSize PaperSize { get; }
        XlPageOrientation Orientation { get; }
        string PrintArea { get; }
    }

    public interface Pages
    {
        int Count { get; }
    }

    public interface HPageBreaks
    {
        int Count { get; }
        HPageBreak this[int index] { get; }
    }

    public interface VPageBreaks
    {
        int Count { get; }
        VPageBreak this[int index] { get; }
    }

    public interface HPageBreak
    {
        Range Location { get; }
    }

    public interface VPageBreak
    {
        Range Location { get; }
    }

    public interface Range
    {
        Range this[object cell1, object cell2 = null] { get; }
        Range Cells { get; }
        Range Rows { get; }
        Range Columns { get; }
        Range EntireRow { get; }
        Range EntireColumn { get; }
        int Count { get; }
        int Row { get; }
        int Column { get; }
        double Width { get; }
        double Height { get; }
        Range get_Offset(object rowOffset, object columnOffset);
        Range Find(object what, object after, object lookIn, object lookAt, object searchOrder, XlSearchDirection searchDirection, object matchCase, object matchByte, object searchFormat);
    }

    public interface Shapes
    {
        Shape AddPicture(string filename, MsoTriState linkToFile, MsoTriState saveWithDocument, float left, float top, float width, float height);
        FreeformBuilder BuildFreeform(MsoEditingType editingType, float x1, float y1);
    }

    public interface FreeformBuilder
    {
        void AddNodes(MsoSegmentType segmentType, MsoEditingType editingType, float x1, float y1, object x2, object y2, object x3, object y3);
        Shape ConvertToShape();
    }

    public interface Shape
    {
        LineFormat Line { get; }
        FillFormat Fill { get; }
    }

    public interface LineFormat
    {
        ColorFormat ForeColor { get; }
        float Weight { get; set; }
    }

    public interface ColorFormat
    {
        int RGB { get; set; }
    }

    public interface FillFormat
    {
        float Transparency { get; set; }
    }
}
