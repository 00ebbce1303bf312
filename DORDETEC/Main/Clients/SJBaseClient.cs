/*
 * SJBaseClient is a tree node for one account profile, and its children are either RosterGroup
 * nodes holding RosterContact nodes or contacts placed directly under it, depending on
 * App.configuration.UserProfile.showGroups. Protocol work is left to abstract members for
 * subclasses, while this base keeps the status icon and the roster tree. The tree is built by
 * ClearRoster, then AddRosterContact for each contact, then RefreshRoster to refresh groups and
 * sort, and LoadRoster and RebuildRoster follow that order. Saving writes each contact and then
 * runs the ContactManager transactions once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Documents;
using DORDETEC.Config;
using DORDETEC.Main.Enums;
using DORDETEC.Main.Interfaces;
using System.Collections;
using System.Resources;

namespace DORDETEC.Main.Clients
{
    public abstract class SJBaseClient : TreeViewItem, ISJIMClient
    {
        /// <summary>
        /// The array position is used as the StatusIcon value, so entry i must be the template
        /// element name for (StatusIcon)i; ShowStatusIcon loops over this array's length.
        /// </summary>
        public static string[] StatusIconNames = new string[] { "IconStatusOffline", "IconStatusOnline", "IconStatusAway", "IconStatusNa", "IconStatusDnd" };

        public abstract bool IsOnline { get; }
        public abstract void SetRosterWindow(MainWindow mainWindow);
        public abstract void CheckState(agsXMPP.protocol.client.Presence pres);
        public abstract void CloseSession();

        public SJIMProfile profile { get; set; }
        public string RTPassword { get; set; }
        public bool IsReconnect { get; set; }
        public bool IsReset { get; set; }

        /// <summary>
        /// Maps onto the TreeViewItem Header; the getter yields null when Header holds anything
        /// other than a string.
        /// </summary>
        public string ShowName
        {
            get { return Header as string; }
            set { Header = value; }
        }

        /// <summary>
        /// Hides the base Style with new, so this setter runs only through an SJBaseClient-typed
        /// reference. It applies the template at once so the named icon elements exist, then
        /// restores the header from the profile name.
        /// </summary>
        public new Style Style
        {
            get { return base.Style; }
            set
            {
                base.Style = value;
                ApplyTemplate();
                ShowName = profile.profileName;
            }
        }

        /// <summary>
        /// The state is stored on the profile, and every set redraws the status icon.
        /// </summary>
        public MyState LastState
        {
            get { return profile.lastState; }
            set
            {
                profile.lastState = value;
                InitStateIcon();
            }
        }

        public virtual SJXmppSession session { get; set; }

        protected SJBaseClient(SJIMProfile profile, string rtPassword)
        {
            this.profile = profile;
            RTPassword = rtPassword;
            IsReset = false;
        }

        /// <summary>
        /// Maps a MyState value to its icon; a state not listed in the switch leaves the icons as
        /// they were.
        /// </summary>
        public void InitStateIcon()
        {
            switch (LastState)
            {
                case MyState.S_OFFLINE:
                    ShowStatusIcon(StatusIcon.I_OFFLINE);
                    break;
                case MyState.S_ONLINE:
                    ShowStatusIcon(StatusIcon.I_ONLINE);
                    break;
                case MyState.S_AWAY:
                    ShowStatusIcon(StatusIcon.I_AWAY);
                    break;
                case MyState.S_NA:
                    ShowStatusIcon(StatusIcon.I_NA);
                    break;
                case MyState.S_DND:
                    ShowStatusIcon(StatusIcon.I_DND);
                    break;
            }
        }

        private void ShowStatusIcon(StatusIcon show)
        {
            // Invoke runs the update on the UI thread and waits for it, so this can be called from
            // other threads. Exactly one icon ends up Visible and every other one Collapsed.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                for (var i = 0; i < StatusIconNames.Count(); i++)
                {
                    var icon = GetRosterStatusIcon((StatusIcon)i);
                    icon.Visibility = i == (int)show ? Visibility.Visible : Visibility.Collapsed;
                }
            }), DispatcherPriority.Normal);
        }

        private Image GetRosterStatusIcon(StatusIcon icon)
        {
            // Indexes the name table by the enum's integer value; the as cast yields null when the
            // found element is not an Image.
            var name = StatusIconNames[(int)icon];
            return Template.FindName(name, this) as Image;
        }
        #region Roster Functions
        /// <summary>
        /// Case-insensitive match on ImId; returns the first hit even if the same ImId sits in
        /// several groups, and falls back to the runtime contact list when none is found.
        /// </summary>
        public RosterContact FindContact(string imId)
        {
            // Both sides are lower-cased, so "Bob@Host" matches a stored "bob@host".
            var uin = imId.ToLower();
            if (App.configuration.UserProfile.showGroups)
            {
                // With grouping on, contacts sit one level down, under their groups, so the search
                // is flattened across all groups.
                var groups = Items.OfType<TreeViewItem>().ToList();
                return groups.SelectMany(group => group.Items.OfType<RosterContact>()).FirstOrDefault(contact => contact.data.imId.ToLower() == uin) ?? App.ContactManager.GetRuntimeContact(imId);
            }
            return Items.OfType<RosterContact>().ToList().FirstOrDefault(contact => contact.data.imId.ToLower() == uin) ?? App.ContactManager.GetRuntimeContact(imId);
        }

        /// <summary>
        /// Counts entries sharing the ImId, case-insensitively; with grouping on, a contact listed
        /// in three groups gives 3.
        /// </summary>
        public int GroupByJidContactCount(string imId)
        {
            var uin = imId.ToLower();
            if (App.configuration.UserProfile.showGroups)
            {
                var groups = Items.OfType<TreeViewItem>().ToList();
                return groups.SelectMany(group => group.Items.OfType<RosterContact>()).Count(contact => contact.data.imId.ToLower() == uin);
            }
            return Items.OfType<RosterContact>().Count(contact => contact.data.imId.ToLower() == uin);
            
        }

        /// <summary>
        /// ShowName and realName are compared with == against lower-cased arguments, so they match
        /// only if already stored in lower case. SingleOrDefault throws when more than one contact
        /// matches.
        /// </summary>
        public RosterContact FindContact(string profileName, string imId, string groupName)
        {
            var uin = imId.ToLower();
            if (App.configuration.UserProfile.showGroups)
            {
                var groups = Items.OfType<TreeViewItem>().ToList();
                return groups.SelectMany(group => group.Items.OfType<RosterContact>()).SingleOrDefault(contact => contact.ShowName == uin && contact.group.realName == groupName.ToLower() && contact.client.profile.profileName == profileName);
            }
            return Items.OfType<RosterContact>().ToList().SingleOrDefault(contact => contact.ShowName == uin && contact.group.realName == groupName.ToLower() && contact.client.profile.profileName == profileName);
        }

        public void SaveRosterContact(RosterContact contact)
        {
            contact.Save();
            App.ContactManager.RunContactTransactions();
        }

        public void SaveRoster()
        {
            if (App.configuration.UserProfile.showGroups)
            {
                Items.OfType<RosterGroup>().ToList().ForEach(
                    group =>
                    {
                        // The contact's stored group name is overwritten with its current parent
                        // group's name before saving, so the saved group follows the node's place
                        // in the tree.
                        if (group != null) group.Items.OfType<RosterContact>().ToList().ForEach(contact => { contact.data.groupName = group.ShowName; contact.Save(); });
                    });

            }
            else
            {
                Items.OfType<RosterContact>().ToList().ForEach(contact => contact.Save());
            }
            // Transactions are run once after all contacts are saved, not once per contact.
            App.ContactManager.RunContactTransactions();
        }

        public void RebuildRoster()
        {
            // Contacts are collected before ClearRoster empties Items. Each is detached before
            // being added again, since a WPF element that already has a logical parent cannot be
            // added to another items collection.
            var contacts = GetAllContacts();
            ClearRoster();
            contacts.ForEach(x => { x.RemoveParent(); AddRosterContact(x); });
            RefreshRoster();
        }
        /// <summary>
        /// This overload does not clear the tree; the given contacts are added to what is already
        /// there.
        /// </summary>
        public void RebuildRoster(IEnumerable<RosterContact> contacts)
        {
            contacts.ToList().ForEach(x => { x.RemoveParent(); AddRosterContact(x); });
            RefreshRoster();
        }

        public void RefreshRoster()
        {
            if (App.configuration.UserProfile.showGroups)
            {
                Items.OfType<RosterGroup>().ToList().ForEach(group => group.Refresh());
            }
            if (Items != null)
            {
                // Clearing first makes SortOrder ascending the only sort rule.
                Items.SortDescriptions.Clear();
                Items.SortDescriptions.Add(new SortDescription("SortOrder", ListSortDirection.Ascending));
            }
        }

        public List<RosterContact> GetAllContacts()
        {
            var contacts = new List<RosterContact>();
            // The layout is judged by the first child only: a RosterGroup first means contacts are
            // gathered from every group, a RosterContact first means from the top level. An empty
            // tree gives an empty list.
            if (Items.Count != 0)
            {
                TreeViewItem c = Items[0] as TreeViewItem;
                var isGroup = c is RosterGroup;

                if (isGroup)
                {
                    Items.OfType<RosterGroup>().ToList().ForEach(group => group.Items.OfType<RosterContact>().ToList().ForEach(contacts.Add));
                }
                else if (c is RosterContact)
                {
                    Items.OfType<RosterContact>().ToList().ForEach(contacts.Add);
                }
            }
            return contacts;
        }

        private bool HasGroupName(IEnumerable<string> groups, string name)
        {
            return groups.Any(x => x == name);
        }

        public virtual List<string> GetAllGroups()
        {
            // Groups named in the contacts' data come first, so they are listed even when groups
            // are hidden; groups created in the tree that hold no contact yet follow.
            return GetAllContacts().Select(x => x.data.groupName).Concat(Items.OfType<RosterGroup>().Select(x => x.realName)).Where(x => x.Length > 0).Distinct().ToList();
        }

        public RosterGroup FindGroup(String name)
        {
            RosterGroup group = null;

            // Returns null when grouping is off or the tree is empty; names must match exactly.
            if (App.configuration.UserProfile.showGroups && Items != null && Items.Count > 0)
            {
                RosterGroup[] subs = Items.OfType<RosterGroup>().ToArray();

                group = subs.FirstOrDefault(item => item.realName == name);
            }
            return group;
        }

        public IEnumerable<RosterGroup> FindGroupsByJid(string imId)
        {
            // Compares full JIDs exactly and returns an array snapshot, one entry per matching
            // contact.
            return GetAllContacts().Where(x => x.GetFullJid() == imId).Select(x => x.group).ToArray();
        }

        public int FindContactCountInGroups(string profileName, string groupName)
        {
            return GetAllContacts().Count(x => x.group.realName == groupName && x.client.profile.profileName == profileName);
        }

        public bool HasGroup(String groupName, ref RosterGroup group)
        {
            // With grouping off, this returns false and leaves the ref argument as the caller
            // passed it.
            if (App.configuration.UserProfile.showGroups)
            {
                group = Items.OfType<RosterGroup>().ToArray().FirstOrDefault(item => item.realName == groupName);
                return (group != null);
            }
            return false;
        }

        public void ClearRoster()
        {
            // Does nothing on a null or empty collection.
            if (Items != null && Items.Count != 0)
            {
                TreeViewItem group = Items[0] as TreeViewItem;
                var isGroup = group is RosterGroup;

                if (isGroup)
                {
                    group.Items.OfType<TreeViewItem>().ToList().ForEach(subitem => subitem.Items.Clear());
                }
                Items.Clear();
            }
        }

        /// <summary>
        /// A RosterGroup is always assigned to the contact, even with grouping off, so
        /// contact.group is never null afterwards; the group is put in the tree only when grouping
        /// is on.
        /// </summary>
        public void AddRosterContact(RosterContact contact)
        {
            var groupName = contact.data.groupName;
            RosterGroup group = null;

            // The delegate writes to the outer group variable, which the code below then reads.
            Action AddGroup = delegate
            {
                group = new RosterGroup(this, groupName);
                if (App.configuration.UserProfile.showGroups)
                {
                    Items.Add(group);
                }
            };

            if (!HasGroup(groupName, ref group))
            {
                AddGroup();
            }
            contact.InitVisualState();
            // With grouping off, HasGroup is false and AddGroup already ran, so every call makes a
            // new RosterGroup; two contacts with the same group name then hold different group
            // objects.
            if (group == null) AddGroup();
            contact.group = group;

            if (App.configuration.UserProfile.showGroups && group != null)
            {
                group.Items.Add(contact);
            }
            else
            {
                Items.Add(contact);
            }
        }

        public void LoadRoster(string profileName)
        {
            ClearRoster();
            var contactsData = App.ContactManager.GetProfileContacts(profileName);


            foreach (RosterContactData item in contactsData)
            {
                // Each record is loaded in its own try, so a bad record is reported through
                // HandleError and skipped while the rest still load; sorting runs once at the end.
                try
                {
                    RosterContact contact = new RosterContact(this);
                    contact.Load(item);
                    AddRosterContact(contact);
                }
                catch (Exception ex)
                {
                    App.HandleError("Can't load contacts data:\n" + ex.Message, ex);
                }
            }
            RefreshRoster();
        }

        #endregion Roster Functions
        public abstract void InitProtocol();
        public abstract void BackgroundImSessionOpen();
        public abstract void CheckReconnect();
        #region SjClient Functions

        public abstract void AddContact(string imId, string nickname, string group);
        public abstract void UpdateContact(string imId, string nickname, string group);
        public abstract void RemoveRosterItem(string imId);
        public abstract void RemoveRosterItem(string imId, string profileName, string groupName, bool removeYourself);
        public abstract void Subscribe(string imId);
        public abstract void SendMessage(string screenName, string msg);
        public abstract void Unsubscribe(string imId);
        public abstract void ApproveSubscriptionRequest(string imId);
        public abstract void CreateGroup(string groupName);
        public abstract void SendTypingNotification(string imId);

        public abstract void SendStopTypingNotification(string imId);

        public abstract void GetUinInfo(string imId);

        public abstract string GetFullFrom();

        public abstract void GoOffline(bool saveRoster = true);
        #endregion SjClient Functions
    }
}
