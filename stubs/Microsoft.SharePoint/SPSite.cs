// Stand-in for the SharePoint server and its object model (Microsoft.SharePoint.dll), which can't be
// had here. A list's items are kept in one XML file per list, in a folder under the temp folder named
// from the site URL and the web, so that every program on this machine sees the same list.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPSite
    {
        internal readonly Uri Uri;

        /// <summary>
        /// Any absolute URL is accepted with no server behind it; SharePoint throws
        /// FileNotFoundException when no site exists at the URL.
        /// </summary>
        public SPSite(string requestUrl)
        {
            Uri = new Uri(requestUrl, UriKind.Absolute);
        }

        public SPWeb OpenWeb(string strUrl)
        {
            return new SPWeb(this, strUrl ?? "");
        }

        /// <summary>
        /// Does nothing here; SharePoint's Close releases the site's resources.
        /// </summary>
        public void Close()
        {
        }
    }

    public class SPWeb
    {
        internal readonly string ServerRelativeUrl;
        internal readonly string Folder;

        internal SPWeb(SPSite site, string name)
        {
            ServerRelativeUrl = "/" + (site.Uri.AbsolutePath.Trim('/') + "/" + name.Trim('/')).Trim('/');
            string key = site.Uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/" + name.Trim('/');
            Folder = Path.Combine(Path.GetTempPath(), "SharePoint",
                new string(key.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_').ToArray()));
            Lists = new SPListCollection(this);
        }

        public SPListCollection Lists { get; private set; }

        public void Close()
        {
        }
    }

    public class SPListCollection
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        /// <summary>
        /// Any name gives a list here, whose file is made on its first change; SharePoint throws
        /// ArgumentException for a name with no list.
        /// </summary>
        public SPList this[string strListName]
        {
            get { return new SPList(web, strListName); }
        }
    }

    public class SPView
    {
        public string Url { get; internal set; }
    }

    public class SPQuery
    {
        public string Query { get; set; }
        public string ViewAttributes { get; set; }
    }

    public class SPList
    {
        private static readonly object Gate = new object();
        private readonly SPWeb web;
        private readonly string file;
        internal readonly string RootFolder;

        internal SPList(SPWeb web, string name)
        {
            this.web = web;
            file = Path.Combine(web.Folder, name + ".xml");
            RootFolder = "Lists/" + name;
            DefaultView = new SPView { Url = RootFolder + "/AllItems.aspx" };
        }

        public SPView DefaultView { get; private set; }

        public string DefaultViewUrl
        {
            get { return web.ServerRelativeUrl.TrimEnd('/') + "/" + DefaultView.Url; }
        }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, Load().Elements("Item").Select(e => new SPListItem(this, e))); }
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            // Only a query holding exactly one Eq is understood here, matched as text ignoring
            // case, and anything else throws; SharePoint runs any CAML query.
            XElement eq = XElement.Parse("<Query>" + query.Query + "</Query>").Descendants("Eq").Single();
            string field = (string)eq.Element("FieldRef").Attribute("Name");
            string value = eq.Element("Value").Value;
            bool recursive = (query.ViewAttributes ?? "").Contains("Recursive");
            return new SPListItemCollection(this, Items.Where(item =>
                (recursive || item.Dir == RootFolder)
                && string.Equals(item[field] as string, value, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Turns a server- or web-relative URL into a web-relative one.</summary>
        internal string WebRelative(string url)
        {
            url = url.Trim('/');
            string web = this.web.ServerRelativeUrl.Trim('/');
            if (web != "" && url.StartsWith(web + "/", StringComparison.OrdinalIgnoreCase))
                url = url.Substring(web.Length + 1);
            return url;
        }

        /// <summary>
        /// Reads the list file, lets change alter it, and writes it back, all under one lock, which
        /// other processes honour through a lock on the file's ".lock" file.
        /// </summary>
        internal void Change(Action<XElement> change)
        {
            lock (Gate)
            {
                Directory.CreateDirectory(web.Folder);
                using (FileStream gate = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    for (DateTime end = DateTime.Now.AddSeconds(10); ; Thread.Sleep(10))
                    {
                        try
                        {
                            gate.Lock(0, 1);
                            break;
                        }
                        catch (IOException) when (DateTime.Now < end)
                        {
                        }
                    }
                    XElement root = Load();
                    change(root);
                    string temp = file + "." + Guid.NewGuid().ToString("N");
                    root.Save(temp);
                    if (File.Exists(file))
                        File.Replace(temp, file, null);
                    else
                        File.Move(temp, file);
                }
            }
        }

        private XElement Load()
        {
            lock (Gate)
                return File.Exists(file) ? XElement.Load(file) : new XElement("List", new XAttribute("NextId", 1));
        }

        internal static bool Within(string url, string folder)
        {
            return string.Equals(url, folder, StringComparison.OrdinalIgnoreCase)
                || url.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static XElement Find(XElement root, string dir, string name)
        {
            return root.Elements("Item").FirstOrDefault(e =>
                string.Equals((string)e.Attribute("Dir"), dir, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)e.Attribute("Name"), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Throws unless dir is the list's root folder or a folder item of the list, and no item named
        /// name stands in it.
        /// </summary>
        internal void CheckPlace(XElement root, string dir, string name)
        {
            int slash = dir.LastIndexOf('/');
            XElement folder = slash < 0 ? null : Find(root, dir.Substring(0, slash), dir.Substring(slash + 1));
            if (!string.Equals(dir, RootFolder, StringComparison.OrdinalIgnoreCase)
                && (folder == null || (string)folder.Attribute("Type") != "Folder"))
                throw new ArgumentException("The folder does not exist: " + dir);
            if (Find(root, dir, name) != null)
                throw new InvalidOperationException("An item named '" + name + "' already exists in " + dir);
        }
    }
}
