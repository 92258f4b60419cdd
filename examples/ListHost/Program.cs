/*
 * Plays SharePoint's side for the two list receivers on one list. Main opens the list named by the
 * MossSite, MossWeb and MonitorList settings, lets Run act on it, and prints the cancel message or
 * the item's title and MMS field. An add gives MMSListEventHandler.ItemAdding the title in
 * AfterProperties before the item exists, and ItemAdded after it is saved. A rename calls
 * MonitorHandler.ItemUpdating first and stops if it cancels, then both receivers' updated events
 * run. A delete calls only MonitorHandler.ItemDeleting, then removes the item.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.SharePoint;
using MMSListReceiver;
using MonitorListReceiver;

namespace ListHost
{
    /// <summary>
    /// Does SharePoint's part for the two list event receivers on the stand-in's list: adds, renames
    /// or deletes an item and calls the receivers as SharePoint would.
    /// </summary>
    public static class Program
    {
        static void Main(string[] args)
        {
            SPList list = new SPSite(ConfigurationManager.AppSettings["MossSite"]).OpenWeb(ConfigurationManager.AppSettings["MossWeb"])
                .Lists[ConfigurationManager.AppSettings["MonitorList"]];
            SPItemEventProperties properties = Run(list, args);
            // After a delete, the item is gone from the list, but ListItem still holds the fields
            // read before, so they print.
            Console.WriteLine(properties.Cancel ? properties.ErrorMessage : properties.ListItem["标题"] + " | " + properties.ListItem["MMS"]);
        }

        /// <summary>Runs "add title", "rename title new-title" or "delete title" on list.</summary>
        public static SPItemEventProperties Run(SPList list, params string[] args)
        {
            var properties = new SPItemEventProperties();
            var mms = new MMSListEventHandler();
            var monitor = new MonitorHandler();
            if (args[0] == "add")
            {
                properties.AfterProperties["Title"] = args[1];
                mms.ItemAdding(properties);
                properties.ListItem = list.Items.Add(Path.GetDirectoryName(list.DefaultView.Url), SPFileSystemObjectType.File, null);
                // Every value left in AfterProperties goes onto the new item, so whatever
                // ItemAdding set is saved with it.
                foreach (DictionaryEntry field in properties.AfterProperties)
                    properties.ListItem[(string)field.Key] = field.Value;
                properties.ListItem.Update();
                mms.ItemAdded(properties);
                return properties;
            }
            // Matches the title in any folder, ignoring case. First throws
            // InvalidOperationException when no item has it, and with several matches the first
            // stored one is used.
            properties.ListItem = list.GetItems(new SPQuery
            {
                Query = "<Where><Eq><FieldRef Name='Title' /><Value Type='Text'>" + SecurityElement.Escape(args[1]) + "</Value></Eq></Where>",
                ViewAttributes = "Scope=\"RecursiveAll\""
            }).First();
            if (args[0] == "rename")
            {
                monitor.ItemUpdating(properties);
                if (properties.Cancel)
                    return properties;
                properties.ListItem["标题"] = args[2];
                properties.ListItem.Update();
                monitor.ItemUpdated(properties);
                mms.ItemUpdated(properties);
            }
            else if (args[0] == "delete")
            {
                monitor.ItemDeleting(properties);
                properties.ListItem.Delete();
            }
            return properties;
        }
    }
}
