using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace LorvoLor
{
    /// <summary>
    /// What a conversion call asks for: output size and format, dpi, passwords, cancel token and a
    /// caller tag that comes back in the events. OutSize (-1,-1) means "from page 1 at Dpi"; the
    /// managers write the size and dpi they used back into this object.
    /// </summary>
    public class CreateImageParam
    {
        public System.Drawing.Size OutSize { get; set; }
        public int Dpi { get; set; }
        public ImageFormat Format { get; set; }
        public object Tag { get; set; }
        public CancellationToken Token { get; set; }
        public PasswordParam PassParam { get; set; }

        /// <summary>PowerPoint only: export slides straight to images instead of through a PDF.</summary>
        public bool IsConvertedDirectly { get; set; }
        public System.Windows.Media.Color BackgroundColor { get; set; }

        /// <summary>How ResizeImage fits a rendered page into OutSize.</summary>
        public OutputType OutputType { get; set; }
    }

    /// <summary>
    /// Passwords for opening (reference) and editing a document, or Office's own password prompt.
    /// </summary>
    public class PasswordParam
    {
        public string ReferencePassword { get; set; }
        public string EditPassword { get; set; }
        public bool ShowPasswordDialog { get; set; }
    }

    /// <summary>
    /// What GetDocumentInfo reports about a document. TopPageSize is page 1 in pixels at the asked
    /// dpi. The two Excel lists must be handed in empty; they get one entry per sheet.
    /// </summary>
    public class DocumentInfo
    {
        public bool ReadOnly { get; set; }
        public int PageCount { get; set; }
        public bool IsReferenceProtected { get; set; }
        public bool IsEditProtected { get; set; }
        public bool IsProtected { get; set; }
        public System.Drawing.Size TopPageSize { get; set; }
        public PdfSecurityInfo PdfSecurity { get; set; }
        public int ExcelSheetCount { get; set; }
        public List<string> ExcelSheetNames { get; set; }
        public List<int> ExcelSheetPageCount { get; set; }
    }

    /// <summary>
    /// The permissions of a PDF, one flag per permission byte of the native document info.
    /// </summary>
    public class PdfSecurityInfo
    {
        public bool IsPermittedLowResolutionPrint { get; set; }
        public bool IsPermittedFullResolutionPrint { get; set; }
        public bool IsPermittedModifyDocument { get; set; }
        public bool IsPermittedAssembleDocument { get; set; }
        public bool IsPermitExtractContent { get; set; }
        public bool IsPermittedAccessibilityExtractContent { get; set; }
        public bool IsPermittedExtractPage { get; set; }
        public bool IsPermittedAnnotations { get; set; }
        public bool IsPermittedFormsFill { get; set; }
        public bool IsPermittedSignature { get; set; }
        public bool IsPermittedCreateTemplatePage { get; set; }
    }

    /// <summary>
    /// A rectangle as the native PDF library takes it: four doubles, 32 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public double x;
        public double y;
        public double width;
        public double height;
    }
}
