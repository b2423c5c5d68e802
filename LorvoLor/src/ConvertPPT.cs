/*
 * Renders PowerPoint presentations into page sizes, document info, PDF files, image files and
 * in-memory bitmaps by driving PowerPoint through COM interop, and can paste ink images onto
 * slides. Nearly every operation opens the presentation through OpenPPTDocument, which starts its
 * own PowerPoint instance, and releases it through ClosePresentation in a finally block followed
 * by forced garbage collection; GetDocumentInfo instead opens with its own instance and quits it
 * itself. Image output takes one of two routes chosen by param.IsConvertedDirectly: slides
 * exported straight to temporary images and resized, or the presentation exported to temporary PDF
 * first and then rasterised page by page through the base class's PDF helpers. Progress and
 * completion go out through InterFace calls that reuse one progress-args object for every page of
 * a run, and cancellation is checked through param.Token after each page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace LorvoLor
{
    /// <summary>
    /// 使用office 的powerpoint 来转换
    /// </summary>
    class ConvertPPT : DocConvertMgr
    {
        public ConvertPPT()
        {
        }
        /// <summary>
        /// 打开powerpoint文档
        ///1）根据传入的密码参数已确定的密码启动对应的Powerpoint文档
        ///2）由用户确定密码，启动对应的Powerpoint文档
        /// </summary>
        /// <param name="src"></param>
        /// <param name="passParam"></param>
        /// <returns></returns>
        private Microsoft.Office.Interop.PowerPoint.Presentation OpenPPTDocument(
            string src, PasswordParam passParam)
        {
            // A new PowerPoint Application is created on every call. When a presentation comes
            // back, the caller owns that instance and must release it through ClosePresentation;
            // when opening fails, the instance is quit here before null is returned.
            Microsoft.Office.Interop.PowerPoint.Application p = new Microsoft.Office.Interop.PowerPoint.Application();
            Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = null;
          
            // Empty defaults mean that with passParam null the else branch below replaces both
            // passwords with strings from GetRandomString, so a null passParam never opens the
            // password dialog path.
            string referencePassword = "";
            string editPassword = "";
            bool showpswnd=false;
            if (passParam != null)
            {
                referencePassword = passParam.ReferencePassword;
                editPassword = passParam.EditPassword;
                showpswnd=passParam.ShowPasswordDialog;
            }
           
            string path = src;
           
            // With the dialog flag set, the bare path is opened and this code supplies no password
            // at all.
            if (showpswnd == true)
            {
                path = src;
            }
            else
            {
                // An empty password is replaced by a string from GetRandomString(passwordlen). A
                // file with no password opens whatever is appended, while a protected file given a
                // password the caller never chose fails to open and makes this method return null.
                if (String.IsNullOrEmpty(referencePassword))
                {
                    referencePassword = DocConvertMgr.GetRandomString(DocConvertMgr.passwordlen);
                }
                if (String.IsNullOrEmpty(editPassword))
                {
                    editPassword = DocConvertMgr.GetRandomString(DocConvertMgr.passwordlen);
                }

                // The passwords travel inside the file name given to Open, as source path, open
                // password and write password joined by "::"; for example the source a.pptx with
                // passwords x and y becomes a.pptx::x::y.
                path = src + "::" + referencePassword + "::" + editPassword;
            }
            try
            {
                // The three msoFalse flags open the presentation not read-only, not untitled and
                // without a window. Any exception from Open, whatever its cause, lands in the
                // catch and is reduced to a null return.
                pptDocument = p.Presentations.Open(
                    path,
                    Microsoft.Office.Core.MsoTriState.msoFalse,
                    Microsoft.Office.Core.MsoTriState.msoFalse,
                    Microsoft.Office.Core.MsoTriState.msoFalse);
            }
            catch
            {
                pptDocument = null;
                p.Quit();
            }

            // Null means the file could not be opened; every caller in this class maps it to
            // Result.Protected rather than Error.
            return pptDocument;
        }

        /// <summary>
        /// Closes a presentation from OpenPPTDocument and quits the PowerPoint instance started for it.
        /// </summary>
        private static void ClosePresentation(Microsoft.Office.Interop.PowerPoint.Presentation pptDocument)
        {
            // The Application reference is taken before Close so that the instance created in
            // OpenPPTDocument can still be quit once the presentation is gone; quitting it ends
            // that PowerPoint instance.
            Microsoft.Office.Interop.PowerPoint.Application app = pptDocument.Application;
            pptDocument.Close();
            app.Quit();
        }

        /// <summary>
        /// 获取页面大小
        /// </summary>
        /// <param name="src">文件路径</param>
        /// <param name="pages">页码列表</param>
        /// <param name="sizes">页面大小列表</param>
        /// <param name="dpi">dpi</param>
        /// <param name="passParam">密码参数</param>
        /// <returns></returns>
        public override Result GetPageSize(
            string src,
            List<int> pages,
            ref List<Size> sizes,
            int dpi = 200,
            PasswordParam passParam = null)
        {
            // Result starts at Error, becomes Protected when the open fails, and becomes Success
            // only after every requested page passed the range check and received a size.
            Result rst = Result.Error;

            Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = OpenPPTDocument(src, passParam);

            if (pptDocument == null)
            {
                rst = Result.Protected;
            }
            try
            {
                if (pptDocument != null)
                {
                    // Page numbers in pages are 1-based and are checked against this slide count;
                    // a page outside 1..nCount throws, which the catch below turns into
                    // Result.Error while sizes keeps the entries already added for earlier pages.
                    int nCount = pptDocument.Slides.Count;
                    for (int i = 0; i < pages.Count; i++)
                    {
                        int d = pages[i];
                        if (d < 1 || d > nCount)
                        {
                            throw new ShPageNumberOutOfRangeException();
                        }

                        // All slides share one PageSetup, so the same size is computed for every
                        // requested page. The float point sizes are truncated by the int cast,
                        // e.g. 960.5 becomes 960.
                        int width = (int)pptDocument.PageSetup.SlideWidth;
                        int height = (int)pptDocument.PageSetup.SlideHeight;
                        Size szSrc = new Size(width, height);
                        // Slide dimensions are in points, 72 per inch, which is why 72 is passed
                        // as the source dpi when scaling to the requested dpi.
                        Size szNew = GetSizeInNewDPI(szSrc, 72, dpi);
                        sizes.Add(szNew);
                    }
                    rst = Result.Success;
                }
            }
            catch
            {
                // Returning from inside catch still runs the finally block, so the presentation
                // and its PowerPoint instance are released on this path as well.
                return Result.Error;
            }
            finally
            {
                if (pptDocument != null)
                {
                    ClosePresentation(pptDocument);
                    pptDocument = null;
                }

                // Collecting and waiting for pending finalizers twice lets the runtime callable
                // wrappers of the COM objects used above be finalized, which releases their
                // references to PowerPoint. The same four-call sequence follows every use of
                // PowerPoint in this class.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return rst;
        }
        /// <summary>
        /// 获取文档信息
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="info">文档信息</param>
        /// <param name="dpi">dpi</param>
        /// <returns></returns>
        public override Result GetDocumentInfo(
            string src,
            DocumentInfo info,
            int dpi = 200,
            PasswordParam passParam = null)
        {
            // Result stays Error unless a presentation is opened and both its slide size and slide
            // count are read; Protected records that both open attempts failed.
            Result rst = Result.Error;

            // This method creates its own Application and reuses that one instance for both open
            // attempts below; it closes the presentation with Close alone and quits p once at the
            // very end instead of calling ClosePresentation.
            Microsoft.Office.Interop.PowerPoint.Application p = new Microsoft.Office.Interop.PowerPoint.Application();
            Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = null;
            string referencePassword = "";
            string modifyPassword = "";
            // The first attempt always uses freshly generated passwords, even when the caller
            // supplied real ones: a file that opens this way needs no password, so success marks
            // info.IsProtected as false.
            referencePassword = DocConvertMgr.GetRandomString(DocConvertMgr.passwordlen);
            modifyPassword = DocConvertMgr.GetRandomString(DocConvertMgr.passwordlen);

            {
                try
                {
                    string path = src + "::" + referencePassword + "::" + modifyPassword;
                    pptDocument = p.Presentations.Open(path, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse);
                    if (pptDocument != null)
                    {
                        info.IsProtected = false;
                    }
                }
                catch
                {
                    pptDocument = null;
                    rst = Result.Protected;
                }

                bool showpswnd = false;
                if (passParam != null)
                {
                    showpswnd = passParam.ShowPasswordDialog;

                }
                //获取加密标识
                if (pptDocument == null)
                {
                    // Reached only when the first attempt failed. The second attempt uses the
                    // caller's passwords, filling any empty one with a new random string, or the
                    // bare path when the dialog flag is set, the same rules OpenPPTDocument
                    // applies.
                    string path = src;
                    if (showpswnd == true)
                    {
                        path = src;
                    }
                    else
                    {
                        if (passParam != null)
                        {
                            referencePassword = passParam.ReferencePassword;
                            modifyPassword = passParam.EditPassword;
                        }
                        if (String.IsNullOrEmpty(referencePassword))
                        {
                            referencePassword = DocConvertMgr.GetRandomString(DocConvertMgr.passwordlen);
                        }
                        if (String.IsNullOrEmpty(modifyPassword))
                        {
                            modifyPassword = DocConvertMgr.GetRandomString(DocConvertMgr.passwordlen);
                        }
                        path = src + "::" + referencePassword + "::" + modifyPassword;
                    }
                    try
                    {
                        // A file that opens now but did not open with random passwords is treated
                        // as protected, so IsProtected becomes true. If this attempt also throws,
                        // the document stays null, rst is Protected and IsProtected keeps whatever
                        // value info already had.
                        pptDocument = p.Presentations.Open(path, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse);
                        if (pptDocument != null)
                        {
                            info.IsProtected = true;
                        }
                    }
                    catch
                    {
                        pptDocument = null;
                        rst = Result.Protected;
                    }
                }

                try
                {
                    if (pptDocument != null)
                    {
                        // Only the shared PageSetup is read, so TopPageSize is the size any slide
                        // would give, scaled from 72 dpi to dpi; PageCount is the slide count of
                        // the presentation.
                        int width = (int)pptDocument.PageSetup.SlideWidth;
                        int height = (int)pptDocument.PageSetup.SlideHeight;
                        Size szSrc = new Size(width, height);
                        Size szNew = GetSizeInNewDPI(szSrc, 72, dpi);
                        info.TopPageSize = szNew;
                        info.PageCount = pptDocument.Slides.Count;

                        rst = Result.Success;
                    }
                }
                catch
                {
                    rst = Result.Error;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        // Only Close is called here; the Application is quit after the block, so
                        // one PowerPoint instance served both open attempts.
                        pptDocument.Close();
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            // Quit is reached on each normal path, including the one where neither open attempt
            // produced a presentation.
            p.Quit();
            return rst;
        }
        /// <summary>
        /// PPT 转成PDF，并保存至指定目录
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dstpdf"></param>
        /// <param name="param"></param>
        /// <param name="totalPageCount">文档总页数</param>
        /// <returns></returns>
        private Result SaveAllPageToPDF(string src,
             string dstpdf, CreateImageParam param,
            ref int totalPageCount)
        {
            // Result is Protected when the file cannot be opened, Success once the export call
            // returns, and Error if anything inside the try throws; dstpdf is written by
            // PowerPoint and not removed here.
            Result rst = Result.Error;

            Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = OpenPPTDocument(src, param.PassParam);

            if (pptDocument == null)
            {
                rst = Result.Protected;
            }
            try
            {
                if (pptDocument != null)
                {
                    // The slide count is written back through the ref parameter before exporting;
                    // callers treat a value of zero as failure even if the result says otherwise.
                    totalPageCount = pptDocument.Slides.Count;

                    Microsoft.Office.Interop.PowerPoint.PrintRanges sels = null;
                    Microsoft.Office.Interop.PowerPoint.PrintRange sel = null;
                    sels = pptDocument.PrintOptions.Ranges;
                    // Print ranges stored with the presentation are cleared so the range added
                    // below is the only one in the collection.
                    sels.ClearAll();

                    // Print ranges use displayed slide numbers, which start at FirstSlideNumber,
                    // so adding i1 - 1 shifts 1-based positions; e.g. with numbering starting at 3
                    // and 10 slides the range becomes 3 to 12.
                    int i1 = pptDocument.PageSetup.FirstSlideNumber;
                    sel = sels.Add(1 + i1 - 1, (int)totalPageCount + i1 - 1);

                    // Exports slides, not notes or handouts, at screen intent, including hidden
                    // slides, and limited to the slide range built above; the positional arguments
                    // follow PowerPoint's ExportAsFixedFormat order, ending with Type.Missing for
                    // the external exporter.
                    pptDocument.ExportAsFixedFormat(dstpdf,
                        Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF,
                        Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentScreen,
                        Microsoft.Office.Core.MsoTriState.msoFalse,
                        Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                        Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides,
                        Microsoft.Office.Core.MsoTriState.msoTrue,
                        sel,
                        Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintSlideRange,
                        "",
                        false,
                        true, true, true, false,
                        Type.Missing
                        );
                    rst = Result.Success;
                }
            }
            catch
            {
                rst = Result.Error;
            }
            finally
            {
                if (pptDocument != null)
                {
                    ClosePresentation(pptDocument);
                    pptDocument = null;
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return rst;
        }
        /// <summary>
        /// 指定页保存至PDF文件
        /// </summary>
        /// <param name="src"></param>
        /// <param name="pages"></param>
        /// <param name="listdstpdf"></param>
        /// <param name="range"></param>
        /// <param name="param"></param>
        /// <param name="totalPageCount">文档总页数</param>
        /// <returns></returns>
        private Result SavePagesToPDF(string src, List<int> pages,
            ref List<string> listdstpdf, ref DocConvertMgr.PageRange range,
            CreateImageParam param, ref int totalPageCount)
        {
            // Produces one PDF for the whole deck or a contiguous selection and one PDF per page
            // otherwise, appending each temporary path to listdstpdf in output order; range tells
            // callers which case applied so they can map PDFs back to pages.
            Result rst = Result.Error;

            Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = OpenPPTDocument(src, param.PassParam);

            if (pptDocument == null)
            {
                rst = Result.Protected;
            }
            try
            {
                if (pptDocument != null)
                {
                    // The slide count is returned through totalPageCount even if a later export
                    // fails, since it is assigned before any export.
                    totalPageCount = pptDocument.Slides.Count;

                    Microsoft.Office.Interop.PowerPoint.PrintRanges sels = null;
                    Microsoft.Office.Interop.PowerPoint.PrintRange sel = null;
                    sels = pptDocument.PrintOptions.Ranges;
                    sels.ClearAll();
                    // GetPageRange classifies the requested pages against the slide count; the
                    // switch below depends on its answer, so range must be set before any export
                    // happens.
                    range = GetPageRange(pages, totalPageCount);
                    switch (range)
                    {
                        case DocConvertMgr.PageRange.PAGERANGE_All:
                            {
                                // Same numbering offset as in SaveAllPageToPDF: the whole deck
                                // goes into one temporary PDF whose first page is slide 1.
                                int i1 = pptDocument.PageSetup.FirstSlideNumber;
                                sel = sels.Add(1 + i1 - 1, (int)totalPageCount + i1 - 1);
                                string dstpdf = DocConvertMgr.GetTempFileName("ppt_", ".pdf", "");
                                listdstpdf.Add(dstpdf);
                                pptDocument.ExportAsFixedFormat(dstpdf,
                                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF,
                                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentScreen,
                                    Microsoft.Office.Core.MsoTriState.msoFalse,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides,
                                    Microsoft.Office.Core.MsoTriState.msoTrue,
                                    sel,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintSlideRange,
                                    "",
                                    false,
                                    true, true, true, false,
                                    Type.Missing
                                    );
                            }
                            break;
                        case DocConvertMgr.PageRange.PAGERANGE_FROMTO:
                            {
                                int i1 = pptDocument.PageSetup.FirstSlideNumber;
                                // The contiguous range runs from the first to the last entry of
                                // pages, so pages is read as an ascending run; e.g. pages 4, 5, 6
                                // with numbering from 1 give the range 4 to 6 in a single PDF.
                                sel = sels.Add(pages[0] + i1 - 1, pages[pages.Count - 1] + i1 - 1);
                                string dstpdf = DocConvertMgr.GetTempFileName("ppt_", ".pdf", "");
                                listdstpdf.Add(dstpdf);
                                pptDocument.ExportAsFixedFormat(dstpdf,
                                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF,
                                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentScreen,
                                    Microsoft.Office.Core.MsoTriState.msoFalse,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides,
                                    Microsoft.Office.Core.MsoTriState.msoTrue,
                                    sel,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintSlideRange,
                                    "",
                                    false,
                                    true, true, true, false,
                                    Type.Missing
                                    );
                            }
                            break;
                        default:
                            // Any other selection exports one single-slide PDF per entry of pages,
                            // in list order, so listdstpdf[i] holds page pages[i]. ClearAll ran
                            // once before the switch, so ranges accumulate in the collection,
                            // while each export receives the range object created in its own
                            // iteration.
                            for (int i = 0; i < pages.Count; i++)
                            {
                                int i1 = pptDocument.PageSetup.FirstSlideNumber;
                                sel = sels.Add(pages[i] + i1 - 1, pages[i] + i1 - 1);

                                string dstpdf = DocConvertMgr.GetTempFileName("ppt_", ".pdf", "");
                                listdstpdf.Add(dstpdf);
                                pptDocument.ExportAsFixedFormat(dstpdf,
                                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatType.ppFixedFormatTypePDF,
                                    Microsoft.Office.Interop.PowerPoint.PpFixedFormatIntent.ppFixedFormatIntentScreen,
                                    Microsoft.Office.Core.MsoTriState.msoFalse,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintHandoutOrder.ppPrintHandoutVerticalFirst,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintOutputType.ppPrintOutputSlides,
                                    Microsoft.Office.Core.MsoTriState.msoTrue,
                                    sel,
                                    Microsoft.Office.Interop.PowerPoint.PpPrintRangeType.ppPrintSlideRange,
                                    "",
                                    false,
                                    true, true, true, false,
                                    Type.Missing
                                    );
                            }
                            break;
                    }
                    rst = Result.Success;
                }
            }
            catch (ShPageNumberOutOfRangeException e)
            {
                throw e;
            }
            catch (System.Exception)
            {
                rst = Result.Error;
            }
            finally
            {
                if (pptDocument != null)
                {
                    ClosePresentation(pptDocument);
                    pptDocument = null;
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return rst;
        }

        /// <summary>
        /// 提取页面到文件
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="pages">页码列表</param>
        /// <param name="outRootFolder">输出文件目录</param>
        /// <param name="fileFirstString">输出文件前缀</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override Result CreatePageFiles(
            string src,
            List<int> pages,
            string outRootFolder,
            string fileFirstString,
            CreateImageParam param)
        {
            // completedEventArgs starts as Error and, on each path that returns normally, is
            // passed to DoPageFilesCompleted once, either at an early return or at the end; paths
            // that rethrow raise no completion event.
            CreatePageFilesCompletedEventArgs completedEventArgs
                = new CreatePageFilesCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Pages = pages;
            completedEventArgs.OutRootFolder = outRootFolder;
            completedEventArgs.Tag = param.Tag;

            // A token cancelled before any work reports Cancel and returns without starting
            // PowerPoint.
            if (param.Token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;

                InterFace.DoPageFilesCompleted(this, completedEventArgs);

                return Result.Cancel;
            }

            CreatePageFilesProgressChangedEventArgs progressEventArgs
                = new CreatePageFilesProgressChangedEventArgs();
            progressEventArgs.Tag = param.Tag;
            progressEventArgs.Source = src;

            //请求转换的页数
            int nTotalPage = pages.Count;
            // RequestPageCount is the length of pages, known before the file is opened; the final
            // Success test compares against this same number.
            progressEventArgs.RequestPageCount = nTotalPage;
            //直接转换
            if (param.IsConvertedDirectly)
            {
                //直接转换为图片文件，单页进度通知
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = null;
                // Direct route: each requested slide is exported by PowerPoint to a temporary
                // image and resized into its output file, with one progress call per page.
                try
                {
                    pptDocument = OpenPPTDocument(src, param.PassParam);
                    if (pptDocument == null)
                    {
                        completedEventArgs.CompleteResult = Result.Protected;
                    }
                    else
                    {
                        // The slide size in points is read once and reused both for the default
                        // output size and for the export size inside the loop.
                        int nWidth = (int)pptDocument.PageSetup.SlideWidth;
                        int nHeight = (int)pptDocument.PageSetup.SlideHeight;
                        int nThePageCount = pptDocument.Slides.Count;

                        // An OutSize of -1 by -1 means no size was requested. The size is then
                        // derived from the slide size at param.Dpi, falling back to 200 dpi when
                        // Dpi is zero or negative, and CaculateNewWidthHeight runs only in that
                        // fallback case; e.g. Dpi 0 becomes 200 and the slide size is scaled from
                        // 72 to 200 dpi.
                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            Size szSrc = new Size(nWidth, nHeight);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }
                        // The counter i is 1-based so that CompletedPageCount equals the number of
                        // pages processed, while d is the slide number actually exported.
                        for (int i = 1; i <= pages.Count; i++)
                        {
                            progressEventArgs.ProgressResult = Result.Error;
                            int d = pages[i - 1];
                            progressEventArgs.PageNum = d;
                            // An invalid slide number stops the run: the exception is stored on
                            // both args and reported through one progress call but not thrown, so
                            // the processed count falls short and the run ends without Success.
                            if (d < 1 || d > nThePageCount)
                            {
                                progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                completedEventArgs.Exception = progressEventArgs.Exception;
                                InterFace.DoPageFilesChanged(this, progressEventArgs);
                                break;
                            }
                            //创建最初的图片文件
                            string tempFile = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");
                            // Output names are the folder, the prefix and the slide number padded
                            // to five digits, then the format as text; e.g. folder out, prefix pg_
                            // and slide 7 give out\pg_00007 followed by a dot and the format.
                            string dstpdf = string.Format(@"{0}\{1}{2:D5}.{3}", outRootFolder, fileFirstString, d, param.Format);
                            progressEventArgs.Destination = dstpdf;
                            Microsoft.Office.Interop.PowerPoint.Slide slide = pptDocument.Slides[d];
                            // PowerPoint renders at twice the slide's point size, e.g. 960 by 540
                            // points gives a 1920 by 1080 pixel image, and ResizeImage then writes
                            // the final file from this larger image.
                            slide.Export(tempFile, param.Format.ToString(), nWidth * 2, nHeight * 2);
                            //根据大小重新生成新的文件
                            progressEventArgs.ProgressResult = ResizeImage(tempFile, dstpdf, param);

                            // A failed delete of the temporary export is ignored so it cannot
                            // change the page result.
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                            //更新转换的进度
                            progressEventArgs.CompletedPageCount = i;
                            // CompletedPageCount follows the loop counter whatever ResizeImage
                            // returned; ProgressResult carries the per-page outcome, and the
                            // progress call comes before the cancellation check so the finished
                            // page is announced.
                            InterFace.DoPageFilesChanged(this, progressEventArgs);
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception is rethrown after marking Error, so no completion event is
                    // raised on this path; finally still closes the presentation and quits
                    // PowerPoint.
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        ClosePresentation(pptDocument);
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

            }
            else
            {
                //先转成PDF,再转图片文件
                try
                {
                    // PDF route: SavePagesToPDF writes the requested pages into one or more
                    // temporary PDFs, and the base-class helpers rasterise those into the output
                    // files.
                    int totalPageCount = 0;
                    List<string> listdstpdf = new List<string>();
                    PageRange range = PageRange.PAGERANGE_All;
                    Result rscr = Result.Error;
                    try
                    {
                        // An exception from SavePagesToPDF, such as the page-range exception it
                        // rethrows, is stored on the completion args and handled like an Error
                        // result.
                        rscr = SavePagesToPDF(src, pages, ref listdstpdf, ref range, param, ref totalPageCount);
                    }
                    catch (Exception e)
                    {
                        completedEventArgs.Exception = e;

                        rscr = Result.Error;
                    }


                    // Error, Protected or a presentation with no slides ends the run at once with
                    // that result in the completion event.
                    if (rscr == Result.Error || rscr == Result.Protected || totalPageCount == 0)
                    {
                        completedEventArgs.CompleteResult = rscr;
                        completedEventArgs.OutRootFolder = outRootFolder;
                        InterFace.DoPageFilesCompleted(this, completedEventArgs);
                        return rscr;
                    }

                    nTotalPage = pages.Count;
                    int totalPageIndex = 1;
                    switch (range)
                    {
                        case PageRange.PAGERANGE_All:
                            {
                                // For the whole deck the PDF's first page is slide 1, so the page
                                // offset handed on is 0.
                                totalPageIndex = 0;
                                int nTotalPageNumber = totalPageCount;
                                string pdffile = listdstpdf[0];
                                try
                                {
                                    // ConvertAllPDFtoImages receives the shared progressEventArgs,
                                    // and whatever exception it leaves there is copied to the
                                    // completion args afterwards; an exception it throws is stored
                                    // instead.
                                    rscr = ConvertAllPDFtoImages(pdffile, progressEventArgs, pages,
                                        totalPageIndex,
                                        outRootFolder, fileFirstString, nTotalPageNumber,
                                        param);
                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                catch (Exception e)
                                {
                                    completedEventArgs.Exception = e;
                                }
                                if (param.Token.IsCancellationRequested)
                                {
                                    completedEventArgs.CompleteResult = Result.Cancel;
                                }

                                break;
                            }
                        case PageRange.PAGERANGE_FROMTO:
                            {
                                // The contiguous PDF begins at slide pages[0], so pages[0] - 1 is
                                // passed as the offset; e.g. pages 4 to 6 give offset 3.
                                totalPageIndex = pages[0] - 1;
                                string pdffile = listdstpdf[0];
                                try
                                {
                                    rscr = ConvertAllPDFtoImages(pdffile, progressEventArgs, pages,
                                        totalPageIndex,
                                        outRootFolder, fileFirstString, totalPageCount,
                                        param);
                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                catch (Exception e)
                                {
                                    completedEventArgs.Exception = e;
                                }
                                if (param.Token.IsCancellationRequested)
                                {
                                    completedEventArgs.CompleteResult = Result.Cancel;
                                }
                                break;
                            }
                        case PageRange.PAGERANGE_SINGLE:
                            {
                                // Each single-page PDF pairs with the entry of pages at the same
                                // index, the order SavePagesToPDF produced them in.
                                // CompletedPageCount is set before converting, so a page counts as
                                // processed even if ConvertPDFtoImage fails or throws.
                                for (int i = 0; i < listdstpdf.Count; i++)
                                {
                                    string pdffile = listdstpdf[i];
                                    int p = pages[i];
                                    // A slide number outside the presentation stops the loop after
                                    // one progress call carrying the exception.
                                    if (p < 1 || p > totalPageCount)
                                    {
                                        progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                        completedEventArgs.Exception = progressEventArgs.Exception;
                                        InterFace.DoPageFilesChanged(this, progressEventArgs);
                                        break;
                                    }
                                    progressEventArgs.CompletedPageCount = i + 1;
                                    progressEventArgs.PageNum = p;
                                    try
                                    {
                                        rscr = ConvertPDFtoImage(pdffile, progressEventArgs, p,
                                                         outRootFolder, fileFirstString,
                                                         param);
                                    }
                                    catch (Exception e)
                                    {
                                        progressEventArgs.Exception = e;
                                        InterFace.DoPageFilesChanged(this, progressEventArgs);
                                        completedEventArgs.Exception = e;
                                    }
                                    //判断取消
                                    if (param.Token.IsCancellationRequested)
                                    {
                                        completedEventArgs.CompleteResult = Result.Cancel;
                                        break;
                                    }
                                }
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
            }

            // Success is decided by the count alone: when CompletedPageCount matches the requested
            // number of pages the result becomes Success, even if Cancel was recorded on the last
            // page; otherwise the Error, Protected or Cancel set earlier stands.
            completedEventArgs.RequestPageCount = nTotalPage;
            if (progressEventArgs.CompletedPageCount == nTotalPage)
            {
                completedEventArgs.CompleteResult = Result.Success;
            }
            InterFace.DoPageFilesCompleted(this, completedEventArgs);

            return completedEventArgs.CompleteResult;
        }

        /// <summary>
        /// 提取所有页面到文件
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="outRootFolder">输出文件目录</param>
        /// <param name="fileFirstString">输出文件前缀</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override Result CreateAllPageFiles(
           string src,
           string outRootFolder,
           string fileFirstString,
           CreateImageParam param)
        {
            CreatePageFilesCompletedEventArgs completedEventArgs
                = new CreatePageFilesCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.OutRootFolder = outRootFolder;
            completedEventArgs.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;

                InterFace.DoPageFilesCompleted(this, completedEventArgs);

                return Result.Cancel;
            }

            CreatePageFilesProgressChangedEventArgs progressEventArgs
                = new CreatePageFilesProgressChangedEventArgs();
            progressEventArgs.Tag = param.Tag;
            progressEventArgs.Source = src;

            //请求转换的页数
            int nTotalPage = -1;
            // Both counts start at -1 and are filled from the slide or PDF page count once a
            // document is open; the final Success test compares CompletedPageCount against
            // nCompletedPage.
            int nCompletedPage = -1;
            //直接转换
            if (param.IsConvertedDirectly)
            {
                //直接转换为图片文件，单页进度通知
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = null;
                try
                {
                    // Direct route over every slide from 1 to the slide count, so no page list and
                    // no range check are involved.
                    pptDocument = OpenPPTDocument(src, param.PassParam);
                    if (pptDocument == null)
                    {
                        completedEventArgs.CompleteResult = Result.Protected;
                    }
                    else
                    {
                        int nWidth = (int)pptDocument.PageSetup.SlideWidth;
                        int nHeight = (int)pptDocument.PageSetup.SlideHeight;

                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            Size szSrc = new Size(nWidth, nHeight);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }
                        // RequestPageCount becomes known only here, from the slide count, because
                        // the caller gave no page list.
                        nTotalPage = pptDocument.Slides.Count;
                        nCompletedPage = nTotalPage;
                        //请求转换的页数
                        progressEventArgs.RequestPageCount = nCompletedPage;
                        for (int i = 1; i <= nTotalPage; i++)
                        {
                            //页面序号从1开始
                            int pageIndex = i;

                            //创建最初的图片文件
                            string tempFile = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");
                            string dstpdf = string.Format(@"{0}\{1}{2:D5}.{3}", outRootFolder,
                                fileFirstString, pageIndex, param.Format);

                            Microsoft.Office.Interop.PowerPoint.Slide slide = pptDocument.Slides[pageIndex];
                            // Same double-size export as in CreatePageFiles; slides are addressed
                            // directly by their 1-based position in the deck.
                            slide.Export(tempFile, param.Format.ToString(), nWidth * 2, nHeight * 2);
                            //结果文件路径
                            progressEventArgs.Destination = dstpdf;
                            progressEventArgs.PageNum = pageIndex;
                            //更新转换的进度
                            progressEventArgs.CompletedPageCount = i;
                            //进度结果
                            progressEventArgs.ProgressResult = Result.Error;
                            //根据大小重新生成新的文件
                            progressEventArgs.ProgressResult = ResizeImage(tempFile, dstpdf, param);

                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                            // CompletedPageCount was already set to i before ResizeImage ran, so
                            // it counts slides processed, while ProgressResult tells whether this
                            // one was written.
                            InterFace.DoPageFilesChanged(this, progressEventArgs);

                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        ClosePresentation(pptDocument);
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            else
            {
                //先转成PDF,再转图片文件
                try
                {
                    int totalPageCount = 0;
                    Result rscr = Result.Error;
                    // The temporary PDF path is chosen here and handed to SaveAllPageToPDF, so the
                    // cleanup of that file belongs to this method.
                    string pdffile = DocConvertMgr.GetTempFileName("ppt_", ".pdf", "");
                    try
                    {
                        rscr = SaveAllPageToPDF(src, pdffile, param, ref totalPageCount);
                    }
                    catch (Exception e)
                    {
                        completedEventArgs.Exception = e;

                        rscr = Result.Error;
                    }


                    // No slides, Error or Protected ends the run; the completion event carries
                    // that result and no PDF page is read.
                    if (totalPageCount == 0 || rscr == Result.Error || rscr == Result.Protected)
                    {
                        completedEventArgs.CompleteResult = rscr;
                        completedEventArgs.OutRootFolder = outRootFolder;
                        InterFace.DoPageFilesCompleted(this, completedEventArgs);
                        return rscr;
                    }

                    //2012-11-26 自动判断页面大小
                    string password = "";
                    // PDFOpen is obtained from the native library through _dll.Invoke and given
                    // the path and an empty password as UTF-16 byte arrays. A return of -2 or -1
                    // is handled as a failure below, and any other value is used as the handle for
                    // the later native calls.
                    DocConvertMgr.Open open = (DocConvertMgr.Open)DocConvertMgr._dll.Invoke(
                        "PDFOpen", typeof(DocConvertMgr.Open));
                    byte[] filebytes = System.Text.Encoding.Unicode.GetBytes(pdffile);
                    byte[] passwordbytes = System.Text.Encoding.Unicode.GetBytes(password);
                    int retVal = open(filebytes, passwordbytes, null, true);
                    // -2 is reported as ReferenceProtected and -1 as Error; both remove the
                    // temporary PDF and raise the completion event before returning, and the -1
                    // branch relies on CompleteResult still holding its initial Error.
                    if (retVal == -2)
                    {
                        DeleteTempPdf(pdffile);
                        completedEventArgs.CompleteResult = Result.ReferenceProtected;
                        InterFace.DoPageFilesCompleted(this, completedEventArgs);
                        return Result.ReferenceProtected;
                    }
                    else if (retVal == -1)
                    {
                        DeleteTempPdf(pdffile);
                        InterFace.DoPageFilesCompleted(this, completedEventArgs);
                        return Result.Error;
                    }
                    else
                    {
                        int handle = retVal;
                        // From here the page count comes from the PDF rather than PowerPoint, and
                        // it serves both as the requested and the expected completed count.
                        nTotalPage = DocConvertMgr.GetTotalPageCount(handle);//page count
                        nCompletedPage = nTotalPage;
                        //请求转换的页数
                        progressEventArgs.RequestPageCount = nCompletedPage;
                        // With no requested size, the first PDF page's size, treated as 72 dpi,
                        // drives the default output size with the same 200-dpi fallback as the
                        // direct route; a non-zero return from nsGetPageSize closes the handle,
                        // deletes the PDF and reports Error.
                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            //获取第一页页面大小
                            double width = 0;
                            double height = 0;

                            DocConvertMgr.nsGetPageSize getsize = (DocConvertMgr.nsGetPageSize)DocConvertMgr._dll.Invoke(
               "nsGetPageSize", typeof(DocConvertMgr.nsGetPageSize));
                            retVal = getsize(handle, 1, ref width, ref height);
                            if (retVal != 0)
                            {
                                ClosePdfAndDelete(handle, pdffile);
                                completedEventArgs.CompleteResult = Result.Error;
                                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                                return Result.Error;
                            }
                            Size szSrc = new Size((int)width, (int)height);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }
                        for (int i = 1; i <= nTotalPage; i++)
                        {
                            //进度结果
                            progressEventArgs.ProgressResult = Result.Error;
                            //页面序号从1开始
                            int pageIndex = i;
                            progressEventArgs.PageNum = pageIndex;
                            if (pageIndex < 1 || pageIndex > nTotalPage)
                            {
                                progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                completedEventArgs.Exception = progressEventArgs.Exception;
                                InterFace.DoPageFilesChanged(this, progressEventArgs);
                                break;
                            }

                            //结果文件路径
                            string dstpdf = string.Format(@"{0}\{1}{2:D5}.{3}",
                                outRootFolder,
                                fileFirstString,
                                pageIndex,
                                param.Format);
                            progressEventArgs.Destination = dstpdf;

                            //写文件
                            BitmapImage source = new BitmapImage();
                            // GetPdfPagetoBitmapData renders the page at param.Dpi into source;
                            // when it returns false no file is written and ProgressResult stays
                            // Error, yet the page still counts toward CompletedPageCount.
                            if (DocConvertMgr.GetPdfPagetoBitmapData(handle, pageIndex, param.Dpi, ref source))
                            {
                                progressEventArgs.ProgressResult = ResizeImage(source, dstpdf, param);
                                progressEventArgs.CompletedPageCount = i;
                            }
                            //更新转换的进度
                            progressEventArgs.CompletedPageCount = i;
                            InterFace.DoPageFilesChanged(this, progressEventArgs);
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }

                            // A collection with pending finalizers runs after each page, before
                            // the next page is rendered.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                        // PDFClose is looked up the same way as PDFOpen; the handle is closed and
                        // the temporary PDF deleted after the loop, which also covers a break
                        // caused by cancellation.
                        DocConvertMgr.Close close = (DocConvertMgr.Close)DocConvertMgr._dll.Invoke(
                               "PDFClose", typeof(DocConvertMgr.Close));
                        retVal = close(handle);
                        try
                        {
                            File.Delete(pdffile);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
            }
            completedEventArgs.RequestPageCount = nTotalPage;
            // Success requires CompletedPageCount to equal the page count found above; when no
            // document was opened, nCompletedPage is still -1.
            if (progressEventArgs.CompletedPageCount == nCompletedPage)
            {
                completedEventArgs.CompleteResult = Result.Success;
            }
            InterFace.DoPageFilesCompleted(this, completedEventArgs);

            return completedEventArgs.CompleteResult;
        }
        /// <summary>
        /// 异步提取页面到文件
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="pages">页码列表</param>
        /// <param name="outRootFolder">输出文件目录</param>
        /// <param name="fileFirstString">输出文件前缀</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override void CreatePageFilesAsync(
            string src,
            List<int> pages,
            string outRootFolder,
            string fileFirstString,
            CreateImageParam param)
        {
            // Same flow as CreatePageFiles, but without a return value: the outcome reaches the
            // caller only through DoPageFilesCompleted or, on a rethrow, as an exception. Nothing
            // in the body starts other work, so it runs on whatever thread the caller uses.
            CreatePageFilesCompletedEventArgs completedEventArgs
                = new CreatePageFilesCompletedEventArgs();
            completedEventArgs.OutRootFolder = outRootFolder;
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Pages = pages;
            completedEventArgs.Tag = param.Tag;
            // Cancellation requested before the call starts yields a single completion event with
            // Cancel and no PowerPoint instance.
            if (param.Token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;

                InterFace.DoPageFilesCompleted(this, completedEventArgs);

                return;
            }

            CreatePageFilesProgressChangedEventArgs progressEventArgs
                = new CreatePageFilesProgressChangedEventArgs();
            progressEventArgs.Tag = param.Tag;
            progressEventArgs.Source = src;

            //请求转换的页数
            int nCompletedPage = 0;
            // nTotalPage is the length of pages and is what the final Success test compares
            // against.
            int nTotalPage = pages.Count;
            progressEventArgs.RequestPageCount = nTotalPage;
            //直接转换
            if (param.IsConvertedDirectly)
            {
                //直接转换为图片文件，单页进度通知
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = null;
                try
                {
                    pptDocument = OpenPPTDocument(src, param.PassParam);
                    if (pptDocument == null)
                    {
                        completedEventArgs.CompleteResult = Result.Protected;
                    }
                    else
                    {
                        int nWidth = (int)pptDocument.PageSetup.SlideWidth;
                        int nHeight = (int)pptDocument.PageSetup.SlideHeight;
                        // nCompletedPage holds the slide count in this method and only bounds the
                        // page check below.
                        nCompletedPage = pptDocument.Slides.Count;

                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            Size szSrc = new Size(nWidth, nHeight);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }
                        for (int i = 1; i <= pages.Count; i++)
                        {
                            progressEventArgs.ProgressResult = Result.Error;
                            int d = pages[i - 1];
                            progressEventArgs.PageNum = d;
                            // A slide number outside 1..slide count ends the loop after one
                            // progress call; pages before it keep their output files.
                            if (d < 1 || d > nCompletedPage)
                            {
                                progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                completedEventArgs.Exception = progressEventArgs.Exception;
                                InterFace.DoPageFilesChanged(this, progressEventArgs);
                                break;
                            }

                            //创建最初的图片文件
                            string tempFile = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");
                            string dstpdf = string.Format(@"{0}\{1}{2:D5}.{3}", outRootFolder,
                                fileFirstString, d, param.Format);
                            progressEventArgs.Destination = dstpdf;
                            Microsoft.Office.Interop.PowerPoint.Slide slide = pptDocument.Slides[d];
                            // The export at twice the slide size and the resize that follows match
                            // CreatePageFiles, so output files are identical between the two
                            // methods.
                            slide.Export(tempFile, param.Format.ToString(), nWidth * 2, nHeight * 2);
                            //根据大小重新生成新的文件
                            progressEventArgs.ProgressResult = ResizeImage(tempFile, dstpdf, param);
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                            // CompletedPageCount tracks the 1-based position in pages, not the
                            // slide number d.
                            progressEventArgs.CompletedPageCount = i;
                            InterFace.DoPageFilesChanged(this, progressEventArgs);
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        ClosePresentation(pptDocument);
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

            }
            else
            {
                //先转成PDF,再转图片文件
                try
                {
                    int totalPageCount = 0;
                    List<string> listdstpdf = new List<string>();
                    PageRange range = PageRange.PAGERANGE_All;
                    Result rscr = Result.Error;
                    try
                    {
                        // The page-range exception from SavePagesToPDF is caught here and turned
                        // into an Error completion instead of propagating.
                        rscr = SavePagesToPDF(src, pages, ref listdstpdf, ref range, param, ref totalPageCount);
                    }
                    catch (Exception e)
                    {
                        completedEventArgs.Exception = e;

                        rscr = Result.Error;
                    }


                    if (rscr == Result.Error || rscr == Result.Protected || totalPageCount == 0)
                    {
                        completedEventArgs.CompleteResult = rscr;
                        completedEventArgs.OutRootFolder = outRootFolder;
                        InterFace.DoPageFilesCompleted(this, completedEventArgs);
                        return;
                    }

                    // The offset rules match CreatePageFiles: 0 for the whole deck, pages[0] - 1
                    // for a contiguous run, none for single pages.
                    int totalPageIndex = 1;
                    switch (range)
                    {
                        case PageRange.PAGERANGE_All:
                            {
                                totalPageIndex = 0;
                                int nTotalPageNumber = totalPageCount;
                                string pdffile = listdstpdf[0];
                                try
                                {
                                    rscr = ConvertAllPDFtoImages(pdffile, progressEventArgs, pages,
                                        totalPageIndex,
                                        outRootFolder, fileFirstString, nTotalPageNumber,
                                        param);
                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                catch (Exception e)
                                {
                                    completedEventArgs.Exception = e;
                                }
                                if (param.Token.IsCancellationRequested)
                                {
                                    completedEventArgs.CompleteResult = Result.Cancel;
                                }
                                break;
                            }
                        case PageRange.PAGERANGE_FROMTO:
                            {
                                totalPageIndex = pages[0] - 1;
                                string pdffile = listdstpdf[0];
                                try
                                {
                                    rscr = ConvertAllPDFtoImages(pdffile, progressEventArgs, pages,
                                        totalPageIndex,
                                        outRootFolder, fileFirstString, totalPageCount,
                                        param);
                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                catch (Exception e)
                                {
                                    completedEventArgs.Exception = e;
                                }
                                if (param.Token.IsCancellationRequested)
                                {
                                    completedEventArgs.CompleteResult = Result.Cancel;
                                }
                                break;
                            }
                        case PageRange.PAGERANGE_SINGLE:
                            {
                                for (int i = 0; i < listdstpdf.Count; i++)
                                {
                                    string pdffile = listdstpdf[i];
                                    int p = pages[i];
                                    // In this method the out-of-range branch reports the exception
                                    // through the progress call only; completedEventArgs.Exception
                                    // is not set here.
                                    if (p < 1 || p > totalPageCount)
                                    {
                                        progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                        InterFace.DoPageFilesChanged(this, progressEventArgs);
                                        break;
                                    }
                                    progressEventArgs.CompletedPageCount = i + 1;
                                    progressEventArgs.PageNum = p;
                                    try
                                    {
                                        rscr = ConvertPDFtoImage(pdffile, progressEventArgs, p,
                                                         outRootFolder, fileFirstString,
                                                         param);
                                    }
                                    catch (Exception e)
                                    {
                                        progressEventArgs.Exception = e;
                                        InterFace.DoPageFilesChanged(this, progressEventArgs);
                                        completedEventArgs.Exception = e;
                                    }
                                    //判断取消
                                    if (param.Token.IsCancellationRequested)
                                    {
                                        completedEventArgs.CompleteResult = Result.Cancel;
                                        break;
                                    }
                                }
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
            }
            completedEventArgs.RequestPageCount = nTotalPage;
            // The count test mirrors CreatePageFiles: matching pages.Count turns the result into
            // Success.
            if (progressEventArgs.CompletedPageCount == nTotalPage)
            {
                completedEventArgs.CompleteResult = Result.Success;
            }
            InterFace.DoPageFilesCompleted(this, completedEventArgs);
        }
        /// <summary>
        /// 异步提取所有页面到文件
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="outRootFolder">输出文件目录</param>
        /// <param name="fileFirstString">输出文件前缀</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override void CreateAllPageFilesAsync(
            string src,
            string outRootFolder,
            string fileFirstString,
            CreateImageParam param)
        {
            CreatePageFilesCompletedEventArgs completedEventArgs
                = new CreatePageFilesCompletedEventArgs();
            completedEventArgs.OutRootFolder = outRootFolder;
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            // Pages is null because the whole document is converted and no list was given.
            completedEventArgs.Pages = null;
            completedEventArgs.Tag = param.Tag;
            if (param.Token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;

                InterFace.DoPageFilesCompleted(this, completedEventArgs);

                return;
            }

            CreatePageFilesProgressChangedEventArgs progressEventArgs
                = new CreatePageFilesProgressChangedEventArgs();
            progressEventArgs.Tag = param.Tag;
            progressEventArgs.Source = src;

            //请求转换的页数
            int nTotalPage = -1;
            int nCompletedPage = -1;
            //直接转换
            if (param.IsConvertedDirectly)
            {
                //直接转换为图片文件，单页进度通知
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = null;
                try
                {
                    // Direct route over all slides, as in CreateAllPageFiles, raising a progress
                    // call per slide and a completion event at the end.
                    pptDocument = OpenPPTDocument(src, param.PassParam);
                    if (pptDocument == null)
                    {
                        completedEventArgs.CompleteResult = Result.Protected;
                    }
                    else
                    {
                        int nWidth = (int)pptDocument.PageSetup.SlideWidth;
                        int nHeight = (int)pptDocument.PageSetup.SlideHeight;

                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            Size szSrc = new Size(nWidth, nHeight);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }

                        // nTotalPage and nCompletedPage are both the slide count here, so the
                        // final test is satisfied once the last slide has been processed.
                        nTotalPage = pptDocument.Slides.Count;
                        nCompletedPage = nTotalPage;

                        //请求转换的页数
                        progressEventArgs.RequestPageCount = nTotalPage;

                        for (int i = 1; i <= nTotalPage; i++)
                        {
                            //页面序号从1开始
                            int pageIndex = i;

                            //创建最初的图片文件
                            string tempFile = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");
                            string dstpdf = string.Format(@"{0}\{1}{2:D5}.{3}",
                                outRootFolder,
                                fileFirstString,
                                pageIndex,
                                param.Format);

                            Microsoft.Office.Interop.PowerPoint.Slide slide = pptDocument.Slides[pageIndex];
                            // Export at twice the slide size into a temporary file, which
                            // ResizeImage then reduces or enlarges to param.OutSize.
                            slide.Export(tempFile, param.Format.ToString(), nWidth * 2, nHeight * 2);
                            //结果文件路径
                            progressEventArgs.Destination = dstpdf;
                            progressEventArgs.PageNum = pageIndex;
                            //更新转换的进度
                            progressEventArgs.CompletedPageCount = i;
                            //进度结果
                            progressEventArgs.ProgressResult = Result.Error;
                            //根据大小重新生成新的文件
                            progressEventArgs.ProgressResult = ResizeImage(tempFile, dstpdf, param);
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                            InterFace.DoPageFilesChanged(this, progressEventArgs);
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        ClosePresentation(pptDocument);
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            else
            {
                //先转成PDF,再转图片文件
                try
                {
                    int totalPageCount = 0;
                    Result rscr = Result.Error;
                    // The temporary PDF is created and removed by this method; on the failure
                    // returns below it is left to DeleteTempPdf or ClosePdfAndDelete.
                    string pdffile = DocConvertMgr.GetTempFileName("ppt_", ".pdf", "");
                    try
                    {
                        rscr = SaveAllPageToPDF(src, pdffile, param, ref totalPageCount);
                    }
                    catch (Exception e)
                    {
                        completedEventArgs.Exception = e;

                        rscr = Result.Error;
                    }


                    if (totalPageCount == 0 || rscr == Result.Error || rscr == Result.Protected)
                    {
                        completedEventArgs.CompleteResult = rscr;
                        completedEventArgs.OutRootFolder = outRootFolder;
                        InterFace.DoPageFilesCompleted(this, completedEventArgs);
                        return;
                    }

                    //自动判断页面大小
                    string password = "";
                    DocConvertMgr.Open open = (DocConvertMgr.Open)DocConvertMgr._dll.Invoke(
                        "PDFOpen", typeof(DocConvertMgr.Open));
                    byte[] filebytes = System.Text.Encoding.Unicode.GetBytes(pdffile);
                    byte[] passwordbytes = System.Text.Encoding.Unicode.GetBytes(password);
                    // Same native open as CreateAllPageFiles: UTF-16 bytes of the path and of an
                    // empty password, -2 for ReferenceProtected, -1 for Error, any other value a
                    // handle.
                    int retVal = open(filebytes, passwordbytes, null, true);
                    if (retVal == -2)
                    {
                        DeleteTempPdf(pdffile);
                        completedEventArgs.CompleteResult = Result.ReferenceProtected;
                        InterFace.DoPageFilesCompleted(this, completedEventArgs);
                        return;
                    }
                    else if (retVal == -1)
                    {
                        DeleteTempPdf(pdffile);
                        // Here the -1 branch sets Error explicitly before raising the completion
                        // event.
                        completedEventArgs.CompleteResult = Result.Error;
                        InterFace.DoPageFilesCompleted(this, completedEventArgs);
                        return;
                    }
                    else
                    {
                        int handle = retVal;
                        nTotalPage = DocConvertMgr.GetTotalPageCount(handle);//page count
                        nCompletedPage = nTotalPage;
                        //请求转换的页数
                        progressEventArgs.RequestPageCount = nTotalPage;

                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            //获取第一页页面大小
                            double width = 0;
                            double height = 0;

                            DocConvertMgr.nsGetPageSize getsize = (DocConvertMgr.nsGetPageSize)DocConvertMgr._dll.Invoke(
               "nsGetPageSize", typeof(DocConvertMgr.nsGetPageSize));
                            // Page 1 is passed to nsGetPageSize, so the first page alone sets the
                            // default output size for every page.
                            retVal = getsize(handle, 1, ref width, ref height);
                            if (retVal != 0)
                            {
                                ClosePdfAndDelete(handle, pdffile);
                                completedEventArgs.CompleteResult = Result.Error;
                                InterFace.DoPageFilesCompleted(this, completedEventArgs);
                                return;
                            }
                            Size szSrc = new Size((int)width, (int)height);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }

                        for (int i = 1; i <= nTotalPage; i++)
                        {
                            //进度结果
                            progressEventArgs.ProgressResult = Result.Error;
                            //页面序号从1开始
                            int pageIndex = i;
                            progressEventArgs.PageNum = pageIndex;
                            if (pageIndex < 1 || pageIndex > nTotalPage)
                            {
                                progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                completedEventArgs.Exception = progressEventArgs.Exception;
                                InterFace.DoPageFilesChanged(this, progressEventArgs);
                                break;
                            }
                            //结果文件路径
                            string dstpdf = string.Format(@"{0}\{1}{2:D5}.{3}",
                                outRootFolder,
                                fileFirstString,
                                pageIndex,
                                param.Format);
                            progressEventArgs.Destination = dstpdf;

                            //写文件
                            BitmapImage source = new BitmapImage();
                            // Rendering uses param.Dpi, which the default-size step above may have
                            // just set to 200.
                            if (DocConvertMgr.GetPdfPagetoBitmapData(handle, pageIndex, param.Dpi, ref source))
                            {
                                progressEventArgs.ProgressResult = ResizeImage(source, dstpdf, param);
                                progressEventArgs.CompletedPageCount = i;
                            }
                            //更新转换的进度
                            progressEventArgs.CompletedPageCount = i;
                            InterFace.DoPageFilesChanged(this, progressEventArgs);
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }

                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                        DocConvertMgr.Close close = (DocConvertMgr.Close)DocConvertMgr._dll.Invoke(
                               "PDFClose", typeof(DocConvertMgr.Close));
                        // The return value of PDFClose is stored but not checked; the temporary
                        // PDF is then deleted with any failure ignored.
                        retVal = close(handle);
                        try
                        {
                            File.Delete(pdffile);
                        }
                        catch
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
            }
            //请求转换的页数
            completedEventArgs.RequestPageCount = nTotalPage;
            // Success requires every page of the PDF to have been processed; a cancel break before
            // the end leaves Cancel in place.
            if (progressEventArgs.CompletedPageCount == nCompletedPage)
            {
                completedEventArgs.CompleteResult = Result.Success;
            }
            InterFace.DoPageFilesCompleted(this, completedEventArgs);
        }

        /// <summary>
        /// 提取页面到BitmapImage内存,多应用于小图内存
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="pages">页码列表</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override Result CreatePageBitmaps(
            string src,
            List<int> pages,
            CreateImageParam param)
        {
            // Same two routes as CreatePageFiles, but each page becomes a BitmapImage handed to
            // DoPageBitmapProgress instead of a file, and completion goes through
            // DoPageBitmapCompleted.
            CreatePageBitmapsCompletedEventArgs completedEventArgs
                = new CreatePageBitmapsCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Pages = pages;
            completedEventArgs.Tag = param.Tag;

            // Early cancellation reports through the bitmap completion event, not the file one.
            if (param.Token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;

                InterFace.DoPageBitmapCompleted(this, completedEventArgs);

                return Result.Cancel;
            }

            CreatePageBitmapsProgressChangedEventArgs progressEventArgs
                = new CreatePageBitmapsProgressChangedEventArgs();
            progressEventArgs.Tag = param.Tag;
            progressEventArgs.Source = src;

            //请求转换的页数
            int nCompletedPage = 0;
            int nTotalPage = pages.Count;
            progressEventArgs.RequestPageCount = nTotalPage;
            //直接转换
            if (param.IsConvertedDirectly)
            {
                //直接转换为图片文件，单页进度通知
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = OpenPPTDocument(src, param.PassParam);
                try
                {
                    if (pptDocument == null)
                    {
                        completedEventArgs.CompleteResult = Result.Protected;
                    }
                    else
                    {
                        int nWidth = (int)pptDocument.PageSetup.SlideWidth;
                        int nHeight = (int)pptDocument.PageSetup.SlideHeight;
                        // nCompletedPage holds the slide count and bounds the page check; the
                        // final test still compares against pages.Count.
                        nCompletedPage = pptDocument.Slides.Count;

                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            Size szSrc = new Size(nWidth, nHeight);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }

                        for (int i = 1; i <= pages.Count; i++)
                        {
                            progressEventArgs.ProgressResult = Result.Error;
                            int d = pages[i - 1];
                            progressEventArgs.PageNum = d;
                            // An invalid slide number ends the loop after one progress call
                            // carrying the exception; earlier pages have already been delivered.
                            if (d < 1 || d > nCompletedPage)
                            {
                                progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                completedEventArgs.Exception = progressEventArgs.Exception;
                                InterFace.DoPageBitmapProgress(this, progressEventArgs);
                                break;
                            }

                            //创建最初的图片文件
                            string tempFile = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");
                            Microsoft.Office.Interop.PowerPoint.Slide slide = pptDocument.Slides[d];
                            slide.Export(tempFile, param.Format.ToString(), nWidth * 2, nHeight * 2);
                            //根据大小重新生成新的图片
                            BitmapImage image = new BitmapImage();
                            // ResizeImage fills image from the temporary export. Only a non-null
                            // image with Success updates the args, so a failed page leaves
                            // ProgressResult at Error and CompletedPageCount at the previous
                            // page's value.
                            Result rst = ResizeImage(tempFile, ref image, param);
                            if (image != null && rst == Result.Success)
                            {
                                progressEventArgs.image = image;
                                progressEventArgs.ProgressResult = Result.Success;
                                progressEventArgs.CompletedPageCount = i;
                            }
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                            InterFace.DoPageBitmapProgress(this, progressEventArgs);
                            // The image's stream is disposed as soon as the progress call returns,
                            // so a handler must take what it needs from the image during the call.
                            // The image field is not cleared between pages, so ProgressResult, not
                            // a non-null image, tells whether this page succeeded.
                            if (progressEventArgs.image != null)
                            {
                                if (progressEventArgs.image.StreamSource != null)
                                {
                                    progressEventArgs.image.StreamSource.Dispose();
                                }
                            }
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        ClosePresentation(pptDocument);
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

            }
            else
            {
                //先转成PDF,再转图片进行显示
                try
                {
                    int totalPageCount = 0;
                    List<string> listdstpdf = new List<string>();
                    PageRange range = PageRange.PAGERANGE_All;
                    Result rscr = Result.Error;
                    try
                    {
                        // The same SavePagesToPDF split into whole, contiguous or single-page PDFs
                        // drives the bitmap conversion below.
                        rscr = SavePagesToPDF(src, pages, ref listdstpdf, ref range, param, ref totalPageCount);
                    }
                    catch (Exception e)
                    {
                        completedEventArgs.Exception = e;
                        rscr = Result.Error;
                    }


                    // Unlike the file methods, the early completion here does not set an output
                    // folder, since none exists for bitmaps.
                    if (rscr == Result.Error || rscr == Result.Protected || totalPageCount == 0)
                    {
                        completedEventArgs.CompleteResult = rscr;
                        InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                        return rscr;
                    }

                    int totalPageIndex = 1;
                    switch (range)
                    {
                        case PageRange.PAGERANGE_All:
                            {
                                totalPageIndex = 0;
                                int nTotalPageNumber = totalPageCount;
                                string pdffile = listdstpdf[0];
                                try
                                {
                                    // ConvertAllPDFtoBitmaps takes the PDF, the shared progress
                                    // args, the page list, the start offset and the slide count;
                                    // no folder or prefix is involved.
                                    rscr = ConvertAllPDFtoBitmaps(pdffile, progressEventArgs, pages,
                                        totalPageIndex, totalPageCount, param);

                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                catch (Exception e)
                                {
                                    completedEventArgs.Exception = e;
                                }
                                //判断取消
                                if (param.Token.IsCancellationRequested)
                                {
                                    completedEventArgs.CompleteResult = Result.Cancel;
                                }
                                else
                                {
                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                break;
                            }
                        case PageRange.PAGERANGE_FROMTO:
                            {
                                totalPageIndex = pages[0] - 1;
                                string pdffile = listdstpdf[0];
                                try
                                {
                                    rscr = ConvertAllPDFtoBitmaps(pdffile, progressEventArgs, pages,
                                        totalPageIndex, totalPageCount, param);

                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                catch (Exception e)
                                {
                                    completedEventArgs.Exception = e;
                                }
                                //判断取消
                                if (param.Token.IsCancellationRequested)
                                {
                                    completedEventArgs.CompleteResult = Result.Cancel;
                                }
                                else
                                {
                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                break;
                            }
                        case PageRange.PAGERANGE_SINGLE:
                            {
                                // Each single-page PDF is converted with ConvertPDFtoBitmap using
                                // the page number at the same index in pages.
                                for (int i = 0; i < listdstpdf.Count; i++)
                                {
                                    string pdffile = listdstpdf[i];
                                    int p = pages[i];
                                    if (p < 1 || p > totalPageCount)
                                    {
                                        progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                        completedEventArgs.Exception = progressEventArgs.Exception;
                                        InterFace.DoPageBitmapProgress(this, progressEventArgs);
                                        break;

                                    }
                                    progressEventArgs.CompletedPageCount = i + 1;
                                    progressEventArgs.PageNum = p;
                                    try
                                    {
                                        // CompletedPageCount was set before this call, so a page
                                        // counts as processed even if conversion fails.
                                        rscr = ConvertPDFtoBitmap(pdffile, progressEventArgs, p, param);
                                    }
                                    catch (Exception e)
                                    {
                                        progressEventArgs.Exception = e;
                                        InterFace.DoPageBitmapProgress(this, progressEventArgs);
                                        completedEventArgs.Exception = e;
                                    }
                                    //判断取消
                                    if (param.Token.IsCancellationRequested)
                                    {
                                        completedEventArgs.CompleteResult = Result.Cancel;
                                        break;
                                    }
                                }
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
            }
            completedEventArgs.RequestPageCount = nTotalPage;
            // In both routes of this method the Success test compares against pages.Count.
            if (progressEventArgs.CompletedPageCount == nTotalPage)
            {
                completedEventArgs.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, completedEventArgs);
            return completedEventArgs.CompleteResult;
        }

        /// <summary>
        /// 提取所有页面到BItmapImage内存,多应用于小图内存
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override Result CreateAllPageBitmaps(
            string src,
            CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs completedEventArgs
                = new CreatePageBitmapsCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Tag = param.Tag;

            // Early cancellation reports Cancel through the bitmap completion event without
            // opening the file.
            if (param.Token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;

                InterFace.DoPageBitmapCompleted(this, completedEventArgs);

                return Result.Cancel;
            }

            CreatePageBitmapsProgressChangedEventArgs progressEventArgs
                = new CreatePageBitmapsProgressChangedEventArgs();
            progressEventArgs.Tag = param.Tag;
            progressEventArgs.Source = src;

            //请求转换的页数
            int nCompletedPage = -1;
            // Both counts stay -1 until the slide or PDF page count is known.
            int nTotalPage = -1;
            //直接转换
            if (param.IsConvertedDirectly)
            {
                //直接转换为图片文件，单页进度通知
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = OpenPPTDocument(src, param.PassParam);
                try
                {
                    if (pptDocument == null)
                    {
                        completedEventArgs.CompleteResult = Result.Protected;
                    }
                    else
                    {
                        int nWidth = (int)pptDocument.PageSetup.SlideWidth;
                        int nHeight = (int)pptDocument.PageSetup.SlideHeight;

                        // Default output size uses the same rule as the other methods: slide size
                        // at param.Dpi, with a 200-dpi fallback that also triggers
                        // CaculateNewWidthHeight.
                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            Size szSrc = new Size(nWidth, nHeight);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }

                        nCompletedPage = pptDocument.Slides.Count;
                        nTotalPage = nCompletedPage;

                        //请求转换的页数
                        progressEventArgs.RequestPageCount = nTotalPage;

                        for (int i = 1; i <= nTotalPage; i++)
                        {
                            //进度结果
                            progressEventArgs.ProgressResult = Result.Error;
                            //页面序号从1开始
                            int pageIndex = i;
                            progressEventArgs.PageNum = pageIndex;

                            //创建最初的图片文件
                            string tempFile = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");


                            Microsoft.Office.Interop.PowerPoint.Slide slide = pptDocument.Slides[pageIndex];
                            slide.Export(tempFile, param.Format.ToString(), nWidth * 2, nHeight * 2);
                            //根据大小重新生成新的图片
                            BitmapImage image = new BitmapImage();
                            // Only a successful resize moves CompletedPageCount forward, so a
                            // failed page makes the final count fall short of the slide count.
                            Result rst = ResizeImage(tempFile, ref image, param);
                            if (image != null && rst == Result.Success)
                            {
                                progressEventArgs.image = image;
                                progressEventArgs.ProgressResult = Result.Success;
                                //更新转换的进度
                                progressEventArgs.CompletedPageCount = i;
                            }
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                            InterFace.DoPageBitmapProgress(this, progressEventArgs);
                            // The stream behind the delivered image is disposed right after the
                            // handler returns, as in CreatePageBitmaps.
                            if (progressEventArgs.image != null)
                            {
                                if (progressEventArgs.image.StreamSource != null)
                                {
                                    progressEventArgs.image.StreamSource.Dispose();
                                }
                            }
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        ClosePresentation(pptDocument);
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            else
            {
                //先转成PDF,再转图片文件
                try
                {
                    int totalPageCount = 0;
                    Result rscr = Result.Error;
                    string dstpdf = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");
                    // The PDF gets its own temporary path, separate from the image-format path
                    // created just above.
                    string pdffile = DocConvertMgr.GetTempFileName("ppt_", ".pdf", "");
                    try
                    {
                        rscr = SaveAllPageToPDF(src, pdffile, param, ref totalPageCount);
                    }
                    catch (Exception e)
                    {
                        completedEventArgs.Exception = e;

                        rscr = Result.Error;
                    }


                    if (totalPageCount == 0 || rscr == Result.Error || rscr == Result.Protected)
                    {
                        completedEventArgs.CompleteResult = rscr;
                        InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                        return rscr;
                    }

                    //自动判断页面大小
                    string password = "";
                    DocConvertMgr.Open open = (DocConvertMgr.Open)DocConvertMgr._dll.Invoke(
                        "PDFOpen", typeof(DocConvertMgr.Open));
                    byte[] filebytes = System.Text.Encoding.Unicode.GetBytes(pdffile);
                    byte[] passwordbytes = System.Text.Encoding.Unicode.GetBytes(password);
                    // The exported PDF is opened through the native library exactly as in
                    // CreateAllPageFiles; the -1 branch relies on CompleteResult still holding its
                    // initial Error.
                    int retVal = open(filebytes, passwordbytes, null, true);
                    if (retVal == -2)
                    {
                        DeleteTempPdf(pdffile);
                        completedEventArgs.CompleteResult = Result.ReferenceProtected;
                        InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                        return Result.ReferenceProtected;
                    }
                    else if (retVal == -1)
                    {
                        DeleteTempPdf(pdffile);
                        InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                        return Result.Error;
                    }
                    else
                    {
                        int handle = retVal;
                        nTotalPage = DocConvertMgr.GetTotalPageCount(handle);//page count
                        nCompletedPage = nTotalPage;
                        //请求转换的页数
                        progressEventArgs.RequestPageCount = nTotalPage;
                        // The first page's size sets the default output size; a non-zero return
                        // from nsGetPageSize closes the handle, deletes the PDF and ends with
                        // Error.
                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            //获取第一页页面大小
                            double width = 0;
                            double height = 0;

                            DocConvertMgr.nsGetPageSize getsize = (DocConvertMgr.nsGetPageSize)DocConvertMgr._dll.Invoke(
               "nsGetPageSize", typeof(DocConvertMgr.nsGetPageSize));
                            retVal = getsize(handle, 1, ref width, ref height);
                            if (retVal != 0)
                            {
                                ClosePdfAndDelete(handle, pdffile);
                                completedEventArgs.CompleteResult = Result.Error;
                                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                                return Result.Error;
                            }
                            Size szSrc = new Size((int)width, (int)height);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }

                        for (int i = 1; i <= nTotalPage; i++)
                        {
                            int pageIndex = i;
                            progressEventArgs.PageNum = pageIndex;
                            // CompletedPageCount is set at the top of each iteration, so every
                            // page visited counts whether or not rendering succeeded.
                            progressEventArgs.CompletedPageCount = i;
                            //进度结果
                            progressEventArgs.ProgressResult = Result.Error;

                            BitmapImage source = new BitmapImage();
                            // The page is rendered at param.Dpi into source and then resized into
                            // oImageTemp, which is what the handler receives.
                            if (DocConvertMgr.GetPdfPagetoBitmapData(handle, pageIndex, param.Dpi, ref source))
                            {
                                BitmapImage oImageTemp = new BitmapImage();
                                rscr = ResizeImage(source, ref oImageTemp, param);
                                if (oImageTemp != null && rscr == Result.Success)
                                {
                                    progressEventArgs.image = oImageTemp;
                                    progressEventArgs.ProgressResult = Result.Success;
                                }
                                // The source bitmap's stream is disposed once the resized copy
                                // exists, before the progress call.
                                if (source != null)
                                {
                                    if (source.StreamSource != null)
                                        source.StreamSource.Dispose();
                                }
                            }
                            //更新转换的进度
                            progressEventArgs.CompletedPageCount = i;

                            InterFace.DoPageBitmapProgress(this, progressEventArgs);
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                        // After the loop the native handle is closed and the temporary PDF
                        // deleted, including after a cancellation break.
                        DocConvertMgr.Close close = (DocConvertMgr.Close)DocConvertMgr._dll.Invoke(
                               "PDFClose", typeof(DocConvertMgr.Close));
                        retVal = close(handle);
                        try
                        {
                            File.Delete(pdffile);
                        }
                        catch
                        {
                        }

                        // One more progress call then repeats the last page's args, after which
                        // that image's stream is disposed.
                        InterFace.DoPageBitmapProgress(this, progressEventArgs);
                        if (progressEventArgs.image != null)
                        {
                            if (progressEventArgs.image.StreamSource != null)
                            {
                                progressEventArgs.image.StreamSource.Dispose();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
            }
            completedEventArgs.RequestPageCount = nTotalPage;
            // Success requires the processed count to equal the PDF's or the deck's page count.
            if (progressEventArgs.CompletedPageCount == nTotalPage)
            {
                completedEventArgs.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, completedEventArgs);
            return completedEventArgs.CompleteResult;
        }
        /// <summary>
        /// 异步提取页面到BitmapImage内存,多应用于小图内存
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="pages">页码列表</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override void CreatePageBitmapsAsync(
            string src,
            List<int> pages,
            CreateImageParam param)
        {
            // Mirror of CreatePageBitmaps without a return value: the outcome reaches the caller
            // through DoPageBitmapCompleted, or as an exception on a rethrow, which raises no
            // completion event.
            CreatePageBitmapsCompletedEventArgs completedEventArgs
                = new CreatePageBitmapsCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Pages = pages;
            completedEventArgs.Tag = param.Tag;

            if (param.Token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;

                InterFace.DoPageBitmapCompleted(this, completedEventArgs);

                return;
            }

            CreatePageBitmapsProgressChangedEventArgs progressEventArgs
                = new CreatePageBitmapsProgressChangedEventArgs();
            progressEventArgs.Tag = param.Tag;
            progressEventArgs.Source = src;

            //请求转换的页数
            int nCompletedPage = 0;
            int nTotalPage = pages.Count;
            // RequestPageCount is the length of pages and is set before PowerPoint is started.
            progressEventArgs.RequestPageCount = nTotalPage;
            //直接转换
            if (param.IsConvertedDirectly)
            {
                //直接转换为图片文件，单页进度通知
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = OpenPPTDocument(src, param.PassParam);
                try
                {
                    if (pptDocument == null)
                    {
                        completedEventArgs.CompleteResult = Result.Protected;
                    }
                    else
                    {
                        int nWidth = (int)pptDocument.PageSetup.SlideWidth;
                        int nHeight = (int)pptDocument.PageSetup.SlideHeight;
                        // nCompletedPage holds the slide count and bounds the range check; the
                        // Success test uses nTotalPage.
                        nCompletedPage = pptDocument.Slides.Count;

                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            Size szSrc = new Size(nWidth, nHeight);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }

                        for (int i = 1; i <= pages.Count; i++)
                        {
                            progressEventArgs.ProgressResult = Result.Error;
                            int d = pages[i - 1];
                            progressEventArgs.PageNum = d;
                            // A slide number outside the deck ends the loop after one progress
                            // call carrying the exception.
                            if (d < 1 || d > nCompletedPage)
                            {
                                progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                completedEventArgs.Exception = progressEventArgs.Exception;
                                InterFace.DoPageBitmapProgress(this, progressEventArgs);
                                break;
                            }

                            //创建最初的图片文件
                            string tempFile = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");
                            Microsoft.Office.Interop.PowerPoint.Slide slide = pptDocument.Slides[d];
                            slide.Export(tempFile, param.Format.ToString(), nWidth * 2, nHeight * 2);
                            //根据大小重新生成新的图片
                            BitmapImage image = new BitmapImage();
                            // Only a non-null image with Success advances CompletedPageCount, so a
                            // failed resize makes the run end without Success.
                            Result rst = ResizeImage(tempFile, ref image, param);
                            if (image != null && rst == Result.Success)
                            {
                                progressEventArgs.image = image;
                                progressEventArgs.ProgressResult = Result.Success;
                                progressEventArgs.CompletedPageCount = i;
                            }
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                            InterFace.DoPageBitmapProgress(this, progressEventArgs);
                            // The image's stream is disposed right after the handler returns, as
                            // in the synchronous version.
                            if (progressEventArgs.image != null)
                            {
                                if (progressEventArgs.image.StreamSource != null)
                                {
                                    progressEventArgs.image.StreamSource.Dispose();
                                }
                            }
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        ClosePresentation(pptDocument);
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            else
            {
                //先转成PDF,再转图片进行显示
                try
                {
                    int totalPageCount = 0;
                    List<string> listdstpdf = new List<string>();
                    PageRange range = PageRange.PAGERANGE_All;
                    Result rscr = Result.Error;
                    try
                    {
                        // The page-range exception from SavePagesToPDF is stored on the completion
                        // args and handled as Error.
                        rscr = SavePagesToPDF(src, pages, ref listdstpdf, ref range, param, ref totalPageCount);
                    }
                    catch (Exception e)
                    {
                        completedEventArgs.Exception = e;
                        rscr = Result.Error;
                    }


                    if (rscr == Result.Error || rscr == Result.Protected || totalPageCount == 0)
                    {
                        completedEventArgs.CompleteResult = rscr;
                        InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                        return;
                    }

                    // nTotalPage is reassigned the same pages.Count value it already had.
                    nTotalPage = pages.Count;
                    int totalPageIndex = 1;
                    switch (range)
                    {
                        case PageRange.PAGERANGE_All:
                            {
                                totalPageIndex = 0;
                                int nTotalPageNumber = totalPageCount;
                                string pdffile = listdstpdf[0];
                                try
                                {
                                    rscr = ConvertAllPDFtoBitmaps(pdffile, progressEventArgs, pages,
                                        totalPageIndex, totalPageCount, param);

                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                catch (Exception e)
                                {
                                    completedEventArgs.Exception = e;
                                }
                                //判断取消
                                if (param.Token.IsCancellationRequested)
                                {
                                    completedEventArgs.CompleteResult = Result.Cancel;
                                }
                                else
                                {
                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                break;
                            }
                        case PageRange.PAGERANGE_FROMTO:
                            {
                                // The contiguous PDF starts at slide pages[0], so pages[0] - 1 is
                                // the offset; e.g. pages 3 to 8 give offset 2.
                                totalPageIndex = pages[0] - 1;
                                string pdffile = listdstpdf[0];
                                try
                                {
                                    rscr = ConvertAllPDFtoBitmaps(pdffile, progressEventArgs, pages,
                                        totalPageIndex, totalPageCount, param);

                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                catch (Exception e)
                                {
                                    completedEventArgs.Exception = e;
                                }
                                //判断取消
                                if (param.Token.IsCancellationRequested)
                                {
                                    completedEventArgs.CompleteResult = Result.Cancel;
                                }
                                else
                                {
                                    completedEventArgs.Exception = progressEventArgs.Exception;
                                }
                                break;
                            }
                        case PageRange.PAGERANGE_SINGLE:
                            {
                                // Single-page PDFs pair by index with pages, and each is converted
                                // with ConvertPDFtoBitmap.
                                for (int i = 0; i < listdstpdf.Count; i++)
                                {
                                    string pdffile = listdstpdf[i];
                                    int p = pages[i];
                                    if (p < 1 || p > totalPageCount)
                                    {
                                        progressEventArgs.Exception = new ShPageNumberOutOfRangeException();
                                        completedEventArgs.Exception = progressEventArgs.Exception;
                                        InterFace.DoPageBitmapProgress(this, progressEventArgs);
                                        break;

                                    }
                                    progressEventArgs.CompletedPageCount = i + 1;
                                    progressEventArgs.PageNum = p;
                                    try
                                    {
                                        // CompletedPageCount was set before this call, so a page
                                        // counts as processed even if conversion throws.
                                        rscr = ConvertPDFtoBitmap(pdffile, progressEventArgs, p, param);
                                    }
                                    catch (Exception e)
                                    {
                                        progressEventArgs.Exception = e;
                                        InterFace.DoPageBitmapProgress(this, progressEventArgs);
                                        completedEventArgs.Exception = e;
                                    }
                                    //判断取消
                                    if (param.Token.IsCancellationRequested)
                                    {
                                        completedEventArgs.CompleteResult = Result.Cancel;
                                        break;
                                    }
                                }
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
            }
            // The count test against pages.Count decides Success, overriding a Cancel recorded on
            // the final page.
            completedEventArgs.RequestPageCount = nTotalPage;
            if (progressEventArgs.CompletedPageCount == nTotalPage)
            {
                completedEventArgs.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, completedEventArgs);
        }
        /// <summary>
        /// 异步提取所有页面到BItmapImage内存,多应用于小图内存
        /// </summary>
        /// <param name="src">源文件路径</param>
        /// <param name="param"></param>
        /// <returns></returns>
        public override void CreateAllPageBitmapsAsync(
            string src,
            CreateImageParam param)
        {
            CreatePageBitmapsCompletedEventArgs completedEventArgs
                = new CreatePageBitmapsCompletedEventArgs();
            completedEventArgs.CompleteResult = Result.Error;
            completedEventArgs.Source = src;
            completedEventArgs.Tag = param.Tag;

            // Early cancellation reports Cancel without starting PowerPoint.
            if (param.Token.IsCancellationRequested)
            {
                completedEventArgs.CompleteResult = Result.Cancel;

                InterFace.DoPageBitmapCompleted(this, completedEventArgs);

                return;
            }

            CreatePageBitmapsProgressChangedEventArgs progressEventArgs
                = new CreatePageBitmapsProgressChangedEventArgs();
            progressEventArgs.Tag = param.Tag;
            progressEventArgs.Source = src;

            //请求转换的页数
            int nCompletedPage = -1;
            // Both counts stay -1 until the slide or PDF page count is read.
            int nTotalPage = -1;
            //直接转换
            if (param.IsConvertedDirectly)
            {
                //直接转换为图片文件，单页进度通知
                Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = OpenPPTDocument(src, param.PassParam);
                try
                {
                    if (pptDocument == null)
                    {
                        completedEventArgs.CompleteResult = Result.Protected;
                    }
                    else
                    {
                        int nWidth = (int)pptDocument.PageSetup.SlideWidth;
                        int nHeight = (int)pptDocument.PageSetup.SlideHeight;

                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            Size szSrc = new Size(nWidth, nHeight);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }

                        // The slide count is both the requested and the expected completed count
                        // for the direct route.
                        nCompletedPage = pptDocument.Slides.Count;
                        nTotalPage = nCompletedPage;

                        //请求转换的页数
                        progressEventArgs.RequestPageCount = nTotalPage;

                        for (int i = 1; i <= nTotalPage; i++)
                        {
                            //进度结果
                            progressEventArgs.ProgressResult = Result.Error;
                            //页面序号从1开始
                            int pageIndex = i;
                            progressEventArgs.PageNum = pageIndex;

                            //创建最初的图片文件
                            string tempFile = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");


                            Microsoft.Office.Interop.PowerPoint.Slide slide = pptDocument.Slides[pageIndex];
                            slide.Export(tempFile, param.Format.ToString(), nWidth * 2, nHeight * 2);
                            //根据大小重新生成新的图片
                            BitmapImage image = new BitmapImage();
                            // A failed resize leaves ProgressResult at Error and does not move
                            // CompletedPageCount.
                            Result rst = ResizeImage(tempFile, ref image, param);
                            if (image != null && rst == Result.Success)
                            {
                                progressEventArgs.image = image;
                                progressEventArgs.ProgressResult = Result.Success;
                                progressEventArgs.CompletedPageCount = i;
                            }
                            try
                            {
                                File.Delete(tempFile);
                            }
                            catch
                            {
                            }
                            InterFace.DoPageBitmapProgress(this, progressEventArgs);
                            // The stream behind the delivered image is disposed right after the
                            // handler returns.
                            if (progressEventArgs.image != null)
                            {
                                if (progressEventArgs.image.StreamSource != null)
                                {
                                    progressEventArgs.image.StreamSource.Dispose();
                                }
                            }

                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
                finally
                {
                    if (pptDocument != null)
                    {
                        ClosePresentation(pptDocument);
                        pptDocument = null;
                    }

                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }
            }
            else
            {
                //先转成PDF,再转图片文件
                try
                {
                    int totalPageCount = 0;
                    Result rscr = Result.Error;
                    string dstpdf = DocConvertMgr.GetTempFileName("ppt_", "." + param.Format, "");
                    string pdffile = DocConvertMgr.GetTempFileName("ppt_", ".pdf", "");
                    try
                    {
                        // SaveAllPageToPDF writes the whole deck into the temporary PDF and
                        // reports the slide count through totalPageCount.
                        rscr = SaveAllPageToPDF(src, pdffile, param, ref totalPageCount);
                    }
                    catch (Exception e)
                    {
                        completedEventArgs.Exception = e;

                        rscr = Result.Error;
                    }


                    if (totalPageCount == 0 || rscr == Result.Error || rscr == Result.Protected)
                    {
                        completedEventArgs.CompleteResult = rscr;
                        InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                        return;
                    }

                    //自动判断页面大小
                    string password = "";
                    DocConvertMgr.Open open = (DocConvertMgr.Open)DocConvertMgr._dll.Invoke(
                        "PDFOpen", typeof(DocConvertMgr.Open));
                    byte[] filebytes = System.Text.Encoding.Unicode.GetBytes(pdffile);
                    byte[] passwordbytes = System.Text.Encoding.Unicode.GetBytes(password);
                    // Same native open and return-code handling as CreateAllPageBitmaps, except
                    // that the -1 branch sets Error explicitly.
                    int retVal = open(filebytes, passwordbytes, null, true);
                    if (retVal == -2)
                    {
                        DeleteTempPdf(pdffile);
                        completedEventArgs.CompleteResult = Result.ReferenceProtected;
                        InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                        return;
                    }
                    else if (retVal == -1)
                    {
                        DeleteTempPdf(pdffile);
                        completedEventArgs.CompleteResult = Result.Error;
                        InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                        return;
                    }
                    else
                    {
                        int handle = retVal;
                        // From here the page count comes from the PDF, not from PowerPoint.
                        nTotalPage = DocConvertMgr.GetTotalPageCount(handle);//page count
                        nCompletedPage = nTotalPage;
                        //请求转换的页数
                        progressEventArgs.RequestPageCount = nTotalPage;
                        if (param.OutSize.Width == -1 && param.OutSize.Height == -1)
                        {
                            //获取第一页页面大小
                            double width = 0;
                            double height = 0;

                            DocConvertMgr.nsGetPageSize getsize = (DocConvertMgr.nsGetPageSize)DocConvertMgr._dll.Invoke(
               "nsGetPageSize", typeof(DocConvertMgr.nsGetPageSize));
                            // Page 1's size sets the default output size for every page; a
                            // non-zero return ends the run with Error after closing and deleting
                            // the PDF.
                            retVal = getsize(handle, 1, ref width, ref height);
                            if (retVal != 0)
                            {
                                ClosePdfAndDelete(handle, pdffile);
                                completedEventArgs.CompleteResult = Result.Error;
                                InterFace.DoPageBitmapCompleted(this, completedEventArgs);
                                return;
                            }
                            Size szSrc = new Size((int)width, (int)height);
                            int OldDPI = param.Dpi;
                            if (param.Dpi <= 0)
                            {
                                param.Dpi = 200;
                            }
                            param.OutSize = GetSizeInNewDPI(szSrc, 72, param.Dpi);
                            if (OldDPI <= 0)
                            {
                                InterFace.CaculateNewWidthHeight(param);
                            }
                        }

                        for (int i = 1; i <= nTotalPage; i++)
                        {
                            int pageIndex = i;
                            progressEventArgs.PageNum = pageIndex;
                            // The page counts as processed as soon as it is visited, whether or
                            // not rendering succeeds.
                            progressEventArgs.CompletedPageCount = i;
                            //进度结果
                            progressEventArgs.ProgressResult = Result.Error;

                            BitmapImage source = new BitmapImage();
                            if (DocConvertMgr.GetPdfPagetoBitmapData(handle, pageIndex, param.Dpi, ref source))
                            {
                                BitmapImage oImageTemp = new BitmapImage();
                                rscr = ResizeImage(source, ref oImageTemp, param);
                                if (oImageTemp != null && rscr == Result.Success)
                                {
                                    progressEventArgs.image = oImageTemp;
                                    progressEventArgs.ProgressResult = Result.Success;
                                }
                                if (source != null)
                                {
                                    if (source.StreamSource != null)
                                        source.StreamSource.Dispose();
                                }
                            }
                            InterFace.DoPageBitmapProgress(this, progressEventArgs);
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            //判断取消
                            if (param.Token.IsCancellationRequested)
                            {
                                completedEventArgs.CompleteResult = Result.Cancel;
                                break;
                            }
                        }
                        // The handle is closed and the temporary PDF deleted after the loop, then
                        // one more progress call repeats the last page's args.
                        DocConvertMgr.Close close = (DocConvertMgr.Close)DocConvertMgr._dll.Invoke(
                               "PDFClose", typeof(DocConvertMgr.Close));
                        retVal = close(handle);
                        try
                        {
                            File.Delete(pdffile);
                        }
                        catch
                        {
                        }
                        InterFace.DoPageBitmapProgress(this, progressEventArgs);
                        if (progressEventArgs.image != null)
                        {
                            if (progressEventArgs.image.StreamSource != null)
                            {
                                progressEventArgs.image.StreamSource.Dispose();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    completedEventArgs.CompleteResult = Result.Error;
                    throw e;
                }
            }
            // Success requires the processed count to equal the PDF's or the deck's page count.
            completedEventArgs.RequestPageCount = nTotalPage;
            if (progressEventArgs.CompletedPageCount == nTotalPage)
            {
                completedEventArgs.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, completedEventArgs);
        }

        #region ISF
        /// <summary>
        /// Places the image on the slide as an embedded copy rather than a link (LinkToFile false,
        /// SaveWithDocument true), 200 points from the left and top and sized to 250 by 250 points
        /// whatever the image's aspect ratio; despite its name, the parameter pptDocument is a
        /// single slide.
        /// </summary>
        public void AddPicture(Microsoft.Office.Interop.PowerPoint.Slide pptDocument, string FileName)
        {
            Microsoft.Office.Core.MsoTriState b1 = Microsoft.Office.Core.MsoTriState.msoFalse;
            Microsoft.Office.Core.MsoTriState b2 = Microsoft.Office.Core.MsoTriState.msoTrue;
            float f = 200;
            float f1 = 200;
            float f2 = 250;
            float f3 = 250;
            pptDocument.Shapes.AddPicture(FileName, b1, b2, f, f1, f2, f3);
        }
        /// <summary>
        /// Redraws each ink stroke as one or more freeform curve shapes on the slide, using stroke
        /// point coordinates directly as slide points; a stroke that throws is skipped and the rest
        /// continue.
        /// </summary>
        public bool MergeISFtoPage(Microsoft.Office.Interop.PowerPoint.Slide pptDocument, ISFConverter isf)
        {
            int nummmm = isf.m_oObj.Strokes.Count;
            for (int i = 0; i < nummmm; i++)
            {
                try
                {
                    Stroke stroke = isf.m_oObj.Strokes[i];
                    int count = stroke.StylusPoints.Count;
                    int count1 = 1;
                    int cou = 0;
                    // Points are taken in freeforms of at most 99 nodes; from the second freeform
                    // on, the start steps back one point so consecutive shapes share an end point.
                    // For 150 points the first shape adds points 0 to 98, leaving cou at 99; the
                    // next starts at 98 and adds 98 to 149, which ends the loop. A stroke with no
                    // points draws nothing.
                    while (cou < count)
                    {
                        StylusPoint point = stroke.StylusPoints[cou];
                        if (cou > 1)
                        {
                            cou--;
                            point = stroke.StylusPoints[cou];
                        }
                        float x = (float)point.X;
                        float y = (float)point.Y;
                        Microsoft.Office.Interop.PowerPoint.FreeformBuilder builder
                            = pptDocument.Shapes.BuildFreeform(Microsoft.Office.Core.MsoEditingType.msoEditingAuto,
                            x, y);
                        // count1 starts at 1 and stops the inner loop at 100, which caps each
                        // freeform at 99 added nodes; it is reset to 1 after each shape.
                        while (count1 < 100 && cou < count)
                        {
                            point = stroke.StylusPoints[cou];
                            x = (float)point.X;
                            y = (float)point.Y;
                            builder.AddNodes(Microsoft.Office.Core.MsoSegmentType.msoSegmentCurve,
                                Microsoft.Office.Core.MsoEditingType.msoEditingAuto,
                                x, y, 0, 0, 0, 0);
                            cou++;
                            count1++;
                        }
                        Microsoft.Office.Interop.PowerPoint.Shape shape = builder.ConvertToShape();

                        // Line colour comes from GetColor applied to the stroke colour and line
                        // weight from the stroke width; a Fill.Transparency of 1 makes the fill
                        // fully transparent so only the outline shows.
                        shape.Line.ForeColor.RGB = GetColor(stroke.DrawingAttributes.Color);

                        shape.Line.Weight = (float)stroke.DrawingAttributes.Width;
                        shape.Fill.Transparency = 1;
                        count1 = 1;
                    }
                }
                catch (Exception)
                {

                }
            }
            // The method returns true whenever it returns, since failures inside the loop are
            // swallowed per stroke.
            return true;
        }
        /// <summary>
        /// Pairs lstISF[c] with slide c + 1, renders each ISF file that opens to a PNG beside it,
        /// pastes that image with AddPicture, deletes the PNG and then saves over dst; e.g. a.isf
        /// is rendered to a.isf.png. More ISF files than slides makes the slide lookup throw,
        /// ending in Result.Error without saving.
        /// </summary>
        public override Result AttachISFtoDocument(List<string> lstISF, string dst, bool bInsertImage)
        {
            Result rst = Result.Error;

            // Opened with no password parameters, so random passwords are supplied and a protected
            // dst yields Result.Protected.
            Microsoft.Office.Interop.PowerPoint.Presentation pptDocument = OpenPPTDocument(dst, null);
            if (pptDocument == null)
            {
                rst = Result.Protected;
            }
            try
            {
                if (pptDocument != null)
                {
                    int pages = pptDocument.Slides.Count;
                    for (int c = 0; c < lstISF.Count; c++)
                    {
                        Microsoft.Office.Interop.PowerPoint.Slide pptDocumentSlide = pptDocument.Slides[c + 1];
                        string isfFile = lstISF[c];
                        ISFConverter isfConvetor = new ISFConverter();
                        bool b = isfConvetor.Open(isfFile);
                        // An ISF file that fails to open is skipped, leaving its slide unchanged.
                        if (b)
                        {
                            string imgFile = isfFile + ".png";
                            isfConvetor.SavePng(imgFile, 0, 0);
                            AddPicture(pptDocumentSlide, imgFile);
                            File.Delete(imgFile);
                        }
                    }

                    // Saving to dst itself overwrites the opened file with the pasted pictures
                    // included.
                    pptDocument.SaveAs(dst, Microsoft.Office.Interop.PowerPoint.PpSaveAsFileType.ppSaveAsDefault, Microsoft.Office.Core.MsoTriState.msoTriStateMixed);

                    rst = Result.Success;
                }
            }
            catch (Exception)
            {
                // Returning from catch still runs finally, which closes the presentation and quits
                // PowerPoint without saving the partial changes.
                return Result.Error;
            }
            finally
            {
                if (pptDocument != null)
                {
                    ClosePresentation(pptDocument);
                    pptDocument = null;
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return rst;
        }
        #endregion
    }
}
