namespace MonitorListReceiver
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Microsoft.SharePoint;
    using System.Net.Sockets;
    using System.Net;
    using System.Diagnostics;
    using System.IO;
    using System.Collections;

    /// <summary>
    /// Tells the file-monitoring service to delete or rename the file that matches a list entry's
    /// title.
    /// </summary>
    public class MonitorHandler : SPItemEventReceiver
    {
        /// <summary>
        /// Queue for check updating while updating
        /// key = Item ID && value = filename
        /// </summary>
        static Hashtable queue = new Hashtable();

        /// <summary>
        /// When each ID entered the queue; an update that fails or is cancelled after ItemUpdating
        /// never reaches ItemUpdated, so its entry lapses after 30 seconds
        /// key = Item ID && value = DateTime (UTC)
        /// </summary>
        static Hashtable started = new Hashtable();


        /// <summary>
        /// Command for operate with filenames
        /// </summary>
        public enum OpeCmd
        {
            DEL,            // Delete
            UPDATE         // Upadte
        };

        /// <summary>
        /// Send command and param to mft
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="param"></param>
        private void SendCmd(OpeCmd cmd, string param)
        {
            TcpClient clt = null;

            try
            {
                // Connects to the first address of appSettings' MonitorHost (else of this machine),
                // where the monitoring service has to listen on port 9096.
                IPAddress ip = Dns.GetHostEntry(System.Configuration.ConfigurationManager.AppSettings["MonitorHost"] ?? Dns.GetHostName()).AddressList[0];

                clt =
                  new TcpClient(ip.ToString(), 9096);
                NetworkStream stream = clt.GetStream();

                byte[] b = Encoding.UTF8.GetBytes(
                          cmd + "|" + param);
                stream.Write(b, 0, b.Length);
            }
            catch (Exception ex)
            {
                WriteLog(ex.Message + " Cmd: " + cmd + " . Param: " + param);
            }
            finally
            {
                if (clt != null) clt.Close();
            }
        }

        private void Initial()
        {
            if (queue == null) queue = new Hashtable();
        }

        private static bool IsFileName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        private void WriteLog(string msg)
        {
            // Creating the event source needs administrative rights the first time it runs.
            if (!EventLog.SourceExists("MonitorListReceiver"))
            {
                EventLog.CreateEventSource("MonitorListReceiver", "MonitorListReceiver");
            }

            using (EventLog el = new EventLog())
            {
                el.Source = "MonitorListReceiver";
                el.WriteEntry(msg);
            }

            return;
        }

        public override void ItemDeleting(SPItemEventProperties properties)
        {
            string root =
                Path.GetDirectoryName(properties.ListItem.ParentList.DefaultViewUrl).Replace(@"\", @"/").Trim(new char[] { '/' });
            // Keeps the part of the view URL from "Lists/" onward, so that removing it from the
            // item URL leaves a path relative to the list.
            root = root.Substring(root.IndexOf("Lists/", StringComparison.OrdinalIgnoreCase),
                          root.Length - root.IndexOf("Lists/", StringComparison.OrdinalIgnoreCase));
            string itemurl = properties.ListItem.Url;
            string path = itemurl.Replace(root, "");
            path = Path.GetDirectoryName(path);
            string title = properties.ListItem["标题"].ToString();
            // A title that is empty, "." or "..", or that contains characters not allowed in file
            // names, is logged only, so no command is sent for it.
            if (!IsFileName(title))
            {
                WriteLog("Invalid file name: '" + title + "'");
                return;
            }
            // The service receives "DEL|<folder>|<title>" as UTF-8 text, one message per
            // connection.
            SendCmd(OpeCmd.DEL, path + @"|" + title);
            WriteLog("Delete file: " + "'" + path + @"|" + title);
        }

        /// <summary>
        /// Updating Rename here
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            Initial();
            // The ID stays in the shared table from here until ItemUpdated removes it, or for 30
            // seconds when the update fails and ItemUpdated never comes, so a second edit of the same
            // item that arrives in between is cancelled. The stored value is the title before the change.
            lock (queue)
            {
                if (!queue.Contains(properties.ListItem.ID) || DateTime.UtcNow - (DateTime)started[properties.ListItem.ID] > TimeSpan.FromSeconds(30))
                {
                    queue[properties.ListItem.ID] = properties.ListItem["标题"].ToString();
                    started[properties.ListItem.ID] = DateTime.UtcNow;
                }
                else
                {
                    properties.Cancel = true;
                    properties.ErrorMessage = "Another one is updating this item now, please try later.";
                }
            }
        }

        /// <summary>
        /// Update here
        /// </summary>
        /// <param name="properties"></param>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            Initial();
            // Reaching here without an entry means ItemUpdating did not record the old title, so
            // there is nothing to compare against and no command is sent.
            if (!queue.Contains(properties.ListItem.ID))
            {
                properties.ErrorMessage = "Updating error for FileMonitorService;";
                WriteLog("error");
            }
            else if (!(queue[properties.ListItem.ID].ToString().ToLower() == properties.ListItem["标题"].ToString().ToLower()))
            {
                string root =
                           Path.GetDirectoryName(properties.ListItem.ParentList.DefaultViewUrl).Replace(@"\", @"/").Trim(new char[] { '/' });
                root = root.Substring(root.IndexOf("Lists/", StringComparison.OrdinalIgnoreCase),
                                root.Length - root.IndexOf("Lists/", StringComparison.OrdinalIgnoreCase));
                string itemurl = properties.ListItem.Url;
                string path = itemurl.Replace(root, "");
                path = Path.GetDirectoryName(path);

                string oldName = queue[properties.ListItem.ID].ToString();
                string newName = properties.ListItem["标题"].ToString();
                if (IsFileName(oldName) && IsFileName(newName))
                {
                    string param = path + @"|" + oldName + @"|" + newName;
                    SendCmd(OpeCmd.UPDATE, param);
                    WriteLog("FileName Updated: from '" + oldName + "' to '" + newName + "'");
                }
                else
                {
                    WriteLog("Invalid file name: from '" + oldName + "' to '" + newName + "'");
                }
                // The entry is removed only after a rename attempt, whatever its outcome; if the
                // ID stayed, later edits of this item would be cancelled in ItemUpdating for 30 seconds.
                lock (queue) queue.Remove(properties.ListItem.ID);
            }
            else
            {
                lock (queue) queue.Remove(properties.ListItem.ID);
            }
        }
    }
}
