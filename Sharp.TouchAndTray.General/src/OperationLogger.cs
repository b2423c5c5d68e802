/*
 * The operation log: what the user did (moved a sheet, turned a page, played a movie, ...). Each
 * call appends one tab-separated line (time, category, operation, device, target, values) to
 * Operation.log beside the program's log, through Logger, so it never throws either.
 */
namespace Sharp.TouchAndTray.General
{
    public static class OperationLogger
    {
        public enum Category
        {
            Controls, FULLSCREEN, FULLSCREEN_PAGE_CHANGE, Handwriting, ITEM, Operation, SELECT, Sheet, SheetMovie
        }

        public static void Out(Category category, string operation, string device, string target,
            string value1, string value2 = "", string value3 = "")
        {
            Logger.Append("Operation.log", string.Join("\t", category, operation, device, target, value1, value2, value3));
        }
    }
}
