/*
 * Watches a directory tree and forwards file-system notifications to subscribers of the static
 * OnFileRaiseEvent. StartMonitor lazily creates one shared instance and, on each call, attaches a
 * new watcher over the given directory and its subdirectories. Create, delete and rename
 * notifications are relayed; change notifications are dropped. Notifications arriving while nobody
 * is subscribed are lost.
 */
using System;
using System.ServiceProcess;
using System.IO;


namespace FileMonitor
{
    public class FileMonitor
    {
        /// <summary>
        /// The third path is the new full path for renames and an empty string for creates and
        /// deletes.
        /// </summary>
        public delegate void onFileRaiseEvent(WatcherChangeTypes changeType,string filePath,string newfilePath);

        private static FileMonitor fileMonitor;
        public static event onFileRaiseEvent OnFileRaiseEvent;
       

        protected FileMonitor()
        {
        }

        private void InitializeComponent()
        {
        }

        #region external operation

        /// <summary>
        /// Each call adds another watcher, so starting twice on one directory relays every event
        /// twice.
        /// </summary>
        public static void StartMonitor(string monitorDir)
        {
            if (fileMonitor == null)
                fileMonitor = new FileMonitor();

            fileMonitor.InternalStartMonitor(monitorDir);
        }
        #endregion

        #region internal operation
        private void InternalStartMonitor(string monitorDir)
        {
            this.InitializeComponent();

            FileSystemWatcher fileSystemWatcher = new FileSystemWatcher();
            // Between BeginInit and EndInit, enabling events is deferred until Path and handlers
            // are set.
            fileSystemWatcher.BeginInit();
            fileSystemWatcher.IncludeSubdirectories = true;
            // A missing directory makes this setter throw.
            fileSystemWatcher.Path = monitorDir;
            fileSystemWatcher.Changed += new FileSystemEventHandler(OnFileChanged);
            fileSystemWatcher.Created += new FileSystemEventHandler(OnFileCreated);
            fileSystemWatcher.Deleted += new FileSystemEventHandler(OnFileDeleted);
            fileSystemWatcher.Renamed += new RenamedEventHandler(OnFileRenamed);
            fileSystemWatcher.EnableRaisingEvents = true;
            fileSystemWatcher.EndInit();
        }

        private void OnFileChanged(System.Object source, FileSystemEventArgs e)
        {
        }

        private void OnFileRenamed(System.Object source, RenamedEventArgs e)
        {
            if (OnFileRaiseEvent != null)
                OnFileRaiseEvent(e.ChangeType, e.OldFullPath, e.FullPath);
        }

        private void OnFileCreated(System.Object source, FileSystemEventArgs e)
        {
            if (OnFileRaiseEvent != null)
                OnFileRaiseEvent(e.ChangeType, e.FullPath,"");
        }

        private void OnFileDeleted(System.Object source, FileSystemEventArgs e)
        {
            if (OnFileRaiseEvent != null)
                OnFileRaiseEvent(e.ChangeType, e.FullPath,"");
        }
        #endregion
    }
}
