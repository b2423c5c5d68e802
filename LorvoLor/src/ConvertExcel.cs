/*
 * Drives the spreadsheet application through COM to turn a workbook into page images. Each public
 * entry point starts its own application instance, opens the workbook read-only and counts printed
 * pages sheet by sheet. It then exports all or some pages to temporary PDF files and, in a finally
 * block, closes the workbook, quits the instance and forces garbage collection. The image methods
 * render those PDFs page by page, either through the ConvertAllPDFtoImages/ConvertPDFtoImage
 * family or through native PDFOpen, nsGetPageSize and PDFClose delegates, and report each page
 * through InterFace progress events followed by one completion event. Page numbers are 1-based
 * print pages counted across all sheets in workbook order, and every counting loop uses the same
 * activate-and-preview steps so totals agree between methods. A separate path measures where
 * printed pages lie on the first sheet and embeds rendered ink pictures there before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;
using System.Windows.Ink;
using System.Windows.Input;
using System.Reflection;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

using Microsoft.Office.Interop.Excel;
using excelcore = Microsoft.Office.Core;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace LorvoLor
{
    /// <summary>
    /// Spreadsheet implementation of the DocConvertMgr contract. It keeps no instance fields, so
    /// every method creates and tears down its own application instance, workbook and temporary
    /// files, and calls do not share state through the object.
    /// </summary>
    internal class ConvertExcel : DocConvertMgr
    {
        /// <summary>
        /// Places one sheet within the workbook-wide 1-based page numbering. GetPageSize builds one
        /// of these per sheet, in sheet order, and later searches them to find which sheet prints a
        /// requested page.
        /// </summary>
        public class mapsheet
        {
            /// <summary>
            /// 1-based index into Workbook.Sheets, used to fetch the sheet again when its
            /// orientation is read.
            /// </summary>
            public int sheetindex;
            /// <summary>
            /// Running page total up to and including this sheet. With sheets of 3, 0 and 2 pages
            /// the milestones are 3, 3 and 5, so page 4 falls to the third sheet and the empty
            /// second sheet never matches any page.
            /// </summary>
            public int pagecountmilestone;
            /// <summary>
            /// Paper size from the sheet's PageSetup, later turned into a point size by
            /// XlPaperSizeToSize.
            /// </summary>
            public XlPaperSize papersize;
            /// <summary>
            /// Kind reported by GetSheetType; it decides which interop interface the sheet is cast
            /// to when its orientation is read.
            /// </summary>
            public XlSheetType sheettype;
        }
        public ConvertExcel()
            : base()
        {
        }

        /// <summary>
        /// Finds a sheet's kind by trying interop casts in turn. A Worksheet cast reports the
        /// sheet's own Type, so macro sheets come back as their macro kinds; otherwise a successful
        /// Chart cast means a chart sheet and a DialogSheet cast a dialog sheet. A cast that does
        /// not fit a COM object throws, and each empty catch moves on to the next attempt.
        /// </summary>
        XlSheetType GetSheetType(object sheet)
        {
            try
            {
                Worksheet worksheet = (Worksheet)sheet;
                return worksheet.Type;
            }
            catch (Exception)
            {

            }

            try
            {
                Chart chart = (Chart)sheet;
                return XlSheetType.xlChart;
            }
            catch (Exception)
            {
            }

            try
            {
                DialogSheet dialogsheet = (DialogSheet)sheet;
                return XlSheetType.xlDialogSheet;
            }
            catch (Exception)
            {
            }


            // Fallback when no cast succeeded; callers then handle the object as an ordinary
            // worksheet.
            return XlSheetType.xlWorksheet;
        }

        /// <summary>
        /// Appends one pixel size to sizes for each entry of pages, in the same order, using the
        /// paper size and orientation of the sheet that prints that page. A page below 1 or above
        /// the workbook total throws ShPageNumberOutOfRangeException, which the catch turns into
        /// Result.Error; sizes then holds entries only for the pages before it. Because sizes is
        /// appended to, the caller passes an empty list to get one entry per page.
        /// </summary>
        public override Result GetPageSize(string src, List<int> pages, ref List<Size> sizes, int dpi = 200, PasswordParam passParam = null)
        {
            // Stays Error unless every requested page gets a size.
            Result retResult = Result.Error;

            // Starts a new application instance from a fixed COM class id and casts it to the
            // interop Application. This call owns the instance, and the finally block closes and
            // quits it.
            Microsoft.Office.Interop.Excel.Application excelApplication = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(
                                                                      Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

            Workbook excelWorkBook = null;

            // Missing.Value fills the optional COM parameters that should keep their defaults.
            Object oMissing = System.Reflection.Missing.Value;

            string Password = "";
            bool ShowPasswordDialog = false;

            // Without a PasswordParam the workbook is opened with no supplied password and no
            // dialog.
            if (passParam != null)
            {
                Password = passParam.ReferencePassword;
                ShowPasswordDialog = passParam.ShowPasswordDialog;
            }

            try
            {
                // With the dialog option the password argument is left missing, so any password
                // request is handled by the application itself.
                if (ShowPasswordDialog)
                {
                    excelWorkBook = excelApplication.Workbooks.Open(src, oMissing, (object)true, oMissing, oMissing, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                           Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }
                else
                {
                    // When no password is given, a random 15-character one is passed instead.
                    // Opening a protected workbook with it throws, excelWorkBook stays null, and
                    // the catch reports ReferenceProtected.
                    if (string.IsNullOrEmpty(Password))
                    {
                        Password = DocConvertMgr.GetRandomString(15);
                    }

                    // The third argument opens the workbook read-only. Close(false) in the finally
                    // block discards the sheet activations and view changes made while counting.
                    excelWorkBook = excelApplication.Workbooks.Open(src, oMissing, (object)true, oMissing, Password, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                           Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }

                // Alerts are off from here on, so later calls and the close raise no prompts.
                excelApplication.DisplayAlerts = false;

                if (excelWorkBook != null)
                {
                    // One mapsheet per sheet in sheet order, so the milestones never decrease and
                    // the search below can test consecutive pairs.
                    List<mapsheet> MapSheetList = new List<mapsheet>();

                    int totalPageCount = 0;
                    // Sheets are 1-based in the COM collection, so the loop runs from 1 to Count
                    // inclusive.
                    for (int index = 1; index <= excelWorkBook.Sheets.Count; index++)
                    {
                        var sheet = excelWorkBook.Sheets[index];
                        XlSheetType sheettype = GetSheetType(sheet);

                        mapsheet ms = new mapsheet();
                        ms.sheetindex = index;
                        ms.sheettype = sheettype;

                        switch (sheettype)
                        {
                            case XlSheetType.xlWorksheet:
                                {
                                    Worksheet worksheet = (Worksheet)sheet;
                                    // Worksheets are activated and their window switched to
                                    // page-break preview before Pages.Count is read. Every
                                    // page-counting loop in this class does the same, which keeps
                                    // the totals of all methods consistent with one another.
                                    worksheet.Activate();
                                    Window ActiveWindow = excelApplication.ActiveWindow;
                                    ActiveWindow.View = XlWindowView.xlPageBreakPreview;

                                    ms.papersize = worksheet.PageSetup.PaperSize;
                                    totalPageCount += worksheet.PageSetup.Pages.Count;
                                }
                                break;
                            // Macro sheets are read through the Worksheet interface but are not
                            // activated first.
                            case XlSheetType.xlExcel4MacroSheet:
                            case XlSheetType.xlExcel4IntlMacroSheet:
                                {
                                    Worksheet worksheet = (Worksheet)sheet;
                                    ms.papersize = worksheet.PageSetup.PaperSize;
                                    totalPageCount += worksheet.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlChart:
                                {
                                    Chart chart = (Chart)sheet;
                                    ms.papersize = chart.PageSetup.PaperSize;
                                    totalPageCount += chart.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlDialogSheet:
                                {
                                    DialogSheet dialogsheet = (DialogSheet)sheet;
                                    ms.papersize = dialogsheet.PageSetup.PaperSize;
                                    totalPageCount += dialogsheet.PageSetup.Pages.Count;
                                }
                                break;
                        }
                        // Recorded after the switch, so a sheet of an unlisted kind gets the
                        // previous total as its milestone and is never chosen for a page.
                        ms.pagecountmilestone = totalPageCount;
                        MapSheetList.Add(ms);

                    }

                    int nPageCount = totalPageCount;


                    // Requested pages are handled in the caller's order, one size per entry; a
                    // repeated page number produces a repeated size.
                    for (int index = 1; index <= pages.Count; index++)
                    {
                        int sourcePageNum = pages[index - 1];
                        // Range check against the workbook-wide total; the exception leaves
                        // through the catch below as Result.Error.
                        if (sourcePageNum < 1 || sourcePageNum > nPageCount)
                        {
                            throw new ShPageNumberOutOfRangeException();
                        }

                        mapsheet msfit = null;

                        //根据纸张范围，找找这页在哪张纸上
                        for (int index2 = 0; index2 < MapSheetList.Count; index2++)
                        {
                            // The first sheet owns pages 1 through its milestone, and each later
                            // sheet owns pages above the previous milestone up to its own. With
                            // milestones 3, 3, 5, page 2 stops at index 0, while page 5 passes
                            // index 0, fails index 1 (5 > 3 but not 5 <= 3) and stops at index 2.
                            if (index2 == 0)
                            {
                                if (sourcePageNum > MapSheetList[index2].pagecountmilestone)
                                {
                                    continue;
                                }
                                else
                                {
                                    msfit = MapSheetList[index2];
                                    break;
                                }
                            }
                            else
                            {
                                if (sourcePageNum > MapSheetList[index2 - 1].pagecountmilestone &&
                                    sourcePageNum <= MapSheetList[index2].pagecountmilestone)
                                {
                                    msfit = MapSheetList[index2];
                                    break;
                                }
                            }
                        }

                        //找到纸张页码
                        if (msfit == null)
                            break;

                        Size outSize = new Size();
                        // Looks up the portrait size in points; the cast passes the enum's numeric
                        // value to the table.
                        outSize = XlPaperSizeToSize((int)msfit.papersize);


                        // Fetches the owning sheet again by its stored index to read its
                        // orientation.
                        Object oCurSheet = excelWorkBook.Sheets[msfit.sheetindex];

                        //判断是否横纸，如果是，页面大小宽高对换
                        switch (msfit.sheettype)
                        {
                            case XlSheetType.xlWorksheet:
                                {
                                    Worksheet currentWorksheet = (Worksheet)oCurSheet;
                                    // Landscape swaps width and height, so a 612 × 792 table entry
                                    // becomes 792 × 612.
                                    if (currentWorksheet.PageSetup.Orientation == XlPageOrientation.xlLandscape)
                                    {
                                        int tempWidth = outSize.Width;
                                        outSize.Width = outSize.Height;
                                        outSize.Height = tempWidth;
                                    }
                                }
                                break;
                            case XlSheetType.xlExcel4MacroSheet:
                            case XlSheetType.xlExcel4IntlMacroSheet:
                                {
                                    Worksheet currentWorksheet = (Worksheet)oCurSheet;
                                    if (currentWorksheet.PageSetup.Orientation == XlPageOrientation.xlLandscape)
                                    {
                                        int tempWidth = outSize.Width;
                                        outSize.Width = outSize.Height;
                                        outSize.Height = tempWidth;
                                    }
                                }
                                break;
                            case XlSheetType.xlChart:
                                {
                                    Chart currentChart = (Chart)oCurSheet;
                                    if (currentChart.PageSetup.Orientation == XlPageOrientation.xlLandscape)
                                    {
                                        int tempWidth = outSize.Width;
                                        outSize.Width = outSize.Height;
                                        outSize.Height = tempWidth;
                                    }
                                }
                                break;
                            case XlSheetType.xlDialogSheet:
                                {
                                    DialogSheet currentDialogSheet = (DialogSheet)oCurSheet;
                                    if (currentDialogSheet.PageSetup.Orientation == XlPageOrientation.xlLandscape)
                                    {
                                        int tempWidth = outSize.Width;
                                        outSize.Width = outSize.Height;
                                        outSize.Height = tempWidth;
                                    }
                                }
                                break;
                        }



                        // The table is in points, so 72 is passed as the source dpi and the
                        // caller's dpi as the target.
                        Size newoutSize = GetSizeInNewDPI(outSize, 72, dpi);
                        sizes.Add(newoutSize);
                    }

                    retResult = Result.Success;
                }
                else
                {
                    retResult = Result.Error;
                }
            }
            catch (Exception)
            {
                // Any failure after the workbook opened is reported as Error. A failure during the
                // open itself, such as a wrong password, leaves excelWorkBook null and is reported
                // as ReferenceProtected.
                retResult = Result.Error;

                if (excelWorkBook == null)
                {
                    retResult = Result.ReferenceProtected;
                }
            }
            finally
            {
                if (excelWorkBook != null)
                {
                    // Closes without saving, so the read-only session leaves the source file
                    // untouched.
                    excelWorkBook.Close(false, oMissing, oMissing);
                    excelWorkBook = null;
                }
                if (excelApplication != null)
                {
                    // Quits the instance this call created. Clearing the references lets the
                    // collections below release the runtime wrappers that still point at it.
                    excelApplication.Quit();
                    excelApplication = null;
                }

                // Two collect-and-wait rounds: the first runs the finalizers of released COM
                // wrappers, and the second collects what those finalizers freed, so no lingering
                // reference keeps the application process alive.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }


            return retResult;


        }

        /// <summary>
        /// Returns the portrait page size in points for a numeric paper-size value, with the
        /// narrower side normally in Width. Several values share an entry. Any value not listed,
        /// custom sizes included, falls back to 612 × 792, while 256 is listed explicitly and gets
        /// 595 × 842.
        /// </summary>
        Size XlPaperSizeToSize(int index)
        {
            Size ss;
            ss = new Size();
            switch (index)
            {
                case 1:
                case 2:
                    ss.Width = 612; ss.Height = 792;
                    break;
                case 3:
                    ss.Width = 792; ss.Height = 1224;
                    break;
                case 4:
                    ss.Width = 1224; ss.Height = 792;
                    break;
                case 5:
                    ss.Width = 612; ss.Height = 1008;
                    break;
                case 6:
                    ss.Width = 396; ss.Height = 612;
                    break;
                case 7:
                    ss.Width = 522; ss.Height = 756;
                    break;
                case 8:
                    ss.Width = 842; ss.Height = 1191;
                    break;
                case 9:
                case 10:
                    ss.Width = 595; ss.Height = 842;
                    break;
                case 11:
                    ss.Width = 420; ss.Height = 595;
                    break;
                case 12:
                    ss.Width = 729; ss.Height = 1032;
                    break;
                case 13:
                    ss.Width = 516; ss.Height = 729;
                    break;
                case 14:
                    ss.Width = 612; ss.Height = 936;
                    break;
                case 15:
                    ss.Width = 609; ss.Height = 780;
                    break;
                case 16:
                    ss.Width = 720; ss.Height = 1008;
                    break;
                case 17:
                    ss.Width = 792; ss.Height = 1224;
                    break;
                case 18:
                    ss.Width = 612; ss.Height = 792;
                    break;
                case 19:
                    ss.Width = 279; ss.Height = 639;
                    break;
                case 20:
                    ss.Width = 297; ss.Height = 684;
                    break;
                case 21:
                    ss.Width = 324; ss.Height = 747;
                    break;
                case 22:
                    ss.Width = 342; ss.Height = 792;
                    break;
                case 23:
                    ss.Width = 360; ss.Height = 828;
                    break;
                case 24:
                    ss.Width = 1224; ss.Height = 1584;
                    break;
                case 25:
                    ss.Width = 1584; ss.Height = 2448;
                    break;
                case 26:
                    ss.Width = 2448; ss.Height = 3168; 
                    break;
                case 27:
                    ss.Width = 312; ss.Height = 624;
                    break;
                case 28:
                    ss.Width = 459; ss.Height = 649;
                    break;
                case 29:
                    ss.Width = 919; ss.Height = 1298;
                    break;
                case 30:
                    ss.Width = 649; ss.Height = 919; 
                    break;
                case 31:
                    ss.Width = 323; ss.Height = 459; 
                    break;
                case 32:
                    ss.Width = 323; ss.Height = 649; 
                    break;
                case 33:
                    ss.Width = 708; ss.Height = 1001; 
                    break;
                case 34:
                    ss.Width = 499; ss.Height = 708; 
                    break;
                case 35:
                    ss.Width = 499; ss.Height = 354; 
                    break;
                case 36:
                    ss.Width = 312; ss.Height = 652;
                    break;
                case 37:
                    ss.Width = 279; ss.Height = 540; 
                    break;
                case 38:
                    ss.Width = 261; ss.Height = 468; 
                    break;
                case 39:
                    ss.Width = 1071; ss.Height = 792; 
                    break;
                case 40:
                    ss.Width = 612; ss.Height = 864; 
                    break;
                case 41:
                    ss.Width = 612; ss.Height = 936;
                    break;
                case 256:
                    ss.Width = 595; ss.Height = 842;
                    break;
                // Unknown values take the same size as values 1 and 2, so the result is never an
                // empty Size.
                default:
                    ss.Width = 612; ss.Height = 792;
                    break;
            }
            return ss;
        }

        /// <summary>
        /// Counts printed pages across all sheets, leaving out pages whose cells hold no value.
        /// Each sheet starts at (horizontal breaks + 1) × (vertical breaks + 1) pages. Each page is
        /// mapped to a block of cells between breaks inside the print area, or inside the used
        /// range when no print area is set. The count drops by one whenever a backward search for
        /// any value in that block finds nothing. Every sheet is cast to Worksheet without a check.
        /// </summary>
        int GetPageCountExcludeEmptyPage(Microsoft.Office.Interop.Excel.Application excelApplication, Workbook excelWorkBook)
        {
            int pageNum = 0;
            if (excelWorkBook != null)
            {
                Worksheet worksheet = null;
                for (int index = 1; index <= excelWorkBook.Sheets.Count; index++)
                {
                    worksheet = (Worksheet)excelWorkBook.Sheets[index];
                    // Breaks plus one give the number of bands; with 2 horizontal breaks and 1
                    // vertical break a sheet starts at 3 × 2 = 6 pages.
                    int HPageBreaksCount = worksheet.HPageBreaks.Count + 1;
                    int VPageBreaksCount = worksheet.VPageBreaks.Count + 1;
                    int regionalPageNum = HPageBreaksCount * VPageBreaksCount;
                    // Declared once per sheet, so it keeps its last value from one page to the
                    // next.
                    Range intersetRange = null;
                    // A set print area limits which cells are examined; otherwise the else branch
                    // searches the used range.
                    if (worksheet.PageSetup.PrintArea != null)
                    {
                        Range printArea = worksheet.Range[worksheet.PageSetup.PrintArea];
                        if (printArea != null)
                        {
                            HPageBreaks hPageBreaks = worksheet.HPageBreaks;
                            VPageBreaks vPageBreaks = worksheet.VPageBreaks;
                            Range temprRange_left = null;
                            Range temprRange_top = null;
                            // regionalPageNum is both the loop limit and the count being reduced,
                            // so each empty page found also lowers the limit for the pages after
                            // it.
                            for (int pageNumCount = 1; pageNumCount <= regionalPageNum; pageNumCount++)
                            {
                                // Splits the page number into a band pair, using the horizontal
                                // break count for both parts. With 2 horizontal breaks (3 bands),
                                // page 4 gives row (4 + 2) / 3 = 2 and column 4 % 3 = 1. Page 3
                                // gives column 0, which the next lines correct to 3.
                                int row = (pageNumCount + hPageBreaks.Count) / (hPageBreaks.Count + 1);
                                int column = pageNumCount % (hPageBreaks.Count + 1);
                                if (column == 0)
                                {
                                    column = hPageBreaks.Count + 1;
                                }
                                // Top-left cell of the print area, the start of the first band in
                                // each direction.
                                Range r = printArea.Cells[1, 1];
                                // Column selects the horizontal band. The first band runs from the
                                // area's top-left cell to the row above break 1. A middle band
                                // runs from break column-1 to the row above break column. The last
                                // band runs from the final break to the area's last row.
                                if (hPageBreaks.Count >= 1)
                                {
                                    if (column == 1)
                                    {
                                        temprRange_left = worksheet.Range[r, hPageBreaks[1].Location.get_Offset(-1, 0)];
                                    }
                                    if (column > 1 && column <= hPageBreaks.Count)
                                    {
                                        Range tempR = hPageBreaks[column].Location.get_Offset(-1, 0);
                                        temprRange_left = worksheet.Range[hPageBreaks[column - 1].Location, tempR];
                                    }
                                    if (column == hPageBreaks.Count + 1)
                                    {
                                        Range tempR = printArea.Cells[printArea.Rows.Count, 1];
                                        temprRange_left = worksheet.Range[hPageBreaks[column - 1].Location, tempR];
                                    }
                                }
                                // Row selects the vertical band the same way, using vertical
                                // breaks and the column left of each break; the last band ends at
                                // the area's last column.
                                if (vPageBreaks.Count >= 1)
                                {
                                    if (row == 1)
                                    {
                                        temprRange_top = worksheet.Range[r, vPageBreaks[1].Location.get_Offset(0, -1)];
                                    }
                                    if (row > 1 && row <= vPageBreaks.Count)
                                    {
                                        Range tempR = vPageBreaks[row].Location.get_Offset(0, -1);
                                        temprRange_top = worksheet.Range[vPageBreaks[row - 1].Location, tempR];
                                    }
                                    if (row == vPageBreaks.Count + 1)
                                    {
                                        Range tempR = printArea.Cells[1, printArea.Columns.Count];
                                        temprRange_top = worksheet.Range[vPageBreaks[row - 1].Location, tempR];
                                    }

                                }
                                // The page block is where the rows of the horizontal band meet the
                                // columns of the vertical band. When a sheet has no breaks in one
                                // direction, that band stays null and no intersection is made.
                                if (temprRange_left != null && temprRange_top != null)
                                {
                                    intersetRange = excelApplication.Intersect(temprRange_left.EntireRow, temprRange_top.EntireColumn,
                                       Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                       Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                       Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                                }
                                if (intersetRange != null)
                                {
                                    // Find with "*" on values, searching backwards, returns null
                                    // when no cell in the block shows a value; that page is then
                                    // taken off the count.
                                    Range temporaryRange = intersetRange.Cells.Find("*", Type.Missing, XlFindLookIn.xlValues, Type.Missing, XlSearchOrder.xlByColumns,
                                        XlSearchDirection.xlPrevious, Missing.Value, Missing.Value, Missing.Value);
                                    if (temporaryRange == null)
                                    {
                                        regionalPageNum--;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Same procedure against the used range. Here the middle horizontal band
                        // also checks the break and its offset for null before building the range.
                        Range usedRange = worksheet.UsedRange;
                        if (usedRange != null)
                        {
                            HPageBreaks hPageBreaks = worksheet.HPageBreaks;
                            VPageBreaks vPageBreaks = worksheet.VPageBreaks;
                            Range temprRange_left = null;
                            Range temprRange_top = null;
                            for (int pageNumCount = 1; pageNumCount <= regionalPageNum; pageNumCount++)
                            {
                                int row = (pageNumCount + hPageBreaks.Count) / (hPageBreaks.Count + 1);
                                int column = pageNumCount % (hPageBreaks.Count + 1);
                                if (column == 0)
                                {
                                    column = hPageBreaks.Count + 1;
                                }
                                Range r = usedRange.Cells[1, 1];
                                if (hPageBreaks.Count >= 1)
                                {
                                    if (column == 1)
                                    {
                                        temprRange_left = worksheet.Range[r, hPageBreaks[1].Location.get_Offset(-1, 0)];
                                    }
                                    if (column > 1 && column <= hPageBreaks.Count)
                                    {
                                        HPageBreak hpageBreak = hPageBreaks[column];
                                        if (hpageBreak != null)
                                        {
                                            Range tempR = hpageBreak.Location.get_Offset(-1, 0);
                                            if (tempR != null)
                                            {
                                                temprRange_left = worksheet.Range[hPageBreaks[column - 1].Location, tempR];
                                            }
                                        }
                                    }
                                    if (column == hPageBreaks.Count + 1)
                                    {
                                        Range tempR = usedRange.Cells[usedRange.Rows.Count, 1];
                                        temprRange_left = worksheet.Range[hPageBreaks[column - 1].Location, tempR];
                                    }
                                }
                                if (vPageBreaks.Count >= 1)
                                {
                                    if (row == 1)
                                    {
                                        temprRange_top = worksheet.Range[r, vPageBreaks[1].Location.get_Offset(0, -1)];
                                    }
                                    if (row > 1 && row <= vPageBreaks.Count)
                                    {
                                        Range tempR = vPageBreaks[row].Location.get_Offset(0, -1);
                                        temprRange_top = worksheet.Range[vPageBreaks[row - 1].Location, tempR];
                                    }
                                    if (row == vPageBreaks.Count + 1)
                                    {
                                        Range tempR = usedRange.Cells[1, usedRange.Columns.Count];
                                        temprRange_top = worksheet.Range[vPageBreaks[row - 1].Location, tempR];
                                    }

                                }
                                if (temprRange_left != null && temprRange_top != null)
                                {
                                    intersetRange = excelApplication.Intersect(temprRange_left.EntireRow, temprRange_top.EntireColumn,
                                       Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                       Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                       Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                                }
                                else
                                {
                                    // When a band pair could not be built, the whole used range
                                    // stands in for the page block.
                                    intersetRange = usedRange;
                                }
                                if (intersetRange != null)
                                {
                                    Range temporaryRange = intersetRange.Cells.Find("*", Type.Missing, XlFindLookIn.xlValues, Type.Missing, XlSearchOrder.xlByColumns,
                                        XlSearchDirection.xlPrevious, Missing.Value, Missing.Value, Missing.Value);
                                    if (temporaryRange == null)
                                    {
                                        regionalPageNum--;
                                    }
                                }
                            }
                        }
                    }

                    // Adds this sheet's remaining pages to the workbook total.
                    pageNum += regionalPageNum;
                }
            }
            return pageNum;
        }

        /// <summary>
        /// Fills info with the sheet count, each sheet's name and page count, the total page count,
        /// the first sheet's page size at dpi, and whether the workbook has a password.
        /// ExcelSheetPageCount and ExcelSheetNames must be non-null and empty, or ArgumentException
        /// is thrown before the application starts. PageCount is added to, so it starts from
        /// whatever value the caller set.
        /// </summary>
        public override Result GetDocumentInfo(string src, DocumentInfo info, int dpi = 200, PasswordParam passParam = null)
        {
            Result retResult = Result.Error;

            // Both lists receive one entry per sheet in sheet order, so they must arrive empty for
            // position i to mean sheet i + 1.
            if (info.ExcelSheetPageCount == null || info.ExcelSheetPageCount.Count() > 0)
                throw new ArgumentException();
            if (info.ExcelSheetNames == null || info.ExcelSheetNames.Count > 0)
                throw new ArgumentException();

            Microsoft.Office.Interop.Excel.Application excelApplication = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(
                                                                          Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

            Workbook excelWorkBook = null;

            Object oMissing = System.Reflection.Missing.Value;


            string Password = "";
            bool ShowPasswordDialog = false;

            if (passParam != null)
            {
                Password = passParam.ReferencePassword;
                ShowPasswordDialog = passParam.ShowPasswordDialog;
            }

            // A random password replaces an empty one before the dialog choice is made, but it is
            // only passed in the branch without the dialog.
            if (string.IsNullOrEmpty(Password))
            {
                Password = DocConvertMgr.GetRandomString(15);
            }



            try
            {
                if (ShowPasswordDialog)
                {
                    excelWorkBook = excelApplication.Workbooks.Open(src, oMissing, (object)true, oMissing, oMissing, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                           Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }
                else
                {
                    excelWorkBook = excelApplication.Workbooks.Open(src, oMissing, (object)true, oMissing, Password, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                               Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }


                if (excelWorkBook != null)
                {
                    // Counts sheets of every kind, including chart and dialog sheets.
                    info.ExcelSheetCount = excelWorkBook.Sheets.Count;
                    
                    int index = 0;
                    // Holds the current sheet's count; each case assigns it rather than adding to
                    // it.
                    int nPageCount = 0;
                    for (index = 1; index <= excelWorkBook.Sheets.Count; index++)
                    {
                        var sheet = excelWorkBook.Sheets[index];
                        XlSheetType sheettype = GetSheetType(sheet);

                        switch (sheettype)
                        {
                            case XlSheetType.xlWorksheet:
                                {
                                    Worksheet worksheet;
                                    worksheet = (Worksheet)sheet;
                                    worksheet.Activate();
                                    Window ActiveWindow = excelApplication.ActiveWindow;
                                    ActiveWindow.View = XlWindowView.xlPageBreakPreview;

                                    info.ExcelSheetNames.Add(worksheet.Name);
                                    // Only sheet 1 sets TopPageSize, using the same table,
                                    // landscape swap and 72-to-dpi scaling as GetPageSize.
                                    if (1 == index)
                                    {
                                        XlPaperSize size = worksheet.PageSetup.PaperSize;
                                        Size outSize = new Size();
                                        outSize = XlPaperSizeToSize((int)size);
                                        if (worksheet.PageSetup.Orientation == XlPageOrientation.xlLandscape)
                                        {
                                            int tempWidth = outSize.Width;
                                            outSize.Width = outSize.Height;
                                            outSize.Height = tempWidth;
                                        }
                                        Size newoutSize = GetSizeInNewDPI(outSize, 72, dpi);
                                        info.TopPageSize = newoutSize;
                                    }

                                    nPageCount = worksheet.PageSetup.Pages.Count;
                                    
                                }
                                break;
                            case XlSheetType.xlExcel4MacroSheet:
                            case XlSheetType.xlExcel4IntlMacroSheet:
                                {
                                    Worksheet worksheet;
                                    worksheet = (Worksheet)sheet;

                                    info.ExcelSheetNames.Add(worksheet.Name);
                                    if (1 == index)
                                    {
                                        XlPaperSize size = worksheet.PageSetup.PaperSize;
                                        Size outSize = new Size();
                                        outSize = XlPaperSizeToSize((int)size);
                                        if (worksheet.PageSetup.Orientation == XlPageOrientation.xlLandscape)
                                        {
                                            int tempWidth = outSize.Width;
                                            outSize.Width = outSize.Height;
                                            outSize.Height = tempWidth;
                                        }
                                        Size newoutSize = GetSizeInNewDPI(outSize, 72, dpi);
                                        info.TopPageSize = newoutSize;
                                    }
                                    nPageCount = worksheet.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlChart:
                                {
                                    Chart chart;
                                    chart = (Chart)sheet;
                                    // Chart sheets are activated here, unlike in the counting
                                    // loops of the other methods.
                                    chart.Activate();

                                    info.ExcelSheetNames.Add(chart.Name);
                                    if (1 == index)
                                    {
                                        XlPaperSize size = chart.PageSetup.PaperSize;
                                        Size outSize = new Size();
                                        outSize = XlPaperSizeToSize((int)size);
                                        if (chart.PageSetup.Orientation == XlPageOrientation.xlLandscape)
                                        {
                                            int tempWidth = outSize.Width;
                                            outSize.Width = outSize.Height;
                                            outSize.Height = tempWidth;
                                        }
                                        Size newoutSize = GetSizeInNewDPI(outSize, 72, dpi);
                                        info.TopPageSize = newoutSize;
                                    }

                                    nPageCount = chart.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlDialogSheet:
                                {
                                    DialogSheet dialogsheet;
                                    dialogsheet = (DialogSheet)sheet;

                                    info.ExcelSheetNames.Add(dialogsheet.Name);
                                    if (1 == index)
                                    {
                                        XlPaperSize size = dialogsheet.PageSetup.PaperSize;
                                        Size outSize = new Size();
                                        outSize = XlPaperSizeToSize((int)size);
                                        if (dialogsheet.PageSetup.Orientation == XlPageOrientation.xlLandscape)
                                        {
                                            int tempWidth = outSize.Width;
                                            outSize.Width = outSize.Height;
                                            outSize.Height = tempWidth;
                                        }
                                        Size newoutSize = GetSizeInNewDPI(outSize, 72, dpi);
                                        info.TopPageSize = newoutSize;
                                    }

                                    nPageCount = dialogsheet.PageSetup.Pages.Count;
                                }
                                break;
                        }



                        // One count per sheet, kept aligned with ExcelSheetNames by position,
                        // while PageCount gathers the sum.
                        info.ExcelSheetPageCount.Add(nPageCount);
                        info.PageCount += nPageCount;
                    }



                    // Read from the opened workbook; a workbook opened with the right password
                    // still reports true.
                    info.IsReferenceProtected = excelWorkBook.HasPassword;
                    retResult = Result.Success;
                }
                else
                {
                    retResult = Result.Error;
                }
            }
            catch (Exception)
            {
                // Every exception, including one raised after a successful open, is reported here
                // as ReferenceProtected.
                retResult = Result.ReferenceProtected;
            }
            finally
            {
                if (excelWorkBook != null)
                {
                    excelWorkBook.Close(false, oMissing, oMissing);
                    excelWorkBook = null;
                }

                if (excelApplication != null)
                {
                    excelApplication.Quit();
                    excelApplication = null;
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return retResult;
        }

        /// <summary>
        /// Exports every printed page of the workbook to the single PDF dstpdf and returns the
        /// workbook page total through totalPageCount. That total is added to, so it must be 0 on
        /// entry, as it is in every caller. Pages are counted sheet by sheet as in GetPageSize, and
        /// the export runs from 1 to that total. ShPageNumberOutOfRangeException passes on to the
        /// caller; any other failure becomes Error, or ReferenceProtected when the workbook never
        /// opened.
        /// </summary>
        Result SaveAllPageToPDF(string src, string dstpdf, CreateImageParam param, ref int totalPageCount)
        {
            Result retResult = Result.Error;

            Microsoft.Office.Interop.Excel.Application excelApplication = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(
                                                                          Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

            Workbook excelWorkBook = null;
            // Alerts are turned off before the open, so no prompt can block the open, the export
            // or the close.
            excelApplication.DisplayAlerts = false;
            Object oMissing = System.Reflection.Missing.Value;


            // Export settings: PDF at standard quality, no document properties, print areas
            // respected, file not opened afterwards.
            XlFixedFormatType type = XlFixedFormatType.xlTypePDF;
            XlFixedFormatQuality quality = XlFixedFormatQuality.xlQualityStandard;
            bool OpenAfterPublish = false;
            bool IncludeDocProperties = false;
            bool IgnorePrintAreas = false;

            try
            {
                string Password = "";
                bool ShowPasswordDialog = false;

                if (param.PassParam != null)
                {
                    Password = param.PassParam.ReferencePassword;
                    ShowPasswordDialog = param.PassParam.ShowPasswordDialog;
                }


                if (ShowPasswordDialog)
                {
                    excelWorkBook = excelApplication.Workbooks.Open(src, oMissing, (object)true, oMissing, oMissing, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                           Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }
                else
                {
                    if (string.IsNullOrEmpty(Password))
                    {
                        Password = DocConvertMgr.GetRandomString(15);
                    }

                    excelWorkBook = excelApplication.Workbooks.Open(src, oMissing, (object)true, oMissing, Password, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                           Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }




                if (excelWorkBook != null)
                {
                    for (int index = 1; index <= excelWorkBook.Sheets.Count; index++)
                    {
                        var sheet = excelWorkBook.Sheets[index];
                        XlSheetType sheettype = GetSheetType(sheet);

                        switch (sheettype)
                        {
                            case XlSheetType.xlWorksheet:
                                {
                                    Worksheet worksheet;
                                    worksheet = (Worksheet)sheet;
                                    worksheet.Activate();
                                    Window ActiveWindow = excelApplication.ActiveWindow;
                                    ActiveWindow.View = XlWindowView.xlPageBreakPreview;
                                    totalPageCount += worksheet.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlExcel4MacroSheet:
                            case XlSheetType.xlExcel4IntlMacroSheet:
                                {
                                    Worksheet worksheet;
                                    worksheet = (Worksheet)sheet;
                                    totalPageCount += worksheet.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlChart:
                                {
                                    Chart chart;
                                    chart = (Chart)sheet;

                                    totalPageCount += chart.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlDialogSheet:
                                {
                                    DialogSheet dialogsheet;
                                    dialogsheet = (DialogSheet)sheet;

                                    totalPageCount += dialogsheet.PageSetup.Pages.Count;
                                }
                                break;
                        }
                    }

                    object missing3 = Type.Missing;

                    // Runs from 1 to the counted total, so the PDF holds every page in workbook
                    // order and PDF page n is workbook page n.
                    excelWorkBook.ExportAsFixedFormat(type, dstpdf, quality, IncludeDocProperties, IgnorePrintAreas, 1, totalPageCount, OpenAfterPublish, missing3);
                    retResult = Result.Success;
                }
            }
            catch(ShPageNumberOutOfRangeException e)
            {
                // Page-range errors leave the method unconverted; the finally block still closes
                // the workbook and quits the application first.
                throw e;
            }
            catch (Exception)
            {
                retResult = Result.Error;

                if (excelWorkBook == null)
                {
                    retResult = Result.ReferenceProtected;
                }
            }
            finally
            {
                if (excelWorkBook != null)
                {
                    excelWorkBook.Close(false, oMissing, oMissing);
                    excelWorkBook = null;
                }

                if (excelApplication != null)
                {
                    excelApplication.Quit();
                    excelApplication = null;
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return retResult;
        }


        /// <summary>
        /// Exports the requested pages to one or more PDFs whose paths come from GetTempFileName
        /// and are appended to listdstpdf, and reports the grouping through range. The caller needs
        /// range to map PDF pages back to workbook pages. totalPageCount is added to and returned
        /// so the caller can check requested pages against it.
        /// </summary>
        Result SavePagesToPDF(string src, List<int> pages, ref List<string> listdstpdf, ref PageRange range, CreateImageParam param, ref int totalPageCount)
        {
            Result retResult = Result.Error;

            Microsoft.Office.Interop.Excel.Application excelApplication = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(
                                                                          Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

            Workbook excelWorkBook = null;
            excelApplication.DisplayAlerts = false;
            Object oMissing = System.Reflection.Missing.Value;

            XlFixedFormatType type = XlFixedFormatType.xlTypePDF;
            XlFixedFormatQuality quality = XlFixedFormatQuality.xlQualityStandard;
            bool OpenAfterPublish = false;
            bool IncludeDocProperties = false;
            bool IgnorePrintAreas = false;

            try
            {
                string Password = "";
                bool ShowPasswordDialog = false;

                if (param.PassParam != null)
                {
                    Password = param.PassParam.ReferencePassword;
                    ShowPasswordDialog = param.PassParam.ShowPasswordDialog;
                }


                if (ShowPasswordDialog)
                {
                    excelWorkBook = excelApplication.Workbooks.Open(src, oMissing, (object)true, oMissing, oMissing, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                           Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }
                else
                {
                    if (string.IsNullOrEmpty(Password))
                    {
                        Password = DocConvertMgr.GetRandomString(15);
                    }

                    excelWorkBook = excelApplication.Workbooks.Open(src, oMissing, (object)true, oMissing, Password, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                           Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                }

                if (excelWorkBook != null)
                {
                    for (int index = 1; index <= excelWorkBook.Sheets.Count; index++)
                    {
                        var sheet = excelWorkBook.Sheets[index];
                        XlSheetType sheettype = GetSheetType(sheet);

                        switch (sheettype)
                        {
                            case XlSheetType.xlWorksheet:
                                {
                                    Worksheet worksheet;
                                    worksheet = (Worksheet)sheet;
                                    worksheet.Activate();
                                    Window ActiveWindow = excelApplication.ActiveWindow;
                                    ActiveWindow.View = XlWindowView.xlPageBreakPreview;

                                    totalPageCount += worksheet.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlExcel4MacroSheet:
                            case XlSheetType.xlExcel4IntlMacroSheet:
                                {
                                    Worksheet worksheet;
                                    worksheet = (Worksheet)sheet;

                                    totalPageCount += worksheet.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlChart:
                                {
                                    Chart chart;
                                    chart = (Chart)sheet;

                                    totalPageCount += chart.PageSetup.Pages.Count;
                                }
                                break;
                            case XlSheetType.xlDialogSheet:
                                {
                                    DialogSheet dialogsheet;
                                    dialogsheet = (DialogSheet) sheet;

                                    totalPageCount += dialogsheet.PageSetup.Pages.Count;
                                }
                                break;
                        }
                    }

                    // Classification happens only after counting, because GetPageRange is given
                    // the workbook total together with the requested list.
                    range = GetPageRange(pages, totalPageCount);

                    

                    // PAGERANGE_All: one PDF covering 1 to the total.
                    if (range == PageRange.PAGERANGE_All)
                    {
                        Object oMissing4 = 1;
                        Object oMissing5 = totalPageCount;
                        string dstpdf = GetTempFileName("excel_", ".pdf");
                        listdstpdf.Add(dstpdf);
                        excelWorkBook.ExportAsFixedFormat(type, dstpdf, quality, IncludeDocProperties, IgnorePrintAreas, oMissing4, oMissing5, OpenAfterPublish, oMissing);
                    }
                    else if (range == PageRange.PAGERANGE_FROMTO)
                    {
                        // PAGERANGE_FROMTO: one PDF from pages[0] to the last entry; for [3, 4, 5,
                        // 6], PDF page 1 is workbook page 3.
                        string dstpdf = GetTempFileName("excel_", ".pdf");
                        listdstpdf.Add(dstpdf);
                        Object oMissing4 = pages[0];
                        Object oMissing5 = pages[pages.Count - 1];
                        excelWorkBook.ExportAsFixedFormat(type, dstpdf, quality, IncludeDocProperties, IgnorePrintAreas, oMissing4, oMissing5, OpenAfterPublish, oMissing);
                    }
                    else
                    {
                        // Any other range: one single-page PDF per entry, so listdstpdf[i] holds
                        // pages[i] and the list is as long as pages.
                        for (int i = 0; i < pages.Count; i++)
                        {
                            string dstpdf = GetTempFileName("excel_", ".pdf");
                            listdstpdf.Add(dstpdf);
                            Object oMissing4 = pages[i];
                            Object oMissing5 = pages[i];
                            excelWorkBook.ExportAsFixedFormat(type, dstpdf, quality, IncludeDocProperties, IgnorePrintAreas, oMissing4, oMissing5, OpenAfterPublish, oMissing);
                        }

                    }
                    retResult = Result.Success;
                }
            }
            catch (ShPageNumberOutOfRangeException e)
            {
                throw e;
            }
            catch (Exception)
            {
                retResult = Result.Error;

                if (excelWorkBook == null)
                {
                    retResult = Result.ReferenceProtected;
                }
            }
            finally
            {
                if (excelWorkBook != null)
                {
                    excelWorkBook.Close(false, oMissing, oMissing);
                    excelWorkBook = null;
                }

                if (excelApplication != null)
                {
                    excelApplication.Quit();
                    excelApplication = null;
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return retResult;
        }

        /// <summary>
        /// 将excel的每个次根据pages转换为单独图片
        /// </summary>
        /// <param name="src">为excel全路径文件名。(只支持.xls,.xlsx,.csv格式，.xlsm等其他格式不支持【原因尚不清楚】)</param>
        /// <param name="pages">需要转换的页码列表，转换的图片保存文件名会使用它的值</param>
        /// <param name="outRootFolder">全路径的文件夹，必须存在可写，用于转换之后的存放图片文件</param>
        /// <param name="fileFirstString">转换之后存放图片文件的文件名前面部分，如果为"page",存放格式为:"outRootFolder\page00001.bmp"。</param>
        /// <param name="param">转换参数，像素深度与支持的图片格式相关，具体看TransformParam的定义。</param>
        /// <returns>转换成功返回Result.Success，失败返回Result.Error</returns> 
        /// <returns>当前图片进度bar信息通过InterFace中的PageFilesProgressChanged事件返回</returns> 
        public override Result CreatePageFiles(string src, List<int> pages, string outRootFolder, string fileFirstString, CreateImageParam param)
        {
            // The completion args are filled in first, so every exit, including early cancel and
            // export failure, reports the same source, pages, folder and tag through
            // DoPageFilesCompleted.
            CreatePageFilesCompletedEventArgs e = new CreatePageFilesCompletedEventArgs();

            e.CompleteResult = Result.Error;
            e.Source = src;
            e.Pages = pages;
            e.OutRootFolder = outRootFolder;
            e.Tag = param.Tag;

            //0.验证操作是否已经取消
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, e);
                return Result.Cancel;
            }

            //1.把excel另存为pdf
            DateTimeOffset st = System.DateTimeOffset.Now;

            List<string> listdstxps = new List<string>();
            PageRange range = PageRange.PAGERANGE_All;
            int totalPageCount = 0;
            Result ret = Result.Error;

            try
            {
                // Exports only the requested pages; the returned range selects the rendering
                // branch that matches the PDFs produced.
                ret = SavePagesToPDF(src, pages, ref listdstxps, ref range, param, ref totalPageCount);
            }
            catch (Exception ex)
            {
                // SavePagesToPDF rethrows page-range errors; the exception is kept for the
                // completion event.
                e.Exception = ex;
                ret = Result.Error;
            }

            // Stops with no images when no pages were counted or the export failed or hit a
            // protected workbook; any other result goes on to rendering.
            if (totalPageCount == 0 || ret == Result.Error || ret == Result.ReferenceProtected)
            {
                e.CompleteResult = ret;
                InterFace.DoPageFilesCompleted(this, e);
                return ret;
            }


            // Progress is measured against the number of requested pages, not the workbook total.
            int requestPageCount = pages.Count;
            CreatePageFilesProgressChangedEventArgs progressChangedEvent = new CreatePageFilesProgressChangedEventArgs();

            progressChangedEvent.RequestPageCount = requestPageCount;
            progressChangedEvent.Source = src;
            progressChangedEvent.Tag = param.Tag;
            // Overwritten by the offset of the chosen range below; the single-page branch does not
            // use it.
            int sourcePageNum = 1;

            switch (range)
            {
                case PageRange.PAGERANGE_All:
                    {
                        // The whole-workbook PDF numbers pages exactly like the workbook, so the
                        // offset passed on is 0.
                        sourcePageNum = 0;

                        string psxpsfilepath = listdstxps[0];
                        try
                        {
                            ret = ConvertAllPDFtoImages(psxpsfilepath, progressChangedEvent, pages, sourcePageNum, outRootFolder, fileFirstString, totalPageCount, param);
                            // An error the renderer left on the progress args is copied to the
                            // completion args.
                            e.Exception = progressChangedEvent.Exception;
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
                        // The from-to PDF starts at workbook page pages[0], so the offset is
                        // pages[0] - 1; a request for pages 3 to 6 passes 2.
                        sourcePageNum = pages[0]-1;
                        string psxpsfilepath = listdstxps[0];

                        try
                        {
                            ret = ConvertAllPDFtoImages(psxpsfilepath, progressChangedEvent, pages, sourcePageNum, outRootFolder, fileFirstString, totalPageCount, param);
                            e.Exception = progressChangedEvent.Exception;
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
                        // One PDF per requested page: listdstxps[i] holds pages[i], and
                        // nsourcePageNum keeps the workbook number for naming and progress.
                        for (int i = 0; i < listdstxps.Count; i++)
                        {
                            string psxpsfilepath = listdstxps[i];
                            {
                                int nsourcePageNum = pages[i];
                                // A page outside 1 through the total is reported once through a
                                // progress event and ends the loop, so the pages after it are not
                                // converted.
                                if (nsourcePageNum < 1 || nsourcePageNum > totalPageCount)
                                {
                                    progressChangedEvent.Exception = new ShPageNumberOutOfRangeException();
                                    e.Exception = progressChangedEvent.Exception;
                                    InterFace.DoPageFilesChanged(this, progressChangedEvent);
                                    break;
                                }
                                else
                                {
                                    // CompletedPageCount counts the pages attempted so far; the
                                    // final check compares it with the size of the request.
                                    progressChangedEvent.CompletedPageCount = i + 1;
                                    progressChangedEvent.PageNum = nsourcePageNum;
                                    try
                                    {
                                        ret = ConvertPDFtoImage(psxpsfilepath, progressChangedEvent, nsourcePageNum, outRootFolder, fileFirstString, param);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A page that throws is reported through a progress event,
                                        // and the loop moves on to the next page.
                                        progressChangedEvent.Exception = ex;
                                        InterFace.DoPageFilesChanged(this, progressChangedEvent);
                                        e.Exception = progressChangedEvent.Exception;
                                    }

                                    // Cancellation is checked only between pages, so the page
                                    // being converted always finishes.
                                    if (param.Token.IsCancellationRequested)
                                    {
                                        e.CompleteResult = Result.Cancel;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            DateTimeOffset en = System.DateTimeOffset.Now;
            double totalMs = (en - st).TotalMilliseconds;

            e.RequestPageCount = requestPageCount;
            // Success only when the completed count equals the requested count. This also replaces
            // a Cancel set after the last page; otherwise the result stays Error or Cancel.
            if (progressChangedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }

            InterFace.DoPageFilesCompleted(this, e);

            return e.CompleteResult;
        }


        /// <summary>
        /// 将excel文件的所有页转换为图片
        /// </summary>
        /// <param name="src">源excel全路径文件名称</param>
        /// <param name="outRootFolder">转换之后的图片存放位置，必须保证有写权限</param>
        /// <param name="fileFirstString">文件名前面部分，如果为"page",存放格式为:"outRootFolder\page00001.bmp"</param>
        /// <param name="param">转换参数，像素深度与支持的图片格式相关，具体看TransformParam的定义</param>
        /// <returns>转换成功返回Result.Success，失败返回Result.Error</returns> 
        /// <returns>当前图片进度信息通过InterFace中的PageFilesProgressChanged事件返回</returns> 
        public override Result CreateAllPageFiles(string src, string outRootFolder, string fileFirstString, CreateImageParam param)
        {
            // Converts every page to image files. The whole workbook goes to one temporary PDF,
            // which is opened through native delegates and rendered page by page into
            // outRootFolder. An OutSize of -1 × -1 is replaced by a size taken from the first PDF
            // page, and param itself is changed. One progress event is raised per page, followed
            // by one completion event.
            CreatePageFilesCompletedEventArgs e = new CreatePageFilesCompletedEventArgs();

            e.CompleteResult = Result.Error;
            e.Source = src;
            e.Pages = null;
            e.OutRootFolder = outRootFolder;
            e.Tag = param.Tag;


            //1.验证操作是否已经取消
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, e);
                return Result.Cancel;
            }

            //2.把excel另存为pdf
            string dstpdf = GetTempFileName("excel_", ".pdf");

            int totalPageCount = 0;
            Result ret = Result.Error;
            try
            {
                ret = SaveAllPageToPDF(src, dstpdf, param, ref totalPageCount);
            }
            catch
            {
                ret = Result.Error;
            }

            if (totalPageCount == 0 || ret == Result.Error || ret == Result.ReferenceProtected)
            {
                e.CompleteResult = ret;
                InterFace.DoPageFilesCompleted(this, e);
                return ret;
            }

            string Pwd = "";
            // Fetches the native open function by export name; the PDF path and an empty password
            // are passed as UTF-16 bytes.
            Open nsOpen = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] ph = Encoding.Unicode.GetBytes(dstpdf);
            byte[] pwd = Encoding.Unicode.GetBytes(Pwd);
            // -2 means the PDF needs a password, -1 means failure, and any other value is the
            // document handle used by the calls below until PDFClose.
            int nret = nsOpen(ph, pwd, (object)null, true);
            if (-2 == nret)
            {
                e.CompleteResult = Result.ReferenceProtected;
                DeleteTempPdf(dstpdf);
                InterFace.DoPageFilesCompleted(this, e);
                return Result.ReferenceProtected;
            }

            if (-1 == nret)
            {
                DeleteTempPdf(dstpdf);
                InterFace.DoPageFilesCompleted(this, e);
                return Result.Error;
            }

            int h = nret;

            // The page total is re-read from the PDF, so the loop follows the pages actually
            // exported.
            totalPageCount = GetTotalPageCount(h);


            int requestPageCount = totalPageCount;
            Size outSize = param.OutSize;
            // Automatic sizing applies only when both width and height are -1; if just one of them
            // is -1, OutSize is used as given.
            if (outSize.Width == -1)
            {
                if (param.OutSize.Height == -1)
                {
                    double doublevalue = 0;
                    double doublevalue1 = 0;
                    nsGetPageSize caGetPageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    // Asks for the size of page 1 only, and all pages are sized from it. A
                    // non-zero return ends the call with Error.
                    int ret2 = caGetPageSize(h, 1, ref doublevalue, ref doublevalue1);
                    if (0 != ret2)
                    {
                        ClosePdfAndDelete(h, dstpdf);
                        e.CompleteResult = Result.Error;
                        InterFace.DoPageFilesCompleted(this, e);
                        return Result.Error;
                    }

                    // The page dimensions are truncated to whole numbers before scaling.
                    Size sizePage = new System.Drawing.Size((int)doublevalue, (int)doublevalue1);
                    // Keeps the caller's dpi so it is known afterwards whether it had been left
                    // unset.
                    int dpichagnge = param.Dpi;
                    if (param.Dpi <= 0)
                    {
                        // A dpi of zero or less becomes 200, and the change is written back into
                        // param.
                        param.Dpi = 200;
                    }


                    // The page size is taken as 72 dpi and scaled to the render dpi to become the
                    // output size.
                    param.OutSize = GetSizeInNewDPI(sizePage, 72, param.Dpi);

                    if (dpichagnge <= 0)
                    {
                        // Only when the caller left dpi unset is param passed to
                        // InterFace.CaculateNewWidthHeight.
                        InterFace.CaculateNewWidthHeight(param);
                    }
                }
            }

            CreatePageFilesProgressChangedEventArgs progressChangedEvent = new CreatePageFilesProgressChangedEventArgs();
            progressChangedEvent.RequestPageCount = requestPageCount;
            progressChangedEvent.Source = src;
            progressChangedEvent.Tag = param.Tag;
            // PDF page i is workbook page i, since this PDF holds every page from 1.
            for (int i = 1; i <= totalPageCount; i++)
            {
                int sourcePageNum = i;

                // The name is the folder, the prefix, a 5-digit zero-padded page number and the
                // format as extension; prefix "page", page 7 and format png give page00007.png
                // inside outRootFolder.
                string destPictureName = string.Format("{0}\\{1}{2:D5}.{3}", outRootFolder, fileFirstString, sourcePageNum, param.Format);
                progressChangedEvent.Destination = destPictureName;
                progressChangedEvent.PageNum = sourcePageNum;
                progressChangedEvent.CompletedPageCount = i;
                // Reset to Error each page, so a page that fails to render is reported as failed
                // instead of carrying the previous page's result.
                progressChangedEvent.ProgressResult = Result.Error;
                BitmapImage srcBitmap = new BitmapImage();
                // The page is requested at param.Dpi; only when that succeeds does ResizeImage get
                // the bitmap, the file name and param, and its result becomes the page's
                // ProgressResult.
                if (GetPdfPagetoBitmapData(h, sourcePageNum, param.Dpi, ref srcBitmap))
                {
                    progressChangedEvent.ProgressResult = ResizeImage(srcBitmap, destPictureName, param);

                    if (srcBitmap != null)
                    {
                        if (srcBitmap.StreamSource != null)
                        {
                            // The rendered bitmap's backing stream is released once ResizeImage
                            // has used it.
                            srcBitmap.StreamSource.Dispose();
                        }
                    }
                }

                // Raised for every page, whether or not it rendered.
                InterFace.DoPageFilesChanged(this, progressChangedEvent);


                // Collecting after each page keeps bitmaps and streams from piling up over long
                // workbooks.
                GC.Collect();
                GC.WaitForPendingFinalizers();

                if (param.Token.IsCancellationRequested)
                {
                    e.CompleteResult = Result.Cancel;
                    break;
                }
            }

            Close PDFClose = (Close)_dll.Invoke("PDFClose", typeof(Close));
            // The native handle is closed before the temporary PDF is deleted; deletion failures
            // are ignored.
            nret = PDFClose(h);

            try
            {
                File.Delete(dstpdf);
            }
            catch
            {
            }

            e.RequestPageCount = requestPageCount;
            // With all pages visited, CompletedPageCount equals the total and the call reports
            // Success.
            if (progressChangedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageFilesCompleted(this, e);

            return e.CompleteResult;
        }

        /// <summary>
        /// 指定转换pages页码列表，需要$InterFace$订阅事件：PageFilesProgressChanged,CreatePageFilesCompleted
        /// </summary>
        /// <param name="src">原始文件的全路径</param>
        /// <param name="pages">页码列表</param>
        /// <param name="outRootFolder">输出目录</param>
        /// <param name="fileFirstString">输出文件名</param>
        /// <param name="param">转换参数，像素深度与支持的图片格式相关，具体看TransformParam的定义</param>
        public override void CreatePageFilesAsync(string src, List<int> pages, string outRootFolder, string fileFirstString, CreateImageParam param)
        {
            // Same steps as CreatePageFiles, but with no return value. It runs to completion on
            // the calling thread, and the caller learns the outcome only through the progress and
            // completion events.
            CreatePageFilesCompletedEventArgs e = new CreatePageFilesCompletedEventArgs();

            e.CompleteResult = Result.Error;
            e.Source = src;
            e.Pages = pages;
            e.OutRootFolder = outRootFolder;
            e.Tag = param.Tag;

            //0.验证操作是否已经取消
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            //1.把excel另存为pdf
            List<string> listdstxps = new List<string>();
            PageRange range = PageRange.PAGERANGE_All;
            int totalPageCount = 0;
            Result ret = Result.Error;

            try
            {
                // Page-range errors rethrown by the export are kept on the completion args.
                ret = SavePagesToPDF(src, pages, ref listdstxps, ref range, param, ref totalPageCount);
            }
            catch (Exception ex)
            {
                e.Exception = ex;
                ret = Result.Error;
            }

            // Early exit without images, reported only through the completion event.
            if (totalPageCount == 0 || ret == Result.Error || ret == Result.ReferenceProtected)
            {
                e.CompleteResult = ret;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            int requestPageCount = pages.Count;
            CreatePageFilesProgressChangedEventArgs progressChangedEvent = new CreatePageFilesProgressChangedEventArgs();

            progressChangedEvent.RequestPageCount = requestPageCount;
            progressChangedEvent.Source = src;
            progressChangedEvent.Tag = param.Tag;

            int sourcePageNum = 1;


            switch (range)
            {
                case PageRange.PAGERANGE_All:
                    {
                        // The whole-workbook PDF needs no page offset.
                        sourcePageNum = 0;

                        string psxpsfilepath = listdstxps[0];
                        try
                        {
                            ret = ConvertAllPDFtoImages(psxpsfilepath, progressChangedEvent, pages, sourcePageNum, outRootFolder, fileFirstString, totalPageCount, param);
                            e.Exception = progressChangedEvent.Exception;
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
                        // Offset for the from-to PDF: for pages 5 to 8 it is 4.
                        sourcePageNum = pages[0]-1;
                        string psxpsfilepath = listdstxps[0];

                        try
                        {
                            ret = ConvertAllPDFtoImages(psxpsfilepath, progressChangedEvent, pages, sourcePageNum, outRootFolder, fileFirstString, totalPageCount, param);

                            e.Exception = progressChangedEvent.Exception;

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
                        for (int i = 0; i < listdstxps.Count; i++)
                        {
                            string psxpsfilepath = listdstxps[i];
                            {
                                int nsourcePageNum = pages[i];
                                // Here the range error is set only on the progress args; the
                                // completion args get no exception for it.
                                if (nsourcePageNum < 1 || nsourcePageNum > totalPageCount)
                                {
                                    progressChangedEvent.Exception = new ShPageNumberOutOfRangeException();
                                    InterFace.DoPageFilesChanged(this, progressChangedEvent);
                                    break;
                                }
                                else
                                {
                                    progressChangedEvent.CompletedPageCount = i + 1;
                                    progressChangedEvent.PageNum = nsourcePageNum;
                                    try
                                    {
                                        // Each single-page PDF is converted under its workbook
                                        // page number.
                                        ret = ConvertPDFtoImage(psxpsfilepath, progressChangedEvent, nsourcePageNum, outRootFolder, fileFirstString, param);
                                    }
                                    catch (Exception ex)
                                    {
                                        progressChangedEvent.Exception = ex;
                                        InterFace.DoPageFilesChanged(this, progressChangedEvent);
                                        e.Exception = progressChangedEvent.Exception;
                                    }

                                    if (param.Token.IsCancellationRequested)
                                    {
                                        e.CompleteResult = Result.Cancel;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            e.RequestPageCount = requestPageCount;
            // Success requires every requested page to have been attempted.
            if (progressChangedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageFilesCompleted(this, e);
            return;
        }

        /// <summary>
        /// 将excel文件的所有页转换为图片
        /// 需要$InterFace$订阅事件：PageFilesProgressChanged,CreatePageFilesCompleted
        /// </summary>
        /// <param name="src">原始文件的全路径</param>
        /// <param name="outRootFolder">输出目录</param>
        /// <param name="fileFirstString">输出文件名</param>
        /// <param name="param">转换参数，像素深度与支持的图片格式相关，具体看TransformParam的定义</param>
        public override void CreateAllPageFilesAsync(string src, string outRootFolder, string fileFirstString, CreateImageParam param)
        {
            // Same as CreateAllPageFiles without a return value. Every early exit here, including
            // both PDF open failures, raises the completion event.
            CreatePageFilesCompletedEventArgs e = new CreatePageFilesCompletedEventArgs();

            e.CompleteResult = Result.Error;
            e.Source = src;
            e.Pages = null;
            e.OutRootFolder = outRootFolder;
            e.Tag = param.Tag;


            //0.验证操作是否已经取消
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            //1.把excel另存为pdf
            string dstpdf = GetTempFileName("excel_", ".pdf");

            int totalPageCount = 0;
            Result ret = Result.Error;

            try
            {
                // Any exception from the export is reduced to Error.
                ret = SaveAllPageToPDF(src, dstpdf, param, ref totalPageCount);
            }
            catch
            {
                ret = Result.Error;
            }

            if (totalPageCount == 0 || ret == Result.Error || ret == Result.ReferenceProtected)
            {
                e.CompleteResult = ret;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }


            string Pwd = "";
            Open nsOpen = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] ph = Encoding.Unicode.GetBytes(dstpdf);
            byte[] pwd = Encoding.Unicode.GetBytes(Pwd);
            // -2 is reported as ReferenceProtected and -1 as Error, each through the completion
            // event.
            int nret = nsOpen(ph, pwd, (object)null, true);
            if (-2 == nret)
            {
                DeleteTempPdf(dstpdf);
                e.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            if (-1 == nret)
            {
                DeleteTempPdf(dstpdf);
                e.CompleteResult = Result.Error;
                InterFace.DoPageFilesCompleted(this, e);
                return;
            }

            int h = nret;
            totalPageCount = GetTotalPageCount(h);


            int requestPageCount = totalPageCount;
            Size outSize = param.OutSize;
            // Same automatic sizing rule as the synchronous version: both dimensions must be -1.
            if (outSize.Width == -1)
            {
                if (param.OutSize.Height == -1)
                {
                    double doublevalue = 0;
                    double doublevalue1 = 0;
                    nsGetPageSize caGetPageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int ret2 = caGetPageSize(h, 1, ref doublevalue, ref doublevalue1);
                    if (0 != ret2)
                    {
                        ClosePdfAndDelete(h, dstpdf);
                        e.CompleteResult = Result.Error;
                        InterFace.DoPageFilesCompleted(this, e);
                        return;
                    }

                    Size sizePage = new System.Drawing.Size((int)doublevalue, (int)doublevalue1);
                    int dpichagnge = param.Dpi;
                    if (param.Dpi <= 0)
                    {
                        param.Dpi = 200;
                    }


                    param.OutSize = GetSizeInNewDPI(sizePage, 72, param.Dpi);

                    if (dpichagnge <= 0)
                    {
                        InterFace.CaculateNewWidthHeight(param);
                    }
                }
            }

            CreatePageFilesProgressChangedEventArgs progressChangedEvent = new CreatePageFilesProgressChangedEventArgs();
            progressChangedEvent.RequestPageCount = requestPageCount;
            progressChangedEvent.Source = src;
            progressChangedEvent.Tag = param.Tag;
            // Same per-page loop: name, render, resize, release stream, progress event, collect,
            // then a cancel check.
            for (int i = 1; i <= totalPageCount; i++)
            {
                int sourcePageNum = i;

                string destPictureName = string.Format("{0}\\{1}{2:D5}.{3}", outRootFolder, fileFirstString, sourcePageNum, param.Format);
                progressChangedEvent.Destination = destPictureName;
                progressChangedEvent.PageNum = sourcePageNum;
                progressChangedEvent.CompletedPageCount = i;
                progressChangedEvent.ProgressResult = Result.Error;

                BitmapImage srcBitmap = new BitmapImage();

                if (GetPdfPagetoBitmapData(h, sourcePageNum, param.Dpi, ref srcBitmap))
                {
                    progressChangedEvent.ProgressResult = ResizeImage(srcBitmap, destPictureName, param);

                    if (srcBitmap != null)
                    {
                        if (srcBitmap.StreamSource != null)
                        {
                            srcBitmap.StreamSource.Dispose();
                        }
                    }
                }



                InterFace.DoPageFilesChanged(this, progressChangedEvent);


                GC.Collect();
                GC.WaitForPendingFinalizers();

                if (param.Token.IsCancellationRequested)
                {
                    e.CompleteResult = Result.Cancel;
                    break;
                }
            }

            Close PDFClose = (Close)_dll.Invoke("PDFClose", typeof(Close));
            nret = PDFClose(h);

            try
            {
                // The temporary PDF is removed even after a cancel.
                File.Delete(dstpdf);
            }
            catch
            {
            }

            e.RequestPageCount = requestPageCount;
            if (progressChangedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageFilesCompleted(this, e);
            return;
        }

        /// <summary>
        /// 将excel文件转换为位图
        /// </summary>
        /// <param name="src">为excel全路径文件名。</param>
        /// <param name="pages">需要转换的页码列表</param>
        /// <param name="param">转换参数，像素深度与支持的图片格式相关，具体看TransformParam的定义。</param>
        /// <returns>转换成功返回Result.Success，失败返回Result.Error</returns> 
        /// <returns>当前图片进度bar信息通过InterFace中的BitmapProgressChanged事件返回</returns> 
        public override Result CreatePageBitmaps(string src, List<int> pages, CreateImageParam param)
        {
            // Produces bitmaps instead of files for a page list. It follows CreatePageFiles step
            // by step, using ConvertAllPDFtoBitmaps, ConvertPDFtoBitmap and the bitmap progress
            // and completion events.
            CreatePageBitmapsCompletedEventArgs e = new CreatePageBitmapsCompletedEventArgs();

            e.Source = src;
            e.CompleteResult = Result.Error;
            e.Tag = param.Tag;
            //0.验证操作是否已经取消
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, e);
                return Result.Cancel;
            }

            List<string> listdstpdf = new List<string>();
            PageRange range = PageRange.PAGERANGE_All;
            int totalPageCount = 0;
            Result ret = Result.Error;

            try
            {
                // Same export and range classification as the file path.
                ret = SavePagesToPDF(src, pages, ref listdstpdf, ref range, param, ref totalPageCount);
            }
            catch (Exception ex)
            {
                e.Exception = ex;
                ret = Result.Error;
            }

            if (totalPageCount == 0 || ret == Result.Error || ret == Result.ReferenceProtected)
            {
                e.CompleteResult = ret;
                InterFace.DoPageBitmapCompleted(this, e);
                return ret;
            }

            int requestPageCount = pages.Count;
            CreatePageBitmapsProgressChangedEventArgs progressChangedEvent = new CreatePageBitmapsProgressChangedEventArgs();

            progressChangedEvent.RequestPageCount = requestPageCount;
            progressChangedEvent.Source = src;
            progressChangedEvent.Tag = param.Tag;

            int sourcePageNum = 1;

            switch (range)
            {
                case PageRange.PAGERANGE_All:
                    {
                        sourcePageNum = 0;

                        string psxpsfilepath = listdstpdf[0];
                        try
                        {

                            // The whole-workbook PDF is passed with offset 0 and the workbook
                            // total.
                            ret = ConvertAllPDFtoBitmaps(psxpsfilepath, progressChangedEvent, pages, sourcePageNum, totalPageCount, param);
                            e.Exception = progressChangedEvent.Exception;
                        }
                        catch (Exception ex)
                        {
                            e.Exception = ex;
                        }

                        // When not cancelled, the exception reported is the one recorded on the
                        // progress args, which replaces one caught from the call itself.
                        if (param.Token.IsCancellationRequested)
                        {
                            e.CompleteResult = Result.Cancel;
                        }
                        else
                        {
                            e.Exception = progressChangedEvent.Exception;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_FROMTO:
                    {
                        // From-to offset: the first requested page minus one.
                        sourcePageNum = pages[0] - 1;
                        string psxpsfilepath = listdstpdf[0];

                        try
                        {

                            ret = ConvertAllPDFtoBitmaps(psxpsfilepath, progressChangedEvent, pages, sourcePageNum, totalPageCount, param);
                            e.Exception = progressChangedEvent.Exception;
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
                            e.Exception = progressChangedEvent.Exception;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_SINGLE:
                    for (int i = 0; i < listdstpdf.Count; i++)
                    {
                        string psxpsfilepath = listdstpdf[i];
                        {
                            int nsourcePageNum = pages[i];
                            // An out-of-range page stops the loop after one progress event
                            // carrying the exception.
                            if (nsourcePageNum < 1 || nsourcePageNum > totalPageCount)
                            {
                                progressChangedEvent.Exception = new ShPageNumberOutOfRangeException();
                                e.Exception = progressChangedEvent.Exception;
                                InterFace.DoPageBitmapProgress(this, progressChangedEvent);
                                break;
                            }
                            // Counts the page as attempted before converting it.
                            progressChangedEvent.CompletedPageCount = i + 1;
                            progressChangedEvent.PageNum = nsourcePageNum;
                            try
                            {
                                ret = ConvertPDFtoBitmap(psxpsfilepath, progressChangedEvent, nsourcePageNum, param);
                            }
                            catch (Exception ex)
                            {
                                progressChangedEvent.Exception = ex;
                                InterFace.DoPageBitmapProgress(this, progressChangedEvent);
                                e.Exception = progressChangedEvent.Exception;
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
                    break;
            }

            e.RequestPageCount = requestPageCount;
            // The result is Success only if every requested page was attempted.
            if (progressChangedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, e);

            return e.CompleteResult;
        }


        /// <summary>
        /// 将整个文件转换为图片列表
        /// </summary>
        /// <param name="src">需要转换的文档的全路径名称</param>
        /// <param name="param">转换的参数</param>
        /// <returns>操作的结果</returns>
        public override Result CreateAllPageBitmaps(string src, CreateImageParam param)
        {
            // Renders every page into in-memory bitmaps. It uses the same export, open and sizing
            // steps as CreateAllPageFiles, but each resized bitmap is handed out on the progress
            // args instead of being written to disk.
            CreatePageBitmapsCompletedEventArgs e = new CreatePageBitmapsCompletedEventArgs();

            e.Source = src;
            e.CompleteResult = Result.Error;
            e.Tag = param.Tag;
            //1.验证操作是否已经取消
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, e);
                return Result.Cancel;
            }


            //2.把excel另存为pdf
            string dstpdf = GetTempFileName("excel_", ".pdf");

            int totalPageCount = 0;
            Result ret = Result.Error;
            try
            {
                ret = SaveAllPageToPDF(src, dstpdf, param, ref totalPageCount);
            }
            catch
            {
                ret = Result.Error;
            }

            if (totalPageCount == 0 || ret == Result.Error || ret == Result.ReferenceProtected)
            {
                e.CompleteResult = ret;
                InterFace.DoPageBitmapCompleted(this, e);
                return ret;
            }

            string Pwd = "";
            Open nsOpen = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] ph = Encoding.Unicode.GetBytes(dstpdf);
            byte[] pwd = Encoding.Unicode.GetBytes(Pwd);
            int nret = nsOpen(ph, pwd, (object)null, true);
            if (-2 == nret)
            {
                DeleteTempPdf(dstpdf);
                e.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageBitmapCompleted(this, e);
                return Result.ReferenceProtected;
            }

            // A -1 from the open raises completion with the initial Error result.
            if (-1 == nret)
            {
                DeleteTempPdf(dstpdf);
                InterFace.DoPageBitmapCompleted(this, e);
                return Result.Error;
            }

            int h = nret;

            totalPageCount = GetTotalPageCount(h);


            int requestPageCount = totalPageCount;
            Size outSize = param.OutSize;
            if (outSize.Width == -1)
            {
                if (param.OutSize.Height == -1)
                {
                    double doublevalue = 0;
                    double doublevalue1 = 0;
                    nsGetPageSize caGetPageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int ret2 = caGetPageSize(h, 1, ref doublevalue, ref doublevalue1);
                    if (0 != ret2)
                    {
                        ClosePdfAndDelete(h, dstpdf);
                        e.CompleteResult = Result.Error;
                        InterFace.DoPageBitmapCompleted(this, e);
                        return Result.Error;
                    }

                    Size sizePage = new System.Drawing.Size((int)doublevalue, (int)doublevalue1);
                    int dpichagnge = param.Dpi;
                    if (param.Dpi <= 0)
                    {
                        param.Dpi = 200;
                    }


                    param.OutSize = GetSizeInNewDPI(sizePage, 72, param.Dpi);

                    if (dpichagnge <= 0)
                    {
                        InterFace.CaculateNewWidthHeight(param);
                    }
                }
            }

            // One args object is reused for every page of the loop.
            CreatePageBitmapsProgressChangedEventArgs progressChangedEvent = new CreatePageBitmapsProgressChangedEventArgs();
            progressChangedEvent.RequestPageCount = requestPageCount;
            progressChangedEvent.Source = src;
            progressChangedEvent.Tag = param.Tag;
            for (int i = 1; i <= totalPageCount; i++)
            {
                int sourcePageNum = i;
                progressChangedEvent.PageNum = sourcePageNum;
                progressChangedEvent.CompletedPageCount = i;
                progressChangedEvent.ProgressResult = Result.Error;

                BitmapImage srcBitmap = new BitmapImage();

                // Renders the page at param.Dpi; a false return leaves the page reported as Error.
                if (GetPdfPagetoBitmapData(h, sourcePageNum, param.Dpi, ref srcBitmap))
                {

                    BitmapImage destBitMap = new BitmapImage();
                    // The resized copy is attached to the progress args only when ResizeImage
                    // reports Success.
                    ret = ResizeImage(srcBitmap, ref destBitMap, param);
                    if (destBitMap != null)
                    {
                        if (ret == Result.Success)
                        {
                            progressChangedEvent.image = destBitMap;
                            progressChangedEvent.ProgressResult = Result.Success;
                        }
                    }

                    if (srcBitmap != null)
                    {
                        if (srcBitmap.StreamSource != null)
                        {
                            srcBitmap.StreamSource.Dispose();
                        }
                    }
                }

                //每一个页面都加一次显示
                InterFace.DoPageBitmapProgress(this, progressChangedEvent);

                // After the handlers return, the bitmap's backing stream is disposed, so a handler
                // must copy or finish with the image during the event.
                if (progressChangedEvent.image != null)
                {
                    if (progressChangedEvent.image.StreamSource != null)
                    {
                        progressChangedEvent.image.StreamSource.Dispose();
                    }
                }
                
                GC.Collect();
                GC.WaitForPendingFinalizers();

                if (param.Token.IsCancellationRequested)
                {
                    e.CompleteResult = Result.Cancel;
                    break;
                }
            }

            Close PDFClose = (Close)_dll.Invoke("PDFClose", typeof(Close));
            // The handle is released before the temporary PDF is deleted.
            nret = PDFClose(h);

            try
            {
                File.Delete(dstpdf);
            }
            catch
            {
            }
            
            e.RequestPageCount = requestPageCount;
            if (progressChangedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, e);
            return e.CompleteResult;
        }


        /// <summary>
        /// 将指定的文件转换为图片列表,需要$InterFace$订阅事件：BitmapProgressChanged,CreatePageBitmapsCompleted
        /// </summary>
        /// <param name="src">需要转换的文档的全路径名称</param>
        /// <param name="pages">页码列表</param>
        /// <param name="param">转换的参数</param>
        public override void CreatePageBitmapsAsync(string src, List<int> pages, CreateImageParam param)
        {
            // Page-list bitmaps without a return value; it runs on the calling thread and reports
            // only through the bitmap progress and completion events.
            CreatePageBitmapsCompletedEventArgs e = new CreatePageBitmapsCompletedEventArgs();

            e.Source = src;
            e.CompleteResult = Result.Error;
            e.Tag = param.Tag;
            //0.验证操作是否已经取消
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            List<string> listdstpdf = new List<string>();
            PageRange range = PageRange.PAGERANGE_All;
            int totalPageCount = 0;
            Result ret = Result.Error;

            try
            {
                // Export failures, including rethrown page-range errors, end in the completion
                // event below.
                ret = SavePagesToPDF(src, pages, ref listdstpdf, ref range, param, ref totalPageCount);
            }
            catch (Exception ex)
            {
                e.Exception = ex;
                ret = Result.Error;
            }

            if (totalPageCount == 0 || ret == Result.Error || ret == Result.ReferenceProtected)
            {
                e.CompleteResult = ret;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            int requestPageCount = pages.Count;
            CreatePageBitmapsProgressChangedEventArgs progressChangedEvent = new CreatePageBitmapsProgressChangedEventArgs();

            progressChangedEvent.RequestPageCount = requestPageCount;
            progressChangedEvent.Source = src;
            progressChangedEvent.Tag = param.Tag;
            int sourcePageNum = 1;

            switch (range)
            {
                case PageRange.PAGERANGE_All:
                    {
                        sourcePageNum = 0;

                        string psxpsfilepath = listdstpdf[0];
                        try
                        {
                            // Whole-workbook PDF, offset 0.
                            ret = ConvertAllPDFtoBitmaps(psxpsfilepath, progressChangedEvent, pages, sourcePageNum, totalPageCount, param);
                            e.Exception = progressChangedEvent.Exception;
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
                            e.Exception = progressChangedEvent.Exception;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_FROMTO:
                    {
                        // From-to offset, pages[0] - 1.
                        sourcePageNum = pages[0] - 1;
                        string psxpsfilepath = listdstpdf[0];

                        try
                        {

                            ret = ConvertAllPDFtoBitmaps(psxpsfilepath, progressChangedEvent, pages, sourcePageNum, totalPageCount, param);
                            e.Exception = progressChangedEvent.Exception;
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
                            e.Exception = progressChangedEvent.Exception;
                        }
                    }
                    break;
                case PageRange.PAGERANGE_SINGLE:
                    {
                        for (int i = 0; i < listdstpdf.Count; i++)
                        {
                            string psxpsfilepath = listdstpdf[i];
                            {
                                int nsourcePageNum = pages[i];
                                // An out-of-range page ends the loop.
                                if (nsourcePageNum < 1 || nsourcePageNum > totalPageCount)
                                {
                                    progressChangedEvent.Exception = new ShPageNumberOutOfRangeException();
                                    e.Exception = progressChangedEvent.Exception;
                                    InterFace.DoPageBitmapProgress(this, progressChangedEvent);
                                    break;
                                }
                                else
                                {
                                    progressChangedEvent.CompletedPageCount = i + 1;
                                    progressChangedEvent.PageNum = nsourcePageNum;
                                    try
                                    {
                                        // Converts the single-page PDF listdstpdf[i] for workbook
                                        // page nsourcePageNum.
                                        ret = ConvertPDFtoBitmap(psxpsfilepath, progressChangedEvent, nsourcePageNum, param);
                                    }
                                    catch (Exception ex)
                                    {
                                        progressChangedEvent.Exception = ex;
                                        InterFace.DoPageBitmapProgress(this, progressChangedEvent);
                                        e.Exception = progressChangedEvent.Exception;
                                    }

                                    if (param.Token.IsCancellationRequested)
                                    {
                                        e.CompleteResult = Result.Cancel;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            e.RequestPageCount = requestPageCount;
            // Success only when every requested page was attempted.
            if (progressChangedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, e);
            return;
        }

        /// <summary>
        /// 将整个文件转换为图片列表，需要$InterFace$订阅事件：BitmapProgressChanged,CreatePageBitmapsCompleted
        /// </summary>
        /// <param name="src">需要转换的文档的全路径名称</param>
        /// <param name="param">转换的参数</param>
        public override void CreateAllPageBitmapsAsync(string src, CreateImageParam param)
        {
            // All-page bitmaps without a return value. Each early exit raises the completion
            // event, and a -1 from the open keeps the initial Error result.
            CreatePageBitmapsCompletedEventArgs e = new CreatePageBitmapsCompletedEventArgs();

            e.Source = src;
            e.CompleteResult = Result.Error;
            e.Tag = param.Tag;
            //1.验证操作是否已经取消
            if (param.Token.IsCancellationRequested)
            {
                e.CompleteResult = Result.Cancel;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            //2.把excel另存为pdf
            string dstpdf = GetTempFileName("excel_", ".pdf");

            int totalPageCount = 0;
            Result ret = Result.Error;

            try
            {
                // Any exception from the export is reduced to Error.
                ret = SaveAllPageToPDF(src, dstpdf, param, ref totalPageCount);
            }
            catch
            {
                ret = Result.Error;
            }

            if (totalPageCount == 0 || ret == Result.Error || ret == Result.ReferenceProtected)
            {
                e.CompleteResult = ret;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            string Pwd = "";
            Open nsOpen = (Open)_dll.Invoke("PDFOpen", typeof(Open));
            byte[] ph = Encoding.Unicode.GetBytes(dstpdf);
            byte[] pwd = Encoding.Unicode.GetBytes(Pwd);
            int nret = nsOpen(ph, pwd, (object)null, true);
            if (-2 == nret)
            {
                DeleteTempPdf(dstpdf);
                e.CompleteResult = Result.ReferenceProtected;
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            if (-1 == nret)
            {
                DeleteTempPdf(dstpdf);
                InterFace.DoPageBitmapCompleted(this, e);
                return;
            }

            int h = nret;
            totalPageCount = GetTotalPageCount(h);


            int requestPageCount = totalPageCount;
            Size outSize = param.OutSize;
            // Automatic sizing from page 1 when both dimensions are -1.
            if (outSize.Width == -1)
            {
                if (param.OutSize.Height == -1)
                {
                    double doublevalue = 0;
                    double doublevalue1 = 0;
                    nsGetPageSize caGetPageSize = (nsGetPageSize)_dll.Invoke("nsGetPageSize", typeof(nsGetPageSize));
                    int ret2 = caGetPageSize(h, 1, ref doublevalue, ref doublevalue1);
                    if (0 != ret2)
                    {
                        ClosePdfAndDelete(h, dstpdf);
                        e.CompleteResult = Result.Error;
                        InterFace.DoPageBitmapCompleted(this, e);
                        return;
                    }

                    Size sizePage = new System.Drawing.Size((int)doublevalue, (int)doublevalue1);
                    int dpichagnge = param.Dpi;
                    if (param.Dpi <= 0)
                    {
                        param.Dpi = 200;
                    }


                    param.OutSize = GetSizeInNewDPI(sizePage, 72, param.Dpi);

                    if (dpichagnge <= 0)
                    {
                        InterFace.CaculateNewWidthHeight(param);
                    }
                }
            }

            CreatePageBitmapsProgressChangedEventArgs progressChangedEvent = new CreatePageBitmapsProgressChangedEventArgs();
            progressChangedEvent.RequestPageCount = requestPageCount;
            progressChangedEvent.Source = src;
            progressChangedEvent.Tag = param.Tag;
            // Each bitmap is attached on success, raised, and then its stream is disposed.
            for (int i = 1; i <= totalPageCount; i++)
            {
                int sourcePageNum = i;
                progressChangedEvent.PageNum = sourcePageNum;
                progressChangedEvent.CompletedPageCount = i;
                progressChangedEvent.ProgressResult = Result.Error;

                BitmapImage srcBitmap = new BitmapImage();

                if (GetPdfPagetoBitmapData(h, sourcePageNum, param.Dpi, ref srcBitmap))
                {
                    BitmapImage destBitMap = new BitmapImage();
                    ret = ResizeImage(srcBitmap, ref destBitMap, param);

                    if (destBitMap != null)
                    {
                        if (ret == Result.Success)
                        {
                            progressChangedEvent.image = destBitMap;
                            progressChangedEvent.ProgressResult = Result.Success;
                        }
                    }

                    if (srcBitmap != null)
                    {
                        if (srcBitmap.StreamSource != null)
                        {
                            srcBitmap.StreamSource.Dispose();
                        }
                    }
                }

                InterFace.DoPageBitmapProgress(this, progressChangedEvent);

                // The stream is released after the event, so handlers see a usable image only
                // while the event runs.
                if (progressChangedEvent.image != null)
                {
                    if (progressChangedEvent.image.StreamSource != null)
                    {
                        progressChangedEvent.image.StreamSource.Dispose();
                    }
                }
                GC.Collect();
                GC.WaitForPendingFinalizers();

                if (param.Token.IsCancellationRequested)
                {
                    e.CompleteResult = Result.Cancel;
                    break;
                }
            }

            Close PDFClose = (Close)_dll.Invoke("PDFClose", typeof(Close));
            nret = PDFClose(h);

            try
            {
                // Deletion failures of the temporary PDF are ignored.
                File.Delete(dstpdf);
            }
            catch
            {
            }


            e.RequestPageCount = requestPageCount;
            if (progressChangedEvent.CompletedPageCount == requestPageCount)
            {
                e.CompleteResult = Result.Success;
            }
            InterFace.DoPageBitmapCompleted(this, e);

            return;
        }


        /// <summary>
        /// Draws every ink stroke from the converter onto the worksheet as freeform line shapes,
        /// with each point shifted by pt00. A stroke is split into shapes of at most 99 nodes, and
        /// each shape after the first starts at the last point of the previous one so the pieces
        /// join. With 250 points the shapes cover points 0–98, 98–196 and 196–249. A stroke that
        /// throws is skipped, and the method always returns true.
        /// </summary>
        public bool MergeISFtoPage(Worksheet pptDocument, ISFConverter cv, System.Drawing.Point pt00)
        {
            //pt00 -:坐标偏移体
            int nStroke = cv.m_oObj.Strokes.Count;
            for (int i = 0; i < nStroke; i++)
            {
                try
                {
                    Stroke pos = cv.m_oObj.Strokes[i];

                    int nPointNum = pos.StylusPoints.Count;

                    // Counts nodes in the current shape; the inner loop stops at 99 nodes and the
                    // count is reset to 1 for the next shape.
                    int pointWriteNum = 1;
                    for (int j = 0; j < nPointNum; )
                    {
                        StylusPoint ptStart = pos.StylusPoints[j];
                        // After the first shape, j is one past the last point drawn, so stepping
                        // back one makes the new shape start on that point.
                        if (j > 1)
                        {
                            j--;
                            ptStart = pos.StylusPoints[j];
                        }
                        float fstartX = (float)ptStart.X + pt00.X;
                        float fstartY = (float)ptStart.Y + pt00.Y;

                        // The builder starts at the shape's first point, and AddNodes then adds
                        // points from j on, so that start point is also added as a node.
                        FreeformBuilder freeFormBuilder = pptDocument.Shapes.BuildFreeform(
                            Microsoft.Office.Core.MsoEditingType.msoEditingAuto, fstartX, fstartY);

                        for (; pointWriteNum < 100 && j < nPointNum; j++, pointWriteNum++)
                        {
                            ptStart = pos.StylusPoints[j];
                            fstartX = (float)ptStart.X + pt00.X;
                            fstartY = (float)ptStart.Y + pt00.Y;

                            freeFormBuilder.AddNodes(Microsoft.Office.Core.MsoSegmentType.msoSegmentCurve, Microsoft.Office.Core.MsoEditingType.msoEditingAuto, fstartX,
                                                               fstartY, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
                        }

                        // Turns the collected nodes into one shape on the sheet.
                        Shape pptLine = freeFormBuilder.ConvertToShape();

                        //NET中的RGB与OFFICE中的色值不同，调换一下顺序
                        pptLine.Line.ForeColor.RGB = GetColor(pos.DrawingAttributes.Color);
                        // The line width comes straight from the stroke's drawing width.
                        pptLine.Line.Weight = (float)pos.DrawingAttributes.Width;
                        //填充的透明度
                        pptLine.Fill.Transparency = 1;
                        pointWriteNum = 1;
                    }

                }
                catch (Exception)
                {
                }
            }

            return true;
        }

        /// <summary>
        /// Bounds of one printed page on a worksheet: the cell indexes of its edges, and its offset
        /// and size in points, as built by GetPagesPositions.
        /// </summary>
        public class PageinCell
        {
            /// <summary>
            /// LeftCell and RightCell are column numbers, TopCell and BottomCell row numbers, all
            /// inclusive and 1-based.
            /// </summary>
            public int LeftCell;
            public int TopCell;
            public int RightCell;
            public int BottomCell;

            /// <summary>
            /// Page_Left and Page_Top are the width and height of the range from A1 to the page's
            /// top-left cell; AttachISFtoDocument uses them as the picture's x and y.
            /// </summary>
            public double Page_Left;
            public double Page_Top;
            /// <summary>
            /// Width and height of the page's own cell block.
            /// </summary>
            public double Page_Width;
            public double Page_Height;
        }

        /// <summary>
        /// Splits the used part of a worksheet into page blocks at its horizontal and vertical page
        /// breaks and measures each block in points. Row boundaries are 1, then each horizontal
        /// break's row, then one past the used range's row count; column boundaries follow the same
        /// pattern. The list is ordered column band by column band, with all row bands of one
        /// column band before the next. Any failure ends the loops and returns the blocks built so
        /// far.
        /// </summary>
        public List<PageinCell> GetPagesPositions(Worksheet sheet, Microsoft.Office.Interop.Excel.Application excelApplication)
        {
            List<PageinCell> PositionInfo = new List<PageinCell>();

            ///首先获得pdf每一页占的区域
            _Worksheet sheet1 = (_Worksheet)sheet;
            // Activated and put into page-break preview, as before every page count elsewhere in
            // this class.
            sheet1.Activate();

            Window window = (Window)excelApplication.ActiveWindow;
            window.View = XlWindowView.xlPageBreakPreview;
            try
            {

                //HPageBreaks都是当前sheet表格中垂直分页线的列表，但是是从0开始计数的
                //"当前sheet表格中pagebreak的组成
                //1 empty cell   2 |  3 | (4|) 5  (|6)| 7 |
                //8                9    (10) (11)   12  13
                //14 <A1:D15<E1:F15]>G1:J15>15            
                //pdf一共占的pages:15
                //Horizontal pagebreak's count:3
                //(4|) <A1:D15<E1:F15]   <左上1-15 右下15 第4页 
                //(10)G1:D15>E1:F15]       <左上-右下15> 第10页
                //(11)G1:D15><E1:F15]>                   第11页
                HPageBreaks hPageBreaks = sheet.HPageBreaks;
                VPageBreaks vPageBreaks = sheet.VPageBreaks;
                int row = hPageBreaks.Count + 1;
                int column = vPageBreaks.Count + 1;

                Range usedrange = null;

                usedrange = sheet.UsedRange;

                List<int> rowBoundry = new List<int>();
                List<int> columnBoundry = new List<int>();

                //row boundary
                rowBoundry.Add(1);

                // The break collections are 1-based. A break that cannot be read stops the
                // collection of further breaks in that direction.
                for (int hi = 1; hi <= hPageBreaks.Count; hi++)
                {
                    try
                    {
                        int hexbreak = hPageBreaks[hi].Location.Row;
                        rowBoundry.Add(hexbreak);
                    }
                    catch
                    {
                        break;
                    }
                }

                // The closing boundary is one past the used range's row count, so the last band
                // ends on that count.
                rowBoundry.Add(usedrange.EntireRow.Count + 1);

                //column boundary
                columnBoundry.Add(1);

                for (int hi = 1; hi <= vPageBreaks.Count; hi++)
                {
                    try
                    {
                        int hexbreak = vPageBreaks[hi].Location.Column;
                        columnBoundry.Add(hexbreak);
                    }
                    catch
                    {
                        break;
                    }
                }

                // The closing column boundary is built the same way from the used range's column
                // count.
                columnBoundry.Add(usedrange.EntireColumn.Count + 1);


                //是从左到右，从上到下的
                for (int i = 0; i < columnBoundry.Count - 1; i++)
                {
                    // The inner loop runs over row bands, so the blocks of one column band come
                    // out top to bottom before the next column band starts.
                    for (int j = 0; j < rowBoundry.Count - 1; j++)
                    {
                        PageinCell pp = new PageinCell();

                        //更新为按照顺序后，不需要再添加
                        pp.LeftCell = columnBoundry[i];
                        pp.TopCell = rowBoundry[j];
                        // Right and bottom are one less than the next boundary; with row
                        // boundaries 1, 21 and 41 the bands are rows 1–20 and 21–40.
                        pp.RightCell = columnBoundry[i + 1] - 1;
                        pp.BottomCell = rowBoundry[j + 1] - 1;

                        // The offset is measured on the range from A1 through the page's top-left
                        // cell.
                        Range leftTopRange = sheet.Cells[1, 1];
                        Range rightBottomRange = sheet.Cells[pp.TopCell, pp.LeftCell];
                        Range rangeTemp = sheet1.Range[leftTopRange, rightBottomRange];

                        pp.Page_Left = rangeTemp.Width;
                        pp.Page_Top = rangeTemp.Height;


                        // The size is measured on the block from its top-left to its bottom-right
                        // cell.
                        leftTopRange = sheet.Cells[pp.TopCell, pp.LeftCell];
                        rightBottomRange = sheet.Cells[pp.BottomCell, pp.RightCell];
                        rangeTemp = sheet1.Range[leftTopRange, rightBottomRange];


                        pp.Page_Width = rangeTemp.Width;
                        pp.Page_Height = rangeTemp.Height;

                        PositionInfo.Add(pp);

                    }
                }
            }
            catch (Exception)
            {

            }

            return PositionInfo;
        }


        /// <summary>
        /// Inserts the image file as an embedded picture (not linked, saved with the workbook) at
        /// pt00 plus 100 points in each direction. It is always placed at 150 × 150 points,
        /// whatever the image's own size.
        /// </summary>
        public void AddPicture(Worksheet pptDocument, System.Drawing.Point pt00, string FileName)
        {
            _Worksheet sheet1 = (_Worksheet)pptDocument;
            sheet1.Activate();

            excelcore.MsoTriState msoFalse = excelcore.MsoTriState.msoFalse;
            excelcore.MsoTriState msoTrue = excelcore.MsoTriState.msoTrue;
            // pt00 坐标偏移体
            float x = pt00.X + 100f;
            float y = pt00.Y + 100f;
            float width = 150f;
            float height = 150f;


            // Arguments in order: file, link-to-file false, save-with-document true, left, top,
            // width, height.
            pptDocument.Shapes.AddPicture(FileName, msoFalse, msoTrue, x, y, width, height);

        }

        /// <summary>
        /// 将块的笔迹文件绘制成嵌入图片加入到文档中
        /// </summary>
        /// <param name="lstISF">待添加isf图片列表</param>
        /// <param name="dst">目标文档的全路径名称</param>
        /// <returns>是否正确</returns>
        public override Result AttachISFtoDocument(List<string> lstISF, string dst, bool bInsertImage)
        {
            // Opens the workbook for editing and measures the page blocks of its first sheet. Each
            // ink file is rendered to a PNG beside it and placed at the matching page's offset,
            // then the workbook is saved over dst. The i-th ink file goes to the i-th page block
            // in GetPagesPositions order; more files than blocks makes the indexer throw, which is
            // reported as Error. Files ISFConverter cannot open are skipped but still use up their
            // index.
            Result retResult = Result.Error;

            Microsoft.Office.Interop.Excel.Application excelApplication = (Microsoft.Office.Interop.Excel.Application)Activator.CreateInstance(
                                                                          Type.GetTypeFromCLSID(new Guid("00024500-0000-0000-C000-000000000046")));

            Workbook excelWorkBook = null;

            Object oMissing = System.Reflection.Missing.Value;

            try
            {
                // Opened without a password, so a protected workbook fails here and is reported as
                // ReferenceProtected.
                excelWorkBook = excelApplication.Workbooks.Open(dst, oMissing, (object)false, oMissing, oMissing, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value,
                                                                       Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);


                excelApplication.DisplayAlerts = false;

                //以下代码不能打开密码保护的文档
                if (excelWorkBook != null)
                {
                    // Only the first sheet receives pictures.
                    Worksheet curworksheet = (Worksheet)excelWorkBook.Sheets[1];
                    List<PageinCell> posinfo = GetPagesPositions(curworksheet, excelApplication);

                    for (int i = 0; i < lstISF.Count; i++)
                    {
                        string path = lstISF[i];
                        ISFConverter cv = new ISFConverter();
                        if (cv.Open(path))
                        {
                            //坐标点
                            int num = i;
                            System.Drawing.Point pt000 = new System.Drawing.Point(0, 0);
                            pt000.X = (int)posinfo[num].Page_Left;
                            pt000.Y = (int)posinfo[num].Page_Top;
                            // The PNG is written beside the ink file with .png appended and
                            // deleted right after insertion, because AddPicture embeds the image
                            // rather than linking it.
                            string tempPic = path + ".png";
                            cv.SavePng(tempPic, 0, 0);
                            AddPicture(curworksheet, pt000, tempPic);
                            File.Delete(tempPic);
                        }
                    }

                    // Saves under the same path dst. With alerts off no overwrite prompt appears,
                    // and xlNoChange keeps the access mode.
                    excelWorkBook.SaveAs(dst, Missing.Value, Missing.Value,
                                              Missing.Value, Missing.Value, Missing.Value,
                                              XlSaveAsAccessMode.xlNoChange, Missing.Value, Missing.Value,
                                              Missing.Value, Missing.Value, Missing.Value);
                    retResult = Result.Success;
                }
                else
                {
                    retResult = Result.Error;
                }
            }
            catch (Exception)
            {
                retResult = Result.Error;

                if (excelWorkBook == null)
                {
                    retResult = Result.ReferenceProtected;
                }
            }
            finally
            {
                if (excelWorkBook != null)
                {
                    excelWorkBook.Close(false, oMissing, oMissing);
                    excelWorkBook = null;
                }

                if (excelApplication != null)
                {
                    excelApplication.Quit();
                    excelApplication = null;
                }

                GC.Collect();
                GC.WaitForPendingFinalizers();

                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return retResult;
        }
    }


}
