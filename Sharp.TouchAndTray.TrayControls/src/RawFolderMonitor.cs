using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading;
using System.IO;

namespace Sharp.TouchAndTray.TrayControls
{
    /// <summary>
    /// RawFolderMonitor
    /// 監視対象フォルダが監視モードに入る前に存在するかどうかを確認するため、
    /// また、別のスレッドで動作することによるUIの応答性の向上を目的として作成する。
    /// </summary>
    public class RawFolderMonitor : IDisposable
    {
        public enum FolderState
        {
            /// <summary>
            /// Unknown is the state before the first check and is never reported through the event.
            /// </summary>
            Unknown = -1,
            FolderPresent = 0,
            FolderDoesNotPresent = 1
        }

        public delegate void FolderStateChanged(object sender, string folder, FolderState newState);
        /// <summary>
        /// The empty default handler means the event is never null, so it can be raised without a
        /// null check.
        /// </summary>
        public event FolderStateChanged OnFolderStateChanged = (param0, param1, param2) =>
        {

        };

        #region DirectoryMonitor class

        /// <summary>
        /// DirectoryMonitorBase
        /// </summary>
        private class DirectoryMonitorBase
        {
            internal object Sender { get; private set; }
            public FolderState CurrentState { get; protected set; }

            internal String DirectoryPath { get; set; }

            internal DirectoryMonitorBase(object sender, string directory)
            {
                Sender = sender;
                DirectoryPath = directory;
                CurrentState = FolderState.Unknown;
            }

            internal virtual bool Check()
            {
                return false;
            }
        }


        /// <summary>
        /// ExistsMonitor
        /// </summary>
        private class ExistsMonitor : DirectoryMonitorBase
        {
            internal ExistsMonitor(object sender, string directory)
                : base(sender, directory)
            {

            }

            internal override bool Check()
            {
                var flag = Directory.Exists(DirectoryPath);
                // Check returns true only when existence differs from the last recorded state. The
                // first call after construction always reports, because the state starts at
                // Unknown.
                if ((flag) && (CurrentState != FolderState.FolderPresent))
                {
                    CurrentState = FolderState.FolderPresent;
                    return true;
                }
                if ((!flag) && (CurrentState != FolderState.FolderDoesNotPresent))
                {
                    CurrentState = FolderState.FolderDoesNotPresent;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// RemovableDriveMonitor
        /// Watches the root of the first removable drive as ExistsMonitor does. While it is not
        /// present, each check looks for the first removable drive again, so a drive put in later
        /// is reported present, and one taken out is reported not present with the root it had.
        /// </summary>
        private class RemovableDriveMonitor : ExistsMonitor
        {
            internal RemovableDriveMonitor(object sender)
                : base(sender, null)
            {

            }

            internal override bool Check()
            {
                if (CurrentState != FolderState.FolderPresent)
                {
                    DriveInfo removable = DriveInfo.GetDrives().FirstOrDefault(drive => drive.DriveType == DriveType.Removable);
                    if (removable == null)
                    {
                        return false;
                    }
                    DirectoryPath = removable.RootDirectory.FullName;
                }
                return base.Check();
            }
        }

        #endregion

        private System.Timers.Timer _CheckAccessTimer;
        private int _CheckAccessInterval;

        private List<DirectoryMonitorBase> watchers = new List<DirectoryMonitorBase>();
        private object _LockObj = new object();

        public RawFolderMonitor(int checkConnectionInterval)
        {
            _CheckAccessInterval = checkConnectionInterval;

            // When the interval is zero or negative, no timer is created. Folders are then stored
            // but never checked, and no events are raised.
            if (0 < _CheckAccessInterval)
            {
                _CheckAccessTimer = new System.Timers.Timer(_CheckAccessInterval);
                _CheckAccessTimer.Elapsed += new ElapsedEventHandler(_CheckAccessTimer_Elapsed);
            }
        }

        private void _CheckAccessTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_CheckAccessTimer != null)
            {
                // The timer is stopped while the checks run, so a slow Directory.Exists on an
                // unreachable path cannot cause overlapping ticks. It is restarted after the
                // checks while any watch remains.
                _CheckAccessTimer.Enabled = false;
            }
            // The lock wait is capped at one interval. If the lock is not obtained in time, this
            // tick skips every check and waits for the next tick. An interval of -1 means wait
            // without limit. Any value below -1 makes TryEnter throw.
            if (Monitor.TryEnter(_LockObj, _CheckAccessInterval))
            {
                try
                {
                    // The list is walked from the end, so removing an entry at the current index
                    // would not skip any watcher.
                    for (int i = watchers.Count - 1; 0 <= i; i--)
                    {
                        var monitor = watchers[i];
                        if (monitor.Check())
                        {
                            // BeginInvoke queues the event onto the UI thread and returns at once,
                            // so the timer thread never waits on handlers. The path and state are
                            // taken when the change is detected, not when the handler runs on the
                            // UI thread.
                            var folder = monitor.DirectoryPath;
                            var state = monitor.CurrentState;
                            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                OnFolderStateChanged(monitor.Sender, folder, state);
                            }));
                        }
                    }
                }
                catch (Exception)
                {
                    // DO NOTHING
                }
                finally
                {
                    if (_CheckAccessTimer != null)
                    {
                        _CheckAccessTimer.Enabled = 0 < watchers.Count;
                    }
                    Monitor.Exit(_LockObj);
                }
            }
            else if (_CheckAccessTimer != null)
            {
                _CheckAccessTimer.Enabled = true;
            }
        }

        /// <summary>
        /// AddWatch/1
        /// </summary>
        /// <param name="directory"></param>
        public void AddWatch(object sender, string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                return;
            }
            // Waits for a running check, however slow, so the add is never dropped.
            if (Monitor.TryEnter(_LockObj, Timeout.Infinite))
            {
                try
                {
                    DirectoryMonitorBase target = null;
                    foreach (var item in watchers)
                    {
                        // Senders are matched by reference. Each sender holds at most one watch,
                        // so adding again replaces the path. The old state is kept, so the new
                        // path is reported only if its existence differs.
                        if (item.Sender == sender)
                        {
                            target = item;
                            break;
                        }
                    }
                    if (target == null)
                    {
                        target = new ExistsMonitor(sender, directory);
                        watchers.Add(target);
                    }
                    else
                    {
                        target.DirectoryPath = directory;
                    }

                    // The timer starts on the first add. Later adds leave it running.
                    if ((0 < watchers.Count) && (_CheckAccessTimer != null))
                    {
                        _CheckAccessTimer.Enabled = true;
                    }
                }
                catch (Exception)
                {
                    // DO NOTHING
                }
                finally
                {
                    Monitor.Exit(_LockObj);
                }
            }
        }

        /// <summary>
        /// AddWatch/2
        /// Watches the first removable drive for sender, in place of any watch it has: its root is
        /// reported present when a drive is put in (or is in at the first check) and not present
        /// when it is taken out.
        /// </summary>
        /// <param name="sender"></param>
        public void AddWatch(object sender)
        {
            RemoveWatch(sender);
            // Waits for a running check, however slow, so the add is never dropped.
            if (Monitor.TryEnter(_LockObj, Timeout.Infinite))
            {
                try
                {
                    watchers.Add(new RemovableDriveMonitor(sender));
                    if (_CheckAccessTimer != null)
                    {
                        _CheckAccessTimer.Enabled = true;
                    }
                }
                finally
                {
                    Monitor.Exit(_LockObj);
                }
            }
        }

        /// <summary>
        /// RemoveWatch
        /// </summary>
        /// <param name="sender"></param>
        public void RemoveWatch(object sender)
        {
            // Waits for a running check, however slow, so the removal is never dropped.
            if (Monitor.TryEnter(_LockObj, Timeout.Infinite))
            {
                try
                {
                    for (int i = watchers.Count - 1; 0 <= i; i--)
                    {
                        var target = watchers[i];
                        if (target.Sender == sender)
                        {
                            // Stopping at the first match is enough, because AddWatch keeps only
                            // one watch per sender.
                            watchers.Remove(target);
                            break;
                        }
                    }

                    // Once the last watch is gone, the timer stops, so idle ticks do no work.
                    if ((0 >= watchers.Count) && (_CheckAccessTimer != null))
                    {
                        _CheckAccessTimer.Enabled = false;
                    }
                }
                catch (Exception)
                {
                    // DO NOTHING
                }
                finally
                {
                    Monitor.Exit(_LockObj);
                }
            }
        }

        /// <summary>
        /// クリア
        /// </summary>
        public void RemoveAll()
        {
            if (Monitor.TryEnter(_LockObj, _CheckAccessInterval))
            {
                try
                {
                    watchers.Clear();
                    if (_CheckAccessTimer != null)
                    {
                        _CheckAccessTimer.Enabled = false;
                    }
                }
                catch (Exception)
                {
                    // DO NOTHING
                }
                finally
                {
                    Monitor.Exit(_LockObj);
                }
            }
        }

        public void Dispose()
        {
            // Dispose clears the watches and releases the timer, so events already queued to the
            // dispatcher may still fire afterwards.
            RemoveAll();
            var timer = _CheckAccessTimer;
            _CheckAccessTimer = null;
            if (timer != null)
            {
                timer.Elapsed -= _CheckAccessTimer_Elapsed;
                timer.Dispose();
            }
        }
    }
}
