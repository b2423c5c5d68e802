/*
 * The program's log. Each call appends one tab-separated line (time, level, method type, thread
 * id, message) to SharpTouchAndTray.log in the SharpTouchAndTray\Log folder of the user's local
 * application data. Calls may come from any thread; writes are serialised by a lock, and a
 * failure to write is dropped, so logging never throws to the caller.
 */
using System;
using System.IO;
using System.Threading;

namespace Sharp.TouchAndTray.General
{
    public static class Logger
    {
        /// <summary>
        /// The part of the program a line comes from.
        /// </summary>
        public enum ClientMethodType
        {
            Normal, Render, TrayControls, Contents, contentsControl, Touch, DISPLAY, System, Controls,
            CONSTRUCTOR, CLIENT_OTHER, OTHERS, Plugin, WorkArea, Movie, sync, POST, WorkerThread, IrregularEnd
        }

        private static readonly object writeLock = new object();

        private static readonly string logFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SharpTouchAndTray", "Log");

        public static void Exception(Exception ex, ClientMethodType type = ClientMethodType.Normal)
        {
            Write("EXCEPTION", type, ex == null ? "" : ex.ToString());
        }

        public static void Error(string message, ClientMethodType type = ClientMethodType.Normal)
        {
            Write("ERROR", type, message);
        }

        public static void Warn(string message, ClientMethodType type = ClientMethodType.Normal)
        {
            Write("WARN", type, message);
        }

        public static void Debug(string message, ClientMethodType type = ClientMethodType.Normal)
        {
            Write("DEBUG", type, message);
        }

        private static void Write(string level, ClientMethodType type, string message)
        {
            Append("SharpTouchAndTray.log", string.Join("\t", level, type, Thread.CurrentThread.ManagedThreadId, message));
        }

        /// <summary>
        /// Appends a time-stamped line to the named file in the log folder, creating both as
        /// needed. OperationLogger writes its own file through this too.
        /// </summary>
        internal static void Append(string fileName, string line)
        {
            try
            {
                lock (writeLock)
                {
                    Directory.CreateDirectory(logFolder);
                    File.AppendAllText(Path.Combine(logFolder, fileName),
                        DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\t" + line + Environment.NewLine);
                }
            }
            catch (System.Exception)
            {
                // A log that cannot be written must not break the work being logged.
            }
        }
    }
}
