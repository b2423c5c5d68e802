// Stand-in for Microsoft Word's interop (Microsoft.Office.Interop.Word): only the types, members
// and enum values ConvertWord uses, with ref object arguments where the real interop has them.
// A document is the .docx package: its pages are the explicit page breaks in word/document.xml
// plus one, all of the size of its first w:pgSz (twips). Export writes that many blank pages.
// Limits: FreeformBuilder.AddNodes does nothing and its ConvertToShape returns a Shape attached to
// nothing, so ink strokes drawn as freeforms never reach the saved document.
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdViewType
    {
        wdPrintView = 3,
    }

    public enum WdGoToItem
    {
        wdGoToPage = 1,
    }

    public enum WdGoToDirection
    {
        wdGoToFirst = 1,
    }

    public enum WdStatistic
    {
        wdStatisticPages = 2,
    }

    public enum WdExportFormat
    {
        wdExportFormatPDF = 17,
    }

    public enum WdExportOptimizeFor
    {
        wdExportOptimizeForPrint = 0,
    }

    public enum WdExportRange
    {
        wdExportAllDocument = 0,
        wdExportFromTo = 3,
    }

    public enum WdExportItem
    {
        wdExportDocumentContent = 0,
    }

    public enum WdExportCreateBookmarks
    {
        wdExportCreateWordBookmarks = 2,
    }

    public enum WdWrapType
    {
        wdWrapNone = 3,
    }

    public enum WdRelativeHorizontalPosition
    {
        wdRelativeHorizontalPositionPage = 1,
    }

    public enum WdRelativeVerticalPosition
    {
        wdRelativeVerticalPositionPage = 1,
    }

    public class _Application
    {
        public bool Visible { get; set; }
        public Documents Documents { get; }
        public Selection Selection { get; } = new Selection();
        public _Document ActiveDocument { get; internal set; }

        public _Application()
        {
            Documents = new Documents(this);
        }

        /// <summary>
        /// Ignores all three arguments and only clears ActiveDocument, unlike Word, whose Quit
        /// closes the open documents, saving them or not as saveChanges says, and ends the Word
        /// process.
        /// </summary>
        public void Quit(ref object saveChanges, ref object originalFormat, ref object routeDocument)
        {
            ActiveDocument = null;
        }
    }

    /// <summary>
    /// A class here, built by a plain new; in the interop Application is a COM interface whose new
    /// starts Word itself.
    /// </summary>
    public class Application : _Application
    {
    }

    public class Documents
    {
        private readonly _Application application;

        internal Documents(_Application application)
        {
            this.application = application;
        }

        /// <summary>Opens path (a .docx package). Passwords are not checked: the stand-in opens
        /// no encrypted document, and an open one has none.</summary>
        public _Document OpenNoRepairDialog(ref object fileName, ref object confirmConversions, ref object readOnly, ref object addToRecentFiles,
            ref object passwordDocument, ref object passwordTemplate, ref object revert, ref object writePasswordDocument, ref object writePasswordTemplate,
            ref object format, ref object encoding, ref object visible, ref object openAndRepair, ref object documentDirection, ref object noEncodingDialog)
        {
            _Document document = new _Document(application, (string)fileName);
            application.ActiveDocument = document;
            application.Selection.Document = document;
            return document;
        }
    }

    public class _Document
    {
        private readonly OfficePackage package;
        private readonly int pageCount;
        internal readonly PageSetup pageSetup = new PageSetup();

        internal _Document(_Application application, string path)
        {
            package = new OfficePackage(path);
            Application = application;
            pageCount = package.Count("word/document.xml", "<w:br\\b[^>]*w:type=\"page\"") + 1;
            pageSetup.PageWidth = (float)(package.Number("word/document.xml", "w:pgSz", "w:w", 12240) / 20);
            pageSetup.PageHeight = (float)(package.Number("word/document.xml", "w:pgSz", "w:h", 15840) / 20);
            WriteReserved = package.Part("word/settings.xml").Contains("<w:writeProtection");
            InlineShapes = new InlineShapes(package);
        }

        public _Application Application { get; }
        public Window ActiveWindow { get; } = new Window();
        /// <summary>
        /// Never set here, so it is always false; in Word it is true when the document needs a
        /// password to open.
        /// </summary>
        public bool HasPassword { get; }
        public bool WriteReserved { get; }
        public Shapes Shapes { get; } = new Shapes();
        public InlineShapes InlineShapes { get; }

        /// <summary>
        /// Ignores the statistic and the footnote flag and gives the page count for any request,
        /// unlike Word, which counts what is asked (words, lines, pages and so on).
        /// </summary>
        public int ComputeStatistics(WdStatistic statistic, ref object includeFootnotesAndEndnotes)
        {
            return pageCount;
        }

        /// <summary>Writes the whole document, or pages from..to, as a PDF.</summary>
        public void ExportAsFixedFormat(string outputFileName, WdExportFormat exportFormat, bool openAfterExport, WdExportOptimizeFor optimizeFor,
            WdExportRange range, int from, int to, WdExportItem item, bool includeDocProps, bool keepIRM, WdExportCreateBookmarks createBookmarks,
            bool docStructureTags, bool bitmapMissingFonts, bool useISO19005_1, ref object fixedFormatExtClassPtr)
        {
            int pages = range == WdExportRange.wdExportAllDocument ? pageCount : Math.Min(to, pageCount) - from + 1;
            if (pages < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(from));
            }
            FixedFormat.WritePdf(outputFileName, pages, pageSetup.PageWidth, pageSetup.PageHeight);
        }

        public void SaveAs(ref object fileName, ref object fileFormat, ref object lockComments, ref object password, ref object addToRecentFiles,
            ref object writePassword, ref object readOnlyRecommended, ref object embedTrueTypeFonts, ref object saveNativePictureFormat,
            ref object saveFormsData, ref object saveAsAOCELetter, ref object encoding, ref object insertLineBreaks, ref object allowSubstitutions,
            ref object lineEnding, ref object addBiDiMarks)
        {
            package.Save((string)fileName);
        }

        /// <summary>
        /// Does nothing here; Word's Close closes the document and takes it out of Documents.
        /// </summary>
        public void Close(object saveChanges, ref object originalFormat, ref object routeDocument)
        {
        }
    }

    public class Window
    {
        public View View { get; } = new View();
    }

    public class View
    {
        public WdViewType Type { get; set; }
    }

    public class Selection
    {
        internal _Document Document;

        public Range Range { get; private set; } = new Range();

        /// <summary>Moves to a page; all pages share the document's page setup.</summary>
        public Range GoTo(ref object what, ref object which, ref object count, ref object name)
        {
            // Ignores what, which, count and name: any call gives a new Range carrying the
            // document's one page setup.
            Range = new Range { PageSetup = Document.pageSetup };
            return Range;
        }
    }

    public class Range
    {
        public PageSetup PageSetup { get; internal set; }
    }

    public class PageSetup
    {
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
    }

    public class InlineShapes
    {
        private readonly OfficePackage package;
        private readonly List<InlineShape> shapes = new List<InlineShape>();

        internal InlineShapes(OfficePackage package)
        {
            this.package = package;
        }

        /// <summary>1-based, as in Word.</summary>
        public InlineShape this[int index]
        {
            get
            {
                return shapes[index - 1];
            }
        }

        /// <summary>Embeds the picture file in the package.</summary>
        public InlineShape AddPicture(string fileName, ref object linkToFile, ref object saveWithDocument, ref object range)
        {
            package.AddFile("word/media", fileName);
            InlineShape shape = new InlineShape();
            shapes.Add(shape);
            return shape;
        }
    }

    public class InlineShape
    {
        /// <summary>
        /// Plain stored values that start at 0 here; in Word an inline picture reports its actual
        /// size after AddPicture.
        /// </summary>
        public float Width { get; set; }
        public float Height { get; set; }

        /// <summary>
        /// Returns a new Shape tied to nothing and leaves this inline shape in InlineShapes, unlike
        /// Word, which turns the inline shape into a floating one and takes it out of that
        /// collection.
        /// </summary>
        public Shape ConvertToShape()
        {
            return new Shape();
        }
    }

    public class Shapes
    {
        public FreeformBuilder BuildFreeform(MsoEditingType editingType, float x1, float y1)
        {
            return new FreeformBuilder();
        }
    }

    public class FreeformBuilder
    {
        public void AddNodes(MsoSegmentType segmentType, MsoEditingType editingType, float x1, float y1, float x2, float y2, float x3, float y3)
        {
        }

        public Shape ConvertToShape(ref object anchor)
        {
            return new Shape();
        }
    }

    public class Shape
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public LineFormat Line { get; } = new LineFormat();
        public FillFormat Fill { get; } = new FillFormat();
        public WrapFormat WrapFormat { get; } = new WrapFormat();
        public WdRelativeHorizontalPosition RelativeHorizontalPosition { get; set; }
        public WdRelativeVerticalPosition RelativeVerticalPosition { get; set; }
    }

    public class LineFormat
    {
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public float Weight { get; set; }
    }

    public class ColorFormat
    {
        public int RGB { get; set; }
    }

    public class FillFormat
    {
        public float Transparency { get; set; }
    }

    public class WrapFormat
    {
        public WdWrapType Type { get; set; }
    }
}
