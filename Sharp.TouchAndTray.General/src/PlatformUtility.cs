/*
 * Thread and memory helpers. ActionDelayUiThread runs an action on the application's UI
 * dispatcher after a delay and returns at once. CheckThread runs an action on a dispatcher's thread
 * and returns when it is done, so callers can read its results right after. MemCheck tells whether
 * a given amount of memory is still available.
 */
using System;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Sharp.TouchAndTray.General
{
    public static class PlatformUtility
    {
        public static void ActionDelayUiThread(Action action, int delay)
        {
            Dispatcher dispatcher = Application.Current.Dispatcher;
            Task.Delay(delay).ContinueWith(_ => dispatcher.BeginInvoke(action));
        }

        public static void CheckThread(Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Returns null when sizeMB megabytes can still be had, otherwise the reason they cannot,
        /// which callers throw as a LowMemoryException.
        /// </summary>
        public static string MemCheck(int sizeMB)
        {
            try
            {
                using (new MemoryFailPoint(sizeMB))
                {
                }
                return null;
            }
            catch (InsufficientMemoryException ex)
            {
                return ex.Message;
            }
        }
    }
}
