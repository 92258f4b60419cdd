/*
 * Starts the service through ServiceRun for each test and checks that files and folders created,
 * renamed or deleted in the watched folder, nested ones included, show up in the Monitor list.
 * Further tests send DEL and UPDATE commands over TCP. These must take effect inside the watched
 * folder but not outside it, and must be refused from another address. A site URL that cannot be
 * opened must be logged without stopping the service. Each check polls with Wait.Until, since the
 * service acts on its own time.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace FileMonitorService.Tests
{
    [Collection("Port 9096")]
    public class ServiceTests
    {
        [Fact]
        public void MirrorsCreatedFilesAndFolders()
        {
            using (var service = new ServiceRun())
            {
                Directory.CreateDirectory(Path.Combine(service.Folder, "sub"));
                // The folder item must exist before anything inside it is mirrored, since an item
                // can only be saved in a folder that is already in the list.
                Wait.Until(() => service.Items().Length == 1, "folder mirrored");
                File.WriteAllText(Path.Combine(service.Folder, "a.txt"), "a");
                File.WriteAllText(Path.Combine(service.Folder, "sub", "b.txt"), "b");
                Directory.CreateDirectory(Path.Combine(service.Folder, "sub", "inner"));
                Wait.Until(() => service.Items().Length == 4, "files mirrored");
                Assert.Equal(new[] { "Lists/Monitor/sub|b.txt|File", "Lists/Monitor/sub|inner|Folder", "Lists/Monitor|a.txt|File", "Lists/Monitor|sub|Folder" }, service.Items());
            }
        }

        [Fact]
        public void MirrorsRenamedFilesAndFolders()
        {
            using (var service = new ServiceRun())
            {
                Directory.CreateDirectory(Path.Combine(service.Folder, "sub"));
                File.WriteAllText(Path.Combine(service.Folder, "a.txt"), "a");
                Wait.Until(() => service.Items().Length == 2, "mirrored");
                Directory.Move(Path.Combine(service.Folder, "a.txt"), Path.Combine(service.Folder, "b.txt"));
                Directory.Move(Path.Combine(service.Folder, "sub"), Path.Combine(service.Folder, "dir"));
                Wait.Until(() => string.Join(",", service.Items()) == "Lists/Monitor|b.txt|File,Lists/Monitor|dir|Folder", "renamed");
                // The folder item's own URL, not just its title, must follow the rename.
                Assert.Equal("Lists/Monitor/dir", service.List.Items.Single(i => i.Folder != null).Url);
            }
        }

        [Fact]
        public void MirrorsDeletedFilesAndFolders()
        {
            using (var service = new ServiceRun())
            {
                Directory.CreateDirectory(Path.Combine(service.Folder, "sub"));
                Wait.Until(() => service.Items().Length == 1, "folder mirrored");
                File.WriteAllText(Path.Combine(service.Folder, "sub", "b.txt"), "b");
                File.WriteAllText(Path.Combine(service.Folder, "a.txt"), "a");
                Wait.Until(() => service.Items().Length == 3, "files mirrored");
                File.Delete(Path.Combine(service.Folder, "a.txt"));
                // The recursive delete must remove both the folder's item and the item of b.txt
                // inside it.
                Directory.Delete(Path.Combine(service.Folder, "sub"), true);
                Wait.Until(() => service.Items().Length == 0, "deleted");
            }
        }

        [Fact]
        public void DeletesAndRenamesOnCommandsInsideTheFolderOnly()
        {
            using (var service = new ServiceRun())
            {
                string sub = Directory.CreateDirectory(Path.Combine(service.Folder, "sub")).FullName;
                // Three 100-character names give a path far beyond 260 characters inside the
                // watched folder.
                string deep = Directory.CreateDirectory(Path.Combine(sub, new string('d', 100), new string('e', 100), new string('f', 100))).FullName;
                File.WriteAllText(Path.Combine(deep, "a.txt"), "a");
                File.WriteAllText(Path.Combine(sub, "b.txt"), "b");
                File.WriteAllText(Path.Combine(service.Home, "outside.txt"), "o");
                // A truncated command ended by a reset; the later commands still taking effect
                // shows the service goes on after it.
                ServiceRun.Send("DEL|su", reset: true);
                // The folder is given relative to the watched folder.
                ServiceRun.Send("DEL|" + deep.Substring(service.Folder.Length + 1) + "|a.txt");
                // UPDATE carries the folder, the old name and the new name.
                ServiceRun.Send("UPDATE|sub|b.txt|c.txt");
                ServiceRun.Send("DEL|sub|c.txt", "127.0.0.2");
                // ".." leads from the watched folder up into Home, where outside.txt must survive.
                ServiceRun.Send("DEL|..|outside.txt");
                Wait.Until(() => !File.Exists(Path.Combine(deep, "a.txt")), "deleted");
                Wait.Until(() => File.Exists(Path.Combine(sub, "c.txt")) && !File.Exists(Path.Combine(sub, "b.txt")), "renamed");
                Wait.Until(() => service.Logged("Path is outside the monitored folder"), "refused");
                Assert.True(service.Logged("Command refused from 127.0.0.2"));
                Assert.True(File.Exists(Path.Combine(sub, "c.txt")));
                Assert.True(File.Exists(Path.Combine(service.Home, "outside.txt")));
            }
        }

        [Fact]
        public void LogsASiteThatCannotBeOpenedAndGoesOn()
        {
            // "no site" is not an absolute URL, so the service cannot open it.
            using (var service = new ServiceRun("no site"))
            {
                File.WriteAllText(Path.Combine(service.Folder, "a.txt"), "a");
                Wait.Until(() => service.Logged("Verify 'MossSite: ' no site"), "logged");
                File.WriteAllText(Path.Combine(service.Folder, "b.txt"), "b");
                // A log line for the second file shows the service kept handling events after the
                // failure.
                Wait.Until(() => service.Logged("'FileURL:'" + Path.Combine(service.Folder, "b.txt")), "went on");
            }
        }
    }
}
