/*
 * Checks FileMonitor.FileMonitor on its own. Once StartMonitor watches a fresh folder, the static
 * OnFileRaiseEvent must report a create, a rename and a delete as "type|path|newPath" strings, and
 * a missing folder must be refused. The handler is removed in finally, since the static event
 * would otherwise keep it for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FileMonitorService.Tests
{
    public class FileMonitorTests
    {
        [Fact]
        public void ReportsCreatedRenamedAndDeletedFiles()
        {
            string folder = Wait.FreshFolder(), a = Path.Combine(folder, "a.txt"), b = Path.Combine(folder, "b.txt");
            var seen = new List<string>();
            // The list is locked when written and when read, so recording and polling may run on
            // different threads.
            FileMonitor.FileMonitor.onFileRaiseEvent record = (type, path, newPath) => { lock (seen) seen.Add(type + "|" + path + "|" + newPath); };
            Func<string, bool> reported = text => { lock (seen) return seen.Contains(text); };
            FileMonitor.FileMonitor.OnFileRaiseEvent += record;
            try
            {
                FileMonitor.FileMonitor.StartMonitor(folder);
                File.WriteAllText(a, "x");
                // A null new path joins as empty text, hence the trailing bar.
                Wait.Until(() => reported("Created|" + a + "|"), "created");
                Directory.Move(a, b); // Mono's File.Move links and unlinks; this renames
                Wait.Until(() => reported("Renamed|" + a + "|" + b), "renamed");
                File.Delete(b);
                Wait.Until(() => reported("Deleted|" + b + "|"), "deleted");
            }
            finally
            {
                FileMonitor.FileMonitor.OnFileRaiseEvent -= record;
            }
        }

        [Fact]
        public void StartMonitorOnMissingFolderThrows()
        {
            Assert.Throws<ArgumentException>(() => FileMonitor.FileMonitor.StartMonitor(Path.Combine(Wait.FreshFolder(), "missing")));
        }
    }
}
