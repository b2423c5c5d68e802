/*
 * Renders PDF pages to image files or in-memory bitmaps, reads page sizes and document
 * permissions, and writes ink strokes, pictures, form text and text annotations into PDFs, all
 * through native entry points fetched by name with _dll.Invoke. Methods given a path open it with
 * PDFOpen, passing path and reference password as UTF-16 bytes, map handle -2 to
 * ReferenceProtected and -1 to Error, and close the handle again; handle-based methods leave
 * opening and closing to the caller. The rendering methods share one pattern: derive an output
 * size from page 1 when none is set, render and resize each requested page, raise a progress event
 * per page and one completion event through InterFace, and check param.Token between pages.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Controls;

using System.Threading;

namespace LorvoLor
{
    /// <summary>
    /// PDF-specific implementation of the DocConvertMgr operations; it declares no fields of its
    /// own and relies on the inherited _dll, GetTotalPageCount, GetSizeInNewDPI,
    /// GetPdfPagetoBitmapData and ResizeImage.
    /// </summary>
    class ConvertPDF : DocConvertMgr
    {
        public ConvertPDF()
            : base()
        {
        }
        /// <summary>
        /// Reads the size of one page of an already opened handle. The outputs are zeroed first, so
        /// a failed native call (non-zero result) leaves 0 x 0. The native size arrives as doubles
        /// and is truncated, not rounded, e.g. 595.9 becomes 595. Unlike GetPageSize, no DPI
        /// conversion is applied and the handle is neither opened nor closed here.
        /// </summary>
        public override void GetSinglePageSize(int handle, int pageNum, ref int pageWidth, ref int pageHeight)
        {
            double cx = 0;
            double cy = 0;
            pageWidth = 0;
            pageHeight = 0;
            // The native function is looked up by export name and cast to the matching delegate
            // type; the delegate signature must agree with the native export for the call to
            // behave.
            nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
            int result = get_pageSize(handle, pageNum, ref cx, ref cy);
            if (result == 0)
            {
                pageWidth = (int)cx;
                pageHeight = (int)cy;
            }
        }
        /// <summary>
        /// Appends the pixel size of each listed page to sizes, in list order, rescaled from 72
        /// units per inch to dpi by GetSizeInNewDPI. Entries of pages are 1-based page numbers; the
        /// list itself is read from position 0. sizes is not cleared first, so earlier contents
        /// stay in front. The file is opened here with only the reference password and closed in
        /// the finally block, also when an out-of-range page number throws.
        /// </summary>
        public override Result GetPageSize(String file, List<int> pages, ref List<Size> sizes, int dpi = 200, PasswordParam passParam = null)
        {
            String refpassword = "";
            // An absent or empty reference password is sent as an empty UTF-16 byte array, not as
            // null.
            if (passParam != null && !String.IsNullOrEmpty(passParam.ReferencePassword)) refpassword = passParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(file);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            // A return of -2 maps to ReferenceProtected and -1 to Error; any other value is a
            // handle that this method must close.
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2) return Result.ReferenceProtected;
            if (handle == -1) return Result.Error;

            try
            {
                int nPageCount = GetTotalPageCount(handle);
                for (int icount = 1; icount <= pages.Count; icount++) //icount is normal index.
                {
                    int pageNum = pages[icount - 1]; //page index counts from 0.
                    // Range check against the document's page count: with 10 pages, 0 and 11 are
                    // rejected while 1 and 10 pass. The throw skips the rest of the list, but the
                    // finally block still closes the handle.
                    if (pageNum < 1 || pageNum > nPageCount)
                        throw new ShPageNumberOutOfRangeException();

                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int result = get_pageSize(handle, pageNum, ref cx, ref cy);
                    // A failed size query stops the loop without an error, so sizes may end up
                    // shorter than pages while Success is still returned; callers that need one
                    // size per page should compare the counts.
                    if (result != 0) break;
                    Size szTempPage = new Size((int)cx, (int)cy);

                    // The native size is treated as 72 units per inch and rescaled to the
                    // requested dpi, which defaults to 200 when the caller passes none.
                    Size szPagePixel = GetSizeInNewDPI(szTempPage, 72, dpi);
                    sizes.Add(szPagePixel);
                }
            }
            catch (Exception x)
            {
                throw x;
            }
            finally
            {
                // Closing runs on every path after a successful open, including the exception
                // path; the close result is ignored.
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                int CloseResult = close(handle);
            }

            return Result.Success;
        }
        /// <summary>
        /// Native permission flags are single bytes; only the value 1 counts as true, so 0, 2 or
        /// 255 all map to false.
        /// </summary>
        private bool GetBoolean(byte data)
        {
            bool bValue = false;
            if (data == 1) bValue = true;
            return bValue;
        }
        /// <summary>
        /// Inverse of GetBoolean: true becomes 1 and false becomes 0.
        /// </summary>
        private byte GetByte(bool data)
        {
            byte bValue = 0;
            if (data == true) bValue = 1;
            return bValue;
        }
        /// <summary>
        /// Opens src, asks the native side for page count, protection flags and eleven permission
        /// bytes, and fills info; on success it also sets TopPageSize from page 1 at the given dpi.
        /// The result stays Error when the info call fails, leaving info untouched. A failed page-1
        /// size query still returns Success with TopPageSize unchanged. The handle is closed in the
        /// finally block.
        /// </summary>
        public override Result GetDocumentInfo(String src, DocumentInfo info, int dpi = 200, PasswordParam passParam = null)
        {
            String refpassword = "";
            if (passParam != null && !String.IsNullOrEmpty(passParam.ReferencePassword)) refpassword = passParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            // Opened with only the reference password; a file that needs one returns
            // ReferenceProtected before anything is read.
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2) return Result.ReferenceProtected;
            if (handle == -1) return Result.Error;
            Result result = Result.Error;
            try
            {
                int TotalPageCount = 0;
                bool IsRecommendNoteProtected = false;
                bool IsReferenceProtected = false;
                bool IsEditProtected = false;
                // Buffer for the permission flags. The native call receives the address of its
                // first byte through ref arrayAllowPermission[0] and writes the following bytes
                // after it, so the array must stay at least 11 bytes long to match the indices
                // read below.
                byte[] arrayAllowPermission = new byte[11];
                nsGetDocumentInfo get_docInfo = (nsGetDocumentInfo)_dll.Invoke("nsGetDocumentInfo", typeof(nsGetDocumentInfo));
                int infoResult = get_docInfo(handle, ref TotalPageCount, ref IsRecommendNoteProtected, ref IsReferenceProtected, ref IsEditProtected, ref arrayAllowPermission[0]);
                if (infoResult == 0)
                {
                    info.PageCount = TotalPageCount;
                    info.IsEditProtected = IsEditProtected;
                    info.IsReferenceProtected = IsReferenceProtected;
                    info.PdfSecurity = new PdfSecurityInfo();
                    // The index order is fixed by the native layout: 0 low-resolution print, 1
                    // full-resolution print, 2 modify, and so on up to 10 for template pages;
                    // reordering these lines would attach flags to the wrong properties.
                    info.PdfSecurity.IsPermittedLowResolutionPrint = GetBoolean(arrayAllowPermission[0]);
                    info.PdfSecurity.IsPermittedFullResolutionPrint = GetBoolean(arrayAllowPermission[1]);
                    info.PdfSecurity.IsPermittedModifyDocument = GetBoolean(arrayAllowPermission[2]);
                    info.PdfSecurity.IsPermittedAssembleDocument = GetBoolean(arrayAllowPermission[3]);
                    info.PdfSecurity.IsPermitExtractContent = GetBoolean(arrayAllowPermission[4]);
                    info.PdfSecurity.IsPermittedAccessibilityExtractContent = GetBoolean(arrayAllowPermission[5]);
                    info.PdfSecurity.IsPermittedExtractPage = GetBoolean(arrayAllowPermission[6]);
                    info.PdfSecurity.IsPermittedAnnotations = GetBoolean(arrayAllowPermission[7]);
                    info.PdfSecurity.IsPermittedFormsFill = GetBoolean(arrayAllowPermission[8]);
                    info.PdfSecurity.IsPermittedSignature = GetBoolean(arrayAllowPermission[9]);
                    info.PdfSecurity.IsPermittedCreateTemplatePage = GetBoolean(arrayAllowPermission[10]);

                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    // Only the first page is measured, for TopPageSize; other pages can have
                    // different sizes.
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    if (sizeResult == 0)
                    {
                        Size sizePage = new Size((int)cx, (int)cy);

                        Size szPagePixel = GetSizeInNewDPI(sizePage, 72, dpi);
                        info.TopPageSize = szPagePixel;
                    }
                    result = Result.Success;
                }
            }
            catch (Exception x)
            {
                throw x;
            }
            finally
            {
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);
            }

            return result;
        }
        /// <summary>
        /// Same as the path-based overload but for a handle the caller has already opened, so
        /// nothing is opened or closed here. Returns Error when the native info call fails and
        /// Success otherwise, even if the page-1 size query fails and TopPageSize is left as it
        /// was.
        /// </summary>
        public override Result GetDocumentInfo(int handle, DocumentInfo info, int dpi = 200, PasswordParam passParam = null)
        {
            int phandle = handle;
            try
            {
                int TotalPageCount = 0;
                bool IsRecommendNoteProtected = false;
                bool IsReferenceProtected = false;
                bool IsEditProtected = false;
                byte[] arrayAllowPermission = new byte[11];
                nsGetDocumentInfo get_docInfo = (nsGetDocumentInfo)_dll.Invoke("nsGetDocumentInfo", typeof(nsGetDocumentInfo));
                int infoResult = get_docInfo(phandle, ref TotalPageCount, ref IsRecommendNoteProtected, ref IsReferenceProtected, ref IsEditProtected, ref arrayAllowPermission[0]);
                if (infoResult == 0)
                {
                    info.PageCount = TotalPageCount;
                    info.IsEditProtected = IsEditProtected;
                    info.IsReferenceProtected = IsReferenceProtected;
                    info.PdfSecurity = new PdfSecurityInfo();
                    info.PdfSecurity.IsPermittedLowResolutionPrint = GetBoolean(arrayAllowPermission[0]);
                    info.PdfSecurity.IsPermittedFullResolutionPrint = GetBoolean(arrayAllowPermission[1]);
                    info.PdfSecurity.IsPermittedModifyDocument = GetBoolean(arrayAllowPermission[2]);
                    info.PdfSecurity.IsPermittedAssembleDocument = GetBoolean(arrayAllowPermission[3]);
                    info.PdfSecurity.IsPermitExtractContent = GetBoolean(arrayAllowPermission[4]);
                    info.PdfSecurity.IsPermittedAccessibilityExtractContent = GetBoolean(arrayAllowPermission[5]);
                    info.PdfSecurity.IsPermittedExtractPage = GetBoolean(arrayAllowPermission[6]);
                    info.PdfSecurity.IsPermittedAnnotations = GetBoolean(arrayAllowPermission[7]);
                    info.PdfSecurity.IsPermittedFormsFill = GetBoolean(arrayAllowPermission[8]);
                    info.PdfSecurity.IsPermittedSignature = GetBoolean(arrayAllowPermission[9]);
                    info.PdfSecurity.IsPermittedCreateTemplatePage = GetBoolean(arrayAllowPermission[10]);

                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(phandle, 1, ref cx, ref cy);
                    if (sizeResult == 0)
                    {
                        Size sizePage = new Size((int)cx, (int)cy);

                        Size szPagePixel = GetSizeInNewDPI(sizePage, 72, dpi);
                        info.TopPageSize = szPagePixel;
                    }
                    return (Result.Success);
                }
            }
            catch (Exception x)
            {
                throw x;
            }
            return (Result.Error);
        }
        /// <summary>
        /// Renders the listed pages to numbered files. The completed event is raised exactly once
        /// on every path: directly on the returns before the file is open, otherwise from the
        /// finally block.
        /// </summary>
        public override Result CreatePageFiles(String src, List<int> pages, String outRootFolder, String fileFirstString, CreateImageParam param)
        {
            // The completion arguments start as Error and are updated along the way; whatever they
            // hold when the finally block runs is what listeners receive and what the method
            // returns.
            CreatePageFilesCompletedEventArgs completedEventArgs = new CreatePageFilesCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Pages = pages;
            completedEventArgs.Source = src;
            completedEventArgs.OutRootFolder = outRootFolder;
            completedEventArgs.Tag = param.Tag;

            // A cancellation requested before anything starts returns Cancel without opening the
            // file.
            CancellationToken token = param.Token;
            if (token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return Result.Cancel;
            }

            String refpassword = "";
            if (param.PassParam != null && !String.IsNullOrEmpty(param.PassParam.ReferencePassword)) refpassword = param.PassParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2)
            {
                completedEventArgs.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return Result.ReferenceProtected;
            }
            if (handle == -1)
            {
                completedEventArgs.CompleteResult = Result.Error;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return Result.Error;
            }

            try
            {
                int PageCount = GetTotalPageCount(handle);
                // An OutSize of (-1, -1) means no output size was chosen, so one is derived from
                // page 1. This mutates param: afterwards OutSize holds real values and Dpi is at
                // least 1, so reusing the same param for another document keeps the first
                // document's size.
                if (param.OutSize.Width == -1 && param.OutSize.Height == -1) //compare with DemoSize(-1,-1)
                {
                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    // Returning here still runs the finally block, which closes the handle and
                    // raises the completion event with Error.
                    if (sizeResult != 0)
                    {
                        completedEventArgs.CompleteResult = Result.Error;
                        return Result.Error;
                    }

                    // Page-1 size in 72-per-inch units, truncated to whole units.
                    System.Drawing.Size szPage = new System.Drawing.Size((int)cx, (int)cy);

                    // The caller's Dpi is saved so the check below still knows it was unset after
                    // param.Dpi has been overwritten with 200.
                    int requestedDpi = param.Dpi;
                    if (param.Dpi <= 0) param.Dpi = 200; //using 200 do NOT equal that Dpi = 200;
                    param.OutSize = GetSizeInNewDPI(szPage, 72, param.Dpi);

                    // Only when no DPI was given does InterFace.CaculateNewWidthHeight get param,
                    // after OutSize has already been set from the 200-dpi size.
                    if (requestedDpi <= 0) InterFace.CaculateNewWidthHeight(param);
                }

                int nRequestPageCount = pages.Count;
                // One args object is reused for every page, so CompletedPageCount and Exception
                // are not reset and carry over from earlier pages into later progress events.
                CreatePageFilesProgressChangedEventArgs args = new CreatePageFilesProgressChangedEventArgs();
                args.RequestPageCount = nRequestPageCount;
                args.Source = src;
                args.Tag = param.Tag;
                for (int icount = 1; icount <= pages.Count; icount++) //icount is normal index.
                {
                    args.ProgressResult = Result.Error;
                    // The values in pages are 1-based page numbers; only the list position starts
                    // at 0.
                    int pageNum = pages[icount - 1]; //page index counts from 0.
                    args.PageNum = pageNum;
                    // An out-of-range number ends the whole run: one progress event and the
                    // completion event both carry the exception, CompleteResult stays Error, and
                    // later pages are not rendered.
                    if (pageNum < 1 || pageNum > PageCount)
                    {
                        args.Exception = new ShPageNumberOutOfRangeException();
                        completedEventArgs.Exception = args.Exception;
                        InterFace.DoPageFilesChanged(this, args);
                        break;
                    }
                    // Folder, prefix and the page number padded to five digits, e.g. folder out,
                    // prefix pg, page 7 and format png give out\pg00007.png; a page number listed
                    // twice writes the same file again.
                    String filename = String.Format("{0}\\{1}{2:D5}.{3}", outRootFolder, fileFirstString, pageNum, param.Format);
                    args.Destination = filename;

                    BitmapImage bitmap = new BitmapImage();

                    //得到一页的BitmapImage
                    if (GetPdfPagetoBitmapData(handle, pageNum, param.Dpi, ref bitmap))
                    {
                        // CompletedPageCount is the 1-based list position of the latest page whose
                        // bitmap was produced; it is set before ResizeImage, so a page whose
                        // resize or save fails still counts.
                        args.CompletedPageCount = icount;

                        //对BitmapImage的处理，生成页图片
                        args.ProgressResult = ResizeImage(bitmap, filename, param);
                        // The rendered bitmap's source stream is released as soon as the file has
                        // been written.
                        if (bitmap != null && bitmap.StreamSource != null) bitmap.StreamSource.Dispose();
                    }
                    // Progress is raised for every page, whether or not it was rendered.
                    InterFace.DoPageFilesChanged(this, args);

                    // The token is re-read from param after each page, so cancellation takes
                    // effect between pages, never inside one; the page just finished keeps its
                    // file.
                    token = param.Token;
                    if (token.IsCancellationRequested)
                    {
                        completedEventArgs.CompleteResult = Result.Cancel;
                        break;
                    }

                    completedEventArgs.RequestPageCount = nRequestPageCount;
                    // Success is decided at the last list position: it holds only if the final
                    // page's bitmap was produced, whatever happened to earlier pages. A
                    // cancellation breaks out before this check, so it keeps Cancel.
                    if (args.CompletedPageCount == nRequestPageCount)
                        completedEventArgs.CompleteResult = Result.Success;
                }
            }
            catch (Exception x)
            {
                // The exception is stored before rethrowing so the completion event raised in
                // finally reports it.
                completedEventArgs.Exception = x;
                throw x;
            }
            finally
            {
                // Closing and the single completion event happen here for every path after a
                // successful open, including the early returns and exceptions above.
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);

                InterFace.DoPageFilesCompleted(this, completedEventArgs);
            }
            return completedEventArgs.CompleteResult;
        }
        /// <summary>
        /// Renders every page of src in order, from 1 to the page count, to numbered files, with
        /// the same events, cancellation and size derivation as CreatePageFiles. A document with no
        /// pages returns Error after closing and raising completion.
        /// </summary>
        public override Result CreateAllPageFiles(String src, String outRootFolder, String fileFirstString, CreateImageParam param)
        {
            CreatePageFilesCompletedEventArgs completedEventArgs = new CreatePageFilesCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.OutRootFolder = outRootFolder;
            completedEventArgs.Source = src;
            completedEventArgs.Tag = param.Tag;

            CancellationToken token = param.Token;
            if (token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return Result.Cancel;
            }

            String refpassword = "";
            if (param.PassParam != null && !String.IsNullOrEmpty(param.PassParam.ReferencePassword)) refpassword = param.PassParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2)
            {
                completedEventArgs.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return Result.ReferenceProtected;
            }
            if (handle == -1)
            {
                completedEventArgs.CompleteResult = Result.Error;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return Result.Error;
            }

            try
            {
                int PageCount = GetTotalPageCount(handle);
                // Zero pages returns Error; the finally block still closes the handle and raises
                // completion.
                if (PageCount == 0)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    return Result.Error;
                }
                if (param.OutSize.Width == -1 && param.OutSize.Height == -1) //compare with DemoSize(-1,-1)
                {
                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    if (sizeResult != 0)
                    {
                        completedEventArgs.CompleteResult = Result.Error;
                        return Result.Error;
                    }

                    System.Drawing.Size szPage = new System.Drawing.Size((int)cx, (int)cy);

                    int requestedDpi = param.Dpi;
                    if (param.Dpi <= 0) param.Dpi = 200; //using 200 do NOT equal that Dpi = 200;
                    param.OutSize = GetSizeInNewDPI(szPage, 72, param.Dpi);

                    if (requestedDpi <= 0) InterFace.CaculateNewWidthHeight(param);
                }

                int nRequestPageCount = PageCount;
                CreatePageFilesProgressChangedEventArgs args = new CreatePageFilesProgressChangedEventArgs();
                args.RequestPageCount = nRequestPageCount;
                args.Source = src;
                args.Tag = param.Tag;
                // Page numbers are the loop counter itself, so no range check is needed.
                for (int icount = 1; icount <= PageCount; icount++) //icount is normal index.
                {
                    int pageNum = icount;
                    String filename = String.Format("{0}\\{1}{2:D5}.{3}", outRootFolder, fileFirstString, pageNum, param.Format);
                    args.Destination = filename;
                    args.PageNum = pageNum;
                    args.ProgressResult = Result.Error;

                    BitmapImage bitmap = new BitmapImage();
                    //得到一页的BitmapImage
                    if (GetPdfPagetoBitmapData(handle, pageNum, param.Dpi, ref bitmap))
                    {
                        // As in CreatePageFiles, a page counts as completed once its bitmap
                        // exists, even if ResizeImage reports an error.
                        args.ProgressResult = ResizeImage(bitmap, filename, param);
                        args.CompletedPageCount = icount;

                        if (bitmap != null && bitmap.StreamSource != null) bitmap.StreamSource.Dispose();
                    }
                    InterFace.DoPageFilesChanged(this, args);

                    token = param.Token;
                    if (token.IsCancellationRequested)
                    {
                        completedEventArgs.CompleteResult = Result.Cancel;
                        break;
                    }
                }
                completedEventArgs.RequestPageCount = nRequestPageCount;
                // Evaluated after the loop: since page numbers run up to PageCount, it is true
                // exactly when the last page's bitmap was produced, and it then replaces a Cancel
                // set on that final iteration.
                if (args.CompletedPageCount == nRequestPageCount)
                    completedEventArgs.CompleteResult = Result.Success;

            }
            catch (Exception x)
            {
                completedEventArgs.Exception = x;
                throw x;
            }
            finally
            {
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);

                InterFace.DoPageFilesCompleted(this, completedEventArgs);
            }
            return completedEventArgs.CompleteResult;
        }
        /// <summary>
        /// Does the same work as CreatePageFiles but returns nothing; the outcome reaches callers
        /// only through the InterFace progress and completion events.
        /// </summary>
        public override void CreatePageFilesAsync(String src, List<int> pages, String outRootFolder, String fileFirstString, CreateImageParam param)
        {
            CreatePageFilesCompletedEventArgs completedEventArgs = new CreatePageFilesCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Pages = pages;
            completedEventArgs.Source = src;
            completedEventArgs.OutRootFolder = outRootFolder;
            completedEventArgs.Tag = param.Tag;

            CancellationToken token = param.Token;
            if (token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return;
            }
            String refpassword = "";
            if (param.PassParam != null && !String.IsNullOrEmpty(param.PassParam.ReferencePassword)) refpassword = param.PassParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2)
            {
                completedEventArgs.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return;
            }
            if (handle == -1)
            {
                // CompleteResult still holds its initial Error, so the event reports Error.
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return;
            }

            try
            {
                int PageCount = GetTotalPageCount(handle);
                if (param.OutSize.Width == -1 && param.OutSize.Height == -1) //compare with DemoSize(-1,-1)
                {
                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    if (sizeResult != 0)
                    {
                        completedEventArgs.CompleteResult = Result.Error;
                        // The finally block still closes the handle and raises completion with
                        // Error.
                        return;
                    }

                    System.Drawing.Size szPage = new System.Drawing.Size((int)cx, (int)cy);

                    int requestedDpi = param.Dpi;
                    if (param.Dpi <= 0) param.Dpi = 200; //using 200 do NOT equal that Dpi = 200;
                    param.OutSize = GetSizeInNewDPI(szPage, 72, param.Dpi);
                    if (requestedDpi <= 0) InterFace.CaculateNewWidthHeight(param);
                }
                int nRequestPageCount = pages.Count;
                CreatePageFilesProgressChangedEventArgs args = new CreatePageFilesProgressChangedEventArgs();
                args.RequestPageCount = nRequestPageCount;
                args.Source = src;
                args.Tag = param.Tag;
                for (int icount = 1; icount <= pages.Count; icount++) //icount is normal index.
                {
                    args.ProgressResult = Result.Error;
                    int pageNum = pages[icount - 1]; //page index counts from 0.
                    args.PageNum = pageNum;
                    if (pageNum < 1 || pageNum > PageCount)
                    {
                        args.Exception = new ShPageNumberOutOfRangeException();
                        completedEventArgs.Exception = args.Exception;
                        InterFace.DoPageFilesChanged(this, args);
                        break;
                    }
                    String filename = String.Format("{0}\\{1}{2:D5}.{3}", outRootFolder, fileFirstString, pageNum, param.Format);
                    args.Destination = filename;

                    BitmapImage bitmap = new BitmapImage();
                    if (GetPdfPagetoBitmapData(handle, pageNum, param.Dpi, ref bitmap))
                    {
                        args.ProgressResult = ResizeImage(bitmap, filename, param);
                        args.CompletedPageCount = icount;
                        if (bitmap != null && bitmap.StreamSource != null) bitmap.StreamSource.Dispose();
                    }
                    InterFace.DoPageFilesChanged(this, args);

                    token = param.Token;
                    if (token.IsCancellationRequested)
                    {
                        completedEventArgs.CompleteResult = Result.Cancel;
                        break;
                    }
                }

                completedEventArgs.RequestPageCount = nRequestPageCount;
                // Checked after the loop, unlike CreatePageFiles, so a cancellation seen right
                // after the last listed page was produced ends as Success.
                if (args.CompletedPageCount == nRequestPageCount)
                    completedEventArgs.CompleteResult = Result.Success;
            }
            catch (Exception x)
            {
                completedEventArgs.Exception = x;
                throw x;
            }
            finally
            {
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);

                InterFace.DoPageFilesCompleted(this, completedEventArgs);
            }
        }
        /// <summary>
        /// Renders all pages to files like CreateAllPageFiles, reporting only through InterFace
        /// events.
        /// </summary>
        public override void CreateAllPageFilesAsync(String src, String outRootFolder, String fileFirstString, CreateImageParam param)
        {
            CreatePageFilesCompletedEventArgs completedEventArgs = new CreatePageFilesCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.OutRootFolder = outRootFolder;
            completedEventArgs.Source = src;
            completedEventArgs.Tag = param.Tag;

            CancellationToken token = param.Token;
            if (token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return;
            }
            String refpassword = "";
            if (param.PassParam != null && !String.IsNullOrEmpty(param.PassParam.ReferencePassword)) refpassword = param.PassParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2)
            {
                completedEventArgs.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return;
            }
            if (handle == -1)
            {
                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                return;
            }

            try
            {
                int PageCount = GetTotalPageCount(handle);
                if (PageCount == 0)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    // Returning here still reaches the finally block, so completion is raised with
                    // Error.
                    return;
                }
                if (param.OutSize.Width == -1 && param.OutSize.Height == -1) //compare with DemoSize(-1,-1)
                {
                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    if (sizeResult != 0)
                    {
                        completedEventArgs.CompleteResult = Result.Error;
                        return;
                    }

                    System.Drawing.Size szPage = new System.Drawing.Size((int)cx, (int)cy);

                    int requestedDpi = param.Dpi;
                    if (param.Dpi <= 0) param.Dpi = 200; //using 200 do NOT equal that Dpi = 200;
                    param.OutSize = GetSizeInNewDPI(szPage, 72, param.Dpi);
                    if (requestedDpi <= 0) InterFace.CaculateNewWidthHeight(param);
                }
                int nRequestPageCount = PageCount;
                CreatePageFilesProgressChangedEventArgs args = new CreatePageFilesProgressChangedEventArgs();
                args.RequestPageCount = nRequestPageCount;
                args.Source = src;
                args.Tag = param.Tag;
                for (int icount = 1; icount <= PageCount; icount++) //icount is normal index.
                {
                    int pageNum = icount;
                    String filename = String.Format("{0}\\{1}{2:D5}.{3}", outRootFolder, fileFirstString, pageNum, param.Format);
                    args.Destination = filename;
                    args.PageNum = pageNum;
                    args.ProgressResult = Result.Error;

                    BitmapImage bitmap = new BitmapImage();
                    if (GetPdfPagetoBitmapData(handle, pageNum, param.Dpi, ref bitmap))
                    {
                        args.ProgressResult = ResizeImage(bitmap, filename, param);
                        args.CompletedPageCount = icount;
                        if (bitmap != null && bitmap.StreamSource != null) bitmap.StreamSource.Dispose();
                    }
                    InterFace.DoPageFilesChanged(this, args);

                    token = param.Token;
                    if (token.IsCancellationRequested)
                    {
                        completedEventArgs.CompleteResult = Result.Cancel;
                        break;
                    }
                }
                completedEventArgs.RequestPageCount = nRequestPageCount;
                if (args.CompletedPageCount == nRequestPageCount)
                    completedEventArgs.CompleteResult = Result.Success;
            }
            catch (Exception x)
            {
                completedEventArgs.Exception = x;
                throw x;
            }
            finally
            {
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);

                InterFace.DoPageFilesCompleted(this, completedEventArgs);
            }
        }
        /// <summary>
        /// Renders the listed pages to in-memory BitmapImage objects instead of files and hands
        /// each resized image to listeners through the progress event. Range checks, size
        /// derivation, cancellation and the completion event work as in CreatePageFiles.
        /// </summary>
        public override Result CreatePageBitmaps(String src, List<int> pages, CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs completedEventArgs = new CreatePageBitmapsCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Pages = pages;
            completedEventArgs.Tag = param.Tag;

            CancellationToken token = param.Token;
            if (token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return Result.Cancel;
            }

            String refpassword = "";
            Result result;
            if (param.PassParam != null && !String.IsNullOrEmpty(param.PassParam.ReferencePassword)) refpassword = param.PassParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2)
            {
                completedEventArgs.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return Result.ReferenceProtected;
            }
            if (handle == -1)
            {
                completedEventArgs.CompleteResult = Result.Error;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return Result.Error;
            }

            try
            {
                int PageCount = GetTotalPageCount(handle);
                if (param.OutSize.Width == -1 && param.OutSize.Height == -1) //compare with DemoSize(-1,-1)
                {
                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    if (sizeResult != 0)
                    {
                        completedEventArgs.CompleteResult = Result.Error;
                        return Result.Error;
                    }

                    System.Drawing.Size szPage = new System.Drawing.Size((int)cx, (int)cy);

                    int requestedDpi = param.Dpi;
                    if (param.Dpi <= 0) param.Dpi = 200; //using 200 do NOT equal that Dpi = 200;
                    param.OutSize = GetSizeInNewDPI(szPage, 72, param.Dpi);

                    if (requestedDpi <= 0) InterFace.CaculateNewWidthHeight(param);
                }

                int nRequestPageCount = pages.Count;
                CreatePageBitmapsProgressChangedEventArgs args = new CreatePageBitmapsProgressChangedEventArgs();
                args.RequestPageCount = nRequestPageCount;
                args.Source = src;
                args.Tag = param.Tag;
                for (int icount = 1; icount <= pages.Count; icount++) //icount is normal index.
                {
                    args.ProgressResult = Result.Error;
                    int pageNum = pages[icount - 1]; //page index counts from 0.
                    args.PageNum = pageNum;
                    if (pageNum < 1 || pageNum > PageCount)
                    {
                        args.Exception = new ShPageNumberOutOfRangeException();
                        completedEventArgs.Exception = args.Exception;
                        InterFace.DoPageBitmapProgress(this, args);
                        break;
                    }
                    BitmapImage bitmapSource = new BitmapImage();
                    if (GetPdfPagetoBitmapData(handle, pageNum, param.Dpi, ref bitmapSource))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        // ResizeImage fills bitmap by reference. The page counts as completed only
                        // when that result is numerically 0 and a bitmap came back, which is
                        // stricter than the file variants, where a rendered page counts even if
                        // saving fails.
                        result = ResizeImage(bitmapSource, ref bitmap, param);
                        if (bitmap != null && (int)result == 0)
                        {
                            // args.image is not cleared at the top of the loop, so after a page
                            // that fails, listeners still see the image from the last successful
                            // page.
                            args.image = bitmap;
                            args.ProgressResult = Result.Success;
                            args.CompletedPageCount = icount;
                        }
                        // The source bitmap is only needed for resizing; its stream is released as
                        // soon as the resized copy exists.
                        if (bitmapSource != null && bitmapSource.StreamSource != null)
                        {
                            bitmapSource.StreamSource.Dispose();
                        }
                    }
                    InterFace.DoPageBitmapProgress(this, args);
                    // The stream behind the image handed to listeners is disposed once the event
                    // returns; a handler that keeps args.image must not rely on that stream
                    // afterwards.
                    if (args.image != null && args.image.StreamSource != null) args.image.StreamSource.Dispose();

                    token = param.Token;
                    if (token.IsCancellationRequested)
                    {
                        completedEventArgs.CompleteResult = Result.Cancel;
                        break;
                    }
                }

                completedEventArgs.RequestPageCount = nRequestPageCount;
                // Same last-position rule as the file variants, checked after the loop.
                if (args.CompletedPageCount == nRequestPageCount)
                    completedEventArgs.CompleteResult = Result.Success;

            }
            catch (Exception x)
            {
                completedEventArgs.Exception = x;
                throw x;
            }
            finally
            {
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);

                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
            }
            return completedEventArgs.CompleteResult;
        }
        /// <summary>
        /// Renders every page to bitmaps and delivers each through the progress event, as
        /// CreatePageBitmaps does for a list.
        /// </summary>
        public override Result CreateAllPageBitmaps(String src, CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs completedEventArgs = new CreatePageBitmapsCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Tag = param.Tag;

            CancellationToken token = param.Token;
            if (token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return Result.Cancel;
            }

            String refpassword = "";
            Result result;
            if (param.PassParam != null && !String.IsNullOrEmpty(param.PassParam.ReferencePassword)) refpassword = param.PassParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2)
            {
                completedEventArgs.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return Result.ReferenceProtected;
            }
            if (handle == -1)
            {
                completedEventArgs.CompleteResult = Result.Error;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return Result.Error;
            }

            try
            {
                int PageCount = GetTotalPageCount(handle);
                if (PageCount == 0)
                {
                    // Returns Error without touching completedEventArgs, which already holds
                    // Error; the finally block still closes the handle and raises completion.
                    return Result.Error;
                }
                if (param.OutSize.Width == -1 && param.OutSize.Height == -1) //compare with DemoSize(-1,-1)
                {
                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    if (sizeResult != 0)
                    {
                        completedEventArgs.CompleteResult = Result.Error;
                        return Result.Error;
                    }

                    System.Drawing.Size szPage = new System.Drawing.Size((int)cx, (int)cy);

                    int requestedDpi = param.Dpi;
                    if (param.Dpi <= 0) param.Dpi = 200; //using 200 do NOT equal that Dpi = 200;
                    param.OutSize = GetSizeInNewDPI(szPage, 72, param.Dpi);

                    if (requestedDpi <= 0) InterFace.CaculateNewWidthHeight(param);
                }
                int nRequestPageCount = PageCount;
                CreatePageBitmapsProgressChangedEventArgs args = new CreatePageBitmapsProgressChangedEventArgs();
                args.RequestPageCount = nRequestPageCount;
                args.Source = src;
                args.Tag = param.Tag;
                for (int icount = 1; icount <= PageCount; icount++) //icount is normal index.
                {
                    int pageNum = icount;

                    args.PageNum = pageNum;
                    args.ProgressResult = Result.Error;

                    BitmapImage bitmapSource = new BitmapImage();
                    if (GetPdfPagetoBitmapData(handle, pageNum, param.Dpi, ref bitmapSource))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        result = ResizeImage(bitmapSource, ref bitmap, param);
                        if (bitmap != null && (int)result == 0)
                        {
                            args.image = bitmap;
                            args.ProgressResult = Result.Success;
                            args.CompletedPageCount = icount;
                        }
                        if (bitmapSource != null && bitmapSource.StreamSource != null)
                        {
                            bitmapSource.StreamSource.Dispose();
                        }
                    }
                    InterFace.DoPageBitmapProgress(this, args);
                    if (args.image != null && args.image.StreamSource != null) args.image.StreamSource.Dispose();

                    token = param.Token;
                    if (token.IsCancellationRequested)
                    {
                        completedEventArgs.CompleteResult = Result.Cancel;
                        break;
                    }
                }

                completedEventArgs.RequestPageCount = nRequestPageCount;
                if (args.CompletedPageCount == nRequestPageCount)
                    completedEventArgs.CompleteResult = Result.Success;

            }
            catch (Exception x)
            {
                completedEventArgs.Exception = x;
                throw x;
            }
            finally
            {
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);

                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
            }

            return completedEventArgs.CompleteResult;
        }
        /// <summary>
        /// Event-only form of CreatePageBitmaps: the same steps, with no return value.
        /// </summary>
        public override void CreatePageBitmapsAsync(String src, List<int> pages, CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs completedEventArgs = new CreatePageBitmapsCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Pages = pages;
            completedEventArgs.Tag = param.Tag;

            CancellationToken token = param.Token;
            if (token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return;
            }

            String refpassword = "";
            Result result;
            if (param.PassParam != null && !String.IsNullOrEmpty(param.PassParam.ReferencePassword)) refpassword = param.PassParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2)
            {
                completedEventArgs.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return;
            }
            if (handle == -1)
            {
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return;
            }

            try
            {
                int PageCount = GetTotalPageCount(handle);
                if (param.OutSize.Width == -1 && param.OutSize.Height == -1) //compare with DemoSize(-1,-1)
                {
                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    if (sizeResult != 0)
                    {
                        completedEventArgs.CompleteResult = Result.Error;
                        return;
                    }

                    System.Drawing.Size szPage = new System.Drawing.Size((int)cx, (int)cy);

                    int requestedDpi = param.Dpi;
                    if (param.Dpi <= 0) param.Dpi = 200; //using 200 do NOT equal that Dpi = 200;
                    param.OutSize = GetSizeInNewDPI(szPage, 72, param.Dpi);

                    if (requestedDpi <= 0) InterFace.CaculateNewWidthHeight(param);
                }
                int nRequestPageCount = pages.Count;
                CreatePageBitmapsProgressChangedEventArgs args = new CreatePageBitmapsProgressChangedEventArgs();
                args.RequestPageCount = nRequestPageCount;
                args.Source = src;
                args.Tag = param.Tag;
                for (int icount = 1; icount <= pages.Count; icount++) //icount is normal index.
                {
                    args.ProgressResult = Result.Error;
                    int pageNum = pages[icount - 1]; //page index counts from 0.
                    args.PageNum = pageNum;
                    if (pageNum < 1 || pageNum > PageCount)
                    {
                        args.Exception = new ShPageNumberOutOfRangeException();
                        completedEventArgs.Exception = args.Exception;
                        InterFace.DoPageBitmapProgress(this, args);
                        break;
                    }

                    BitmapImage bitmapSource = new BitmapImage();
                    if (GetPdfPagetoBitmapData(handle, pageNum, param.Dpi, ref bitmapSource))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        result = ResizeImage(bitmapSource, ref bitmap, param);
                        if (bitmap != null && (int)result == 0)
                        {
                            args.image = bitmap;
                            args.ProgressResult = Result.Success;
                            args.CompletedPageCount = icount;
                        }
                        if (bitmapSource != null && bitmapSource.StreamSource != null)
                        {
                            bitmapSource.StreamSource.Dispose();
                        }
                    }
                    InterFace.DoPageBitmapProgress(this, args);
                    if (args.image != null && args.image.StreamSource != null) args.image.StreamSource.Dispose();

                    token = param.Token;
                    if (token.IsCancellationRequested)
                    {
                        completedEventArgs.CompleteResult = Result.Cancel;
                        break;
                    }
                }

                completedEventArgs.RequestPageCount = nRequestPageCount;
                if (args.CompletedPageCount == nRequestPageCount)
                    completedEventArgs.CompleteResult = Result.Success;
            }
            catch (Exception x)
            {
                completedEventArgs.Exception = x;
                throw x;
            }
            finally
            {
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);

                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
            }
        }
        /// <summary>
        /// Event-only form of CreateAllPageBitmaps: the same steps, with no return value.
        /// </summary>
        public override void CreateAllPageBitmapsAsync(String src, CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs completedEventArgs = new CreatePageBitmapsCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Tag = param.Tag;

            CancellationToken token = param.Token;
            if (token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return;
            }

            String refpassword = "";
            Result result;
            if (param.PassParam != null && !String.IsNullOrEmpty(param.PassParam.ReferencePassword)) refpassword = param.PassParam.ReferencePassword;

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(src);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2)
            {
                completedEventArgs.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return;
            }
            if (handle == -1)
            {
                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                return;
            }

            try
            {
                int PageCount = GetTotalPageCount(handle);
                if (PageCount == 0)
                {
                    // A zero-page document ends here; completion is raised from the finally block
                    // with the initial Error.
                    return;
                }
                if (param.OutSize.Width == -1 && param.OutSize.Height == -1) //compare with DemoSize(-1,-1)
                {
                    double cx = 0;
                    double cy = 0;
                    nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int sizeResult = get_pageSize(handle, 1, ref cx, ref cy);
                    if (sizeResult != 0)
                    {
                        completedEventArgs.CompleteResult = Result.Error;
                        return;
                    }

                    System.Drawing.Size szPage = new System.Drawing.Size((int)cx, (int)cy);

                    int requestedDpi = param.Dpi;
                    if (param.Dpi <= 0) param.Dpi = 200; //using 200 do NOT equal that Dpi = 200;
                    param.OutSize = GetSizeInNewDPI(szPage, 72, param.Dpi);

                    if (requestedDpi <= 0) InterFace.CaculateNewWidthHeight(param);
                }
                int nRequestPageCount = PageCount;
                CreatePageBitmapsProgressChangedEventArgs args = new CreatePageBitmapsProgressChangedEventArgs();
                args.RequestPageCount = nRequestPageCount;
                args.Source = src;
                args.Tag = param.Tag;
                for (int icount = 1; icount <= PageCount; icount++) //icount is normal index.
                {
                    int pageNum = icount;

                    args.PageNum = pageNum;
                    args.ProgressResult = Result.Error;

                    BitmapImage bitmapSource = new BitmapImage();
                    if (GetPdfPagetoBitmapData(handle, pageNum, param.Dpi, ref bitmapSource))
                    {
                        BitmapImage bitmap = new BitmapImage();
                        result = ResizeImage(bitmapSource, ref bitmap, param);
                        if (bitmap != null && (int)result == 0)
                        {
                            args.image = bitmap;
                            args.ProgressResult = Result.Success;
                            args.CompletedPageCount = icount;
                        }
                        if (bitmapSource != null && bitmapSource.StreamSource != null)
                        {
                            bitmapSource.StreamSource.Dispose();
                        }
                    }
                    InterFace.DoPageBitmapProgress(this, args);
                    if (args.image != null && args.image.StreamSource != null) args.image.StreamSource.Dispose();

                    token = param.Token;
                    if (token.IsCancellationRequested)
                    {
                        completedEventArgs.CompleteResult = Result.Cancel;
                        break;
                    }
                }

                completedEventArgs.RequestPageCount = nRequestPageCount;
                if (args.CompletedPageCount == nRequestPageCount)
                    completedEventArgs.CompleteResult = Result.Success;
            }
            catch (Exception x)
            {
                completedEventArgs.Exception = x;
                throw x;
            }
            finally
            {
                Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
                handle = close(handle);

                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
            }
        }
        /// <summary>
        /// Copies the marshaled form of a struct into a new managed array of size bytes through a
        /// temporary unmanaged buffer that is freed in every case. size must be at least the
        /// struct's marshaled size; callers pass 16 for POINTD (X and Y) and 32 for RECT (x, y,
        /// width, height), all filled with double values. Any failure is rethrown as a plain
        /// Exception whose message is the original exception's text.
        /// </summary>
        public static byte[] StructToBytes(Object structObj, int size)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // false: the buffer is freshly allocated, so there is no earlier structure in it
                // to release.
                Marshal.StructureToPtr(structObj, buffer, false);
                Byte[] bytes = new Byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            catch (Exception e)
            {
                throw new Exception(e.ToString());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// Packs POINTD values back to back, ObjectSize bytes each, with point i starting at byte i
        /// * ObjectSize: three points of 16 bytes fill bytes 0-15, 16-31 and 32-47 of a 48-byte
        /// array. The array is sized from count, so count must be at least the list length; if it
        /// is larger, the extra bytes stay zero.
        /// </summary>
        public static byte[] StructPtListToBytes(List<POINTD> structObjectList, int ObjectSize, int count)
        {
            byte[] retBytes = new byte[count * ObjectSize];
            for (int i = 0; i < structObjectList.Count; i++)
            {
                byte[] StructToBytesArray = StructToBytes(structObjectList[i], ObjectSize);
                StructToBytesArray.CopyTo(retBytes, i * ObjectSize);
            }
            return retBytes;
        }
        /// <summary>
        /// Same packing for floats: each BitConverter.GetBytes result is 4 bytes in the machine's
        /// byte order, and both call sites pass ObjectSize 4, so pressure i lands at byte 4 * i.
        /// </summary>
        public static byte[] FlostListToBytes(List<float> structObjectList, int ObjectSize, int count)
        {
            byte[] retBytes = new byte[count * ObjectSize];
            for (int i = 0; i < structObjectList.Count; i++)
            {
                byte[] StructToBytesArray = BitConverter.GetBytes(structObjectList[i]);
                StructToBytesArray.CopyTo(retBytes, i * ObjectSize);
            }
            return retBytes;
        }
        /// <summary>
        /// Sends one ink stroke to the native side as outline geometry: the stroke's outlined path,
        /// not its stylus centre line, is walked figure by figure. Each figure begins with
        /// SetInkStart and each of its segments is pushed with PushInkDatatoPDF as a type code plus
        /// points packed as 16-byte POINTD records, all scaled by WRatio horizontally and HRatio
        /// vertically. Calls follow path order, so a figure's start always precedes its segments.
        /// </summary>
        public void ParseStroke(Int32 pdfhandle, ISFConverter cv, int index, double WRatio, double HRatio)
        {
            System.Windows.Ink.Stroke stk = cv.m_oObj.Strokes[index];

            System.Windows.Media.Geometry myGeometry = stk.GetGeometry();
            // GetOutlinedPathGeometry turns the stroke, including its width, into an outline whose
            // figures trace the stroke's edges.
            System.Windows.Media.PathGeometry pathGeometry = myGeometry.GetOutlinedPathGeometry();

            PushInkDatatoPDF pushInk = (PushInkDatatoPDF)_dll.Invoke("PushInkDatatoPDF", typeof(PushInkDatatoPDF));
            bool isFirst = true;
            foreach (System.Windows.Media.PathFigure fig in pathGeometry.Figures)
            {
                System.Windows.Point startPt = fig.StartPoint;
                // Each axis is scaled on its own, e.g. with WRatio 0.5 and HRatio 0.25 a start
                // point (200, 400) becomes (100, 100).
                System.Windows.Point inkStartPoint = new System.Windows.Point(startPt.X * WRatio, fig.StartPoint.Y * HRatio);

                //set draw ink start
                SetInkStart inkstart = (SetInkStart)_dll.Invoke("SetInkStart", typeof(SetInkStart));
                // isFirst is true only for the first figure of this stroke, so the native side can
                // tell the stroke's first figure from the later ones.
                inkstart(pdfhandle, fig.IsClosed, inkStartPoint.X, inkStartPoint.Y, isFirst);
                if (isFirst == true)
                {
                    isFirst = false;
                }

                PathSegmentCollection segmentPathCollection = fig.Segments;
                foreach (System.Windows.Media.PathSegment seg in segmentPathCollection)
                {
                    byte[] arry = null;
                    StrokLineType type = StrokLineType.Segment_Unknown;

                    Type t = seg.GetType();
                    // Segments are matched by their runtime type name; a subclass or any other
                    // segment type falls through to Segment_Unknown.
                    if (t.Name == "ArcSegment")
                    {
                        type = StrokLineType.Segment_Arc;
                        ArcSegment arc = (ArcSegment)seg;
                        List<POINTD> st = new List<POINTD>();

                        // Only the arc's end point is sent; its size, rotation, sweep direction
                        // and large-arc flag are not passed on.
                        System.Windows.Point p1 = arc.Point;
                        POINTD pt = new POINTD(p1.X, p1.Y);
                        pt.X = pt.X * WRatio;
                        pt.Y = pt.Y * HRatio;
                        st.Add(pt);
                        arry = StructPtListToBytes(st, 16, 1);
                    }
                    else if (t.Name == "BezierSegment")
                    {
                        type = StrokLineType.Segment_Bezier;
                        BezierSegment bezier = (BezierSegment)seg;
                        List<POINTD> st = new List<POINTD>();

                        // A cubic Bezier contributes its two control points and then its end
                        // point; the start is the previous segment's end.
                        System.Windows.Point p1 = bezier.Point1;
                        POINTD pt = new POINTD(p1.X, p1.Y);
                        pt.X = pt.X * WRatio;
                        pt.Y = pt.Y * HRatio;
                        st.Add(pt);

                        System.Windows.Point p2 = bezier.Point2;
                        pt = new POINTD(p2.X, p2.Y);
                        pt.X = pt.X * WRatio;
                        pt.Y = pt.Y * HRatio;
                        st.Add(pt);

                        System.Windows.Point p3 = bezier.Point3;
                        pt = new POINTD(p3.X, p3.Y);
                        pt.X = pt.X * WRatio;
                        pt.Y = pt.Y * HRatio;
                        st.Add(pt);

                        arry = StructPtListToBytes(st, 16, 3);
                    }
                    else if (t.Name == "LineSegment")
                    {
                        type = StrokLineType.Segment_Line;
                        LineSegment line = (LineSegment)seg;
                        List<POINTD> st = new List<POINTD>();
                        System.Windows.Point p1 = line.Point;
                        POINTD pt = new POINTD(p1.X, p1.Y);
                        pt.X = pt.X * WRatio;
                        pt.Y = pt.Y * HRatio;
                        st.Add(pt);
                        arry = StructPtListToBytes(st, 16, 1);

                    }
                    else if (t.Name == "PolyBezierSegment")
                    {
                        type = StrokLineType.Segment_PolyBezier;
                        PolyBezierSegment poly = (PolyBezierSegment)seg;
                        // Poly segments send every point they hold, so the count given to the
                        // packer equals the list length.
                        int count = poly.Points.Count;
                        List<POINTD> st = new List<POINTD>();
                        for (int i = 0; i < count; i++)
                        {
                            System.Windows.Point p1 = poly.Points[i];
                            POINTD pt = new POINTD(p1.X, p1.Y);
                            pt.X = pt.X * WRatio;
                            pt.Y = pt.Y * HRatio;
                            st.Add(pt);
                        }
                        arry = StructPtListToBytes(st, 16, count);
                    }
                    else if (t.Name == "PolyLineSegment")
                    {
                        type = StrokLineType.Segment_PolyLine;
                        PolyLineSegment poly = (PolyLineSegment)seg;
                        int count = poly.Points.Count;
                        List<POINTD> st = new List<POINTD>();
                        for (int i = 0; i < count; i++)
                        {
                            System.Windows.Point p1 = poly.Points[i];
                            POINTD pt = new POINTD(p1.X, p1.Y);
                            pt.X = pt.X * WRatio;
                            pt.Y = pt.Y * HRatio;
                            st.Add(pt);
                        }
                        arry = StructPtListToBytes(st, 16, count);
                    }
                    else if (t.Name == "PolyQuadraticBezierSegment")
                    {
                        type = StrokLineType.Segment_PolyQuadraticBezier;
                        PolyQuadraticBezierSegment poly = (PolyQuadraticBezierSegment)seg;
                        int count = poly.Points.Count;
                        List<POINTD> st = new List<POINTD>();
                        for (int i = 0; i < count; i++)
                        {
                            System.Windows.Point p1 = poly.Points[i];
                            POINTD pt = new POINTD(p1.X, p1.Y);
                            pt.X = pt.X * WRatio;
                            pt.Y = pt.Y * HRatio;
                            st.Add(pt);
                        }
                        arry = StructPtListToBytes(st, 16, count);
                    }
                    else if (t.Name == "QuadraticBezierSegment")
                    {
                        type = StrokLineType.Segment_QuadraticBezier;
                        QuadraticBezierSegment qu = (QuadraticBezierSegment)seg;
                        List<POINTD> st = new List<POINTD>();
                        // Control point first, then end point.
                        System.Windows.Point p1 = qu.Point1;
                        POINTD pt = new POINTD(p1.X, p1.Y);
                        pt.X = pt.X * WRatio;
                        pt.Y = pt.Y * HRatio;
                        st.Add(pt);
                        System.Windows.Point p2 = qu.Point2;
                        pt = new POINTD(p2.X, p2.Y);
                        pt.X = pt.X * WRatio;
                        pt.Y = pt.Y * HRatio;
                        st.Add(pt);

                        arry = StructPtListToBytes(st, 16, 2);
                    }
                    else
                    {
                        type = StrokLineType.Segment_Unknown;
                    }

                    //add ink
                    pushInk(pdfhandle, (int)type, arry, arry.Length);
                }
            }
        }
        /// <summary>
        /// Draws ink from ISF files onto an already open PDF handle, which is neither opened nor
        /// closed here. List position i belongs to page i + 1; null entries leave their page alone
        /// and ISF files that fail to open are skipped. Coordinates are scaled from the ISF canvas
        /// (ISFWidth x ISFHeight) to the page's native size, and the strokes go in either as one
        /// picture or as vector ink.
        /// </summary>
        public override Result AttachISFtoDocument(int pdfhandle, List<String> lstISF, int ISFWidth, int ISFHeight, bool bInsertImage)
        {
            Result result = Result.Success;
            //cont page
            int pageCount = GetTotalPageCount(pdfhandle);

            for (int i = 0; i < lstISF.Count; i++)
            {
                String s = lstISF[i];
                if (s == null) continue;
                int j = i + 1;

                double cx = 0;
                double cy = 0;
                nsGetPageSize get_pageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                // A page whose size cannot be read stops the whole loop with Error; pages handled
                // before it keep their ink.
                int sizeResult = get_pageSize(pdfhandle, j, ref cx, ref cy);
                if (sizeResult != 0)
                {
                    result = Result.Error;
                    break;
                }

                ISFConverter cv = new ISFConverter();
                Boolean isOpen = cv.Open(s);
                if (isOpen == true)
                {
                    System.Windows.Rect rect = cv.m_oObj.Strokes.GetBounds();
                    double WRatio, HRatio;
                    // Scale factors from ISF canvas to page, e.g. a 1224 x 1584 canvas on a 612 x
                    // 792 page gives 0.5 on both axes. This is double division, so an ISFWidth or
                    // ISFHeight of 0 yields an infinite or NaN ratio instead of an exception.
                    WRatio = cx / ISFWidth;
                    HRatio = cy / ISFHeight;
                    if (bInsertImage)
                    {

                        // The bounds of all strokes together, scaled to page units, become the
                        // picture's size and position.
                        System.Windows.Rect imgRect = new System.Windows.Rect();
                        imgRect.X = rect.X * WRatio;
                        imgRect.Y = rect.Y * HRatio;
                        imgRect.Width = rect.Width * WRatio;
                        imgRect.Height = rect.Height * HRatio;

                        // The picture goes through a temporary PNG beside the ISF file, deleted
                        // right after it is added. Its box is already in page units, so the
                        // page is its frame.
                        String imgpath = s + ".png";
                        cv.SavePng(imgpath, imgRect.Width, imgRect.Height);

                        //添加picture
                        Error_InsertImage imgRes = Error_InsertImage.Error_Unknow;
                        // The page number is i + 1, matching the page whose size was read above.
                        imgRes = AddPicture(pdfhandle, imgpath, imgRect, cx, cy, i + 1);

                        File.Delete(imgpath);

                        // Only Error_UnSupportPDF aborts the run with an exception; other insert
                        // results are ignored and the loop goes on.
                        if (imgRes == Error_InsertImage.Error_UnSupportPDF)
                        {
                            throw new ShOtherException("Other exception's message.", 50901);
                        }
                    }
                    else
                    {
                        // In vector mode each stroke is sent in two parts: ParseStroke pushes its
                        // outline segments, then AddInkInfo2 adds its stylus points, pressures,
                        // bounds and colour.
                        for (int index = 0; index < cv.m_oObj.Strokes.Count; index++)
                        {
                            ParseStroke(pdfhandle, cv, index, WRatio, HRatio);

                            System.Windows.Rect rect1 = cv.m_oObj.Strokes[index].GetBounds();
                            RECT rectr;
                            rectr.x = rect1.X * WRatio;
                            rectr.y = rect1.Y * HRatio;
                            rectr.width = rect1.Width * WRatio;
                            rectr.height = rect1.Height * HRatio;

                            List<POINTD> pd = new List<POINTD>();
                            List<float> sf = new List<float>();
                            // Stylus points are scaled like the outline, while pressure factors
                            // are copied unscaled in the same order, so pd and sf stay
                            // index-aligned.
                            for (int i1 = 0; i1 < cv.m_oObj.Strokes[index].StylusPoints.Count; i1++)
                            {
                                POINTD tempPoint = new POINTD();
                                tempPoint.X = cv.m_oObj.Strokes[index].StylusPoints[i1].X;
                                tempPoint.Y = cv.m_oObj.Strokes[index].StylusPoints[i1].Y;
                                tempPoint.X = tempPoint.X * WRatio;
                                tempPoint.Y = tempPoint.Y * HRatio;
                                pd.Add(tempPoint);
                                sf.Add(cv.m_oObj.Strokes[index].StylusPoints[i1].PressureFactor);
                            }
                            AddInkInfo2 addink = (AddInkInfo2)_dll.Invoke("AddInkInfo2", typeof(AddInkInfo2));
                            int pn = cv.m_oObj.Strokes[index].StylusPoints.Count;
                            byte[] tempPointArray = null;
                            tempPointArray = StructPtListToBytes(pd, 16, pn);

                            // The pen width is passed in ISF units; only coordinates are scaled.
                            double w = cv.m_oObj.Strokes[index].DrawingAttributes.Width;
                            byte[] tempFloatArray = null;
                            tempFloatArray = FlostListToBytes(sf, 4, pn);

                            // Colour packed as 0x00BBGGRR, red in the low byte, then green, then
                            // blue: R 0x12, G 0x34, B 0x56 gives 0x563412. Alpha is passed as its
                            // own argument.
                            int colorvalue = cv.m_oObj.Strokes[index].DrawingAttributes.Color.R + (cv.m_oObj.Strokes[index].DrawingAttributes.Color.G << 8) + (cv.m_oObj.Strokes[index].DrawingAttributes.Color.B << 16);
                            int alpha = cv.m_oObj.Strokes[index].DrawingAttributes.Color.A;
                            byte[] tempStrokeRectArray = null;
                            tempStrokeRectArray = StructToBytes(rectr, 32);
                            addink(pdfhandle, tempPointArray, tempPointArray.Length, tempFloatArray, tempStrokeRectArray, colorvalue, alpha, w, i + 1);
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Opens dst itself with an empty reference password and writes each ISF file onto page i +
        /// 1 without scaling, using the ink coordinates as page units directly. Either open failure
        /// returns Error; otherwise Success is returned once the loop finishes and the handle is
        /// closed. Null entries and ISF files that fail to open are skipped.
        /// </summary>
        public override Result AttachISFtoDocument(List<string> lstISF, string dst, bool bInsertImage)
        {
            Result result = Result.Error;

            String refpassword = "";

            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] filepath = Encoding.Unicode.GetBytes(dst);
            byte[] refPassword = Encoding.Unicode.GetBytes(refpassword);
            int handle = open(filepath, refPassword, null, true);
            if (handle == -2) return result;
            if (handle == -1) return result;


            int pageCount = GetTotalPageCount(handle);

            for (int i = 0; i < lstISF.Count; i++)
            {
                String s = lstISF[i];
                if (s == null) continue;
                ISFConverter cv = new ISFConverter();
                Boolean isOpen = cv.Open(s);
                if (isOpen == true)
                {

                    if (bInsertImage)
                    {
                        String imgpath = s + ".png";
                        // The picture file is drawn at a fixed 100 x 100, while it is placed at
                        // the strokes' bounds below.
                        cv.SavePng(imgpath, 100, 100);
                        // Placed at the strokes' bounds; raw ISF units are page points, as for the ink.
                        double cx = 0, cy = 0;
                        ((nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize)))(handle, i + 1, ref cx, ref cy);
                        // The AddPicture result is not looked at here, unlike the handle-based
                        // overload, which throws on Error_UnSupportPDF.
                        AddPicture(handle, imgpath, cv.m_oObj.Strokes.GetBounds(), cx, cy, i + 1);

                        File.Delete(imgpath);

                    }
                    else
                    {
                        for (int index = 0; index < cv.m_oObj.Strokes.Count; index++)
                        {
                            // Points go out in raw ISF units, with no page scaling.
                            List<POINTD> pd = new List<POINTD>();
                            List<float> sf = new List<float>();
                            for (int i1 = 0; i1 < cv.m_oObj.Strokes[index].StylusPoints.Count; i1++)
                            {
                                POINTD tempPoint = new POINTD();
                                tempPoint.X = cv.m_oObj.Strokes[index].StylusPoints[i1].X;
                                tempPoint.Y = cv.m_oObj.Strokes[index].StylusPoints[i1].Y;
                                pd.Add(tempPoint);
                                sf.Add(cv.m_oObj.Strokes[index].StylusPoints[i1].PressureFactor);
                            }
                            System.Windows.Rect rect1 = cv.m_oObj.Strokes[index].GetBounds();
                            RECT rectr;
                            rectr.x = rect1.X;
                            rectr.y = rect1.Y;
                            rectr.width = rect1.Width;
                            rectr.height = rect1.Height;

                            AddInkInfo addink = (AddInkInfo)_dll.Invoke("AddInkInfo", typeof(AddInkInfo));
                            int pn = cv.m_oObj.Strokes[index].StylusPoints.Count;
                            byte[] tempPointArray = null;
                            tempPointArray = StructPtListToBytes(pd, 16, pn);

                            // Same 0x00BBGGRR packing as the other overload; AddInkInfo takes no
                            // alpha, but gets the stroke index.
                            int colorvalue = cv.m_oObj.Strokes[index].DrawingAttributes.Color.R + (cv.m_oObj.Strokes[index].DrawingAttributes.Color.G << 8) + (cv.m_oObj.Strokes[index].DrawingAttributes.Color.B << 16);
                            double w = cv.m_oObj.Strokes[index].DrawingAttributes.Width;
                            byte[] tempFloatArray = null;
                            tempFloatArray = FlostListToBytes(sf, 4, pn);
                            byte[] tempStrokeRectArray = null;
                            tempStrokeRectArray = StructToBytes(rectr, 32);
                            // Arguments follow AddInkInfo's order: stroke index before colour and
                            // width, page number last.
                            addink(handle, tempPointArray, tempPointArray.Length, tempFloatArray, tempStrokeRectArray, index, colorvalue, w, i + 1);
                        }
                    }
                }
            }
            // The close is reached only when the loop finishes without an exception.
            Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
            handle = close(handle);

            return Result.Success;
        }
        /// <summary>
        /// Places an image file on page nCurPage. Two 32-byte RECT records are sent: the object's
        /// box (left, top, width, height from rcObj) and a frame of (0, 0, width, height), which
        /// callers here fill with the page size. The object box goes first, the frame second. The
        /// path goes as UTF-16 bytes and the native result code is returned unchanged.
        /// </summary>
        public Error_InsertImage AddPicture(Int32 pdfhandle, string strImageName, System.Windows.Rect rcObj, double width, double height, int nCurPage)
        {
            Error_InsertImage result = Error_InsertImage.Error_Unknow;
            AddImageObject addimg = (AddImageObject)_dll.Invoke("AddImageObject", typeof(AddImageObject));
            byte[] imgName = Encoding.Unicode.GetBytes(strImageName);

            RECT rect;
            rect.x = 0;
            rect.y = 0;
            rect.width = width;
            rect.height = height;
            byte[] imgarry0 = null;
            imgarry0 = StructToBytes(rect, 32);

            RECT rect1;
            rect1.x = rcObj.Left;
            rect1.y = rcObj.Top;
            rect1.width = rcObj.Width;
            rect1.height = rcObj.Height;
            byte[] imgarry1 = null;
            imgarry1 = StructToBytes(rect1, 32);

            result = addimg(pdfhandle, imgName, imgarry1, imgarry0, nCurPage);
            return result;
        }
        /// <summary>
        /// Passes rect, width, height and the form type as an int to the native ExistForm call and
        /// returns its Int64 result unchanged. rect is converted from edges to x, y, width, height:
        /// left 10, top 20, right 110, bottom 70 gives width 100 and height 50.
        /// </summary>
        public static Int64 ExistForm(Int32 handle, Int32 page, System.Windows.Rect rect, int width, int height, PdfFormType type)
        {
            ExistForm existForm = (ExistForm)_dll.Invoke("ExistForm", typeof(ExistForm));
            RECT tempRect;
            tempRect.x = rect.Left;
            tempRect.y = rect.Top;
            tempRect.width = rect.Right - rect.Left;
            tempRect.height = rect.Bottom - rect.Top;
            byte[] tempStrokeRectArray = null;
            tempStrokeRectArray = StructToBytes(tempRect, 32);
            return existForm(handle, page, tempStrokeRectArray, width, height, (int)type);
        }
        /// <summary>
        /// Sends text as UTF-16 bytes together with id to the native InsertTextToForm.
        /// </summary>
        public static void InsertTextToForm(Int32 handle, string text, string charset, Int64 id)
        {
            InsertTextToForm inserTxtForm = (InsertTextToForm)_dll.Invoke("InsertTextToForm", typeof(InsertTextToForm));
            byte[] utext = Encoding.Unicode.GetBytes(text);
            inserTxtForm(handle, utext, id);
        }
        /// <summary>
        /// Adds a text annotation on page of an open handle. The box rect and a frame of (0, 0,
        /// ImgWidth, ImgHeight) go as RECT records, the font family name and text as UTF-16, and
        /// each brush as a 0x00BBGGRR colour, or -1 when that brush is null. Success is returned
        /// whenever the native call returns without throwing.
        /// </summary>
        public Result CreateTextAnnotation(Int32 handle, string text, int page, System.Windows.Rect rect, int ImgWidth, int ImgHeight, System.Windows.Media.FontFamily font, int fontSize, System.Windows.Media.Brush fontColor, System.Windows.Media.Brush borderColor, System.Windows.Media.Brush bkgroundColor, bool bShowBorder = false, string nCharSet = null)
        {
            Result result = Result.Error;

            Int32 phandle = handle;
            try
            {
                CreateTextAnnotation createAnnotation = (CreateTextAnnotation)_dll.Invoke("CreateTextAnnotation", typeof(CreateTextAnnotation));

                byte[] texttype = Encoding.Unicode.GetBytes(text);
                RECT tmpRc;
                tmpRc.x = 0;
                tmpRc.y = 0;
                tmpRc.width = ImgWidth;
                tmpRc.height = ImgHeight;
                byte[] tmpRc_bytes = null;
                tmpRc_bytes = StructToBytes(tmpRc, 32);

                RECT tmpRc1;
                tmpRc1.x = rect.X;
                tmpRc1.y = rect.Y;
                tmpRc1.width = rect.Width;
                tmpRc1.height = rect.Height;
                byte[] tmpRc1_bytes = null;
                tmpRc1_bytes = StructToBytes(tmpRc1, 32);

                String strfontfamily;
                // A null font falls back to the family name SimSun; otherwise FontFamily.ToString
                // gives the family source string.
                if (font == null) strfontfamily = "SimSun";
                else strfontfamily = font.ToString();
                byte[] fontname = Encoding.Unicode.GetBytes(strfontfamily);

                int colorfont = -1;
                if (fontColor != null)
                {
                    // The brush goes through its text form: a SolidColorBrush prints as #AARRGGBB,
                    // which ColorConverter parses back; other brush kinds print a type name that
                    // does not parse, and the conversion throws.
                    System.Windows.Media.Color color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(fontColor.ToString());
                    System.Drawing.Color sysColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

                    // ToArgb packs 0xAARRGGBB, so bit1 is blue, bit2 green and bit3 red; moving
                    // blue to the top gives 0x00BBGGRR with alpha dropped. Pure red (255, 0, 0)
                    // gives ARGB 0xFFFF0000, so bit1 = 0, bit2 = 0, bit3 = 255 and colorfont =
                    // 0x0000FF.
                    int r = sysColor.ToArgb();
                    int bit1 = r & 255;
                    int bit2 = r >> 8 & 255;
                    int bit3 = r >> 16 & 255;
                    colorfont = (bit1) << 16 | bit2 << 8 | bit3;
                }
                int colorBorder = -1;
                if (borderColor != null)
                {
                    // Same conversion for the border colour.
                    System.Windows.Media.Color color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(borderColor.ToString());
                    System.Drawing.Color sysColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

                    int r = sysColor.ToArgb();
                    int bit1 = r & 255;
                    int bit2 = r >> 8 & 255;
                    int bit3 = r >> 16 & 255;
                    colorBorder = (bit1) << 16 | bit2 << 8 | bit3;
                }
                int colorBkground = -1;
                if (bkgroundColor != null)
                {
                    // Same conversion for the background colour.
                    System.Windows.Media.Color color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bkgroundColor.ToString());
                    System.Drawing.Color sysColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

                    int r = sysColor.ToArgb();
                    int bit1 = r & 255;
                    int bit2 = r >> 8 & 255;
                    int bit3 = r >> 16 & 255;
                    colorBkground = (bit1 << 16) | bit2 << 8 | bit3;
                }
                // The box record goes before the frame record, the same order AddPicture uses.
                createAnnotation(phandle, texttype, page, tmpRc1_bytes, tmpRc_bytes, fontname, fontSize, colorfont, bShowBorder, colorBorder, colorBkground);
                result = Result.Success;
            }
            catch (Exception x)
            {
                throw x;
            }
            return result;
        }
    }
}
