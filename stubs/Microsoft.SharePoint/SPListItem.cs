// Stand-in for the list items, folders and item collections of the SharePoint object model
// (Microsoft.SharePoint.dll), which can't be had here. Items live in the list's file (see SPSite.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPFileSystemObjectType
    {
        File,
        Folder
    }

    public abstract class SPItem
    {
        public abstract object this[string fieldName] { get; set; }
        public abstract void Update();
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items)
        {
            this.list = list;
            this.items = items.ToList();
        }

        /// <summary>A new item in the folder at folderUrl (server- or web-relative); it is saved by Update.</summary>
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            return new SPListItem(list, list.WebRelative(folderUrl), underlyingObjectType, leafName);
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPListItem : SPItem
    {
        // On a Chinese-language site the Title field shows as 标题.
        private static readonly Dictionary<string, string> InternalNames = new Dictionary<string, string> { { "标题", "Title" } };
        private readonly Dictionary<string, string> fields = new Dictionary<string, string>();

        internal SPListItem(SPList list, string dir, SPFileSystemObjectType type, string name)
        {
            ParentList = list;
            Dir = dir;
            FileSystemObjectType = type;
            Name = name;
        }

        internal SPListItem(SPList list, XElement e)
            : this(list, (string)e.Attribute("Dir"), (SPFileSystemObjectType)Enum.Parse(typeof(SPFileSystemObjectType), (string)e.Attribute("Type")), (string)e.Attribute("Name"))
        {
            ID = (int)e.Attribute("ID");
            foreach (XElement field in e.Elements("Field"))
                fields[(string)field.Attribute("Name")] = field.Value;
        }

        internal string Dir { get; set; }
        internal string Name { get; set; }

        public int ID { get; private set; }
        public SPList ParentList { get; private set; }
        public SPFileSystemObjectType FileSystemObjectType { get; private set; }

        public string Url
        {
            get { return Dir + "/" + Name; }
        }

        public SPFolder Folder
        {
            get { return FileSystemObjectType == SPFileSystemObjectType.Folder ? new SPFolder(this) : null; }
        }

        /// <summary>
        /// A name with no stored value gives null here, while SharePoint throws ArgumentException
        /// for a name that is no field of the list. Only the display name 标题 is mapped here, while
        /// SharePoint accepts any field's display, internal or static name.
        /// </summary>
        public override object this[string fieldName]
        {
            get
            {
                string value;
                return fields.TryGetValue(Internal(fieldName), out value) ? value : null;
            }
            set
            {
                if (value == null)
                    fields.Remove(Internal(fieldName));
                else
                    fields[Internal(fieldName)] = value.ToString();
            }
        }

        private static string Internal(string fieldName)
        {
            string name;
            return InternalNames.TryGetValue(fieldName, out name) ? name : fieldName;
        }

        /// <summary>
        /// Saves the item. A new item gets its ID; a new folder without a leaf name is named from its
        /// title, and a new file without one is named "ID_.000".
        /// </summary>
        public override void Update()
        {
            ParentList.Change(root =>
            {
                XElement e = root.Elements("Item").FirstOrDefault(x => (int)x.Attribute("ID") == ID);
                if (ID == 0)
                {
                    int id = (int)root.Attribute("NextId");
                    string name = Name ?? (FileSystemObjectType == SPFileSystemObjectType.Folder ? (string)this["Title"] : id + "_.000");
                    if (string.IsNullOrEmpty(name))
                        throw new InvalidOperationException("An item needs a name");
                    ParentList.CheckPlace(root, Dir, name);
                    root.SetAttributeValue("NextId", id + 1);
                    ID = id;
                    Name = name;
                    root.Add(e = new XElement("Item"));
                }
                else if (e == null)
                    throw new ArgumentException("Item does not exist: " + ID);
                e.ReplaceAll(new XAttribute("ID", ID), new XAttribute("Type", FileSystemObjectType), new XAttribute("Dir", Dir), new XAttribute("Name", Name),
                    fields.Select(f => new XElement("Field", new XAttribute("Name", f.Key), f.Value)));
            });
        }

        /// <summary>Deletes the item, and all within it if it is a folder.</summary>
        public void Delete()
        {
            ParentList.Change(root => root.Elements("Item")
                .Where(e => (int)e.Attribute("ID") == ID || SPList.Within((string)e.Attribute("Dir"), Url)).Remove());
        }
    }

    public class SPFolder
    {
        private readonly SPListItem item;

        internal SPFolder(SPListItem item)
        {
            this.item = item;
        }

        public void Delete()
        {
            item.Delete();
        }

        /// <summary>Moves or renames the folder, with all within it, to newUrl (server- or web-relative).</summary>
        public void MoveTo(string newUrl)
        {
            string url = item.ParentList.WebRelative(newUrl);
            int slash = url.LastIndexOf('/');
            string dir = slash < 0 ? "" : url.Substring(0, slash), name = url.Substring(slash + 1);
            string oldUrl = item.Url;
            item.ParentList.Change(root =>
            {
                item.ParentList.CheckPlace(root, dir, name);
                foreach (XElement e in root.Elements("Item"))
                {
                    string eDir = (string)e.Attribute("Dir");
                    if ((int)e.Attribute("ID") == item.ID)
                    {
                        e.SetAttributeValue("Dir", dir);
                        e.SetAttributeValue("Name", name);
                    }
                    else if (SPList.Within(eDir, oldUrl))
                        e.SetAttributeValue("Dir", url + eDir.Substring(oldUrl.Length));
                }
            });
            item.Dir = dir;
            item.Name = name;
        }

        public void Update()
        {
            item.Update();
        }
    }
}
