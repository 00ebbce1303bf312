/*
 * A contact-list tree node whose header shows the group name followed by " - online/total" counts
 * of the contacts it holds. The ShowName setter keeps the raw name in realName and rebuilds the
 * header each time it is set, so Refresh sets it again to update the counts and re-sorts the
 * children.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DORDETEC.Main.Interfaces;
using DORDETEC.Main.Enums;

namespace DORDETEC.Main
{
    public class RosterGroup: TreeViewItem
    {
        public ISJIMClient client;
        public string SortOrder
        {
            get
            {                
                // Returns the whole header text, counts included, so groups sort by that displayed
                // text.
                return this.Header as string;
            }
        }
        public string ShowName
        {
            get { return realName; }
            set 
            {
                realName = value;
                // An empty name shows the NoGroupName resource text instead.
                if (value.Length > 0)
                    this.Header = value + GetGroupCounts();               
                else
                   this.Header = DORDETEC.Resources.NoGroupName + GetGroupCounts();
             }
        }
        public string realName = "";
        
        public RosterGroup(ISJIMClient cli,string name)
        {
            // No children exist yet, so the first header ends in " - 0/0".
            ShowName = name;
            this.Style = this.FindResource("ContactsGroupStyle") as Style;
            IsExpanded = true;
            client = cli;       
            // Child items are sorted by their own SortOrder property.
            this.Items.SortDescriptions.Add(new SortDescription("SortOrder", ListSortDirection.Ascending));            
        }

        public void Refresh()
        {
            // Removing and re-adding the sort description makes the view sort the children again.
            this.Items.SortDescriptions.Clear();
            this.Items.SortDescriptions.Add(new SortDescription("SortOrder", ListSortDirection.Ascending));           
            ShowName = realName;           
        }

        private string GetGroupCounts()
        {
            int onlineCount = 0;
            int notIgnoredCount = 0;
            for (int i = 0; i < Items.Count; i++)                
            {                      
                RosterContact cont = Items[i] as RosterContact;
                if (cont != null)
                {
                    // Ignored contacts count toward neither number; for example three contacts,
                    // one ignored and one of the rest online, give " - 1/2".
                    if (!cont.data.ignore)
                    {
                        notIgnoredCount++;
                        // Contacts with isIcq set count as online in any state but Offline; other
                        // contacts only when their presence is available.
                        if (cont.isIcq)
                        {
                            if (cont.icqState != StatusCodes.Offline)
                                onlineCount++;
                        }
                        else
                        {
                            if (cont.presence == agsXMPP.protocol.client.PresenceType.available)
                                onlineCount++;
                        }
                    }
                }
            }
            return " - " + onlineCount + "/" + notIgnoredCount;
        }

        public List<RosterContact> GetAllContacts()
        {
            List<RosterContact> list = new List<RosterContact>();
            for (int i = 0; i < Items.Count; i++)
            {
                RosterContact cont = Items[i] as RosterContact;
                // Items that are not RosterContact are added as null, so the list length equals
                // Items.Count.
                list.Add(cont);
            }
            return list;
        }
    }
}
