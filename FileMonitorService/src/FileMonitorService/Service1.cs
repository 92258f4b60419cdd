/*
 * Keeps a SharePoint list in step with a local folder, and applies delete and rename commands
 * received over TCP back to that folder. OnStart hooks the static FileMonitor.FileMonitor event,
 * starts watching the configured folder, then runs StartTCP on its own thread. Each file event
 * opens the configured list and goes to AddItem for creations or to UpdateItem for renames and
 * deletions. Each TCP message is parsed by FileOperating, which passes every target through
 * ResolveInMonitorPath. monitorPath is read once at construction and shared by all of them; OnStop
 * reaches the listener and its thread through the server and tcpThread fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ServiceProcess;
using System.Diagnostics;
using System.Configuration;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using Microsoft.SharePoint;
using FileMonitor;

namespace FileMonitorService
{
    public class Service1 : ServiceBase
    {
        private System.ComponentModel.Container components = null;
        TcpListener server = null;
        Thread tcpThread = null;
        /// <summary>
        /// Root of the watched folder; relative paths are cut from event paths by this string's
        /// length, so event paths must start with exactly this text.
        /// </summary>
        string monitorPath = null;

        public Service1()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Creates the "MonitorService" source, in a log of the same name, on first use; creating a
        /// source needs administrative rights, which the LocalSystem account has.
        /// </summary>
        private void WriteLog(string msg)
        {
            if (!System.Diagnostics.EventLog.SourceExists("MonitorService"))
            {
                System.Diagnostics.EventLog.CreateEventSource("MonitorService", "MonitorService");
            }

            using (System.Diagnostics.EventLog myLog = new EventLog())
            {
                myLog.Source = "MonitorService";
                myLog.WriteEntry(msg);
            }

        }//end WriteLog

        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new Service1() 
			};
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary>
        /// Runs in the constructor, so a missing FileMonitorDirectory setting makes ToString throw
        /// and the service cannot be created.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "SharePoint List of FileMonitorService";
            this.CanPauseAndContinue = false;
            this.CanStop = true;

            this.monitorPath = System.Configuration.ConfigurationManager.AppSettings["FileMonitorDirectory"].ToString();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs on tcpThread for the service's whole life, serving one client at a time and reading
        /// each message until the client closes its side. An error with one client is logged
        /// together with the received text, and the loop goes on. An error outside the loop, such
        /// as a failed bind or the listener being stopped by OnStop, ends the thread with only a
        /// console line.
        /// </summary>
        public void StartTCP()
        {
            string data = null;

            // Buffer for reading data
            Byte[] bytes = new Byte[256];

            try
            {
                // Binds to the first resolved address of the MonitorHost setting, or of this
                // machine's name when that setting is absent.
                IPAddress localAddr = Dns.GetHostEntry(ConfigurationManager.AppSettings["MonitorHost"] ?? Dns.GetHostName()).AddressList[0];
                Console.Write(localAddr);
                server = new TcpListener(localAddr, 9096);

                // Start listening for client requests.
                server.Start();

                // Loop to receive all incoming data on this socket.
                while (true)
                {
                    // Blocks until a client connects; once OnStop stops the listener, this call
                    // throws and control leaves through the outer catch.
                    TcpClient client = server.AcceptTcpClient();
                    // Reset for each client, so a client that sends nothing leaves data null;
                    // FileOperating then throws on Split, and the error is logged.
                    data = null;

                    try
                    {
                        // Get a stream object for reading and writing
                        NetworkStream stream = client.GetStream();
                        // The whole buffer is decoded again after each read, so a UTF-8 character
                        // split across two 256-byte reads still decodes correctly in the final
                        // string.
                        MemoryStream received = new MemoryStream();

                        int i;
                        // Loop to receive all the data sent by the client.
                        while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            received.Write(bytes, 0, i);
                            // Translate the data bytes received so far to a UTF-8 string.
                            data = System.Text.Encoding.UTF8.GetString(received.ToArray());
                            Console.WriteLine("Received: {0}", data);
                        }

                        // Commands are taken only from the SharePoint site's host, where the list's event receivers run.
                        IPAddress sender = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                        // Compares the peer address with every address that the MossSite URL's
                        // host resolves to; a mismatch throws, and the catch below logs it.
                        if (Array.IndexOf(Dns.GetHostAddresses(new Uri(ConfigurationManager.AppSettings["MossSite"]).Host), sender) < 0)
                            throw new UnauthorizedAccessException("Command refused from " + sender);

                        FileOperating(data);
                    }
                    catch (Exception ex)
                    {
                        WriteLog(ex.Message + ". " + data);
                    }
                    finally
                    {
                        // Shutdown and end connection
                        client.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// The handler is attached before watching starts, so events raised right away still reach
        /// it.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            FileMonitor.FileMonitor.OnFileRaiseEvent += new FileMonitor.FileMonitor.onFileRaiseEvent(FileMonitor_OnFileRaiseEvent);
            FileMonitor.FileMonitor.StartMonitor(this.monitorPath);


            tcpThread = new Thread(StartTCP);
            tcpThread.Start();
            WriteLog("Monitor Started successfully.....");
        }



        #region Delete and Move action
        /// <summary>
        /// Parses "VERB|folder|name|newname", with folder relative to monitorPath and VERB matched
        /// case-insensitively; an empty or unknown VERB does nothing. With monitorPath "C:\Watch",
        /// "DEL|docs|a.txt" deletes C:\Watch\docs\a.txt, and "update|docs|a.txt|b.txt" renames it
        /// to b.txt. If the message has too few fields, indexing throws IndexOutOfRangeException,
        /// and StartTCP logs it.
        /// </summary>
        private void FileOperating(string rawData)
        {
            string[] dataSet = rawData.Split('|');
            if (dataSet[0] == null || dataSet[0].Length == 0)
                return;

            // An empty folder field gives "C:\Watch\\", and the Replace below turns that into
            // "C:\Watch\".
            string folderPath = this.monitorPath.Trim('\\') + "\\" + dataSet[1].Trim('\\') + "\\";
            // if dataSet[1] is null 
            if (dataSet[1].Trim('\\') =="")
                folderPath = folderPath.Replace("\\\\", "\\");

            switch (dataSet[0].ToUpper())
            {
                case "DEL": // File deleted
                    {
                        Console.WriteLine("DEL: " + folderPath + dataSet[2]);
                        string target = ResolveInMonitorPath(folderPath + dataSet[2]);
                        // A path that is not an existing file is deleted as a folder, together
                        // with its contents; if nothing exists there, Directory.Delete throws and
                        // the error is logged.
                        if (File.Exists(target))
                        {
                            File.Delete(target);
                        }
                        else
                        {
                            Directory.Delete(target, true);
                        }

                    }
                    break;
                case "UPDATE": // File name changed
                    {
                        Console.WriteLine("Move File: " + folderPath + dataSet[2].Trim('\\') + " --> "
                            + folderPath + dataSet[3].Trim('\\'));
                        string source = ResolveInMonitorPath(folderPath.Trim() + dataSet[2].Trim('\\'));
                        string destination = ResolveInMonitorPath(folderPath + dataSet[3].Trim('\\'));
                        // A source that is neither a file nor a folder, or a destination that
                        // already exists, makes the move throw.
                        if (File.Exists(source))
                        {
                            File.Move(source, destination);
                        }
                        else
                        {
                            Directory.Move(source, destination);
                        }

                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns the absolute path, without a trailing backslash, only when it lies strictly
        /// inside the monitored folder, and throws otherwise. The root keeps its trailing
        /// separator, so C:\WatchOld does not count as inside C:\Watch. GetFullPath resolves ".."
        /// first, so C:\Watch\docs\..\..\Windows becomes C:\Windows and is refused. The root
        /// itself, C:\Watch\, trims to C:\Watch and is refused as well.
        /// </summary>
        private string ResolveInMonitorPath(string path)
        {
            string root = Path.GetFullPath(this.monitorPath.Trim('\\') + "\\");
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root = root + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd('\\');
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Path is outside the monitored folder: " + path);
            return full;
        }
        #endregion

        /// <summary>
        /// Fills items with every item whose Title equals key, in any subfolder and including
        /// folders; Escape turns &amp; and &lt; into XML entities, so a name like "a&amp;b.txt"
        /// keeps the CAML query well formed.
        /// </summary>
        private void GetItems(SPList list, string key, ref SPListItemCollection items)
        {
            string query = @"
                              <Where>
                              <Eq>
                                 <FieldRef Name='Title' />
                                 <Value Type='Text'>{0}</Value>
                              </Eq>
                                </Where>
                            ";
            SPQuery spQuery = new SPQuery();
            spQuery.Query = string.Format(query, System.Security.SecurityElement.Escape(key));
            spQuery.ViewAttributes = "Scope=\"RecursiveAll\"";
            Console.WriteLine(spQuery.Query);

            items = list.GetItems(spQuery);
        }

        /// <summary>
        /// Adds list folder items for the folder chain of a new local entry. listFilePath is the
        /// entry's folder relative to the root, using '/', and is empty in the root. A folder
        /// created in the root is added alone and the method returns; a file in the root needs no
        /// folders.
        /// </summary>
        private void CheckListFolders(SPList list, string listRootFolderPath, string listFilePath, string filePath)
        {
            SPItem newFileInfo = null;
            string localFilePath = Path.GetDirectoryName(filePath);
            if (listFilePath == null || listFilePath == "")
            {
                if (!File.Exists(filePath))
                {
                    try
                    {
                        // Add root directory
                        listFilePath = localFilePath.Substring(monitorPath.Length, localFilePath.Length - monitorPath.Length).Trim('\\').Replace("\\", "/");
                        if (listFilePath != "")
                            listFilePath = "/" + listFilePath;

                        Console.WriteLine("Only a Folder: " + listRootFolderPath + listFilePath);
                        newFileInfo = list.Items.Add(listRootFolderPath + listFilePath, SPFileSystemObjectType.Folder, null);
                        newFileInfo["标题"] = Path.GetFileName(filePath);
                        newFileInfo.Update();
                    }
                    catch (Exception msg)
                    {
                        WriteLog("AddItem: " + filePath + ". " + msg.Message);
                    }
                    return;
                }
            }

            Console.WriteLine("Begin: Root:" + listRootFolderPath + ".    filePath:" + listFilePath);

            if (listFilePath==null) return;
            // A new folder is added as the last folder of its path.
            if (Directory.Exists(filePath)) listFilePath = listFilePath + "/" + Path.GetFileName(filePath);

            // Each segment is added one level deeper than the last: for "a/b" under
            // "/Lists/Files", a folder titled a is added at "/Lists/Files", then one titled b at
            // "/Lists/Files/a". A failed add only prints, and the walk continues.
            string[] folderList = listFilePath.Split('/');
            string folderName = "";
            int createFolderNumber = 0;
            foreach (string folder in folderList)
            {
                if (folder == "")
                    continue;

                folderName = "/" + folder;

                try
                {
                    newFileInfo = list.Items.Add(listRootFolderPath, SPFileSystemObjectType.Folder, null);
                    newFileInfo["标题"] = folder;
                    newFileInfo.Update();
                }
                catch (Exception msg)
                {
                    Console.WriteLine(msg.Message);
                }


                listRootFolderPath = listRootFolderPath + "/" + folder;

                createFolderNumber++;
                Console.WriteLine("Checking Folder: " + folder + " listRootFolderPath:" + listRootFolderPath);
            }// end foreach

        }

        #region Add action
        /// <summary>
        /// Mirrors a created entry into the list. With monitorPath "C:\Watch" and
        /// "C:\Watch\a\b\f.txt", cutting the root's length off the parent directory gives
        /// filePathSub "a/b". A default view URL of "/Lists/Files/AllItems.aspx" gives the list
        /// root "/Lists/Files", so the file item goes to "/Lists/Files/a/b".
        /// </summary>
        private void AddItem(string filePath, SPList list)
        {
            string localPath = Path.GetDirectoryName(filePath);
            string relativeFolder = localPath.Substring(monitorPath.Length, localPath.Length - monitorPath.Length);

            string filePathSub = relativeFolder.Trim('\\', '/').Replace("\\", "/");
            SPListItem newFileInfo = null;

            // Formate file path
            string listRootFolderPath = "/" + Path.GetDirectoryName(list.DefaultViewUrl).Replace("\\", "/").Trim('/');
            string listFilePath = listRootFolderPath + "/" + filePathSub;


            try
            {
                // Folders are added first, so the file's parent exists. A created folder is added
                // only by CheckListFolders, because File.Exists is false for it. Failures,
                // including a path outside monitorPath that makes Substring throw, are logged.
                CheckListFolders(list, listRootFolderPath, filePathSub, filePath);

                if (File.Exists(filePath))
                {

                    newFileInfo = list.Items.Add(listFilePath.TrimEnd('/'), SPFileSystemObjectType.File, null);
                    newFileInfo["标题"] = Path.GetFileName(filePath);
                    newFileInfo.Update();
                }
            }
            catch (Exception msg)
            {
                WriteLog("AddItem: " + filePath + ". " + msg.Message);
            }
        }
        #endregion

        /// <summary>
        /// Finds the list items for a renamed or deleted local entry by their old name anywhere in
        /// the list, then keeps only those whose directory equals the entry's list folder, ignoring
        /// case and outer slashes. For example, the item URL "Lists/Files/a/f.txt" gives
        /// "lists/files/a", which matches "/Lists/Files/a", so same-named entries in other folders
        /// are left alone.
        /// </summary>
        private void UpdateItem(string filePath, string newFilePath, SPList list, bool isDeleteOpe)
        {
            string localPath = Path.GetDirectoryName(filePath);
            string relativeFolder = localPath.Substring(monitorPath.Length, localPath.Length - monitorPath.Length);

            string filePathSub = relativeFolder.Trim('\\', '/').Replace("\\", "/");
            SPListItem newFileInfo = null;

            // Formate file path
            string listRootFolderPath = "/" + Path.GetDirectoryName(list.DefaultView.Url).Replace("\\", "/").Trim('/');
            string listFilePath = listRootFolderPath + "/" + filePathSub;

            // Get checked item
            SPListItemCollection items = null;
            GetItems(list, Path.GetFileName(filePath), ref items);

            // Catch tag and update in SharePoint.
            foreach (SPListItem item in items)
            {

                Console.WriteLine(listFilePath.TrimEnd().ToLower() + "==" + Path.GetDirectoryName(item.Url).Trim('\\').Replace("\\", "/").ToLower());
                if (listFilePath.Trim('/').Trim().ToLower() == Path.GetDirectoryName(item.Url).Trim('\\').Replace("\\", "/").Trim().ToLower())
                {
                    if (isDeleteOpe)
                    {
                        // A folder item is deleted through its SPFolder, which removes the
                        // folder's contents too.
                        if (item.FileSystemObjectType == SPFileSystemObjectType.Folder)
                        {
                            item.Folder.Delete();
                        }
                        else
                        {
                            item.Delete();
                        }

                    }
                    else
                    {
                        // The new name goes into "标题". When the new path is not an existing file,
                        // the entry is treated as a folder and moved under the same parent, for
                        // example from "Lists/Files/a/old" to "Lists/Files/a/new".
                        item["标题"] = Path.GetFileName(newFilePath);
                        if (!File.Exists(newFilePath))
                        {
                            SPFolder fileFolder = item.Folder;
                            fileFolder.MoveTo(Path.GetDirectoryName(item.Url).Replace("\\", "/") + "/" + Path.GetFileName(newFilePath));
                            fileFolder.Update();
                        }
                        item.Update();
                    }
                }
            }

        }


        /// <summary>
        /// Loads the settings and opens the site, web and list afresh for each event; change types
        /// other than created, renamed and deleted are ignored. Any failure, such as a missing
        /// setting or an unknown list, is logged with the settings and the file path.
        /// </summary>
        void FileMonitor_OnFileRaiseEvent(WatcherChangeTypes changeType, string filePath, string newFilePath)
        {

            string mossSite = string.Empty;
            string mossWeb = string.Empty;
            string spList = string.Empty;

            try
            {
                mossSite = ConfigurationManager.AppSettings["MossSite"].ToString();
                mossWeb = ConfigurationManager.AppSettings["MossWeb"].ToString();
                spList = ConfigurationManager.AppSettings["MonitorList"].ToString();

                SPSite site = new SPSite(mossSite);
                SPWeb web = site.OpenWeb(mossWeb);
                SPList list = web.Lists[spList];

                switch (changeType)
                {
                    case WatcherChangeTypes.Created:
                        AddItem(filePath, list);
                        break;
                    case WatcherChangeTypes.Renamed:
                        UpdateItem(filePath, newFilePath, list, false);
                        break;
                    case WatcherChangeTypes.Deleted:    // 删除
                        UpdateItem(filePath, "", list, true);
                        break;
                    default:
                        break;
                }

                web.Close();
                site.Close();
            }
            catch (Exception ex)
            {
                string config = "Verify 'MossSite: ' {0}, 'MossWeb: ' {1}, 'MonitorList: ' {2} be set correctly in configuration.xml. 'FileURL:'{3}";
                WriteLog(string.Format(config, mossSite, mossWeb, spList, filePath) + ex.Message);
            }
        }

        /// <summary>
        /// Stopping the listener makes the blocking AcceptTcpClient throw, so StartTCP leaves its
        /// loop; Abort then ends the thread if it is still running.
        /// </summary>
        protected override void OnStop()
        {
            if (server != null) server.Stop();
            tcpThread.Abort();
            WriteLog("Monitor Stopped successfully.....");
        }

    }
}
