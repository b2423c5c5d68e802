/*
 * Converts Word documents into page sizes, document facts, image files or in-memory bitmaps by
 * driving Word through COM automation. Each Word-facing call starts its own Word instance and
 * opens the source read-only. It exports all or some pages to temporary PDF files, then quits Word
 * in a finally block. The image methods render those PDFs, either through native functions fetched
 * from _dll or through the ConvertAllPDFtoImages/ConvertPDFtoImage style helpers. They report each
 * page through InterFace progress events and finish with exactly one completed event. Cancellation
 * through param.Token is checked before any work and between pages, and ink (ISF) files can also
 * be stamped onto a document's pages as pictures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Reflection;
using Microsoft.Office.Interop.Word;
using Range = Microsoft.Office.Interop.Word.Range;
using System.Windows.Media.Imaging;
using System.IO;

namespace LorvoLor
{
    /// <summary>
    /// Word-specific overrides of the DocConvertMgr operations. The class holds no fields, so every
    /// method creates, uses and tears down its own Word application and shares nothing with other
    /// calls.
    /// </summary>
    class ConvertWord : DocConvertMgr
    {
        public ConvertWord()
        {
        }

        /// <summary>
        /// Appends to sizes the pixel size at dpi of each 1-based page number in pages, in the same
        /// order, after whatever the list already holds. Any page outside 1..page count throws
        /// ShPageNumberOutOfRangeException out of the method. It returns ReferenceProtected when
        /// the document cannot be opened and Success otherwise; any exception after opening is
        /// rethrown.
        /// </summary>
        public override Result GetPageSize(string src, List<Int32> pages, ref List<Size> sizes, int dpi = 200, PasswordParam passParam = null)
        {
            Result ret = Result.Error;
            // A fresh Word instance is started per call; the finally block quits it on every path,
            // so no instance outlives the call.
            Microsoft.Office.Interop.Word._Application oWord = new Microsoft.Office.Interop.Word.Application();
            Microsoft.Office.Interop.Word._Document wordDocument = null;
            // Missing.Value stands for each optional COM argument that is left to Word's default.
            object oMissing = Missing.Value;

            try
            {
                string password = "";
                bool showDailog = false;
                if (passParam != null)
                {
                    password = passParam.ReferencePassword;
                    showDailog = passParam.ShowPasswordDialog;
                }
                // With no password from the caller, a random string of length passwordlen is sent
                // instead. An unprotected file opens regardless, while a protected one fails to
                // open, which leaves wordDocument null so the catch reports ReferenceProtected.
                if (string.IsNullOrEmpty(password))
                {
                    password = GetRandomString(passwordlen);
                }

                // When the caller asks for the password dialog, the password is cleared even if
                // one was supplied, so Word receives an empty password rather than the given or
                // random one.
                if (showDailog)
                {
                    password = "";
                }

                // Documents is the collection the file is opened into; the same pattern is used by
                // every Word method below.
                Documents wordDocuments = oWord.Documents;

                // The file is opened read-only, with no conversion prompt and without being added
                // to the recent files list.
                object oPath = src;
                object oConfirmConversion = false;
                object oReadOnly = true;
                object oAddToRecentFiles = false;
                object oPasswordDocument = password;
                object oPasswordTemplate = "";
                object oRevert = false;
                object oWritePasswordDocument = "";
                object oWritePasswordTemplate = Missing.Value;
                object oFormat = Missing.Value;
                object oEncoding = Missing.Value;
                object oVisible = Missing.Value;
                object oOpenAndRepair = Missing.Value;
                object oDocumentDirection = Missing.Value;
                object oNoEncodingDialog = Missing.Value;

                // OpenNoRepairDialog opens the file without Word's repair dialog; if it throws,
                // wordDocument stays null, which is how the catch tells an open failure from a
                // later one.
                wordDocument = wordDocuments.OpenNoRepairDialog(ref oPath,
                    ref oConfirmConversion, ref oReadOnly, ref oAddToRecentFiles,
                    ref oPasswordDocument, ref oPasswordTemplate, ref oRevert, ref oWritePasswordDocument, ref oWritePasswordTemplate,
                    ref oFormat, ref oEncoding, ref oVisible, ref oOpenAndRepair, ref oDocumentDirection, ref oNoEncodingDialog);

                // If the open returns null, ret stays at Error and nothing is measured.
                if (wordDocument != null)
                {
                    // Print layout is set before any page navigation or page counting, so the GoTo
                    // and page statistic below work on paginated pages.
                    wordDocument.ActiveWindow.View.Type = WdViewType.wdPrintView;
                    object oPage = WdGoToItem.wdGoToPage;
                    object oWhich = WdGoToDirection.wdGoToFirst;
                    object oPageNumber = 1;//first page;
                    // The selection starts on page 1; wordRange is replaced for every requested
                    // page inside the loop.
                    Range wordRange = oWord.Selection.GoTo(ref oPage, ref oWhich, ref oPageNumber, ref oMissing);
                    WdStatistic oStatistic = WdStatistic.wdStatisticPages;
                    // nPageCount is the upper bound that every requested page number is checked
                    // against.
                    Int32 nPageCount = wordDocument.ComputeStatistics(oStatistic, ref oMissing);

                    // The loop counts from 1 but reads pages[i - 1], so sizes gets entries in the
                    // same order as pages; an empty pages list gives Success with nothing added.
                    for (int i = 1; i <= pages.Count; i++)
                    {
                        Int32 nPageNum = pages[i - 1];
                        // Example: with 5 pages, a request for page 0 or 6 throws here. Because
                        // the document is already open, the catch rethrows it rather than turning
                        // it into a Result.
                        if (nPageNum < 1 || nPageNum > nPageCount)
                        {
                            throw new ShPageNumberOutOfRangeException();
                        }
                        oPageNumber = nPageNum;
                        wordRange = oWord.Selection.GoTo(ref oPage, ref oWhich, ref oPageNumber, ref oMissing);
                        // Word gives page width and height in points (1/72 inch) from the
                        // PageSetup of the selected range, which is why 72 is passed as the source
                        // resolution below.
                        double width = wordRange.PageSetup.PageWidth;
                        double height = wordRange.PageSetup.PageHeight;
                        // The casts truncate, so 595.3 by 841.9 points becomes 595 by 841 before
                        // rescaling.
                        System.Drawing.Size size = new System.Drawing.Size((int)width, (int)height);
                        System.Drawing.Size newsize = GetSizeInNewDPI(size, 72, dpi);
                        // Sizes are added in request order, so a caller pairs sizes[k] with
                        // pages[k] only if the list was empty beforehand.
                        sizes.Add(newsize);
                    }
                    ret = Result.Success;
                }
            }
            catch (Exception ex)
            {
                ret = Result.Error;
                // A failure before the document exists is treated as a protected or unopenable
                // file and reported as ReferenceProtected. Any failure after opening, including an
                // out-of-range page, is rethrown once the finally block has closed Word.
                if (wordDocument == null)
                {
                    ret = Result.ReferenceProtected;
                }
                else
                {
                    throw ex;
                }
            }
            finally
            {
                if (wordDocument != null)
                {
                    // The document is closed without saving changes before Word quits, so the
                    // document is released while its application is still running.
                    wordDocument.Close(false, ref oMissing, ref oMissing);
                    wordDocument = null;
                }

                if (oWord != null)
                {
                    oWord.Quit(ref oMissing, ref oMissing, ref oMissing);
                    oWord = null;
                }
                // Two collect-and-finalize passes release the runtime wrappers around the Word COM
                // objects created above. The second pass picks up objects whose finalizers ran in
                // the first.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return ret;
        }

        /// <summary>
        /// Opens the document as GetPageSize does and writes into info the first page's size at
        /// dpi, the page count, whether opening needs a password and whether saving is
        /// write-reserved. Unlike GetPageSize it never throws: a failure before opening gives
        /// ReferenceProtected, a later one gives Error, and any fields already written to info stay
        /// written.
        /// </summary>
        public override Result GetDocumentInfo(string src, DocumentInfo info, int dpi = 200, PasswordParam passParam = null)
        {
            Result ret = Result.Error;
            Microsoft.Office.Interop.Word._Application oWord = new Microsoft.Office.Interop.Word.Application();
            Microsoft.Office.Interop.Word._Document wordDocument = null;
            object oMissing = Missing.Value;

            try
            {
                string password = "";
                bool showDailog = false;
                if (passParam != null)
                {
                    password = passParam.ReferencePassword;
                    showDailog = passParam.ShowPasswordDialog;
                }
                if (string.IsNullOrEmpty(password))
                {
                    // Same password rule as GetPageSize: the caller's password, else a random one,
                    // and an empty one when the dialog is requested.
                    password = GetRandomString(passwordlen);
                }

                if (showDailog)
                {
                    password = "";
                }

                Documents wordDocuments = oWord.Documents;

                object oPath = src;
                object oConfirmConversion = false;
                object oReadOnly = true;
                object oAddToRecentFiles = false;
                object oPasswordDocument = password;
                object oPasswordTemplate = "";
                object oRevert = false;
                object oWritePasswordDocument = Missing.Value;
                object oWritePasswordTemplate = Missing.Value;
                object oFormat = Missing.Value;
                object oEncoding = Missing.Value;
                object oVisible = Missing.Value;
                object oOpenAndRepair = Missing.Value;
                object oDocumentDirection = Missing.Value;
                object oNoEncodingDialog = Missing.Value;

                wordDocument = wordDocuments.OpenNoRepairDialog(ref oPath,
                    ref oConfirmConversion, ref oReadOnly, ref oAddToRecentFiles,
                    ref oPasswordDocument, ref oPasswordTemplate, ref oRevert, ref oWritePasswordDocument, ref oWritePasswordTemplate,
                    ref oFormat, ref oEncoding, ref oVisible, ref oOpenAndRepair, ref oDocumentDirection, ref oNoEncodingDialog);

                if (wordDocument != null)
                {
                    // Print layout is set before reaching page 1 and counting pages, matching
                    // GetPageSize.
                    wordDocument.ActiveWindow.View.Type = WdViewType.wdPrintView;
                    object oPage = WdGoToItem.wdGoToPage;
                    object oWhich = WdGoToDirection.wdGoToFirst;
                    object oPageNumber = 1;//first page;
                    // Only page 1 is measured, so info.TopPageSize always describes the first
                    // page.
                    Range wordRange = oWord.Selection.GoTo(ref oPage, ref oWhich, ref oPageNumber, ref oMissing);
                    double width = wordRange.PageSetup.PageWidth;
                    double height = wordRange.PageSetup.PageHeight;
                    // The size is truncated to whole points and then scaled from 72 per inch to
                    // dpi; for example, a 612 by 792 point page goes in as 612 by 792.
                    System.Drawing.Size size = new System.Drawing.Size((int)width, (int)height);
                    System.Drawing.Size newsize = GetSizeInNewDPI(size, 72, dpi);
                    info.TopPageSize = newsize;

                    WdStatistic oStatistic = WdStatistic.wdStatisticPages;
                    // The page count comes from Word's page statistic of the open document, not
                    // from any exported PDF.
                    info.PageCount = wordDocument.ComputeStatistics(oStatistic, ref oMissing);
                    // HasPassword tells whether a password is needed to open the file and
                    // WriteReserved whether one is needed to save it; these fill the reference and
                    // edit protection flags.
                    info.IsReferenceProtected = wordDocument.HasPassword;

                    info.IsEditProtected = wordDocument.WriteReserved;
                    ret = Result.Success;
                }
            }
            catch (Exception)
            {
                // Every exception is swallowed here, so the caller only ever sees the Result.
                ret = Result.Error;
                if (wordDocument == null)
                {
                    ret = Result.ReferenceProtected;
                }
            }
            finally
            {
                if (wordDocument != null)
                {
                    wordDocument.Close(false, ref oMissing, ref oMissing);
                    wordDocument = null;
                }

                if (oWord != null)
                {
                    oWord.Quit(ref oMissing, ref oMissing, ref oMissing);
                    oWord = null;
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return ret;
        }

        /// <summary>
        /// Exports the whole Word document to the PDF path dstpdf and passes Word's page count back
        /// through totalPageCount; callers treat a count of zero as failure. It returns
        /// ReferenceProtected if the document cannot be opened, Error on any other exception, and
        /// never throws.
        /// </summary>
        private Result SaveAllPageToPDF(string src, string dstpdf, CreateImageParam param, ref int totalPageCount)
        {
            Result ret = Result.Error;
            Microsoft.Office.Interop.Word._Application oWord = new Microsoft.Office.Interop.Word.Application();
            Microsoft.Office.Interop.Word._Document wordDocument = null;
            // Word is kept hidden during the export.
            oWord.Visible = false;
            object oMissing = Missing.Value;
            // Export settings: PDF, not opened afterwards, optimized for print, document content
            // only with document properties, IRM and Word bookmarks, structure tags kept,
            // unembeddable fonts drawn as bitmaps, and no PDF/A-1 (ISO 19005-1) output.
            WdExportFormat target = WdExportFormat.wdExportFormatPDF;
            bool bOpenAfterExport = false;
            WdExportOptimizeFor optimizeFor = WdExportOptimizeFor.wdExportOptimizeForPrint;
            WdExportItem item = WdExportItem.wdExportDocumentContent;
            bool includeDocProps = true;
            bool keepIRM = true;
            WdExportCreateBookmarks createBookmarks = WdExportCreateBookmarks.wdExportCreateWordBookmarks;
            bool docStructureTags = true;
            bool bitmapMissingFonts = true;
            bool useISO19005_1 = false;
            try
            {
                string password = "";
                bool showDailog = false;
                // The password comes from param.PassParam with the same rule as GetPageSize, so
                // param itself must not be null.
                if (param.PassParam != null)
                {
                    password = param.PassParam.ReferencePassword;
                    showDailog = param.PassParam.ShowPasswordDialog;
                }
                if (string.IsNullOrEmpty(password))
                {
                    password = GetRandomString(passwordlen);
                }

                if (showDailog)
                {
                    password = "";
                }

                Documents wordDocuments = oWord.Documents;

                object oPath = src;
                object oConfirmConversion = false;
                object oReadOnly = true;
                object oAddToRecentFiles = false;
                object oPasswordDocument = password;
                object oPasswordTemplate = "";
                object oRevert = false;
                object oWritePasswordDocument = Missing.Value;
                object oWritePasswordTemplate = Missing.Value;
                object oFormat = Missing.Value;
                object oEncoding = Missing.Value;
                object oVisible = Missing.Value;
                object oOpenAndRepair = Missing.Value;
                object oDocumentDirection = Missing.Value;
                object oNoEncodingDialog = Missing.Value;

                wordDocument = wordDocuments.OpenNoRepairDialog(ref oPath,
                    ref oConfirmConversion, ref oReadOnly, ref oAddToRecentFiles,
                    ref oPasswordDocument, ref oPasswordTemplate, ref oRevert, ref oWritePasswordDocument, ref oWritePasswordTemplate,
                    ref oFormat, ref oEncoding, ref oVisible, ref oOpenAndRepair, ref oDocumentDirection, ref oNoEncodingDialog);

                if (wordDocument != null)
                {
                    WdStatistic statistic = WdStatistic.wdStatisticPages;
                    wordDocument.ActiveWindow.View.Type = WdViewType.wdPrintView;
                    object page = WdGoToItem.wdGoToPage;
                    object which = WdGoToDirection.wdGoToFirst;
                    object pageNumber = 1;//first page; 
                    // The selection is moved to page 1 before counting pages, as in the other
                    // methods; t_range itself is not read afterwards.
                    Range t_range = oWord.Selection.GoTo(ref page, ref which, ref pageNumber, ref oMissing);
                    // The count reaches the caller's totalPageCount before the export runs, so it
                    // is already set even if the export then throws.
                    totalPageCount = wordDocument.ComputeStatistics(statistic, ref oMissing);
                    Int32 pageFrom = 1;
                    Int32 pageTo = totalPageCount;
                    // With wdExportAllDocument Word exports every page; the From and To values
                    // 1..count are passed along but do not choose the pages.
                    WdExportRange range1 = WdExportRange.wdExportAllDocument;
                    wordDocument.ExportAsFixedFormat(dstpdf, target, bOpenAfterExport,
                           optimizeFor, range1, pageFrom, pageTo, item, includeDocProps,
                           keepIRM, createBookmarks, docStructureTags, bitmapMissingFonts, useISO19005_1, ref oMissing);
                    ret = Result.Success;
                }
            }
            catch
            {
                // Any exception becomes a Result; a null document means the open failed and is
                // reported as ReferenceProtected.
                ret = Result.Error;
                if (wordDocument == null)
                {
                    ret = Result.ReferenceProtected;
                }
            }
            finally
            {
                if (wordDocument != null)
                {
                    wordDocument.Close(false, ref oMissing, ref oMissing);
                    wordDocument = null;
                }

                if (oWord != null)
                {
                    oWord.Quit(ref oMissing, ref oMissing, ref oMissing);
                    oWord = null;
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return ret;
        }

        /// <summary>
        /// Opens the source and, using the PageRange that GetPageRange picks for pages and the page
        /// count, exports the whole document, one continuous span, or each requested page
        /// separately to new temporary PDF files. Their paths are appended to listdstpdf in export
        /// order. range and totalPageCount are written back for the caller, which uses them to
        /// choose how the PDFs are rendered. ShPageNumberOutOfRangeException is passed up; other
        /// failures become Error, or ReferenceProtected when the open failed.
        /// </summary>
        private Result SavePagesToPDF(string src, List<Int32> pages, ref List<string> listdstpdf, ref PageRange range, CreateImageParam param, ref Int32 totalPageCount)
        {
            Result ret = Result.Error;
            Microsoft.Office.Interop.Word._Application oWord = new Microsoft.Office.Interop.Word.Application();
            Microsoft.Office.Interop.Word._Document wordDocument = null;
            oWord.Visible = false;
            object oMissing = Missing.Value;
            WdExportFormat target = WdExportFormat.wdExportFormatPDF;
            bool bOpenAfterExport = false;
            WdExportOptimizeFor optimizeFor = WdExportOptimizeFor.wdExportOptimizeForPrint;
            WdExportItem item = WdExportItem.wdExportDocumentContent;
            bool includeDocProps = true;
            bool keepIRM = true;
            WdExportCreateBookmarks createBookmarks = WdExportCreateBookmarks.wdExportCreateWordBookmarks;
            bool docStructureTags = true;
            bool bitmapMissingFonts = true;
            bool useISO19005_1 = false;
            try
            {
                string password = "";
                bool showDailog = false;
                if (param.PassParam != null)
                {
                    password = param.PassParam.ReferencePassword;
                    showDailog = param.PassParam.ShowPasswordDialog;
                }
                // Same password rule as SaveAllPageToPDF, read from param.PassParam.
                if (string.IsNullOrEmpty(password))
                {
                    password = GetRandomString(passwordlen);
                }
                
                if (showDailog)
                {
                    password = "";
                }

                Documents wordDocuments = oWord.Documents;

                object oPath = src;
                object oConfirmConversion = false;
                object oReadOnly = true;
                object oAddToRecentFiles = false;
                object oPasswordDocument = password;
                object oPasswordTemplate = "";
                object oRevert = false;
                object oWritePasswordDocument = Missing.Value;
                object oWritePasswordTemplate = Missing.Value;
                object oFormat = Missing.Value;
                object oEncoding = Missing.Value;
                object oVisible = Missing.Value;
                object oOpenAndRepair = Missing.Value;
                object oDocumentDirection = Missing.Value;
                object oNoEncodingDialog = Missing.Value;

                wordDocument = wordDocuments.OpenNoRepairDialog(ref oPath,
                    ref oConfirmConversion, ref oReadOnly, ref oAddToRecentFiles,
                    ref oPasswordDocument, ref oPasswordTemplate, ref oRevert, ref oWritePasswordDocument, ref oWritePasswordTemplate,
                    ref oFormat, ref oEncoding, ref oVisible, ref oOpenAndRepair, ref oDocumentDirection, ref oNoEncodingDialog);

                if (wordDocument != null)
                {
                    WdStatistic statistic = WdStatistic.wdStatisticPages;
                    wordDocument.ActiveWindow.View.Type = WdViewType.wdPrintView;
                    object page = WdGoToItem.wdGoToPage;
                    object which = WdGoToDirection.wdGoToFirst;
                    object pageNumber = 1;//first page; 
                    Range t_range = oWord.Selection.GoTo(ref page, ref which, ref pageNumber, ref oMissing);
                    // totalPageCount is written back before GetPageRange runs, so the caller keeps
                    // the count even if range selection throws.
                    totalPageCount = wordDocument.ComputeStatistics(statistic, ref oMissing);
                    // range fixes the layout of listdstpdf that callers rely on: one file for All
                    // and FROMTO, and one file per entry of pages otherwise.
                    range = GetPageRange(pages, totalPageCount);
                    if (range == PageRange.PAGERANGE_All)
                    {
                        Int32 pageFrom = 1;
                        Int32 pageTo = totalPageCount;
                        WdExportRange range1 = WdExportRange.wdExportAllDocument;
                        // Each temp PDF gets a new name with the word_ prefix and .pdf extension
                        // from GetTempFileName; with the whole document exported, listdstpdf[0] is
                        // the only entry.
                        string tmpfilepdf = DocConvertMgr.GetTempFileName("word_", ".pdf");
                        listdstpdf.Add(tmpfilepdf);
                        wordDocument.ExportAsFixedFormat(tmpfilepdf, target, bOpenAfterExport,
                               optimizeFor, range1, pageFrom, pageTo, item, includeDocProps,
                               keepIRM, createBookmarks, docStructureTags, bitmapMissingFonts, useISO19005_1, ref oMissing);
                    }
                    else if (range == PageRange.PAGERANGE_FROMTO)
                    {
                        // Only the first and last entries are read as the span, so pages {3,4,5}
                        // export pages 3 to 5 into one PDF; the entries in between are not looked
                        // at.
                        Int32 pageFrom = pages[0];
                        Int32 pageTo = pages[pages.Count - 1];
                        WdExportRange range1 = WdExportRange.wdExportFromTo;
                        string tmpfilepdf = DocConvertMgr.GetTempFileName("word_", ".pdf");
                        listdstpdf.Add(tmpfilepdf);
                        wordDocument.ExportAsFixedFormat(tmpfilepdf, target, bOpenAfterExport,
                               optimizeFor, range1, pageFrom, pageTo, item, includeDocProps,
                               keepIRM, createBookmarks, docStructureTags, bitmapMissingFonts, useISO19005_1, ref oMissing);
                    }
                    else
                    {
                        // One single-page PDF is made per requested page. For pages {2,7} the list
                        // gets two files, file 0 holding page 2 and file 1 holding page 7, so the
                        // index in listdstpdf matches the index in pages.
                        for (int i = 0; i < pages.Count; i++)
                        {
                            Int32 pageFrom = pages[i];
                            Int32 pageTo = pages[i];
                            WdExportRange range1 = WdExportRange.wdExportFromTo;
                            string tmpfilepdf = DocConvertMgr.GetTempFileName("word_", ".pdf");
                            listdstpdf.Add(tmpfilepdf);
                            wordDocument.ExportAsFixedFormat(tmpfilepdf, target, bOpenAfterExport,
                                   optimizeFor, range1, pageFrom, pageTo, item, includeDocProps,
                                   keepIRM, createBookmarks, docStructureTags, bitmapMissingFonts, useISO19005_1, ref oMissing);
                        }
                    }
                    ret = Result.Success;
                }
            }
            catch (ShPageNumberOutOfRangeException ex)
            {
                throw ex;
            }
            catch (Exception)
            {
                // Any other exception is turned into Error, or into ReferenceProtected if the
                // document never opened; the temp paths already added stay in listdstpdf.
                ret = Result.Error;
                if (wordDocument == null)
                {
                    ret = Result.ReferenceProtected;
                }
            }
            finally
            {
                if (wordDocument != null)
                {
                    wordDocument.Close(false, ref oMissing, ref oMissing);
                    wordDocument = null;
                }

                if (oWord != null)
                {
                    oWord.Quit(ref oMissing, ref oMissing, ref oMissing);
                    oWord = null;
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return ret;
        }

        /// <summary>
        /// Synchronously writes image files for the listed pages into outRootFolder, named from
        /// fileFirstString. It first checks for cancellation, then exports temp PDFs through
        /// SavePagesToPDF, then renders them the way the returned range requires. Every exit raises
        /// DoPageFilesCompleted exactly once with e, and the returned value always equals
        /// e.CompleteResult.
        /// </summary>
        public override Result CreatePageFiles(string src, List<Int32> pages, string outRootFolder, string fileFirstString, CreateImageParam param)
        {
            // e starts as Error and changes only to Cancel, to Success when every requested page
            // has been counted complete, or to the export's failure result.
            CreatePageFilesCompletedEventArgs e = new CreatePageFilesCompletedEventArgs();
            e.CompleteResult = Result.Error;
            e.Source = src;
            e.Pages = pages;
            e.OutRootFolder = outRootFolder;
            e.Tag = param.Tag;

            // A cancellation seen before any Word work reports Cancel at once, and no temp files
            // are made.
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, e);
                return Result.Cancel;
            }

            List<string> listDstPdf = new List<string>();
            PageRange range = PageRange.PAGERANGE_All;
            Int32 totalCount = 0;
            Result rr = Result.Error;
            try
            {
                // Exceptions from the export, including a page-out-of-range error, are stored on e
                // instead of escaping the method.
                rr = SavePagesToPDF(src, pages, ref listDstPdf, ref range, param, ref totalCount);
            }
            catch (Exception ex)
            {
                e.Exception = ex;
                rr = Result.Error;
            }

            // A zero page count also stops here; in that case e.CompleteResult takes whatever rr
            // holds.
            if (rr == Result.Error || rr == Result.ReferenceProtected || totalCount == 0)
            {
                e.CompleteResult = rr;
                InterFace.DoPageFilesCompleted(this, e);
                return rr;
            }

            // Progress is measured against the number of requested pages, not the document's page
            // count.
            Int32 requestPageCount = pages.Count;
            CreatePageFilesProgressChangedEventArgs completedEvent = new CreatePageFilesProgressChangedEventArgs();
            completedEvent.RequestPageCount = requestPageCount;
            completedEvent.Source = src;
            completedEvent.Tag = param.Tag;

            // startindex is the zero-based position of the temp PDF's first page within the
            // document: 0 for the whole-document PDF, and pages[0] - 1 for a span, so a span
            // starting at page 3 gives 2. It is handed to ConvertAllPDFtoImages along with the
            // pages list.
            Int32 startindex = 1;
            switch (range)
            {
                case PageRange.PAGERANGE_All:
                    {
                        startindex = 0;
                        // With the whole document exported there is a single temp PDF, always at
                        // index 0.
                        string filepath = listDstPdf[0];
                        try
                        {
                            // The helper's Result is kept in rr, but the final outcome is decided
                            // from completedEvent.CompletedPageCount below; an exception it left
                            // on completedEvent is copied to e.
                            rr = ConvertAllPDFtoImages(filepath, completedEvent, pages, startindex, outRootFolder, fileFirstString, totalCount, param);
                            if (completedEvent.Exception != null)
                            {
                                e.Exception = completedEvent.Exception;
                            }
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }
                        // Cancellation is checked only after the helper returns, and a Cancel set
                        // here is still replaced by Success below if every requested page was
                        // counted.
                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_FROMTO:
                    {
                        // For pages {3,4,5}, startindex is 2 and the single span PDF holds
                        // document pages 3 to 5.
                        startindex = pages[0] - 1;
                        string filepath = listDstPdf[0];
                        try
                        {
                            rr = ConvertAllPDFtoImages(filepath, completedEvent, pages, startindex, outRootFolder, fileFirstString, totalCount, param);
                            if (completedEvent.Exception != null)
                            {
                                e.Exception = completedEvent.Exception;
                            }
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }

                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_SINGLE:
                    {
                        // The per-page PDFs are walked in step with pages, since file i holds page
                        // pages[i].
                        for (int i = 0; i < listDstPdf.Count; i++)
                        {
                            string tmpfile = listDstPdf[i];
                            Int32 pageNum = pages[i];
                            // A page outside 1..totalCount stops the loop after a progress event
                            // that carries the exception; images already written for earlier pages
                            // remain.
                            if (pageNum < 1 || pageNum > totalCount)
                            {
                                completedEvent.Exception = new ShPageNumberOutOfRangeException();
                                e.Exception = completedEvent.Exception;
                                InterFace.DoPageFilesChanged(this, completedEvent);
                                break;
                            }
                            // The page is counted as completed before it is converted, so in this
                            // branch CompletedPageCount reaches pages.Count once every file has
                            // been attempted.
                            completedEvent.CompletedPageCount = i + 1;
                            completedEvent.PageNum = pageNum;
                            try
                            {
                                // ConvertPDFtoImage is given the one-page PDF for this entry and
                                // the document page number. An exception from it is reported
                                // through a progress event and on e, and the loop goes on to the
                                // next page.
                                rr = ConvertPDFtoImage(tmpfile, completedEvent, pageNum, outRootFolder, fileFirstString, param);
                            }
                            catch(Exception ex)
                            {
                                completedEvent.Exception = ex;
                                InterFace.DoPageFilesChanged(this, completedEvent);
                                e.Exception = ex;
                            }

                            // Cancellation is only noticed between pages, so the page in progress
                            // always finishes.
                            if (param.Token.IsCancellationRequested)
                            {
                                e.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                    break;
                // Any other range value converts nothing.
                default:
                    {
                    }
                    break;
            }

            e.RequestPageCount = requestPageCount;
            // Success needs the completed count to equal the requested count: 3 of 3 gives
            // Success, while 2 of 3 leaves Error or the Cancel set above.
            if (completedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }

            InterFace.DoPageFilesCompleted(this, e);
            return e.CompleteResult;
        }

        /// <summary>
        /// Writes one image file per page of the whole document. The document is exported to a
        /// single temp PDF and opened through the native PDFOpen function. Each page is rendered
        /// with GetPdfPagetoBitmapData and resized and saved by ResizeImage. The PDF handle is then
        /// closed and the temp file deleted, with a progress event after every page and a completed
        /// event on every exit.
        /// </summary>
        public override Result CreateAllPageFiles(string src, string outRootFolder, string fileFirstString, CreateImageParam param)
        {
            CreatePageFilesCompletedEventArgs e = new CreatePageFilesCompletedEventArgs();
            e.CompleteResult = Result.Error;
            e.Source = src;
            e.Pages = null;
            e.OutRootFolder = outRootFolder;
            e.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, e);
                return Result.Cancel;
            }

            // The temp PDF path is chosen here and SaveAllPageToPDF writes the export to it.
            var tmpfilepdf = GetTempFileName("word_", ".pdf");
            Int32 totalCount = 0;
            Result rr = Result.Error;
            try
            {
                // Any exception from the export is folded into Error, and in this method no
                // exception is attached to e.
                rr = SaveAllPageToPDF(src, tmpfilepdf, param, ref totalCount);
            }
            catch
            {
                rr = Result.Error;
            }

            if (rr == Result.Error || rr == Result.ReferenceProtected || totalCount == 0)
            {
                e.CompleteResult = rr;
                InterFace.DoPageFilesCompleted(this, e);
                return rr;
            }

            #region Convert PDF to image
            //convert TMPPDF to image,then delete TMPPDF
            string password = "";
            // The native open function is looked up in _dll by name and called with the temp path
            // and an empty password, both as UTF-16 bytes; any return other than -1 or -2 is used
            // as the handle for every later native call.
            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] unistr_source = Encoding.Unicode.GetBytes(tmpfilepdf);
            byte[] unistr_password = Encoding.Unicode.GetBytes(password);
            int nRet = open(unistr_source, unistr_password, null, true);
            // Both early exits delete the temp PDF before raising the completed event.
            if (nRet == -2)//bad password
            {
                DeleteTempPdf(tmpfilepdf);
                e.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageFilesCompleted(this, e);
                return Result.ReferenceProtected;
            }
            // e.CompleteResult is still Error here from initialization, which matches the returned
            // value.
            if (nRet == -1) //not a pdf file
            {
                DeleteTempPdf(tmpfilepdf);
                InterFace.DoPageFilesCompleted(this, e);
                return Result.Error;
            }
            int nAppID = nRet;

            // An OutSize of -1 by -1 asks for automatic sizing from the first PDF page: its size
            // in points is scaled to param.Dpi, with 200 used when Dpi is zero or less. This
            // writes Dpi and OutSize back into the caller's param.
            if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
            {
                //ChangeScaleInPDF:{Auto}
                double firstWidth = 0;
                double firstHeight = 0;
                nsGetPageSize firstPageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                nRet = firstPageSize(nAppID, 1, ref firstWidth, ref firstHeight);
                // A failed size read closes the PDF handle and deletes the temp file before
                // reporting Error.
                if (nRet != 0)
                {
                    ClosePdfAndDelete(nAppID, tmpfilepdf);
                    e.CompleteResult = Result.Error;
                    InterFace.DoPageFilesCompleted(this, e);
                    return Result.Error;
                }

                //{original size (Points is 1/72 of an inch)
                Size srcSize = new Size((Int32)firstWidth, (Int32)firstHeight);
                // The caller's original Dpi is kept so that CaculateNewWidthHeight runs only when
                // no positive dpi was given, after OutSize has been set from the default 200.
                Int32 tmpdpi = param.Dpi;
                if (param.Dpi <= 0)
                {
                    param.Dpi = 200;
                }
                param.OutSize = GetSizeInNewDPI(srcSize, (Int32)72, param.Dpi);
                if (tmpdpi <= 0)
                {
                    InterFace.CaculateNewWidthHeight(param);
                }
            }

            // The page count is taken from the PDF itself and replaces the Word count; every page
            // is requested.
            totalCount = GetTotalPageCount(nAppID);
            Int32 requestPageCount = totalCount;

            CreatePageFilesProgressChangedEventArgs completedEvent = new CreatePageFilesProgressChangedEventArgs();
            completedEvent.RequestPageCount = requestPageCount;
            completedEvent.Source = src;
            completedEvent.Tag = param.Tag;
            // Pages are numbered from 1 both for the native renderer and for the output names.
            for (int i = 1; i <= totalCount; i++)
            {
                Int32 num = i;
                // The name is folder, prefix, five-digit page number and the extension from
                // param.Format, so folder out, prefix pg, page 7 and format png give
                // out\pg00007.png; page numbers above 99999 simply grow wider.
                string dstfile = string.Format("{0}\\{1}{2:D5}.{3}", outRootFolder, fileFirstString, num, param.Format);

                completedEvent.Destination = dstfile;
                completedEvent.PageNum = num; //pagenum
                // ProgressResult is reset to Error for each page and becomes the ResizeImage
                // result only when rendering succeeds, so a page that fails to render is still
                // reported, with Error.
                completedEvent.ProgressResult = Result.Error;  //only pagenum is completed

                BitmapImage oImage = new BitmapImage();
                // oImage is passed by ref and may be replaced by the renderer; its StreamSource is
                // disposed only after ResizeImage has written the file.
                if (GetPdfPagetoBitmapData(nAppID, num, param.Dpi, ref oImage))
                {
                    completedEvent.ProgressResult = ResizeImage(oImage, dstfile, param);
                    // CompletedPageCount is set to the page index rather than incremented, so it
                    // equals totalCount only when the last page renders.
                    completedEvent.CompletedPageCount = i;
                    if (oImage != null && oImage.StreamSource != null)
                    {
                        oImage.StreamSource.Dispose();
                    }
                }
                InterFace.DoPageFilesChanged(this, completedEvent);
                // Collecting after each page lets the previous page's bitmap memory be reclaimed
                // before the next render.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (param.Token.IsCancellationRequested)
                {
                    e.CompleteResult = Result.Cancel;
                    break;
                }
            }
            // The native close runs whether the loop finished or was cancelled, and before the
            // temp file is deleted, because the handle still refers to that file.
            Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
            nRet = close(nAppID);

            // A failed deletion is ignored; the images already written are unaffected.
            try
            {
                File.Delete(tmpfilepdf);
            }
            catch { }

            e.RequestPageCount = requestPageCount;
            // The same completion rule as for listed pages, here against every page of the PDF.
            if (completedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }

            InterFace.DoPageFilesCompleted(this, e);
            return e.CompleteResult;
            #endregion 
        }

        #region Hook Methods
        /// <summary>
        /// Same flow and outcome as CreatePageFiles, but nothing is returned: the caller learns the
        /// result only from the DoPageFilesCompleted event, which is raised once on every path.
        /// </summary>
        public override void CreatePageFilesAsync(string src, List<Int32> pages, string outRootFolder, string fileFirstString, CreateImageParam param)
        {
            CreatePageFilesCompletedEventArgs e = new CreatePageFilesCompletedEventArgs();
            e.CompleteResult = Result.Error;
            e.Source = src;
            e.Pages = pages;
            e.OutRootFolder = outRootFolder;
            e.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            List<string> listDstPdf = new List<string>();
            PageRange range = PageRange.PAGERANGE_All;
            Int32 totalCount = 0;
            Result rr = Result.Error;
            try
            {
                // Export failures, including a page-out-of-range error, are kept on e and reported
                // through the completed event instead of being thrown.
                rr = SavePagesToPDF(src, pages, ref listDstPdf, ref range, param, ref totalCount);
            }
            catch (Exception ex)
            {
                e.Exception = ex;
                rr = Result.Error;
            }

            if (rr == Result.Error || rr == Result.ReferenceProtected || totalCount == 0)
            {
                e.CompleteResult = rr;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            Int32 requestPageCount = pages.Count;
            CreatePageFilesProgressChangedEventArgs completedEvent = new CreatePageFilesProgressChangedEventArgs();
            completedEvent.RequestPageCount = requestPageCount;
            completedEvent.Source = src;
            completedEvent.Tag = param.Tag;

            Int32 startindex = 1;
            // The branch taken follows the range chosen in SavePagesToPDF, with the same
            // startindex rule as CreatePageFiles.
            switch (range)
            {
                case PageRange.PAGERANGE_All:
                    {
                        startindex = 0;
                        string filepath = listDstPdf[0];
                        try
                        {
                            rr = ConvertAllPDFtoImages(filepath, completedEvent, pages, startindex, outRootFolder, fileFirstString, totalCount, param);
                            if (completedEvent.Exception != null)
                            {
                                e.Exception = completedEvent.Exception;
                            }
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }
                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_FROMTO:
                    {
                        startindex = pages[0] - 1;
                        string filepath = listDstPdf[0];
                        try
                        {
                            rr = ConvertAllPDFtoImages(filepath, completedEvent, pages, startindex, outRootFolder, fileFirstString, totalCount, param);
                            if (completedEvent.Exception != null)
                            {
                                e.Exception = completedEvent.Exception;
                            }
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }

                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_SINGLE:
                    {
                        for (int i = 0; i < listDstPdf.Count; i++)
                        {
                            string tmpfile = listDstPdf[i];
                            Int32 pageNum = pages[i];
                            // Unlike CreatePageFiles, this out-of-range case puts the exception
                            // only on the progress event, not on e.
                            if (pageNum < 1 || pageNum > totalCount)
                            {
                                completedEvent.Exception = new ShPageNumberOutOfRangeException();
                                InterFace.DoPageFilesChanged(this, completedEvent);
                                break;
                            }
                            completedEvent.CompletedPageCount = i + 1;
                            completedEvent.PageNum = pageNum;
                            try
                            {
                                rr = ConvertPDFtoImage(tmpfile, completedEvent, pageNum, outRootFolder, fileFirstString, param);
                            }
                            catch (Exception ex)
                            {
                                completedEvent.Exception = ex;
                                InterFace.DoPageFilesChanged(this, completedEvent);
                                e.Exception = ex;
                            }

                            if (param.Token.IsCancellationRequested)
                            {
                                e.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                    break;
                default:
                    {
                    }
                    break;
            }

            // With no return value, this completed event is the only place the outcome is
            // reported.
            e.RequestPageCount = requestPageCount;
            if (completedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }

            InterFace.DoPageFilesCompleted(this, e);
        }

        /// <summary>
        /// Void counterpart of CreateAllPageFiles, with the result delivered only through the
        /// completed event. Here the PDF page count is read before the automatic sizing step, and
        /// the not-a-PDF exit sets Error explicitly.
        /// </summary>
        public override void CreateAllPageFilesAsync(string src, string outRootFolder, string fileFirstString, CreateImageParam param)
        {
            CreatePageFilesCompletedEventArgs e = new CreatePageFilesCompletedEventArgs();
            e.CompleteResult = Result.Error;
            e.Source = src;
            e.Pages = null;
            e.OutRootFolder = outRootFolder;
            e.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            var tmpfilepdf = GetTempFileName("word_", ".pdf");
            Int32 totalCount = 0;
            Result rr = Result.Error;
            try
            {
                rr = SaveAllPageToPDF(src, tmpfilepdf, param, ref totalCount);
            }
            catch
            {
                rr = Result.Error;
            }

            if (rr == Result.Error || rr == Result.ReferenceProtected || totalCount == 0)
            {
                e.CompleteResult = rr;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            #region Convert PDF to image
            //convert TMPPDF to image,then delete TMPPDF
            string password = "";
            // The temp PDF is opened through the native function with an empty password, as in
            // CreateAllPageFiles.
            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] unistr_source = Encoding.Unicode.GetBytes(tmpfilepdf);
            byte[] unistr_password = Encoding.Unicode.GetBytes(password);
            int nRet = open(unistr_source, unistr_password, null, true);
            if (nRet == -2)//bad password
            {
                DeleteTempPdf(tmpfilepdf);
                e.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }
            if (nRet == -1) //not a pdf file
            {
                DeleteTempPdf(tmpfilepdf);
                e.CompleteResult = Result.Error;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }
            int nAppID = nRet;

            // Reading the native page count first fixes requestPageCount before the size check,
            // which can still end the run.
            totalCount = GetTotalPageCount(nAppID);
            Int32 requestPageCount = totalCount;

            if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
            {
                //ChangeScaleInPDF:{Auto}
                double firstWidth = 0;
                double firstHeight = 0;
                nsGetPageSize firstPageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                nRet = firstPageSize(nAppID, 1, ref firstWidth, ref firstHeight);
                if (nRet != 0)
                {
                    // The handle is closed and the temp file removed before Error is reported.
                    ClosePdfAndDelete(nAppID, tmpfilepdf);
                    e.CompleteResult = Result.Error;
                    InterFace.DoPageFilesCompleted(this, e);
                    return;
                }

                //{original size (Points is 1/72 of an inch)
                Size srcSize = new Size((Int32)firstWidth, (Int32)firstHeight);
                Int32 tmpdpi = param.Dpi;
                if (param.Dpi <= 0)
                {
                    // The default of 200 also ends up in the caller's param.
                    param.Dpi = 200;
                }
                param.OutSize = GetSizeInNewDPI(srcSize, (Int32)72, param.Dpi);
                if (tmpdpi <= 0)
                {
                    InterFace.CaculateNewWidthHeight(param);
                }
            }

            CreatePageFilesProgressChangedEventArgs completedEvent = new CreatePageFilesProgressChangedEventArgs();
            completedEvent.RequestPageCount = requestPageCount;
            completedEvent.Source = src;
            completedEvent.Tag = param.Tag;
            for (int i = 1; i <= totalCount; i++)
            {
                Int32 num = i;
                // Output files are named as in CreateAllPageFiles, for example pg00012.png for
                // page 12.
                string dstfile = string.Format("{0}\\{1}{2:D5}.{3}", outRootFolder, fileFirstString, num, param.Format);
                completedEvent.Destination = dstfile;
                completedEvent.PageNum = num; //pagenum
                completedEvent.ProgressResult = Result.Error;  //only pagenum is completed

                BitmapImage oImage = new BitmapImage();
                // The page's stream is disposed only after ResizeImage has written the file.
                if (GetPdfPagetoBitmapData(nAppID, num, param.Dpi, ref oImage))
                {
                    completedEvent.ProgressResult = ResizeImage(oImage, dstfile, param);
                    completedEvent.CompletedPageCount = i;

                    if (oImage != null && oImage.StreamSource != null)
                    {
                        oImage.StreamSource.Dispose();
                    }
                }
                // The same event object is reused for every page, so a handler sees its fields
                // change between calls.
                InterFace.DoPageFilesChanged(this, completedEvent);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (param.Token.IsCancellationRequested)
                {
                    e.CompleteResult = Result.Cancel;
                    break;
                }
            }
            // The native handle is released before the temp PDF is deleted.
            Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
            nRet = close(nAppID);

            try
            {
                File.Delete(tmpfilepdf);
            }
            catch { }

            e.RequestPageCount = requestPageCount;
            // Success only when the last page rendered, because CompletedPageCount holds the index
            // of the latest rendered page.
            if (completedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }

            InterFace.DoPageFilesCompleted(this, e);
            #endregion 
        }

        /// <summary>
        /// Like CreatePageFiles, but produces in-memory bitmaps delivered through
        /// DoPageBitmapProgress instead of files, and finishes through DoPageBitmapCompleted. The
        /// return value always equals e.CompleteResult.
        /// </summary>
        public override Result CreatePageBitmaps(string src, List<Int32> pages, CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs e = new CreatePageBitmapsCompletedEventArgs();
            e.Source = src;
            e.CompleteResult = Result.Error;
            e.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, e);
                return Result.Cancel;
            }

            List<string> listDstPdf = new List<string>();
            PageRange range = PageRange.PAGERANGE_All;
            Int32 totalCount = 0;
            Result rr = Result.Error;
            try
            {
                rr = SavePagesToPDF(src, pages, ref listDstPdf, ref range, param, ref totalCount);
            }
            catch (Exception ex)
            {
                e.Exception = ex;
                rr = Result.Error;
            }

            // A failed or protected export, or a zero page count, ends the run here with one
            // completed event.
            if (rr == Result.Error || rr == Result.ReferenceProtected || totalCount == 0)
            {
                e.CompleteResult = rr;
                InterFace.DoPageBitmapCompleted(this, e);
                return rr;
            }

            // Progress is counted against the requested pages.
            Int32 requestPageCount = pages.Count;
            CreatePageBitmapsProgressChangedEventArgs completedEvent = new CreatePageBitmapsProgressChangedEventArgs();
            completedEvent.RequestPageCount = requestPageCount;
            completedEvent.Source = src;
            completedEvent.Tag = param.Tag;

            Int32 startindex = 1;
            switch (range)
            {
                case PageRange.PAGERANGE_All:
                    {
                        startindex = 0;
                        string filepath = listDstPdf[0];
                        try
                        {
                            rr = ConvertAllPDFtoBitmaps(filepath, completedEvent, pages, startindex, totalCount, param);
                            if (completedEvent.Exception != null)
                            {
                                e.Exception = completedEvent.Exception;
                            }
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }
                        // Outside cancellation, the exception reported on e is whatever
                        // completedEvent holds at this point, replacing any exception set above.
                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                        else
                        {
                            e.Exception = completedEvent.Exception;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_FROMTO:
                    {
                        // Span offset as in CreatePageFiles: pages {4,5,6} give startindex 3.
                        startindex = pages[0] - 1;
                        string filepath = listDstPdf[0];
                        try
                        {
                            rr = ConvertAllPDFtoBitmaps(filepath, completedEvent, pages, startindex, totalCount, param);
                            if (completedEvent.Exception != null)
                            {
                                e.Exception = completedEvent.Exception;
                            }
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }
                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                        else
                        {
                            e.Exception = completedEvent.Exception;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_SINGLE:
                    {
                        // File i holds page pages[i], so the two lists are read with the same
                        // index.
                        for (int i = 0; i < listDstPdf.Count; i++)
                        {
                            string tmpfile = listDstPdf[i];
                            Int32 pageNum = pages[i];
                            // A page outside 1..totalCount is reported on both the progress event
                            // and e, and ends the loop.
                            if (pageNum < 1 || pageNum > totalCount)
                            {
                                completedEvent.Exception = new ShPageNumberOutOfRangeException();
                                e.Exception = completedEvent.Exception;
                                InterFace.DoPageBitmapProgress(this, completedEvent);
                                break;
                            }
                            completedEvent.CompletedPageCount = i + 1;
                            completedEvent.PageNum = pageNum;
                            try
                            {
                                // ConvertPDFtoBitmap receives the one-page PDF and the document
                                // page number, together with completedEvent, the same object
                                // reused for every page.
                                rr = ConvertPDFtoBitmap(tmpfile, completedEvent, pageNum, param);
                            }
                            catch (Exception ex)
                            {
                                completedEvent.Exception = ex;
                                InterFace.DoPageBitmapProgress(this, completedEvent);
                                e.Exception = ex;
                            }

                            if (param.Token.IsCancellationRequested)
                            {
                                e.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                    break;
                default:
                    {
                    }
                    break;
            }

            e.RequestPageCount = requestPageCount;
            // Success only when the completed count matches the number of requested pages.
            if (completedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }

            InterFace.DoPageBitmapCompleted(this, e);
            return e.CompleteResult;
        }

        /// <summary>
        /// Bitmap version of CreateAllPageFiles. Each rendered page is resized into a new
        /// BitmapImage and attached to the progress event, and its stream is disposed as soon as
        /// the event handlers return, so handlers must finish with the image during the call.
        /// </summary>
        public override Result CreateAllPageBitmaps(string src, CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs e = new CreatePageBitmapsCompletedEventArgs();
            e.Source = src;
            e.CompleteResult = Result.Error;
            e.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, e);
                return Result.Cancel;
            }

            var tmpfilepdf = GetTempFileName("word_", ".pdf");
            Int32 totalCount = 0;
            Result rr = Result.Error;
            try
            {
                rr = SaveAllPageToPDF(src, tmpfilepdf, param, ref totalCount);
            }
            catch
            {
                rr = Result.Error;
            }

            // Export failure, protection or a zero page count ends the run before any native PDF
            // call.
            if (rr == Result.Error || rr == Result.ReferenceProtected || totalCount == 0)
            {
                e.CompleteResult = rr;
                InterFace.DoPageBitmapCompleted(this, e);
                return rr;
            }

            #region Convert PDF to image
            //convert TMPPDF to image
            string password = "";
            // The temp PDF is opened natively with an empty password; -2 and -1 are handled below
            // and any other value is the handle.
            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] unistr_source = Encoding.Unicode.GetBytes(tmpfilepdf);
            byte[] unistr_password = Encoding.Unicode.GetBytes(password);
            int nRet = open(unistr_source, unistr_password, null, true);
            if (nRet == -2)//bad password
            {
                DeleteTempPdf(tmpfilepdf);
                e.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageBitmapCompleted(this, e);
                return Result.ReferenceProtected;
            }
            if (nRet == -1) //not a pdf file
            {
                DeleteTempPdf(tmpfilepdf);
                InterFace.DoPageBitmapCompleted(this, e);
                return Result.Error;
            }
            int nAppID = nRet;

            // Automatic sizing works as in CreateAllPageFiles and writes Dpi and OutSize back into
            // param.
            if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
            {
                //ChangeScaleInPDF:{Auto}
                double firstWidth = 0;
                double firstHeight = 0;
                nsGetPageSize firstPageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                nRet = firstPageSize(nAppID, 1, ref firstWidth, ref firstHeight);
                if (nRet != 0)
                {
                    ClosePdfAndDelete(nAppID, tmpfilepdf);
                    e.CompleteResult = Result.Error;
                    InterFace.DoPageBitmapCompleted(this, e);
                    return Result.Error;
                }

                //{original size (Points is 1/72 of an inch)
                Size srcSize = new Size((Int32)firstWidth, (Int32)firstHeight);
                Int32 tmpdpi = param.Dpi;
                if (param.Dpi <= 0)
                {
                    param.Dpi = 200;
                }
                param.OutSize = GetSizeInNewDPI(srcSize, (Int32)72, param.Dpi);
                if (tmpdpi <= 0)
                {
                    InterFace.CaculateNewWidthHeight(param);
                }
            }

            // The page count is read from the PDF after automatic sizing and becomes the number of
            // pages requested.
            totalCount = GetTotalPageCount(nAppID);
            Int32 requestPageCount = totalCount;

            CreatePageBitmapsProgressChangedEventArgs completedEvent = new CreatePageBitmapsProgressChangedEventArgs();
            completedEvent.RequestPageCount = requestPageCount;
            completedEvent.Source = src;
            completedEvent.Tag = param.Tag;
            // Each page is rendered at param.Dpi and then resized to param.OutSize by ResizeImage.
            for (int i = 1; i <= totalCount; i++)
            {
                Int32 num = i;

                completedEvent.PageNum = num; //pagenum
                completedEvent.ProgressResult = Result.Error;  //only pagenum is completed
                // The renderer fills oImage through ref; a false return skips resizing and reports
                // the page with Error.
                BitmapImage oImage = new BitmapImage();
                if (GetPdfPagetoBitmapData(nAppID, num, param.Dpi, ref oImage))
                {
                    BitmapImage oNewImage = new BitmapImage();

                    // ResizeImage fills oNewImage through ref; only a Success with a non-null
                    // image marks the page complete and attaches it to the event.
                    rr = ResizeImage(oImage, ref oNewImage, param);
                    if (oNewImage != null && rr == Result.Success)
                    {
                        completedEvent.image = oNewImage;
                        completedEvent.ProgressResult = Result.Success;
                        completedEvent.CompletedPageCount = i;
                    }

                    if (oImage != null && oImage.StreamSource != null)
                    {
                        oImage.StreamSource.Dispose();
                    }
                }
                // Handlers run synchronously inside this call; once they return, the attached
                // image's stream is disposed.
                InterFace.DoPageBitmapProgress(this, completedEvent);
                if (completedEvent.image != null && completedEvent.image.StreamSource != null)
                {
                    completedEvent.image.StreamSource.Dispose();
                }
                // Collecting after each page lets the bitmaps from the finished page be reclaimed
                // before the next render.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (param.Token.IsCancellationRequested)
                {
                    e.CompleteResult = Result.Cancel;
                    break;
                }
            }
            // The native close runs on normal completion and on cancellation, before the temp file
            // is deleted.
            Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
            nRet = close(nAppID);

            try
            {
                File.Delete(tmpfilepdf);
            }
            catch { }

            e.RequestPageCount = requestPageCount;
            // CompletedPageCount holds the index of the latest page that resized successfully, so
            // Success requires the last page to succeed.
            if (completedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, e);
            return e.CompleteResult;
            #endregion
        }

        /// <summary>
        /// Void counterpart of CreatePageBitmaps; results reach the caller only through
        /// DoPageBitmapProgress and DoPageBitmapCompleted.
        /// </summary>
        public override void CreatePageBitmapsAsync(string src, List<Int32> pages, CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs e = new CreatePageBitmapsCompletedEventArgs();
            e.Source = src;
            e.CompleteResult = Result.Error;
            e.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            List<string> listDstPdf = new List<string>();
            PageRange range = PageRange.PAGERANGE_All;
            Int32 totalCount = 0;
            Result rr = Result.Error;
            try
            {
                rr = SavePagesToPDF(src, pages, ref listDstPdf, ref range, param, ref totalCount);
            }
            catch (Exception ex)
            {
                e.Exception = ex;
                rr = Result.Error;
            }

            // Early failure is reported only through the completed event.
            if (rr == Result.Error || rr == Result.ReferenceProtected || totalCount == 0)
            {
                e.CompleteResult = rr;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            Int32 requestPageCount = pages.Count;
            CreatePageBitmapsProgressChangedEventArgs completedEvent = new CreatePageBitmapsProgressChangedEventArgs();
            completedEvent.RequestPageCount = requestPageCount;
            completedEvent.Source = src;
            completedEvent.Tag = param.Tag;

            Int32 startindex = 1;
            switch (range)
            {
                case PageRange.PAGERANGE_All:
                    {
                        startindex = 0;
                        string filepath = listDstPdf[0];
                        try
                        {
                            rr = ConvertAllPDFtoBitmaps(filepath, completedEvent, pages, startindex, totalCount, param);
                            if (completedEvent.Exception != null)
                            {
                                e.Exception = completedEvent.Exception;
                            }
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }
                        // As in CreatePageBitmaps, outside cancellation the completed event's
                        // exception is the one reported on e.
                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                        else
                        {
                            e.Exception = completedEvent.Exception;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_FROMTO:
                    {
                        // Span offset: a span starting at page 2 gives startindex 1.
                        startindex = pages[0] - 1;
                        string filepath = listDstPdf[0];
                        try
                        {
                            rr = ConvertAllPDFtoBitmaps(filepath, completedEvent, pages, startindex, totalCount, param);
                            if (completedEvent.Exception != null)
                            {
                                e.Exception = completedEvent.Exception;
                            }
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }
                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                        else
                        {
                            e.Exception = completedEvent.Exception;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_SINGLE:
                    {
                        // Per-page PDFs are paired with pages by index.
                        for (int i = 0; i < listDstPdf.Count; i++)
                        {
                            string tmpfile = listDstPdf[i];
                            Int32 pageNum = pages[i];
                            if (pageNum < 1 || pageNum > totalCount)
                            {
                                // A page out of range stops the loop and is reported on both
                                // events.
                                completedEvent.Exception = new ShPageNumberOutOfRangeException();
                                e.Exception = completedEvent.Exception;
                                InterFace.DoPageBitmapProgress(this, completedEvent);
                                break;
                            }
                            completedEvent.CompletedPageCount = i + 1;
                            completedEvent.PageNum = pageNum;
                            try
                            {
                                rr = ConvertPDFtoBitmap(tmpfile, completedEvent, pageNum, param);
                            }
                            catch (Exception ex)
                            {
                                completedEvent.Exception = ex;
                                InterFace.DoPageBitmapProgress(this, completedEvent);
                                e.Exception = ex;
                            }

                            if (param.Token.IsCancellationRequested)
                            {
                                e.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                    break;
                default:
                    {
                    }
                    break;
            }

            e.RequestPageCount = requestPageCount;
            // The completed event is the only channel for this outcome.
            if (completedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }

            InterFace.DoPageBitmapCompleted(this, e);
        }

        /// <summary>
        /// Void counterpart of CreateAllPageBitmaps with the same per-page bitmap handling; the
        /// not-a-PDF exit leaves e at its initial Error.
        /// </summary>
        public override void CreateAllPageBitmapsAsync(string src, CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs e = new CreatePageBitmapsCompletedEventArgs();
            e.Source = src;
            e.CompleteResult = Result.Error;
            e.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            var tmpfilepdf = GetTempFileName("word_", ".pdf");
            Int32 totalCount = 0;
            Result rr = Result.Error;
            try
            {
                rr = SaveAllPageToPDF(src, tmpfilepdf, param, ref totalCount);
            }
            catch
            {
                rr = Result.Error;
            }

            if (rr == Result.Error || rr == Result.ReferenceProtected || totalCount == 0)
            {
                e.CompleteResult = rr;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            #region Convert PDF to image
            //convert TMPPDF to image
            string password = "";
            Open open = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] unistr_source = Encoding.Unicode.GetBytes(tmpfilepdf);
            byte[] unistr_password = Encoding.Unicode.GetBytes(password);
            // The handle value is needed by the size read, the page count, the renderer and the
            // close below.
            int nRet = open(unistr_source, unistr_password, null, true);
            if (nRet == -2)//bad password
            {
                DeleteTempPdf(tmpfilepdf);
                e.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }
            if (nRet == -1) //not a pdf file
            {
                DeleteTempPdf(tmpfilepdf);
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }
            int nAppID = nRet;

            // Automatic sizing is asked for only when both OutSize dimensions are -1.
            if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
            {
                //ChangeScaleInPDF:{Auto}
                double firstWidth = 0;
                double firstHeight = 0;
                nsGetPageSize firstPageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                nRet = firstPageSize(nAppID, 1, ref firstWidth, ref firstHeight);
                if (nRet != 0)
                {
                    ClosePdfAndDelete(nAppID, tmpfilepdf);
                    e.CompleteResult = Result.Error;
                    InterFace.DoPageBitmapCompleted(this, e);
                    return;
                }

                //{original size (Points is 1/72 of an inch)
                Size srcSize = new Size((Int32)firstWidth, (Int32)firstHeight);
                Int32 tmpdpi = param.Dpi;
                if (param.Dpi <= 0)
                {
                    param.Dpi = 200;
                }
                param.OutSize = GetSizeInNewDPI(srcSize, (Int32)72, param.Dpi);
                if (tmpdpi <= 0)
                {
                    InterFace.CaculateNewWidthHeight(param);
                }
            }

            // As in CreateAllPageBitmaps, the page count is read after automatic sizing.
            totalCount = GetTotalPageCount(nAppID);
            Int32 requestPageCount = totalCount;

            CreatePageBitmapsProgressChangedEventArgs completedEvent = new CreatePageBitmapsProgressChangedEventArgs();
            completedEvent.RequestPageCount = requestPageCount;
            completedEvent.Source = src;
            completedEvent.Tag = param.Tag;
            for (int i = 1; i <= totalCount; i++)
            {
                Int32 num = i;

                completedEvent.PageNum = num; //pagenum
                completedEvent.ProgressResult = Result.Error;  //only pagenum is completed
                BitmapImage oImage = new BitmapImage();
                // A page that fails to render still raises a progress event carrying Error.
                if (GetPdfPagetoBitmapData(nAppID, num, param.Dpi, ref oImage))
                {
                    BitmapImage oNewImage = new BitmapImage();

                    rr = ResizeImage(oImage, ref oNewImage, param);
                    if (oNewImage != null && rr == Result.Success)
                    {
                        completedEvent.image = oNewImage;
                        completedEvent.ProgressResult = Result.Success;
                        completedEvent.CompletedPageCount = i;
                    }

                    if (oImage != null && oImage.StreamSource != null)
                    {
                        oImage.StreamSource.Dispose();
                    }
                }
                InterFace.DoPageBitmapProgress(this, completedEvent);
                // The attached image's stream is disposed after the handlers return, so they must
                // use it during the call.
                if (completedEvent.image != null && completedEvent.image.StreamSource != null)
                {
                    completedEvent.image.StreamSource.Dispose();
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                if (param.Token.IsCancellationRequested)
                {
                    e.CompleteResult = Result.Cancel;
                    break;
                }
            }
            // The handle is closed before the temp PDF is deleted.
            Close close = (Close)_dll.Invoke("PDFClose", typeof(Close));
            nRet = close(nAppID);

            try
            {
                File.Delete(tmpfilepdf);
            }
            catch { }

            e.RequestPageCount = requestPageCount;
            // Success only when the last page resized successfully.
            if (completedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, e);
            #endregion
        }
        #endregion

        #region Private Methods (2016-2-23)
        /// <summary>
        /// Draws each ink stroke of ISF onto wordDocument as freeform curve shapes, passing the
        /// stroke's point coordinates straight through as Word shape coordinates. Long strokes are
        /// split into shapes of at most 99 nodes each, and the method returns true in every case.
        /// </summary>
        public bool MergeISFtoPage(Microsoft.Office.Interop.Word._Document wordDocument, ISFConverter ISF)
        {  
            int strokesNum = ISF.m_oObj.Strokes.Count;
            for (int i = 0; i < strokesNum; i++)
            {
                // Each stroke has its own try, so a stroke that throws is skipped and drawing goes
                // on with the next one.
                try
                {
                    System.Windows.Ink.Stroke strok = ISF.m_oObj.Strokes[i];
                    int PointNum = strok.StylusPoints.Count;
                    // j counts the nodes in the current freeform; it restarts at 1 for each new
                    // shape, so the inner loop adds at most 99 nodes.
                    int j = 1;
                    for (int PoitIndex = 0; PoitIndex < PointNum; )
                    {
                        System.Windows.Input.StylusPoint sPiont = strok.StylusPoints[PoitIndex];
                        // Every shape after the first steps back one point and starts on the last
                        // node of the previous shape, so consecutive pieces join. Example: 150
                        // points give one shape over points 0 to 98 and a second from point 98 to
                        // 149.
                        if (PoitIndex > 1)
                        {
                            PoitIndex--;
                            sPiont = strok.StylusPoints[PoitIndex];
                        }
                        float startX = (float)sPiont.X;
                        float startY = (float)sPiont.Y;

                        // The freeform starts at the chosen point, and the inner loop then adds
                        // that same point again as its first node.
                        Microsoft.Office.Interop.Word.FreeformBuilder trace = wordDocument.Shapes.BuildFreeform(
                      Microsoft.Office.Core.MsoEditingType.msoEditingAuto, startX, startY);
                        for (; j < 100 && PoitIndex < PointNum; PoitIndex++, j++)
                        {
                            sPiont = strok.StylusPoints[PoitIndex];
                            float x = (float)sPiont.X;
                            float y = (float)sPiont.Y;
                            trace.AddNodes(Microsoft.Office.Core.MsoSegmentType.msoSegmentCurve,
                                Microsoft.Office.Core.MsoEditingType.msoEditingAuto, x, y, 0, 0, 0, 0);
                        }
                        object oMissing = Missing.Value;
                        Microsoft.Office.Interop.Word.Shape shape = trace.ConvertToShape(ref oMissing);
                        // Line colour and weight come from the stroke's drawing attributes, and
                        // Width is used as the line weight without scaling.
                        shape.Line.ForeColor.RGB = GetColor(strok.DrawingAttributes.Color);
                        //line width
                        shape.Line.Weight = (float)strok.DrawingAttributes.Width;
                        shape.Fill.Transparency = 1;//transparency, and do not fill with foreground            
                        j = 1;
                    }
                }
                catch (Exception)
                {
                }
              
            }

            return true;
        }

        /// <summary>
        /// Inserts the image file as an inline picture at the application's current selection in
        /// its active document and sizes it to 100 by 50 points. It then turns the picture into a
        /// floating shape with no text wrap, placed 50 points from the page's left edge and 80 from
        /// its top. wordDocument is used only to reach the application.
        /// </summary>
        public void AddPicture(Microsoft.Office.Interop.Word._Document wordDocument,string FileName)
        {
            // The picture is embedded rather than linked, so the image file can be deleted once
            // the call returns.
            object LinkToFile = false; 
            object SaveWithDocument = true;  
            object Anchor = wordDocument.Application.Selection.Range;
            Microsoft.Office.Interop.Word.InlineShape picture = wordDocument.Application.ActiveDocument.InlineShapes.AddPicture(FileName, ref LinkToFile, ref SaveWithDocument, ref Anchor);
            picture.Width = 100;//image width
            picture.Height = 50;//image height
            // Converting to a shape is what allows the page-relative absolute position set below.
            Microsoft.Office.Interop.Word.Shape s = picture.ConvertToShape();
            s.WrapFormat.Type = Microsoft.Office.Interop.Word.WdWrapType.wdWrapNone;
            s.RelativeHorizontalPosition = Microsoft.Office.Interop.Word.WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage;
            s.RelativeVerticalPosition = Microsoft.Office.Interop.Word.WdRelativeVerticalPosition.wdRelativeVerticalPositionPage;
            //The absolute position on the page to place the shape
            s.Left = 50;
            s.Top = 80;
        }

        /// <summary>
        /// Opens dst for editing, puts one picture per ISF file on the page matching its index in
        /// lstISF, and saves the document back to dst. Each ISF is rendered to a PNG beside it,
        /// inserted through AddPicture, and the PNG is then deleted. It returns Success after
        /// saving and Error if the document did not open; once the document is open, any exception
        /// is rethrown.
        /// </summary>
        public override Result AttachISFtoDocument(List<string> lstISF, string dst, bool bInsertImage)
        {
            Microsoft.Office.Interop.Word._Application oWord = new Microsoft.Office.Interop.Word.Application();
            Microsoft.Office.Interop.Word._Document wordDocument = null;          
            object oMissing = System.Type.Missing;
            try
            {
                Microsoft.Office.Interop.Word.Documents wordDocuments = oWord.Documents;

                object oPath = dst;
                object oConfirmConversion = false;
                // The document is opened writable, unlike in the conversion methods, because it is
                // saved back in place.
                object oReadOnly = false;
                object oAddToRecentFiles = false;
                object oPasswordDocument = "";
                object oPasswordTemplate = "";
                object oRevert = false;
                object oWritePasswordDocument = "";
                object oWritePasswordTemplate = Missing.Value;
                object oFormat = Missing.Value;
                object oEncoding = Missing.Value;
                object oVisible = Missing.Value;
                object oOpenAndRepair = Missing.Value;
                object oDocumentDirection = Missing.Value;
                object oNoEncodingDialog = Missing.Value;


                wordDocument = wordDocuments.OpenNoRepairDialog(ref oPath,
                        ref oConfirmConversion, ref oReadOnly, ref oAddToRecentFiles,
                        ref oPasswordDocument, ref oPasswordTemplate, ref oRevert, ref oWritePasswordDocument, ref oWritePasswordTemplate,
                        ref oFormat, ref oEncoding, ref oVisible, ref oOpenAndRepair, ref oDocumentDirection, ref oNoEncodingDialog);

                if (wordDocument != null)
                {
                    wordDocument.ActiveWindow.View.Type = WdViewType.wdPrintView;
                    object oPage = WdGoToItem.wdGoToPage;
                    object oWhichFirst = WdGoToDirection.wdGoToFirst;
                    object oPageNumberFirst = 1;//first page;
                    Range wordRange = oWord.Selection.GoTo(ref oPage, ref oWhichFirst, ref oPageNumberFirst, ref oMissing);
                    WdStatistic oStatistic = WdStatistic.wdStatisticPages;
                    Int32 nPageCount = wordDocument.ComputeStatistics(oStatistic, ref oMissing);
                    // Entry i goes to page i + 1, so the first ISF goes to page 1 and the second
                    // to page 2; an ISF that fails to open is skipped and its page gets nothing.
                    for (Int32 i = 0; i < lstISF.Count; i++)
                    {
                        string ISF = lstISF[i];
                        ISFConverter cv = new ISFConverter();                       
                        if (cv.Open(ISF))
                        {
                            Int32 nPage = (Int32)i + 1;
                            object oPageNumber = nPage;                       
                            // The selection is moved to the target page so that AddPicture anchors
                            // the picture there.
                            wordRange = oWord.Selection.GoTo(ref oPage, ref oWhichFirst, ref oPageNumber, ref oMissing);
                            // The PNG path is the ISF path with .png appended, so note.isf becomes
                            // note.isf.png.
                            string TmpFilePath1 = ISF + ".png";
                            cv.SavePng(TmpFilePath1, 0, 0);
                            AddPicture(wordDocument, TmpFilePath1);
                            System.IO.File.Delete(TmpFilePath1);
                        }
                    }

                    // Saves to the same path it was opened from, with every other SaveAs option
                    // left at Word's default.
                    wordDocument.SaveAs(ref oPath,
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing,
                        ref oMissing, ref oMissing, ref oMissing, ref oMissing, ref oMissing);
                    // Returning here still runs the finally block, which closes the saved document
                    // without saving again and quits Word.
                    return Result.Success;
                }
            }
            catch (Exception ex)
            {
                // Exceptions raised before the document opened fall through to the Error return;
                // later ones propagate after cleanup.
                if (wordDocument != null)
                {
                    throw ex;
                }
            }
            finally
            {
                if (wordDocument != null)
                {
                    wordDocument.Close(false, ref oMissing, ref oMissing);
                    wordDocument = null;
                }

                if (oWord != null)
                {
                    oWord.Quit(ref oMissing, ref oMissing, ref oMissing);
                    oWord = null;
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return Result.Error;
        }
        #endregion



    }
}
