/*
 * Validates requests and passes them to a per-format converter that renders document pages to
 * image files or bitmaps, reads page sizes and document info, attaches ISF ink, builds a PDF from
 * images, and works with PDF form fields and text annotations. CreateMgr picks the converter
 * subclass from the last extension in a path and gives it a reference back to this object.
 * Operations on an already opened PDF handle skip that step and always use a fresh ConvertPDF.
 * Page rendering reports failure through the four events, whose backing fields start as no-op
 * delegates and are swapped without locks. Open, Close and the ink, form and annotation methods
 * instead throw exceptions carrying numeric codes, and the async forms validate on the caller's
 * thread before handing the converter call to a task started with the parameter's cancellation
 * token.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Media;
using System.Linq;
using System.Windows;
using Size = System.Drawing.Size;

namespace LorvoLor
{
    /// <summary>
    /// Keeps no converter between calls: each method builds a new one. The handle-based methods
    /// pass the int handle, such as one returned by Open, to a newly created ConvertPDF each time.
    /// </summary>
    public class ImageConvert
    {
        /// <summary>
        /// Each backing delegate starts as a private no-op, so the Do* methods can invoke it
        /// without a null check. Callers can never get hold of that instance, so remove never takes
        /// it out and the field stays non-null.
        /// </summary>
        private EventHandler mCreatePageFilesProgressChanged = new EventHandler(delegate (object param0, EventArgs param1)
        {
        });
        private EventHandler m_CreatePageBitmapsProgressChanged = new EventHandler(delegate (object param0, EventArgs param1)
        {
        });
        private EventHandler m_CreatePageFilesCompleted = new EventHandler(delegate (object param0, EventArgs param1)
        {
        });
        private EventHandler m_CreatePageBitmapsCompleted = new EventHandler(delegate (object param0, EventArgs param1)
        {
        });

        /// <summary>
        /// Custom accessors replace the default field-like event so the no-op starting delegate is
        /// kept; the same compare-and-swap pattern is repeated for all four events.
        /// </summary>
        public event EventHandler CreatePageFilesProgressChanged
        {
            // Lock-free subscribe: take a snapshot of the field, build the combined delegate, and
            // publish it with CompareExchange only if the field still holds the snapshot. If
            // another thread changed the field meanwhile, CompareExchange returns the newer value,
            // the loop retries from it, and neither subscription is lost.
            add
            {
                var handler = this.mCreatePageFilesProgressChanged;
                while (true)
                {
                    var handler2 = handler;
                    var value2 = (EventHandler)Delegate.Combine(handler2, value);
                    // CompareExchange returns the field's value before the exchange; if that
                    // equals handler2, the swap took place and the loop can end.
                    handler = Interlocked.CompareExchange(ref mCreatePageFilesProgressChanged, value2, handler2);
                    if (handler == handler2)
                    {
                        return;
                    }
                }
            }
            // Same retry loop as add, using Delegate.Remove. Removing a handler that was never
            // added yields the same list, so the exchange succeeds on the first pass unless
            // another thread changes the field at the same time.
            remove
            {
                var handler = this.mCreatePageFilesProgressChanged;
                while (true)
                {
                    var handler2 = handler;
                    var value2 = (EventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange(ref mCreatePageFilesProgressChanged, value2, handler2);
                    if (handler == handler2)
                    {
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Same compare-and-swap add and remove as CreatePageFilesProgressChanged, over the bitmap
        /// progress field.
        /// </summary>
        public event EventHandler CreatePageBitmapsProgressChanged
        {
            add
            {
                var handler = this.m_CreatePageBitmapsProgressChanged;
                while (true)
                {
                    var handler2 = handler;
                    var value2 = (EventHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.m_CreatePageBitmapsProgressChanged, value2, handler2);
                    if (handler == handler2)
                    {
                        return;
                    }
                }
            }
            remove
            {
                var handler = this.m_CreatePageBitmapsProgressChanged;
                while (true)
                {
                    var handler2 = handler;
                    var value2 = (EventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.m_CreatePageBitmapsProgressChanged, value2, handler2);
                    if (handler == handler2)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same compare-and-swap pattern, over the page-files completed field that
        /// ReturnCompletePages raises through.
        /// </summary>
        public event EventHandler CreatePageFilesCompleted
        {
            add
            {
                var handler = this.m_CreatePageFilesCompleted;
                while (true)
                {
                    var handler2 = handler;
                    var value2 = (EventHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.m_CreatePageFilesCompleted, value2, handler2);
                    if (handler == handler2)
                    {
                        return;
                    }
                }
            }
            remove
            {
                var handler = this.m_CreatePageFilesCompleted;
                while (true)
                {
                    var handler2 = handler;
                    var value2 = (EventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.m_CreatePageFilesCompleted, value2, handler2);
                    if (handler == handler2)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Same compare-and-swap pattern, over the bitmap completed field that
        /// ReturnCompleteBitmaps raises through.
        /// </summary>
        public event EventHandler CreatePageBitmapsCompleted
        {
            add
            {
                var handler = this.m_CreatePageBitmapsCompleted;
                while (true)
                {
                    var handler2 = handler;
                    var value2 = (EventHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.m_CreatePageBitmapsCompleted, value2, handler2);
                    if (handler == handler2)
                    {
                        return;
                    }
                }
            }
            remove
            {
                var handler = this.m_CreatePageBitmapsCompleted;
                while (true)
                {
                    var handler2 = handler;
                    var value2 = (EventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange(ref this.m_CreatePageBitmapsCompleted, value2, handler2);
                    if (handler == handler2)
                    {
                        // break has the same effect as return in the other accessors, because the
                        // loop is the last statement of the accessor.
                        break;
                    }
                }
            }
        }
        #region internal func

        /// <summary>
        /// The Do* methods are public so that code holding this instance can raise the events. Each
        /// one invokes the current delegate list synchronously on the calling thread, and an
        /// exception thrown by a handler propagates to the caller and skips any handlers after it.
        /// </summary>
        public void DoPageFilesChanged(object sender, EventArgs args)
        {
            mCreatePageFilesProgressChanged(sender, args);
        }
        public void DoPageFilesCompleted(object sender, EventArgs args)
        {
            m_CreatePageFilesCompleted(sender, args);
        }

        /// <summary>
        /// Bitmap progress raiser; like the others, it invokes the handlers with the sender and
        /// args unchanged.
        /// </summary>
        public void DoPageBitmapProgress(object sender, EventArgs args)
        {
            m_CreatePageBitmapsProgressChanged(sender, args);
        }
        public void DoPageBitmapCompleted(object sender, EventArgs args)
        {
            m_CreatePageBitmapsCompleted(sender, args);
        }

        /// <summary>
        /// Chooses the converter from the text after the last '.', lowercased: 'Report.Final.DOCX'
        /// gives 'docx' and a ConvertWord. Any unmapped extension, such as 'txt', returns null, and
        /// callers treat null as an unsupported format. The path must be non-null, because it is
        /// split before the try block.
        /// </summary>
        private DocConvertMgr CreateMgr(string file)
        {
            DocConvertMgr docMgr = null;
            // Every segment is kept but only the last is used. A path with no dot yields the whole
            // path, and 'C:\v1.2\notes' yields '2\notes', and neither matches a mapped extension.
            string[] fileSplit = file.Split(new Char[] { '.' });
            string ext = fileSplit[(fileSplit.Length - 1)].ToLower();

            try
            {
                if (ext.Equals("pdf"))
                {
                    docMgr = new ConvertPDF();
                    docMgr.documentType = DocumentType.type_PDF;
                }
                else if (ext.Equals("doc") || ext.Equals("docx"))
                {
                    docMgr = new ConvertWord();
                    docMgr.documentType = DocumentType.type_WORD;
                }
                else if (ext.Equals("ppt") || ext.Equals("pptx"))
                {
                    docMgr = new ConvertPPT();
                    docMgr.documentType = DocumentType.type_PPT;
                }
                else if (ext.Equals("xls") || ext.Equals("xlsx"))
                {
                    docMgr = new ConvertExcel();
                    docMgr.documentType = DocumentType.type_EXCEL;
                }
                else
                {
                    docMgr = null;
                }

            }
            catch (Exception e)
            {
                throw e;
            }

            if (docMgr != null)
            {
                // Only a non-null manager gets the reference back to this instance, so the
                // unsupported case returns plain null.
                docMgr.InterFace = this;
            }

            return docMgr;
        }

        /// <summary>
        /// Directory.Exists returns false rather than throwing for a null or invalid path, so
        /// callers report such input as a missing folder.
        /// </summary>
        private bool CheckFolderExist(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// File.Exists also returns false for null or invalid paths, so callers report such input
        /// as a missing file instead of an argument error.
        /// </summary>
        private bool CheckFileExist(string file)
        {
            if (!File.Exists(file))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Caps the longer side of OutSize at 5120 pixels and scales the default of 200 dpi by the
        /// same factor, keeping the aspect ratio with integer division. Example: 10240 x 5120 takes
        /// the x branch, dpi = 5120*200/10240 = 100, x = 5120, y = 5120*5120/10240 = 2560. A 3000 x
        /// 2000 size is left as it is and gets dpi 200. The method always overwrites param.Dpi.
        /// </summary>
        public void CaculateNewWidthHeight(CreateImageParam param)
        {
            int dpi = 200;
            int maxWidthOrHeight = 5120;
            int x = param.OutSize.Width;
            int y = param.OutSize.Height;

            if (x > maxWidthOrHeight || y > maxWidthOrHeight)
            {
                if (x > y)
                {
                    // Computed before x is reassigned, because the ratio needs the original width.
                    dpi = maxWidthOrHeight * dpi / x;

                    x = maxWidthOrHeight;
                    // Uses the original OutSize values rather than the partly updated x and y, so
                    // the height follows the true aspect ratio.
                    y = x * param.OutSize.Height / param.OutSize.Width;
                }
                else
                {
                    // Equal sides above the cap take this branch, and the result matches the x
                    // branch: 6000 x 6000 gives dpi 170 and 5120 x 5120.
                    dpi = maxWidthOrHeight * dpi / y;

                    y = maxWidthOrHeight;
                    x = param.OutSize.Width * y / param.OutSize.Height;
                }
                param.OutSize = new Size(x, y);
            }
            param.Dpi = dpi;
        }

        /// <summary>
        /// Returns true or throws. A null param raises SHParameterNullException. OutSize must be
        /// positive in both sides or exactly -1 x -1, so mixed values such as 800 x -1 or 0 x 600
        /// raise ShOutputSizeOutOfRangeException. It can change param, because a non-positive Dpi
        /// with a real size is replaced through CaculateNewWidthHeight, which may also shrink
        /// OutSize.
        /// </summary>
        private bool CheckParam(CreateImageParam param)
        {
            bool bRet = false;
            if (param == null)
            {
                throw new SHParameterNullException();
            }

            if (!((param.OutSize.Width > 0 && param.OutSize.Height > 0) || (param.OutSize.Height == -1 && param.OutSize.Width == -1)))
            {
                throw new ShOutputSizeOutOfRangeException();
            }

            if (param.Dpi <= 0)
            {
                // After the range check this holds only when both sides are positive. With -1 x
                // -1, a non-positive Dpi is left as given.
                if ((param.OutSize.Width != -1) && (param.OutSize.Height != -1))
                {
                    CaculateNewWidthHeight(param);
                }
            }

            bRet = true;

            return bRet;
        }
        /// <summary>
        /// Ascending in-place selection sort: each pass finds the smallest remaining value and
        /// swaps it into position i. It changes the caller's list, so page lists passed to
        /// GetPageSize and the Create methods come back sorted. For example, [5, 2, 9, 2] becomes
        /// [2, 2, 5, 9], with duplicates kept. An empty list is left unchanged.
        /// </summary>
        public void Sort(List<int> list)
        {
            int min;

            for (int i = 0; i < list.Count; i++)
            {
                min = i;
                for (int j = i + 1; j < list.Count; j++)
                {
                    if (list[j] < list[min])
                    {
                        min = j;
                    }
                }
                // The swap also runs when min == i, in which case it swaps an element with itself.
                int swap = list[min];
                list[min] = list[i];
                list[i] = swap;
            }
        }
        #endregion

        /// <summary>
        /// Always treats the handle as a PDF and writes the result through the ref parameters. The
        /// size comes from a fresh ConvertPDF on each call.
        /// </summary>
        public void GetSinglePageSize(int handle, int pageNum, ref int pageWidth, ref int pageHeight)
        {
            DocConvertMgr docMgr = new ConvertPDF();
            docMgr.documentType = DocumentType.type_PDF;

            if (docMgr != null)
            {
                docMgr.GetSinglePageSize(handle, pageNum, ref pageWidth, ref pageHeight);
            }
        }

        /// <summary>
        /// Validates before passing the request on. src must exist, pages must be non-empty, sizes
        /// must be a non-null empty list for the converter to fill, and dpi must be positive. Every
        /// failed check throws, but an unsupported extension returns Result.Error instead of
        /// throwing.
        /// </summary>
        public Result GetPageSize(String src, List<int> pages, ref List<Size> sizes, int dpi = 200, PasswordParam passParam = null)
        {
            if (!CheckFileExist(src))
            {
                throw new FileNotFoundException();
            }

            if (pages == null || pages.Count == 0)
            {
                throw new ShPageNumberOutOfRangeException();
            }

            if (sizes == null || sizes.Count > 0)
            {
                throw new ArgumentException();
            }

            if (dpi <= 0)
            {
                throw new ShDPIOutOfRangeException();
            }

            // Sorting happens before the try block, so even a call that ends with an unsupported
            // extension leaves the caller's page list reordered.
            Sort(pages);

            try
            {
                DocConvertMgr docMgr = CreateMgr(src);

                if (docMgr == null)
                {
                    return Result.Error;
                }
                else
                {
                    return docMgr.GetPageSize(src, pages, ref sizes, dpi, passParam);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Fills the caller's info object. The read-only flag is set here from the file attributes,
        /// and everything else is left to the converter. It runs the same checks as GetPageSize
        /// apart from pages and sizes, and an unsupported extension returns Result.Error.
        /// </summary>
        public virtual Result GetDocumentInfo(String src, DocumentInfo info, int dpi = 200, PasswordParam passParam = null)
        {
            if (!CheckFileExist(src))
            {
                throw new FileNotFoundException();
            }

            if (info == null)
            {
                throw new SHParameterNullException();
            }

            if (dpi <= 0)
            {
                throw new ShDPIOutOfRangeException();
            }

            try
            {
                DocConvertMgr docMgr = CreateMgr(src);

                if (docMgr == null)
                {
                    return Result.Error;
                }

                FileAttributes attr = File.GetAttributes(src);
                // Reads the flag through the attribute's text form, for example 'ReadOnly,
                // Archive' contains 'ReadOnly'. Only true is ever assigned, so a writable file
                // leaves info.ReadOnly at whatever value the caller set.
                int indexReadOnly = attr.ToString().IndexOf("ReadOnly");
                if (indexReadOnly != -1)
                {
                    info.ReadOnly = true;
                }

                return docMgr.GetDocumentInfo(src, info, dpi, passParam);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Handle-based form: it skips the file checks and read-only detection and always uses a
        /// fresh ConvertPDF, so the handle must refer to an opened PDF.
        /// </summary>
        public virtual Result GetDocumentInfo(int handle, DocumentInfo info, int dpi = 200, PasswordParam passParam = null)
        {
            if (info == null)
            {
                throw new SHParameterNullException();
            }

            if (dpi <= 0)
            {
                throw new ShDPIOutOfRangeException();
            }

            try
            {
                DocConvertMgr docMgr = new ConvertPDF();
                docMgr.documentType = DocumentType.type_PDF;

                return docMgr.GetDocumentInfo(handle, info, dpi, passParam);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reports a failure through CreatePageFilesCompleted as well as the Result.Error return,
        /// so callers of both the sync and async forms learn of it from the event. param's Tag is
        /// copied to the event args when param is non-null.
        /// </summary>
        private Result ReturnCompletePages(String src, CreateImageParam param, Exception e)
        {
            CreatePageFilesCompletedEventArgs args = new CreatePageFilesCompletedEventArgs();
            args.Source = src;
            args.Exception = e;
            args.CompleteResult = Result.Error;
            if (param != null)
            {
                args.Tag = param.Tag;
            }
            DoPageFilesCompleted(this, args);
            return Result.Error;
        }

        /// <summary>
        /// Bitmap counterpart of ReturnCompletePages. It raises CreatePageBitmapsCompleted with the
        /// source, the exception and Result.Error, and a null param leaves Tag unset.
        /// </summary>
        private Result ReturnCompleteBitmaps(String src, CreateImageParam param, Exception e)
        {
            CreatePageBitmapsCompletedEventArgs args = new CreatePageBitmapsCompletedEventArgs();
            args.Source = src;
            args.Exception = e;
            args.CompleteResult = Result.Error;
            if (param != null)
            {
                args.Tag = param.Tag;
            }
            DoPageBitmapCompleted(this, args);
            return Result.Error;
        }

        /// <summary>
        /// The order of the checks decides which exception reaches the completed event: missing
        /// src, missing output folder, empty page list, then CheckParam. Each failure goes through
        /// ReturnCompletePages, so a subscriber sees it as well as getting Result.Error back. An
        /// unsupported extension is the exception: it returns Result.Error without raising the
        /// event. CheckParam may have adjusted param's Dpi and OutSize before the converter
        /// receives it.
        /// </summary>
        public Result CreatePageFiles(String src, List<int> pages, String outRootFolder, String fileFirstString, CreateImageParam param)
        {
            if (!CheckFileExist(src))
            {
                return ReturnCompletePages(src, param, new FileNotFoundException());
            }

            if (!CheckFolderExist(outRootFolder))
            {
                return ReturnCompletePages(src, param, new DirectoryNotFoundException());
            }

            if (pages == null || pages.Count == 0)
            {
                return ReturnCompletePages(src, param, new ShPageNumberOutOfRangeException());
            }

            try
            {
                // A null param also ends up here: CheckParam throws SHParameterNullException, and
                // the event args get no Tag.
                CheckParam(param);
            }
            catch (Exception e)
            {
                return ReturnCompletePages(src, param, e);
            }

            // Sorting comes only after validation, so a rejected call leaves the caller's list in
            // its original order.
            Sort(pages);
            try
            {
                DocConvertMgr docMgr = CreateMgr(src);

                if (docMgr == null)
                {
                    return Result.Error;
                }
                else
                {
                    return docMgr.CreatePageFiles(src, pages, outRootFolder, fileFirstString, param);
                }
            }
            catch (Exception e)
            {
                return ReturnCompletePages(src, param, e);
            }
        }

        /// <summary>
        /// Same flow as CreatePageFiles without a page list, so there is no page check and no sort.
        /// </summary>
        public Result CreateAllPageFiles(String src, String outRootFolder, String fileFirstString, CreateImageParam param)
        {
            if (!CheckFileExist(src))
            {
                return ReturnCompletePages(src, param, new FileNotFoundException());
            }

            if (!CheckFolderExist(outRootFolder))
            {
                return ReturnCompletePages(src, param, new DirectoryNotFoundException());
            }

            try
            {
                CheckParam(param);
            }
            catch (Exception e)
            {
                return ReturnCompletePages(src, param, e);
            }

            try
            {
                DocConvertMgr docMgr = CreateMgr(src);

                if (docMgr == null)
                {
                    return Result.Error;
                }
                else
                {
                    return docMgr.CreateAllPageFiles(src, outRootFolder, fileFirstString, param);
                }
            }
            catch (Exception e)
            {
                return ReturnCompletePages(src, param, e);
            }
        }

        /// <summary>
        /// Validation runs synchronously on the caller's thread, and because there is no return
        /// value, failures are reported only through CreatePageFilesCompleted. After validation the
        /// converter call runs on a task scheduled with param.Token, and a token that is already
        /// cancelled keeps the task from starting. An unsupported extension returns silently with
        /// no event.
        /// </summary>
        public void CreatePageFilesAsync(String src, List<int> pages, String outRootFolder, String fileFirstString, CreateImageParam param)
        {
            if (!CheckFileExist(src))
            {
                ReturnCompletePages(src, param, new FileNotFoundException());
                return;
            }

            if (!CheckFolderExist(outRootFolder))
            {
                ReturnCompletePages(src, param, new DirectoryNotFoundException());
                return;
            }

            if (pages == null || pages.Count == 0)
            {
                ReturnCompletePages(src, param, new ShPageNumberOutOfRangeException());
                return;
            }

            try
            {
                CheckParam(param);
            }
            catch (Exception e)
            {
                ReturnCompletePages(src, param, e);
                return;
            }

            Sort(pages);
            try
            {
                DocConvertMgr myDocMgr = CreateMgr(src);
                if (myDocMgr == null)
                {
                    return;
                }

                // param is non-null here, because CheckParam would otherwise have thrown. The
                // lambda captures pages and param as references, so changes the caller makes to
                // them after this call are visible to the task. The surrounding catch covers only
                // creating the converter and scheduling the task, not exceptions thrown inside the
                // task.
                Task.Factory.StartNew(() => myDocMgr.CreatePageFilesAsync(src, pages, outRootFolder, fileFirstString, param), param.Token);
            }
            catch (Exception e)
            {
                ReturnCompletePages(src, param, e);
            }

        }

        /// <summary>
        /// Whole-document async form: the same checks as CreatePageFilesAsync without the page
        /// list, and the same scheduling on param.Token.
        /// </summary>
        public void CreateAllPageFilesAsync(String src, String outRootFolder, String fileFirstString, CreateImageParam param)
        {
            if (!CheckFileExist(src))
            {
                ReturnCompletePages(src, param, new FileNotFoundException());
                return;
            }

            if (!CheckFolderExist(outRootFolder))
            {
                ReturnCompletePages(src, param, new DirectoryNotFoundException());
                return;
            }

            try
            {
                CheckParam(param);
            }
            catch (Exception e)
            {
                ReturnCompletePages(src, param, e);
                return;
            }

            try
            {
                DocConvertMgr myDocMgr = CreateMgr(src);
                if (myDocMgr == null)
                {
                    return;
                }

                Task.Factory.StartNew(() => myDocMgr.CreateAllPageFilesAsync(src, outRootFolder, fileFirstString, param), param.Token);

            }
            catch (Exception e)
            {
                ReturnCompletePages(src, param, e);
            }
        }

        /// <summary>
        /// Bitmap counterpart of CreatePageFiles. There is no output folder to check, and failures
        /// go through ReturnCompleteBitmaps and CreatePageBitmapsCompleted. An unsupported
        /// extension again returns Result.Error without an event, and pages is sorted in place only
        /// after validation.
        /// </summary>
        public Result CreatePageBitmaps(String src, List<int> pages, CreateImageParam param)
        {
            if (!CheckFileExist(src))
            {
                return ReturnCompleteBitmaps(src, param, new FileNotFoundException());
            }

            if (pages == null || pages.Count == 0)
            {
                return ReturnCompleteBitmaps(src, param, new ShPageNumberOutOfRangeException());
            }

            try
            {
                CheckParam(param);
            }
            catch (Exception e)
            {
                return ReturnCompleteBitmaps(src, param, e);
            }

            Sort(pages);
            try
            {
                DocConvertMgr docMgr = CreateMgr(src);

                if (docMgr == null)
                {
                    return Result.Error;
                }
                else
                {
                    return docMgr.CreatePageBitmaps(src, pages, param);
                }
            }
            catch (Exception e)
            {
                return ReturnCompleteBitmaps(src, param, e);
            }
        }

        /// <summary>
        /// Whole-document bitmap form: only src and param are checked before the call is passed on.
        /// </summary>
        public Result CreateAllPageBitmaps(String src, CreateImageParam param)
        {
            if (!CheckFileExist(src))
            {
                return ReturnCompleteBitmaps(src, param, new FileNotFoundException());
            }

            try
            {
                CheckParam(param);
            }
            catch (Exception e)
            {
                return ReturnCompleteBitmaps(src, param, e);
            }

            try
            {
                DocConvertMgr docMgr = CreateMgr(src);

                if (docMgr == null)
                {
                    return Result.Error;
                }
                else
                {
                    return docMgr.CreateAllPageBitmaps(src, param);
                }
            }
            catch (Exception e)
            {
                return ReturnCompleteBitmaps(src, param, e);
            }
        }

        /// <summary>
        /// Async bitmap form: the checks run on the caller's thread, then the converter call runs
        /// on a task tied to param.Token. An unsupported extension returns with no event.
        /// </summary>
        public void CreatePageBitmapsAsync(String src, List<int> pages, CreateImageParam param)
        {
            if (!CheckFileExist(src))
            {
                ReturnCompleteBitmaps(src, param, new FileNotFoundException());
                return;
            }

            if (pages == null || pages.Count == 0)
            {
                ReturnCompleteBitmaps(src, param, new ShPageNumberOutOfRangeException());
                return;
            }

            try
            {
                CheckParam(param);
            }
            catch (Exception e)
            {
                ReturnCompleteBitmaps(src, param, e);
                return;
            }

            Sort(pages);
            try
            {
                DocConvertMgr myDocMgr = CreateMgr(src);
                if (myDocMgr == null)
                {
                    return;
                }

                // As in the file variants, only creating the converter and scheduling are inside
                // the try. Failures inside the task do not go through ReturnCompleteBitmaps here.
                Task.Factory.StartNew(() => myDocMgr.CreatePageBitmapsAsync(src, pages, param), param.Token);
            }
            catch (Exception e)
            {
                ReturnCompleteBitmaps(src, param, e);
            }
        }


        /// <summary>
        /// Whole-document async bitmap form. It has the same checks and scheduling as
        /// CreateAllPageFilesAsync and reports through the bitmap events.
        /// </summary>
        public void CreateAllPageBitmapsAsync(String src, CreateImageParam param)
        {
            if (!CheckFileExist(src))
            {
                ReturnCompleteBitmaps(src, param, new FileNotFoundException());
                return;
            }

            try
            {
                CheckParam(param);
            }
            catch (Exception e)
            {
                ReturnCompleteBitmaps(src, param, e);
                return;
            }

            try
            {
                DocConvertMgr myDocMgr = CreateMgr(src);
                if (myDocMgr == null)
                {
                    return;
                }

                Task.Factory.StartNew(() => myDocMgr.CreateAllPageBitmapsAsync(src, param), param.Token);
            }
            catch (Exception e)
            {
                ReturnCompleteBitmaps(src, param, e);
            }
        }

        /// <summary>
        /// Chooses the converter from dst's extension and passes the ISF list on unchecked. dst
        /// must be non-null because CreateMgr splits it, and an unsupported extension returns
        /// Result.Error.
        /// </summary>
        public Result AttachISFtoDocument(List<String> lstISF, String dst, Boolean bInsertImage)
        {
            DocConvertMgr docMgr = CreateMgr(dst);

            if (docMgr == null)
            {
                return Result.Error;
            }
            else
            {
                return docMgr.AttachISFtoDocument(lstISF, dst, bInsertImage);
            }
        }

        /// <summary>
        /// Handle form: always a fresh ConvertPDF, with the ink size and the insert flag passed on
        /// as given.
        /// </summary>
        public Result AttachISFtoDocument(int handle, List<String> lstISF, int ISFWidth, int ISFHeight, Boolean InsertImg)
        {
            DocConvertMgr docMgr = new ConvertPDF();
            docMgr.documentType = DocumentType.type_PDF;

            if (docMgr == null)
            {
                return Result.Error;
            }
            else
            {
                return docMgr.AttachISFtoDocument(handle, lstISF, ISFWidth, ISFHeight, InsertImg);
            }
        }


        /// <summary>
        /// Validates src, opens it as a PDF and returns the handle, which is positive whenever the
        /// method returns, since any non-positive result becomes an exception. Each failure is
        /// thrown with a numeric code: 100101 to 100203 for argument errors, 100601 to 100603 for
        /// access errors, 100401 for a missing file, 100501 for a long path and 100901 for
        /// converter failures.
        /// </summary>
        public int Open(String src, String refPassword, String editPassword, Boolean bReadOnly)
        {
            String name = "";
            String message = "";
            bool bAttribute = false;

            #region Check src
            // The read-only test runs before the null and empty checks. It does not throw for
            // null, because File.Exists returns false for null, so a null src goes on to the null
            // check. A read-only src is refused even when bReadOnly is true.
            if (CheckFileExist(src))
            {
                FileAttributes attr = File.GetAttributes(src);
                int indexReadOnly = attr.ToString().IndexOf("ReadOnly");
                if (indexReadOnly != -1)
                {
                    bAttribute = true;
                }
            }
            if (bAttribute)
            {
                name = "Src is ReadOnly";
                message = "The Src is ReadOnly.";
                throw new ShUnauthorizedAccessException(message, 100603);
            }
            if (src == null)
            {
                name = "src is null";
                message = "The src is null";
                throw new ShArgumentNullException(message, name, 100101);
            }
            if ("" == src)
            {
                name = string.Format("The src is empty");
                message = string.Format("The src is an empty string.");
                throw new ShArgumentException(message, name, 100201);
            }
            // Only a single space counts as white space here; two spaces or a tab go on to the
            // extension check.
            if (" " == src)
            {
                name = string.Format("The src is empty");
                message = string.Format("The src contains only white space.");
                throw new ShArgumentException(message, name, 100202);
            }

            // The extension is taken after the last dot, without regard to case, so 'a.PDF' passes
            // while 'a.pdf.bak' fails with 100203.
            String[] fileSplit = src.Split('.');
            String ext = fileSplit[(fileSplit.Length - 1)].ToLower();
            if (!ext.Equals("pdf"))
            {
                name = string.Format("src extension error");
                message = string.Format("src dst extension is not supported.");
                throw new ShArgumentException(message, name, 100203);
            }

            if (!CheckFileExist(src))
            {
                message = string.Format("The src file is not found.");
                throw new ShFileNotFoundException(message, 100401);
            }

            // Length is tested only after existence, so a path of 260 or more characters that does
            // not exist reports 100401 rather than 100501.
            if (src.Length >= 260)
            {
                message = string.Format("The dst path exceed the maximum length.");
                throw new ShPathTooLongException(message, 100501);
            }
            #endregion

            int iRet = -1;

            DocConvertMgr docMgr = null;
            try
            {
                docMgr = CreateMgr(src);
            }
            catch (Exception e)
            {
                message = e.Message;
                throw new ShOtherException(message, 100901);
            }
            if (docMgr != null)
            {
                try
                {
                    // A positive result is returned as the handle. The non-positive values are
                    // mapped to exceptions below.
                    iRet = docMgr.pdfOpen(src, refPassword, editPassword, bReadOnly);
                }
                catch (Exception e)
                {
                    message = e.Message;
                    throw new ShOtherException(message, 100901);
                }
                if (iRet <= 0)
                {
                    // Example: -2 gives 100601 for refPassword, -3 gives 100602 for editPassword,
                    // and 0 or -1 give ShArgumentOutOfRangeException 50303.
                    if (iRet == -2)
                    {
                        name = "Password wrong";
                        message = "The refPassword is wrong.";
                        throw new ShUnauthorizedAccessException(message, 100601);
                    }
                    else if (iRet == -3)
                    {
                        name = "editPassword is wrong.";
                        message = "The editPassword is wrong.";
                        throw new ShUnauthorizedAccessException(message, 100602);
                    }
                    else
                    {
                        name = "Handle<=0";
                        message = "The handle must be over 0.";
                        throw new ShArgumentOutOfRangeException(message, name, 50303);
                    }
                }
            }
            else
            {
                message = "DocConvertMgr obj is null";
                throw new ShOtherException(message, 100901);
            }
            return iRet;
        }

        /// <summary>
        /// Rejects a handle of 0 or below with 110301, then closes the handle through a fresh
        /// ConvertPDF. Any exception from pdfClose is rethrown as ShOtherException 110901 carrying
        /// the original message.
        /// </summary>
        public void Close(int handle)
        {
            String name = "";
            String message = "";
            #region Check handle
            if (handle <= 0)
            {
                name = "Handle<=0";
                message = "The handle must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 110301);
            }

            #endregion

            DocConvertMgr docMgr = null;
            try
            {
                docMgr = new ConvertPDF();
                if (docMgr != null)
                {
                    docMgr.pdfClose(handle);
                }
                else
                {
                    message = "DocConvertMgr obj is null";
                    throw new ShOtherException(message, 110901);
                }
            }
            catch (Exception e)
            {
                // The catch also wraps the ShOtherException thrown in the else branch, so that
                // path also ends as 110901 with the same message.
                message = e.Message;
                throw new ShOtherException(message, 110901);
            }
        }

        /// <summary>
        /// Checks the handle, that at least one src entry is non-null, the ink width and height,
        /// and then each non-null entry's extension, existence and length. After that it attaches
        /// the ink to the opened PDF. Null entries are skipped by the checks but are still passed
        /// on in the list.
        /// </summary>
        public void WriteInkToPdf(String[] src, int handle, int width, int height, Boolean InsertImg)
        {
            String name = "";
            String message = "";
            #region Check handle
            if (handle <= 0)
            {
                name = "handle<=0";
                message = "The handle must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 50303);
            }
            #endregion
            #region Check src
            // Starts as true, so an empty array is rejected along with an all-null one. [] and
            // [null, null] give 50101, while [null, 'a.isf'] goes on.
            bool IsNull = true;
            for (int i = 0; i < src.Count(); i++)
            {
                if (null != src[i])
                {
                    IsNull = false;
                    break;
                }
            }

            if (IsNull)
            {
                name = "src[] is null";
                message = "The src[] is null";
                throw new ShArgumentNullException(message, name, 50101);
            }

            #endregion


            #region Check width
            if (width <= 0)
            {
                name = "Width<=0";
                message = "The x must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 50301);
            }

            #endregion
            #region Check height

            if (height <= 0)
            {
                name = "Height<=0";
                message = "The y must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 50302);
            }
            #endregion
            #region Check FileExist
            for (int i = 0; i < src.Count(); i++)
            {
                // Only an exact single space is rejected. A null entry simply compares unequal, so
                // this test can come before the null check.
                if (" " == src[i])
                {
                    name = string.Format("src[{0}]:{1}", i, src[i]);
                    message = string.Format("The src[{0}] contains only white space.", i);
                    throw new ShArgumentException(message, name, 50204);
                }
                if (null != src[i])
                {
                    String[] fileSplit = src[i].Split('.');
                    // The extension after the last dot is lowercased, so 'Ink.ISF' passes and
                    // 'ink.isf.tmp' gives 50205.
                    String ext = fileSplit[(fileSplit.Length - 1)].ToLower();
                    if (!ext.Equals("isf"))
                    {
                        name = string.Format("src[{0}]:{1}", i, src[i]);
                        message = string.Format("src[{0}] extension is not supported.", i);
                        throw new ShArgumentException(message, name, 50205);
                    }
                    if (!CheckFileExist(src[i]))
                    {
                        message = string.Format("src[{0}] file is not found.", i);
                        throw new ShFileNotFoundException(message, 50401);
                    }

                    if (src[i].Length >= 260)
                    {
                        message = string.Format("src[{0}] path exceed the maximum length.", i);
                        throw new ShPathTooLongException(message, 50501);
                    }
                }
            }
            #endregion

            DocConvertMgr docMgr = null;
            try
            {
                docMgr = new ConvertPDF();
                docMgr.documentType = DocumentType.type_PDF;

                if (docMgr != null)
                {
                    List<String> lstSrc = new List<String>(src);
                    // A Result.Error return is turned into an exception here, so the caller learns
                    // of success only by the method returning normally.
                    if (docMgr.AttachISFtoDocument(handle, lstSrc, width, height, InsertImg) == Result.Error)
                    {
                        message = "Failed to attach ink to the document.";
                        throw new ShOtherException(message, 50901);
                    }
                }
                else
                {
                    message = "DocConvertMgr obj is null";
                    throw new ShOtherException(message, 50901);
                }
            }
            catch (Exception e)
            {
                // Every failure in the try, including the one thrown just above, is wrapped again
                // as ShOtherException 50901 and keeps its message.
                message = e.Message;
                throw new ShOtherException(message, 50901);
            }
        }

        /// <summary>
        /// File form of the ink writer. It checks the src entries and dst, then chooses the
        /// converter from dst's extension and attaches the ink with bInsertImage set to false.
        /// Unlike the handle form, it throws its checks' exceptions directly, without wrapping them
        /// in ShOtherException.
        /// </summary>
        public void WriteInkToPdf(String[] src, String dst, int width, int height, String refPassword = null)
        {
            String name = "";
            String message = "";

            //check src
            #region Check src
            if (src == null)
            {
                name = "src[]";
                message = "The src[] is null";
                throw new ShArgumentNullException(message, name, 50101);
            }

            // Single-space entries are rejected before dst is looked at, so such an entry reports
            // 50204 even when dst is null.
            for (int i = 0, srccount = src.Length; i < srccount; i++)
            {
                if (src[i] == " ")
                {
                    name = string.Format("src[{0}]:{1}", i, src[i]);
                    message = string.Format("The src[{0}] contains only white space.", i);
                    throw new ShArgumentException(message, name, 50204);
                }
            }

            #endregion

            //check dst
            #region Check dst

            if (dst == null)
            {
                name = string.Format("dst: %s", dst);
                message = string.Format("The %s is null", dst);
                throw new ShArgumentNullException(message, name, 50102);
            }
            #endregion

            //check x
            if (width <= 0)
            {
                throw new ShArgumentOutOfRangeException("The x must be over 0.", 50301);
            }

            //check y
            if (height <= 0)
            {
                throw new ShArgumentOutOfRangeException("The y must be over 0.", 50302);
            }

            #region Check FileExist
            for (int i = 0; i < src.Count(); i++)
            {
                if (" " == src[i])
                {
                    name = string.Format("src[{0}]:{1}", i, src[i]);
                    message = string.Format("The src[{0}] contains only white space.", i);
                    throw new ShArgumentException(message, name, 50204);
                }
                // Entries are not null-checked in this form, so each one must be a string before
                // its extension is read.
                String[] fileSplit = src[i].Split('.');
                String ext = fileSplit[(fileSplit.Length - 1)].ToLower();
                if (!ext.Equals("isf"))
                {
                    name = string.Format("src[{0}]:{1}", i, src[i]);
                    message = string.Format("src[{0}] extension is not supported.", i);
                    throw new ShArgumentException(message, name, 50205);
                }
                if (!CheckFileExist(src[i]))
                {
                    message = string.Format("src[{0}] file is not found.", i);
                    throw new ShFileNotFoundException(message, 50401);
                }

                if (src[i].Length >= 260)
                {
                    message = string.Format("src[{0}] path exceed the maximum length.", i);
                    throw new ShPathTooLongException(message, 50501);
                }
            }
            #endregion

            // The converter comes from dst's extension. dst is checked only for null, so any
            // extension CreateMgr maps is accepted, and an unmapped one means no converter call is
            // made.
            DocConvertMgr docMgr = CreateMgr(dst);
            if (docMgr != null)
            {
                List<String> lstSrc = new List<String>(src);
                // Passes false for bInsertImage; InsertImageToPdf makes the same call with true.
                docMgr.AttachISFtoDocument(lstSrc, dst, false);
            }
        }

        /// <summary>
        /// Validates dst as a PDF path and checks width and height. It then checks the src entries
        /// up to the first null, attaches them with bInsertImage set to true, and finally requires
        /// dst to exist. Codes follow the pattern used in this class: 5010x for null, 5020x for bad
        /// arguments, 5030x for ranges, 5040x for missing files and 5050x for long paths.
        /// </summary>
        public void InsertImageToPdf(String[] src, String dst, int width, int height, String refPassword = null)
        {
            //check src
            if (src == null)
            {
                throw new ShArgumentNullException("The src is null", 50101);
            }

            //check dst
            if (dst == null)
            {
                throw new ShArgumentNullException("The dst is null", 50102);
            }
            if ("" == dst)
            {
                throw new ShArgumentException("The dst is an empty string.", 50201);
            }
            if (" " == dst)
            {
                throw new ShArgumentException("The dst contains only white space.", 50202);
            }
            // The length check comes before the extension check here, so a non-PDF path of 260 or
            // more characters reports 50502.
            if (dst.Length >= 260)
            {
                throw new ShPathTooLongException("The dst path exceed the maximum length.", 50502);
            }

            String[] fileSplit = dst.Split(new Char[] { '.' });
            String ext = fileSplit[(fileSplit.Length - 1)].ToLower();

            if (!ext.Equals("pdf"))
            {
                throw new ShArgumentException("The dst extension is not supported.", 50203);
            }

            if (width <= 0)
            {
                throw new ShArgumentOutOfRangeException("The x must be over 0.", 50301);
            }

            if (height <= 0)
            {
                throw new ShArgumentOutOfRangeException("The y must be over 0.", 50302);
            }

            for (int i = 0; i < src.Count(); i++)
            {
                // A null entry ends the checks. In ['a.png', null, 'b.png'] only 'a.png' is
                // examined, but the whole array is still passed to the converter.
                if (src[i] == null)
                {
                    break;
                }
                if (" " == src[i])
                {
                    String message = string.Format("The src[{0}] contains only white space.", i);
                    throw new ShArgumentException(message, 50204);
                }

                String[] fileSplitInput = src[i].Split('.');
                String extInput = fileSplitInput[(fileSplitInput.Length - 1)].ToLower();

                if (!CheckFileExist(src[i]))
                {
                    String message = string.Format("src[{0}] file is not found.", i);
                    throw new ShFileNotFoundException(message, 50401);
                }

                if (src[i].Length >= 260)
                {
                    String message = string.Format("src[{0}] path exceed the maximum length.", i);
                    throw new ShPathTooLongException(message, 50501);
                }
            }

            DocConvertMgr docMgr = CreateMgr(dst);
            if (docMgr != null)
            {
                List<String> lstSrc = new List<String>(src);
                docMgr.AttachISFtoDocument(lstSrc, dst, true);
            }

            // dst must exist after the converter returns, otherwise 50402 is thrown; this is the
            // method's only check on the outcome.
            if (!CheckFileExist(dst))
            {
                throw new ShFileNotFoundException("The dst file is not found.", 50402);
            }
        }


        /// <summary>
        /// Builds a PDF at dst from image files. It first validates dst: non-null, non-empty, not a
        /// single space, a .pdf extension, under 260 characters, and not already present unless
        /// overwriting is allowed. Then it checks each src entry and only after that calls the
        /// converter. All dst checks run before any src entry, so a bad dst is reported even when
        /// src entries are also bad, and converter exceptions become ShOtherException 70901.
        /// </summary>
        public void ConvertPdf(String[] src, String dst, Boolean isOverWirtten = false)
        {
            Result rt = Result.Success;
            String name = "";
            String message = "";

            #region check src
            if (src == null)
            {
                name = string.Format("The src is null");
                message = string.Format("The src is null.");
                throw new ShArgumentNullException(message, name, 70101);
            }
            #endregion

            #region check dst 
            if (dst == null)
            {
                name = string.Format("The dst is null");
                message = string.Format("The dst is null.");
                throw new ShArgumentNullException(message, name, 70102);
            }

            if (dst == "")
            {
                name = string.Format("The dst is empty");
                message = string.Format("The dst is an empty string.");
                throw new ShArgumentException(message, name, 70201);
            }
            if (dst == " ")
            {
                name = string.Format("The dst is empty");
                message = string.Format("The dst contains only white space.");
                throw new ShArgumentException(message, name, 70202);
            }
            String[] fileSplit = dst.Split('.');
            String ext = fileSplit[(fileSplit.Length - 1)].ToLower();
            if (!ext.Equals("pdf"))
            {
                name = string.Format("dst extension error");
                message = string.Format("The dst extension is not supported.");
                throw new ShArgumentException(message, name, 70203);
            }
            if (dst.Length >= 260)
            {
                message = string.Format("The dst path exceed the maximum length.");
                throw new ShPathTooLongException(message, 70502);
            }
            // Without permission to overwrite, an existing dst is refused before any work with
            // code 70602.
            if (!isOverWirtten)
            {
                if (CheckFileExist(dst))
                {
                    message = string.Format("The dst file already exists.");
                    throw new ShFileNotFoundException(message, 70602);
                }
            }
            #endregion

            for (int i = 0; i < src.Length; i++)
            {
                #region check src[]
                if (src[i] == null)
                {
                    name = string.Format("The src[{0}] is null", i);
                    message = string.Format("The src[{0}] is null", i);
                    throw new ShArgumentNullException(message, name, 70103);
                }
                if (src[i] == "")
                {
                    name = string.Format("The src[{0}] is empty", i);
                    message = string.Format("The src[{0}] is an empty string.", i);
                    throw new ShArgumentException(message, name, 70204);
                }
                if (src[i] == " ")
                {
                    name = string.Format("The The src[{0}] is empty", i);
                    message = string.Format("The The src[{0}] contains only white space.", i);
                    throw new ShArgumentException(message, name, 70205);
                }
                String[] fileSplitInput = src[i].Split('.');
                String extInput = fileSplitInput[(fileSplitInput.Length - 1)].ToLower();
                Boolean bExt = false;

                // Accepted image extensions, compared after lowercasing, are jpeg, jpg, jpe, png
                // and bmp. 'Scan.JPG' passes, while 'scan.gif' or 'scan.tif' gives 70206.
                if (extInput.Equals("jpeg"))
                {
                    bExt = true;
                }
                else if (extInput.Equals("jpg"))
                {
                    bExt = true;
                }
                else if (extInput.Equals("jpe"))
                {
                    bExt = true;
                }
                else if (extInput.Equals("png"))
                {
                    bExt = true;
                }
                else if (extInput.Equals("bmp"))
                {
                    bExt = true;
                }
                if (!bExt)
                {
                    name = string.Format("src[{0}] extension error", i);
                    message = string.Format("The src[{0}] extension is not supported.", i);
                    throw new ShArgumentException(message, name, 70206);
                }
                #endregion
                #region Check FileExist
                if (!CheckFileExist(src[i]))
                {
                    message = string.Format("The src[{0}] file is not found.", i);
                    throw new ShFileNotFoundException(message, 70401);
                }

                if (src[i].Length >= 260)
                {
                    message = string.Format("The src[{0}] path exceed the maximum length.", i);
                    throw new ShPathTooLongException(message, 70501);
                }
                #endregion
            }
            DocConvertMgr docMgr = null;
            try
            {
                // dst has already been checked to end in .pdf, so CreateMgr returns a ConvertPDF
                // here.
                docMgr = CreateMgr(dst);
            }
            catch (Exception e)
            {
                message = e.Message;
                throw new ShOtherException(message, 70901);
            }

            if (docMgr != null)
            {
                try
                {
                    // The two empty strings are passed as given. When isOverWirtten is false, a
                    // Result.Error is not turned into an exception unless dst is missing
                    // afterwards.
                    rt = docMgr.ConvertImgToPdf(src, "", "", dst, isOverWirtten);
                }
                catch (Exception e)
                {
                    message = e.Message;
                    throw new ShOtherException(message, 70901);
                }
                // After conversion, dst must exist (70402). Only when overwriting does an Error
                // result also fail with 70601, because an older dst file could still satisfy the
                // existence check.
                if (!CheckFileExist(dst))
                {
                    message = string.Format("The dst file is not found.");
                    throw new ShFileNotFoundException(message, 70402);
                }
                if ((isOverWirtten == true) && (rt == Result.Error))
                {
                    message = string.Format("Failed to overwrite dst file.");
                    throw new ShFileNotFoundException(message, 70601);
                }
            }
            else
            {
                message = "DocConvertMgr obj is null";
                throw new ShOtherException(message, 70901);
            }
        }


        public long ExistForm(String src, int page, Rect rect, int width, int height, PdfFormType type, string refPassword = null)
        {
            return -1;
        }

        /// <summary>
        /// Validates the handle, that page is at least 1, the page size, and a rect lying fully
        /// inside 0..width by 0..height, then returns the value from the static
        /// ConvertPDF.ExistForm. Example: with width 140, a rect with X 100 and Width 50 ends at
        /// 150 &gt; 140 and throws 120308, while X 90 and Width 50 ends exactly at 140 and passes.
        /// </summary>
        public long ExistForm(int handle, int page, Rect rect, int width, int height, PdfFormType type)
        {
            String name = "";
            String message = "";

            #region Check the handle
            if (handle <= 0)
            {
                name = string.Format("The handle must be over 0");
                message = string.Format("The handle must be over 0.");
                throw new ShArgumentOutOfRangeException(message, name, 120310);
            }
            #endregion
            #region Check the page
            if (page <= 0)
            {
                name = "Page<=0";
                message = "The page must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 120301);
            }
            #endregion

            #region Check the width
            if (width <= 0)
            {
                name = "Width<=0";
                message = "The x must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 120302);
            }
            #endregion
            #region Check the height
            if (height <= 0)
            {
                name = "Height<=0";
                message = "The y must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 120303);
            }
            #endregion
            #region Check the rect
            if (rect.X < 0)
            {
                name = "rect.X< 0";
                message = "The rect.X must be 0 and over.";
                throw new ShArgumentOutOfRangeException(message, name, 120304);
            }
            if (rect.Y < 0)
            {
                name = "rect.Y< 0";
                message = "The rect.Y must be 0 and over.";
                throw new ShArgumentOutOfRangeException(message, name, 120305);
            }
            if (rect.Width <= 0)
            {
                name = "rect.Width<=0";
                message = "The rect.Width must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 120306);
            }
            if (rect.Height <= 0)
            {
                name = "rect.Height<=0";
                message = "The rect.Height must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 120307);
            }
            // The comparison is strict, so a rect may end exactly on the page edge: X + Width ==
            // width is allowed.
            if (rect.X + rect.Width > width)
            {
                name = "The rect out of bounds";
                message = "The rect must be included in pdf area.";
                throw new ShArgumentOutOfRangeException(message, name, 120308);
            }
            if (rect.Y + rect.Height > height)
            {
                name = "The rect out of bounds";
                message = "The rect must be included in pdf area.";
                throw new ShArgumentOutOfRangeException(message, name, 120309);
            }
            #endregion
            try
            {
                // Any exception from the converter, of any type, becomes ShOtherException 120901
                // with the original message.
                return ConvertPDF.ExistForm(handle, page, rect, width, height, type);
            }
            catch (Exception e)
            {
                message = e.Message;
                throw new ShOtherException(message, 120901);
            }
        }

        /// <summary>
        /// Checks only the handle and that id is not negative, with 0 allowed, then passes the call
        /// to the static ConvertPDF.InsertTextToForm. text and charset are passed unchecked, and
        /// charset may be null.
        /// </summary>
        public void InsertTextToForm(int handle, String text, long id, String charset = null)
        {
            String name = "";
            String message = "";

            #region Check valid handle
            if (handle <= 0)
            {
                name = string.Format("The handle <= 0");
                message = string.Format("The handle must be over 0.");
                throw new ShArgumentOutOfRangeException(message, name, 130310);
            }
            #endregion

            #region Check valid field ID
            if (id < 0)
            {
                name = string.Format("The text field ID Error");
                message = string.Format("The text field is not found.");
                throw new ShArgumentOutOfRangeException(message, name, 130204);
            }
            #endregion

            try
            {
                // The argument order differs from this method's signature: charset comes before
                // id.
                ConvertPDF.InsertTextToForm(handle, text, charset, id);
            }
            catch (Exception e)
            {
                message = e.Message;
                throw new ShOtherException(message, 130901);
            }
        }

        /// <summary>
        /// The order of validation fixes which code is reported first: handle (140311), fontColor,
        /// font, page, width, height, the rect checks 140304 to 140309, then fontSize (140310).
        /// borderColor, background and text are not checked and reach the converter as given,
        /// including null. The work is done by a new ConvertPDF marked as PDF, and any failure
        /// there becomes ShOtherException 140901.
        /// </summary>
        public void CreateTextAnnotation(int handle, String text, int page, Rect rect, int width, int height, FontFamily font, int fontSize, Brush fontColor, Brush borderColor, Brush background, Boolean showBorder = false, String charset = null)
        {
            String name = "";
            String message = "";

            #region Check the handle
            if (handle <= 0)
            {
                name = "handle <=0";
                message = "The handle must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 140311);
            }
            #endregion

            #region Check Brush fontColor
            if (fontColor == null)
            {
                name = string.Format("The fontColor is null");
                message = string.Format("The fontColor is null.");
                throw new ShArgumentNullException(message, name, 140103);
            }
            #endregion

            #region Check font
            if (font == null)
            {
                name = string.Format("The font is null");
                message = string.Format("The font is null.");
                throw new ShArgumentNullException(message, name, 140104);
            }
            #endregion

            #region Check the page
            if (page <= 0)
            {
                name = "page<=0";
                message = "The page must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 140301);
            }
            #endregion

            #region Check the width
            if (width <= 0)
            {
                name = "width<=0";
                message = "The width must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 140302);
            }
            #endregion

            #region Check the height
            if (height <= 0)
            {
                name = "height<=0";
                message = "The height must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 140303);
            }
            #endregion

            #region Check the rect
            if (rect.X < 0)
            {
                name = "rect.X<0";
                message = "The rect.X must be 0 and over.";
                throw new ShArgumentOutOfRangeException(message, name, 140304);
            }
            if (rect.Y < 0)
            {
                name = "rect.Y<0";
                message = "The rect.Y must be 0 and over.";
                throw new ShArgumentOutOfRangeException(message, name, 140305);
            }
            if (rect.Width <= 0)
            {
                name = "rect.Width<=0";
                message = "The rect.Width must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 140306);
            }
            if (rect.Height <= 0)
            {
                name = "rect.Height<=0";
                message = "The rect.Height must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 140307);
            }
            // Same containment rule as ExistForm: the rect may end exactly on the page edge but
            // not go past it.
            if (rect.X + rect.Width > width)
            {
                name = "The rect out of bounds";
                message = "The rect must be included in pdf area.";
                throw new ShArgumentOutOfRangeException(message, name, 140308);
            }
            if (rect.Y + rect.Height > height)
            {
                name = "The rect out of bounds";
                message = "The rect must be included in pdf area.";
                throw new ShArgumentOutOfRangeException(message, name, 140309);
            }
            #endregion

            // fontSize is checked after the rect, so a call with both a bad rect and a fontSize of
            // 0 reports the rect error.
            if (fontSize <= 0)
            {
                name = "The font size error";
                message = "The fontSize must be over 0.";
                throw new ShArgumentOutOfRangeException(message, name, 140310);
            }
            try
            {
                ConvertPDF convert = new ConvertPDF();
                convert.documentType = DocumentType.type_PDF;

                convert.CreateTextAnnotation(handle, text, page, rect, width, height, font, fontSize, fontColor, borderColor, background, showBorder, charset);
            }
            catch (Exception e)
            {
                message = e.Message;
                throw new ShOtherException(message, 140901);
            }
        }
    }
}
