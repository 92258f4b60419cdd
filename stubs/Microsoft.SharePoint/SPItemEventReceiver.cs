// Stand-in for the list event receiver types of the SharePoint object model (Microsoft.SharePoint.dll),
// which can't be had here. SharePoint calls a receiver's methods; here a host program does.
namespace Microsoft.SharePoint
{
    public class SPItemEventReceiver
    {
        public bool EventFiringEnabled { get; set; }

        public virtual void ItemAdding(SPItemEventProperties properties)
        {
        }

        public virtual void ItemAdded(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdating(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdated(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleting(SPItemEventProperties properties)
        {
        }
    }

    public class SPItemEventProperties
    {
        public SPListItem ListItem { get; set; }
        public SPItemEventDataCollection AfterProperties { get; } = new SPItemEventDataCollection();
        public bool Cancel { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>An item's new field values, by internal field name; a missing one is null.</summary>
    public class SPItemEventDataCollection : System.Collections.Hashtable
    {
    }
}
