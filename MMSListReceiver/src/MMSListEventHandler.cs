/*
 * Fills an "MMS" field with a link built from each item's title as SharePoint list items are being
 * added, have been added or have been updated, writing progress messages to the Windows event log.
 * ItemAdding puts the value into the pending values, while ItemAdded and ItemUpdated write it to
 * the saved item and call Update.
 */
using System.Diagnostics;  
using System.Security.Permissions;  
using Microsoft.SharePoint;  
  
namespace MMSListReceiver  
{  
    public class MMSListEventHandler : SPItemEventReceiver  
    {  
        public static string mmsHost = "";
        private void WriteLog(string msg)
        {
            // The first call on a machine registers the source under a log of the same name.
            if (!EventLog.SourceExists("MMSListReceiver"))
            {
                EventLog.CreateEventSource("MMSListReceiver", "MMSListReceiver");
            }
              
            using (EventLog log = new EventLog())
            {
                log.Source = "MMSListReceiver";
                log.WriteEntry(msg);
            }
        }
        public override void ItemUpdated(SPItemEventProperties properties)  
        {  
            
            WriteLog(properties.ListItem["标题"].ToString());
            properties.ListItem["MMS"] = "mms://media.example/" + System.IO.Path.GetFileName(properties.ListItem["标题"].ToString()) + ", " + System.IO.Path.GetFileName(properties.ListItem["标题"].ToString());
            // Event firing is off during Update so that saving here does not raise ItemUpdated
            // again, and finally turns it back on even if Update throws.
            EventFiringEnabled = false;
            try
            {
                properties.ListItem.Update();
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }

        public override void ItemAdded(SPItemEventProperties properties)
        {

            WriteLog("added: " + properties.ListItem["标题"].ToString());
            
            properties.ListItem["MMS"] = "mms://media.example/" + System.IO.Path.GetFileName(properties.ListItem["标题"].ToString()) + ", " + System.IO.Path.GetFileName(properties.ListItem["标题"].ToString());
            properties.ListItem.Update();
            WriteLog("add ok now");
        }  

        public override void ItemAdding(SPItemEventProperties properties)
        {

            // The item does not exist yet: its new values are the AfterProperties, by internal field
            // name, which SharePoint saves with the item.
            WriteLog("adding: " + properties.AfterProperties["Title"].ToString());

            properties.AfterProperties["MMS"] = "mms://media.example/" + System.IO.Path.GetFileName(properties.AfterProperties["Title"].ToString()) + ", " + System.IO.Path.GetFileName(properties.AfterProperties["Title"].ToString());
            WriteLog("add ok now");
        }
    }  
}  
