/*
 * The program's start: opens ContentsManager's cache under the user's local application data,
 * shows the main window with the command line, and closes the cache (backing its DB up) at the end.
 */
using System;
using System.IO;
using System.Windows;
using Sharp.TouchAndTray.ContentsControl;

namespace Sharp.TouchAndTray.App
{
    public partial class App : Application
    {
        /// <summary>
        /// The program's own data: the cache, the drawers' open histories and the animation settings.
        /// </summary>
        internal static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SharpTouchAndTray");

        /// <summary>
        /// ContentsManager's cache root: cache.db and a folder per document.
        /// </summary>
        internal static readonly string CacheFolder = Path.Combine(DataFolder, "cache");

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            ContentsManager.Open(CacheFolder);
            new MainWindow(e.Args).Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ContentsManager.Close();
            base.OnExit(e);
        }
    }
}
