/*
 * Drives both list receivers through ListHost.Program.Run on a list under a new random site URL,
 * so each test starts with an empty list. A listener on port 9096 catches what MonitorHandler
 * sends. Received takes at most one connection, and only one already waiting, so null means
 * nothing had connected by the time it was asked. The last test stops that listener and starts the
 * service itself, checking that a rename in the list renames the file on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.SharePoint;
using MonitorListReceiver;
using Xunit;

namespace FileMonitorService.Tests
{
    /// <summary>
    /// Shares this collection with ServiceTests, so xUnit never runs them at the same time while
    /// both need the port.
    /// </summary>
    [Collection("Port 9096")]
    public class ReceiverTests : IDisposable
    {
        private readonly SPList list = new SPSite("http://localhost/" + Guid.NewGuid().ToString("N")).OpenWeb("").Lists["Monitor"];
        private readonly TcpListener service = new TcpListener(Dns.GetHostEntry("localhost").AddressList[0], 9096);

        public ReceiverTests()
        {
            service.Start();
        }

        public void Dispose()
        {
            service.Stop();
        }

        /// <summary>What the receivers sent to the service, or null when they sent nothing.</summary>
        private string Received()
        {
            if (!service.Pending())
                return null;
            using (TcpClient client = service.AcceptTcpClient())
                return new StreamReader(client.GetStream()).ReadToEnd();
        }

        private SPListItem Item(string title)
        {
            return list.Items.Single(i => (string)i["标题"] == title);
        }

        [Fact]
        public void FillsTheMmsFieldWhenAnItemIsAddedOrUpdated()
        {
            ListHost.Program.Run(list, "add", "clip.wmv");
            Assert.Equal("mms://media.example/clip.wmv, clip.wmv", Item("clip.wmv")["MMS"]);
            // After the rename, the MMS field must follow the new title, which
            // MMSListEventHandler.ItemUpdated fills again.
            ListHost.Program.Run(list, "rename", "clip.wmv", "talk.wmv");
            Assert.Equal("mms://media.example/talk.wmv, talk.wmv", Item("talk.wmv")["MMS"]);
        }

        [Fact]
        public void SendsDeleteForAValidFileName()
        {
            SPListItem folder = list.Items.Add("Lists/Monitor", SPFileSystemObjectType.Folder, null);
            folder["标题"] = "sub";
            folder.Update();
            // The folder and file are saved directly, without any receiver, so the delete below is
            // the only event that can reach the listener.
            SPListItem file = list.Items.Add("Lists/Monitor/sub", SPFileSystemObjectType.File, null);
            file["标题"] = "c.txt";
            file.Update();
            ListHost.Program.Run(list, "delete", "c.txt");
            // The message holds the folder relative to the list root, "/sub", then the file name.
            Assert.Equal("DEL|/sub|c.txt", Received());
        }

        [Theory]
        [InlineData("")]
        [InlineData("..")]
        [InlineData("a/b")]
        public void SendsNothingForAnInvalidFileName(string title)
        {
            // An empty title, a parent-folder step or a title with a slash must never reach the
            // listener.
            ListHost.Program.Run(list, "add", title);
            ListHost.Program.Run(list, "delete", title);
            Assert.Null(Received());
        }

        [Fact]
        public void SendsUpdateForARenameButNotForACaseChange()
        {
            ListHost.Program.Run(list, "add", "a.txt");
            ListHost.Program.Run(list, "rename", "a.txt", "b.txt");
            Assert.Equal("UPDATE|/|a.txt|b.txt", Received());
            ListHost.Program.Run(list, "rename", "b.txt", "B.TXT");
            Assert.Null(Received());
        }

        [Fact]
        public void CancelsASecondUpdateOfAnItemBeforeTheFirstEndsOrLapses()
        {
            ListHost.Program.Run(list, "add", "a.txt");
            var first = new SPItemEventProperties { ListItem = Item("a.txt") };
            var second = new SPItemEventProperties { ListItem = Item("a.txt") };
            var third = new SPItemEventProperties { ListItem = Item("a.txt") };
            var handler = new MonitorHandler();
            handler.ItemUpdating(first);
            handler.ItemUpdating(second);
            Assert.True(second.Cancel);
            Assert.Equal("Another one is updating this item now, please try later.", second.ErrorMessage);
            // The first update fails, so its ItemUpdated never comes.
            Thread.Sleep(31000);
            // After the sleep, the first update's hold has lapsed, so the third is let through.
            handler.ItemUpdating(third);
            handler.ItemUpdated(third);
            Assert.False(third.Cancel);
        }

        [Fact]
        public void RenamingAnItemRenamesTheFileThroughTheService()
        {
            // Frees port 9096 so the service started by ServiceRun can bind it.
            service.Stop();
            using (var run = new ServiceRun())
            {
                File.WriteAllText(Path.Combine(run.Folder, "a.txt"), "a");
                // The item must exist in the list before the rename can find it by title.
                Wait.Until(() => run.Items().Length == 1, "mirrored");
                ListHost.Program.Run(run.List, "rename", "a.txt", "b.txt");
                Wait.Until(() => File.Exists(Path.Combine(run.Folder, "b.txt")) && !File.Exists(Path.Combine(run.Folder, "a.txt")), "renamed");
            }
        }
    }
}
