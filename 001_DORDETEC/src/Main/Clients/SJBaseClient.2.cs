using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using agsXMPP.protocol.client;
using DORDETEC.Config;
using DORDETEC.Main.Interfaces;
using DORDETEC.Main.Enums;

namespace DORDETEC.Main.Clients
{
  // Base class for supported protocols
  public abstract class SJBaseClient : TreeViewItem, ISJIMClient
  {
    public abstract bool IsOnline { get; }

    #region Properties
    // Profile data holder
    public SJIMProfile profile { get; set; }

    // Instant Messaging profile password stored in memory
    public string RTPassword { get; set; }

    public bool IsReconnect { get; set; }
    public bool IsReset { get; set; }

    public string ShowName
    {
      get { return Header as string; }
      set
      {
        Header = value;
      }
    }

    public new Style Style
    {
      get { return base.Style; }
      set
      {
        // The template is applied before the header is set so the status icons named in it can be
        // found by InitStateIcon.
        base.Style = value;
        ApplyTemplate();
        this.ShowName = profile.profileName;
      }
    }

    // Representation of last profile status
    public MyState LastState
    {
      get { return this.profile.lastState; }
      set
      {
        // Writing the state also refreshes the icon, so the template must already be applied.
        profile.lastState = value;
        InitStateIcon();
      }
    }
    #endregion

    #region Constructors
    public SJBaseClient(SJIMProfile profile, string RTPassword)
    {
      this.profile = profile;
      this.RTPassword = RTPassword;
      IsReset = false;
    }
    #endregion
    public void InitStateIcon()
    {
      // State visualisation
      switch (this.LastState)
      {
        case MyState.S_OFFLINE: ShowStatusIcon(StatusIcon.I_OFFLINE); break;
        case MyState.S_ONLINE: ShowStatusIcon(StatusIcon.I_ONLINE); break;
        case MyState.S_AWAY: ShowStatusIcon(StatusIcon.I_AWAY); break;
        case MyState.S_NA: ShowStatusIcon(StatusIcon.I_NA); break;
        case MyState.S_DND: ShowStatusIcon(StatusIcon.I_DND); break;
      }
    }

    public static string[] StatusIconNames = { "IconStatusOffline", "IconStatusOnline", "IconStatusAway", "IconStatusNa", "IconStatusDnd" };

    /// <summary>
    /// Show status icon for the profile element
    /// </summary>
    private void ShowStatusIcon(StatusIcon show)
    {
      // Shows exactly one icon and collapses the rest; an icon missing from the template gives a
      // null Image and throws here.
      for (int i = 0; i < StatusIconNames.Count(); i++)
      {
        Image icon = GetRosterStatusIcon((StatusIcon)i);
        if (i == (int)show)
        {
          icon.Visibility = Visibility.Visible;
        }
        else
        {
          icon.Visibility = Visibility.Collapsed;
        }
      }
    }

    private Image GetRosterStatusIcon(StatusIcon name)
    {
      // The icon index is the StatusIcon value, so the enum order must match the order of
      // StatusIconNames.
      string k = StatusIconNames[(int)name];
      Image icon = Template.FindName(k, this) as Image;
      return icon;
    }

    public virtual SJXmppSession session { get; set; }

    #region Contact methods
    public RosterContact FindContact(string imId)
    {
      string u = imId.ToLower();
      RosterContact sel = null;
      // With groups shown, every top-level item is taken to be a group; with them hidden, every
      // item is taken to be a contact.
      if (App.configuration.UserProfile.showGroups)
      {
        for (int i = 0; i < Items.Count; i++)
        {
          TreeViewItem group = (TreeViewItem)Items[i];
          for (int k = 0; k < group.Items.Count; k++)
          {
            RosterContact c = group.Items[k] as RosterContact;
            // Matching ignores case; with duplicates the last match wins, and when none is found
            // the runtime contact list is searched.
            if (c.data.imId.ToLower() == u) { sel = c; }
          }
        }
      }
      else
      {
        for (int i = 0; i < Items.Count; i++)
        {
          RosterContact c = Items[i] as RosterContact;
          if (c.data.imId.ToLower() == u) { sel = c; }
        }
      }
      if (sel == null)
      {
        sel = App.ContactManager.GetRuntimeContact(imId);
      }
      return sel;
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
        for (int i = 0; i < Items.Count; i++)
        {
          RosterGroup rosterGroup = Items[i] as RosterGroup;
          for (int k = 0; k < rosterGroup.Items.Count; k++)
          {
            RosterContact contact = rosterGroup.Items[k] as RosterContact;
            // The contact takes the group name the tree now shows, so a move between groups is
            // persisted.
            contact.data.groupName = rosterGroup.ShowName;
            contact.Save();
          }
        }
      }
      else
      {
        for (int i = 0; i < Items.Count; i++)
        {
          RosterContact contact = Items[i] as RosterContact;
          contact.Save();
        }
      }
      // Transactions run once after all contacts are saved, not once per contact.
      App.ContactManager.RunContactTransactions();
    }

    public void RebuildRoster()
    {
      // Contacts are collected before clearing, so they survive the rebuild and can be re-added
      // under the current showGroups setting.
      List<RosterContact> allContacts = GetAllContacts();
      ClearRoster();
      for (int i = 0; i < allContacts.Count; i++)
      {
        RosterContact contact = allContacts[i];
        // Detaching first is needed, because WPF throws if an element that still has a parent is
        // added to another.
        contact.RemoveParent();
        AddRosterContact(contact);
      }
      RefreshRoster();
    }

    public void RefreshRoster()
    {
      if (App.configuration.UserProfile.showGroups)
      {
        for (int i = 0; i < Items.Count; i++)
        {
          RosterGroup group = Items[i] as RosterGroup;
          group.Refresh();
        }
      }
      // Sorting is by each item's SortOrder property, ascending; clearing first avoids stacking
      // duplicate sort keys.
      Items.SortDescriptions.Clear();
      Items.SortDescriptions.Add(new SortDescription("SortOrder", ListSortDirection.Ascending));
    }

    public List<RosterContact> GetAllContacts()
    {
      List<RosterContact> all = new List<RosterContact>();
      if (Items.Count == 0) return all;
      TreeViewItem first = Items[0] as TreeViewItem;
      // The layout is judged from the first item rather than the setting, so this still works
      // straight after showGroups is switched.
      if (first is RosterGroup)
      {
        for (int i = 0; i < Items.Count; i++)
        {
          RosterGroup group = Items[i] as RosterGroup;
          for (int k = 0; k < group.Items.Count; k++)
          {
            RosterContact c = group.Items[k] as RosterContact;
            all.Add(c);
          }
        }
      }
      else
      {
        for (int i = 0; i < Items.Count; i++)
        {
          RosterContact c = Items[i] as RosterContact;
          all.Add(c);
        }
      }
      return all;
    }

    private bool HasGroupName(List<string> groups, string name)
    {
      for (int i = 0; i < groups.Count; i++)
      {
        string groupName = groups[i];
        if (groupName == name)
        {
          return true;
        }
      }
      return false;
    }

    public virtual List<string> GetAllGroups()
    {
      List<string> all = new List<string>();
      List<RosterContact> contacts = GetAllContacts();
      for (int i = 0; i < contacts.Count; i++)
      {
        RosterContact contact = contacts[i];
        // Contacts with an empty group name add no group; each name is listed once, in first-seen
        // order.
        if (contact.data.groupName.Length > 0 && !HasGroupName(all, contact.data.groupName))
        {
          all.Add(contact.data.groupName);
        }
      }
      return all;
    }

    public RosterGroup FindGroup(string name)
    {
      // With groups hidden there are no group items, so null is always returned.
      if (App.configuration.UserProfile.showGroups)
      {
        for (int i = 0; i < Items.Count; i++)
        {
          RosterGroup rosterGroup = Items.GetItemAt(i) as RosterGroup;
          if (name == rosterGroup.ShowName) { return rosterGroup; }
        }
        return null;
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// The group is only assigned on a match; otherwise the ref argument is left as it was.
    /// </summary>
    public bool HasGroup(string groupName, ref RosterGroup group)
    {
      if (App.configuration.UserProfile.showGroups)
      {
        for (int i = 0; i < Items.Count; i++)
        {
          RosterGroup rosterGroup = Items.GetItemAt(i) as RosterGroup;
          string name = rosterGroup.ShowName;
          if (name == groupName)
          {
            group = rosterGroup;
            return true;
          }
        }
        return false;
      }
      else
      {
        return false;
      }
    }

    public void ClearRoster()
    {
      if (Items.Count == 0) return;
      TreeViewItem first = Items[0] as TreeViewItem;
      // Each group is emptied before the tree is cleared, so its contacts are freed for re-adding.
      if (first is RosterGroup)
      {
        for (int i = 0; i < first.Items.Count; i++)
        {
          TreeViewItem group = first.Items[i] as TreeViewItem;
          group.Items.Clear();
        }
        Items.Clear();
      }
      else
      {
        Items.Clear();
      }
    }

    public void AddRosterContact(RosterContact contact)
    {
      string u = contact.data.groupName;
      RosterGroup rosterGroup = null;
      // With groups hidden a RosterGroup is still created to set the contact's group, but it is
      // never added to the tree.
      if (!HasGroup(u, ref rosterGroup))
      {
        rosterGroup = new RosterGroup(this, u);
        if (App.configuration.UserProfile.showGroups)
        {
          Items.Add(rosterGroup);
        }
      }
      contact.InitVisualState();
      contact.group = rosterGroup;
      if (App.configuration.UserProfile.showGroups)
      {
        rosterGroup.Items.Add(contact);
      }
      else
      {
        Items.Add(contact);
      }
    }

    public void LoadRoster(string profileName)
    {
      ClearRoster();
      System.Collections.ArrayList profilecontacts = App.ContactManager.GetProfileContacts(profileName);
      // A contact that fails to load is reported and skipped; the rest still load and the roster
      // is still sorted.
      foreach (RosterContactData item in profilecontacts)
      {
        try
        {
          RosterContact contact = new RosterContact(this);
          contact.Load(item);
          AddRosterContact(contact);
        }
        catch (System.Exception e)
        {
          App.HandleError("Can't load contacts data:\n" + e.Message, e);
        }
      }
      RefreshRoster();
    }
    #endregion

    #region Methods

    // Abstract protocol specified methods, that have to be defined
    public abstract void SetRosterWindow(MainWindow mainWindow);

    public abstract void CheckState(Presence pres);

    public abstract void CloseSession();

    public abstract void SendTypingNotification(string imId);

    public abstract void SendStopTypingNotification(string imId);

    public abstract void GetUinInfo(string imId);

    public abstract string GetFullFrom();

    public abstract void GoOffline( bool saveRoster = true );

    public abstract void InitProtocol();

    public abstract void BackgroundImSessionOpen();

    public abstract void CheckReconnect();

    public abstract void AddContact(string imId, string nickname, string group);

    public abstract void UpdateContact(string imId, string nickname, string group);

    public abstract void RemoveRosterItem(string imId);

    public abstract void Subscribe(string imId);    

    public abstract void SendMessage(string screenName, string msg);

    public abstract void Unsubscribe(string imId);

    public abstract void ApproveSubscriptionRequest(string imId);

    public abstract void CreateGroup(string groupName);
  }
  #endregion Methods
}
