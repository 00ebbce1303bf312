/*
 * Connects one ICQ account to an OSCAR server through an OscarLib Session and mirrors the
 * server-side contact list (SSI groups and buddies) into the roster tree of the base client.
 * Session events arrive on library threads. Most handlers queue a task that calls
 * Dispatcher.Invoke, so roster and window changes run on the WPF UI thread. Two maps are shared
 * across the handlers: _groupsMap gives server group IDs their display names, and _statusMap
 * caches the last known status per screen name so contacts built later pick it up. The constructor
 * runs Init to create and wire the session, and Login starts it. OnLoginCompleted then sets the
 * status and requests offline messages, group and buddy items fill the maps and roster as they
 * arrive, and OnContactListFinished activates the buddy list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using csammisrun.OscarLib;
using DORDETEC.Config;
using DORDETEC.Helper;
using DORDETEC.Main.Enums;
using DORDETEC.Main.Interfaces;
using DORDETEC.Windows;

namespace DORDETEC.Main.Clients
{
    /// <summary>
    /// ICQ account client. Init is called from the constructor with _wasInited still false, so
    /// OscarSession is set before any other member can use it.
    /// </summary>
    public class SJOscarClient : SJBaseClient
    {
        internal class ContactListGroup
        {
            public SSIGroup Group;
            public SSIBuddy[] Buddies;
        }

        /// <summary>
        /// Server-side name of the group that holds contacts with no group. OnGroupItemReceived
        /// stores this name as an empty string in _groupsMap, so the rest of the class sees the
        /// empty name, while server lookups in AddContact and UpdateContact still search by this
        /// constant.
        /// </summary>
        private const string EmptyGroupName = "$#Empty#$";
        /// <summary>
        /// Maps each server group ID to its display name, with an empty string for the placeholder
        /// group. It is filled by OnGroupItemReceived and by the add and update paths when they
        /// create groups. Several lookups use Single on a name, which needs exactly one matching
        /// entry. The add paths create the placeholder group only when no entry holds the empty
        /// name yet.
        /// </summary>
        private readonly Dictionary<int, string> _groupsMap = new Dictionary<int, string>();
        /// <summary>
        /// Last status per screen name, written by UpdateUserStatus. AddIntoGroupObject reads it
        /// every time a RosterContact is built, so a contact that is removed and re-added keeps its
        /// status.
        /// </summary>
        private readonly ConcurrentDictionary<string,StatusCodes> _statusMap = new ConcurrentDictionary<string, StatusCodes>();
         
        /// <summary>
        /// These four manager references are captured from the session in OnLoginCompleted and stay
        /// unset until the first successful login.
        /// </summary>
        private StatusManager _statusManager;
        private IcqManager _icqManager;
        private MessageManager _msgManager;
        private SSIManager _ssiManager;

        /// <summary>
        /// Makes Init create the Session and attach handlers only once. OnLoginFailed clears it
        /// after a new password is entered, so that Init builds a fresh Session with that password.
        /// </summary>
        private bool _wasInited;
        /// <summary>
        /// Set through SetRosterWindow. GoOffline and OnLoginFailed dereference it, so it must be
        /// set before either of them runs.
        /// </summary>
        private MainWindow _mainWindow;

        #region Props

        public Session OscarSession { get; set; }
        #endregion Props

        #region ctr

        /// <summary>
        /// IsReconnect starts false, so the first InitProtocol uses the session that Init has just
        /// created instead of calling Init again.
        /// </summary>
        public SJOscarClient(SJIMProfile profile, string password)
            : base(profile, password)
        {
            Style = FindResourceHelper.FindStyle("AccountList");
            IsExpanded = true;
            InitStateIcon();
            Init();
            IsReconnect = false;
        }

        #endregion ctr

        #region overrides

        public override bool IsOnline
        {
            get { return OscarSession.LoggedIn; }
        }

        /// <summary>
        /// After GoOffline has logged off, IsReconnect is true and Init runs. With _wasInited still
        /// true, Init does nothing, so the existing Session is reused. Only a failed login that
        /// clears the flag makes Init build a new one.
        /// </summary>
        public override void InitProtocol()
        {
            if (IsReconnect)
            {
                Init();
            }
            Login();
        }

        /// <summary>
        /// When the session is not logged in, the message is dropped without any error.
        /// </summary>
        public override void SendMessage(string screenName, string msg)
        {
            if (OscarSession.LoggedIn)
            {
                OscarSession.Messages.SendMessage(screenName, msg);
            }
        }

        /// <summary>
        /// Logoff happens only when logged in, and it marks the next InitProtocol as a reconnect.
        /// With saveRoster set, the roster is saved and reloaded for this profile. The main window
        /// then shows either the all-disconnected state or the normal roster state, depending on
        /// whether every account is offline.
        /// </summary>
        public override void GoOffline(bool saveRoster = true)
        {
            if (OscarSession != null)
            {
                if (OscarSession.LoggedIn)
                {
                    OscarSession.Logoff();
                    IsReconnect = true;
                }

                if (saveRoster)
                {
                    SaveRoster();
                    LoadRoster(profile.profileName);

                    if(_mainWindow.IsAllOffline())
                    {
                       _mainWindow.SetAllDisconnectedRosterState();
                    }
                    else
                    {
                        _mainWindow.InitRosterState();
                    }
                }
            }
        }

        public override void CheckReconnect()
        {

        }

        public override void SetRosterWindow(MainWindow mainWindow)
        {
            _mainWindow = mainWindow;
        }
        /// <summary>
        /// The reply comes back through the FullUserInfoReceived event, which
        /// OnFullUserInfoReceived handles.
        /// </summary>
        public override void GetUinInfo(string imId)
        {
            if (OscarSession.LoggedIn)
            {
                OscarSession.ICQ.RequestFullUserInfo(imId);
            }
        }

        /// <summary>
        /// The session state is matched against the wanted LastState. Logged in but wanted offline
        /// leads to GoOffline. Logged out but wanted online leads to a login. Logged out and wanted
        /// offline still runs GoOffline, so the roster is saved. Logged in and wanted online falls
        /// through. SendStatus runs in every case. For example, with LastState S_AWAY and no login,
        /// InitProtocol starts the logon, and the presence then sets ICQStatus to Away.
        /// </summary>
        public override void CheckState(Presence pres)
        {
            if (OscarSession.LoggedIn && LastState == MyState.S_OFFLINE)
            {
                GoOffline();
            }
            else if (!OscarSession.LoggedIn && LastState != MyState.S_OFFLINE)
            {
                InitProtocol();
            }
            else if (LastState == MyState.S_OFFLINE)
            {
                GoOffline();
            }

            SendStatus(pres);
        }

        public override void BackgroundImSessionOpen()
        {
            Login();
        }

        /// <summary>
        /// Unlike GoOffline, this logs off without setting IsReconnect and without saving the
        /// roster or changing the window state.
        /// </summary>
        public override void CloseSession()
        {
            if (OscarSession != null)
            {
                if (OscarSession.LoggedIn)
                {
                    OscarSession.Logoff();
                }
            }
        }

        /// <summary>
        /// Returns a copy of the group names in _groupsMap. The placeholder group appears as an
        /// empty string.
        /// </summary>
        public override List<string> GetAllGroups()
        {
            var list = new List<string>();
            if (_groupsMap.Count > 0)
            {
                list.AddRange(_groupsMap.Values);
            }
            return list;
        }

        /// <summary>
        /// Adds a contact by UIN only. If the named group is not on the server, the contact goes to
        /// the placeholder group instead of a new named group.
        /// </summary>
        public override void AddContact(string imId, string nickname, string group = null)
        {
            // The work is queued to the thread pool, and that thread blocks on Dispatcher.Invoke.
            // The SSI and roster changes therefore run on the UI thread, and the caller returns at
            // once.
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    ushort groupId = 0;
                    var csg = OscarSession.SSI.GetGroupByName(group);
                    if (csg != null)
                    {
                        groupId = csg.ID;
                    }
                    else if (!_groupsMap.ContainsValue(string.Empty))
                    {
                        var newGroup = OscarSession.SSI.AddGroup(EmptyGroupName);
                        groupId = newGroup.ID;
                        _groupsMap.Add(groupId, string.Empty);
                    }
                    else
                    {
                        // Single picks the one entry with an empty name and would throw if there
                        // were more than one.
                        var map = _groupsMap.Single(x => String.IsNullOrEmpty(x.Value));
                        groupId = (ushort)map.Key;
                    }
                    SSIBuddy newBuddy = null;
                    // A buddy is added to the server list, with an authorization request, only
                    // when no roster contact has this UIN. Otherwise newBuddy stays null.
                    if (FindContact(imId) == null)
                    {
                        newBuddy = OscarSession.SSI.AddBuddy(imId, groupId, nickname, string.Empty, string.Empty, string.Empty, string.Empty, true, string.Empty);
                        OscarSession.SendAuthorizationRequest(imId, string.Empty);
                    }

                    // With newBuddy null, AddOrUpdateContact does nothing, so an existing contact
                    // is kept unchanged and only its chat tab is refreshed.
                    AddOrUpdateContact(newBuddy, false);
                    var contact = FindContact(imId);
                    var chat = App.Instance().GetChatWindow(this);
                    // FindContactTab gives null when no chat tab is open for the contact, and the
                    // refresh is then skipped.
                    var tab = chat.FindContactTab(contact);
                    if (tab != null)
                    {
                        tab.InitVisualState();
                    }
                })));
        }

        /// <summary>
        /// Variant keyed by profile, UIN and group name, so the same UIN can be placed in several
        /// groups. A group name not yet on the server is created and recorded in _groupsMap. The
        /// contact's realBuddy flag is passed on to the rebuilt roster entry.
        /// </summary>
        public void AddContact(string profileName, string imId, string nickname, string group = null, bool realBuddy = false)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    ushort groupId = 0;
                    var csg = OscarSession.SSI.GetGroupByName(group);
                    if (csg != null)
                    {
                        groupId = csg.ID;
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(group))
                        {
                            var newGroup = OscarSession.SSI.AddGroup(group);
                            groupId = newGroup.ID;
                            _groupsMap.Add(groupId, group);
                        }
                        else if (!_groupsMap.ContainsValue(string.Empty))
                        {
                            var newGroup = OscarSession.SSI.AddGroup(EmptyGroupName);
                            groupId = newGroup.ID;
                            _groupsMap.Add(groupId, string.Empty);
                        }
                        else
                        {
                            var map = _groupsMap.Single(x => String.IsNullOrEmpty(x.Value));
                            groupId = (ushort)map.Key;
                        }
                    }
                    // A null group is normalized to the empty name that _groupsMap uses for the
                    // placeholder group.
                    var groupName = string.IsNullOrEmpty(group) ? string.Empty : group;

                    // groupId is still 0 only when the group found or created has ID 0. The ID is
                    // then looked up by name in _groupsMap, and Single needs exactly one entry
                    // with that name.
                    if (groupId == 0)
                    {
                        var existGroup = _groupsMap.Single(x => x.Value == groupName);
                        groupId = (ushort)existGroup.Key;
                    }

                    SSIBuddy newBuddy = null;
                    // The existence check uses profile and group as well as UIN, so a UIN already
                    // in another group is added again under this group.
                    if (FindContact(profileName, imId, groupName) == null)
                    {
                        newBuddy = OscarSession.SSI.AddBuddy(imId, groupId, nickname, string.Empty, string.Empty, string.Empty, string.Empty, true, string.Empty);
                        OscarSession.SendAuthorizationRequest(imId, string.Empty);
                    }

                    AddOrUpdateContact(newBuddy, profileName, groupName, realBuddy);
                    var contact = FindContact(profileName, imId, groupName);
                    var chat = App.Instance().GetChatWindow(this);
                    var tab = chat.FindContactTab(contact);
                    if (tab != null)
                    {
                        tab.InitVisualState();
                    }
                })));
        }

        /// <summary>
        /// A response is sent only when logged in and when the buddy is in the server list and
        /// still awaiting authorization. A NotLoggedInException from the send is ignored, so the
        /// request then stays unanswered.
        /// </summary>
        public override void ApproveSubscriptionRequest(string imId)
        {
            if (OscarSession.LoggedIn)
            {
                var buddy = OscarSession.SSI.GetBuddyByName(imId);
                if (buddy != null)
                {
                    if (buddy.AwaitingAuthorization)
                    {
                        try
                        {
                            OscarSession.SendAuthorizationResponse(imId, true, String.Empty);
                        }
                        catch (NotLoggedInException)
                        {

                        }
                    }
                }
            }
        }

        public override void Subscribe(string imId)
        {
            if (OscarSession.LoggedIn)
            {
                OscarSession.SendAuthorizationRequest(imId, string.Empty);
            }
        }

        /// <summary>
        /// The local contact is deleted and detached from the roster even when the server list has
        /// no buddy with this UIN.
        /// </summary>
        public override void RemoveRosterItem(string imId)
        {
            var buddy = OscarSession.SSI.GetBuddyByName(imId);
            if (buddy != null)
            {
                // Removing the buddy from the server list is always followed here by
                // RemoveYourself for the same UIN.
                OscarSession.SSI.RemoveBuddy(buddy);
                OscarSession.SSI.RemoveYourself(imId);
            }
            var contact = FindContact(imId);
            if (contact != null)
            {
                contact.Delete();
                RemoveContact(contact);
            }
        }

        /// <summary>
        /// When no group has this name, SingleOrDefault returns the default pair, so the buddy is
        /// searched under group ID 0. RemoveYourself runs only when it is requested.
        /// </summary>
        public override void RemoveRosterItem(string imId, string profileName, string groupName, bool removeYourself = false)
        {
            var map = _groupsMap.SingleOrDefault(x=> x.Value == groupName);
            var buddy = OscarSession.SSI.GetBuddyByNameGroupId(imId, map.Key);
            if (buddy != null)
            {
                OscarSession.SSI.RemoveBuddy(buddy);
                if (removeYourself)
                {
                    OscarSession.SSI.RemoveYourself(imId);
                }
            }
            // The local contact is found by profile, UIN and group, so entries of the same UIN in
            // other groups stay.
            var contact = FindContact(profileName, imId, groupName);
            if (contact != null)
            {

                contact.Delete();
                RemoveContact(contact);
            }
        }

        public override void Unsubscribe(string imId)
        {

        }

        public override void SendTypingNotification(string imId)
        {
            if (OscarSession.LoggedIn)
            {
                OscarSession.Messages.SendTypingNotification(imId, TypingNotification.Typing);
            }
        }

        public override void SendStopTypingNotification(string imId)
        {
            if (OscarSession.LoggedIn)
            {
                OscarSession.Messages.SendTypingNotification(imId, TypingNotification.NotTyping);
            }
        }

        /// <summary>
        /// Creating a group does nothing while offline. After the server call, the group is passed
        /// to OnGroupItemReceived, so its ID is in _groupsMap before any contact is added to it.
        /// </summary>
        public override void CreateGroup(string groupName)
        {
            if (OscarSession.LoggedIn)
            {
                OscarSession.AddGroup(groupName);
                // The server group is known to the client as the ones received at login are
                OnGroupItemReceived(OscarSession, OscarSession.SSI.GetGroupByName(groupName));
                RosterGroup profileGroup = null;
                // A roster group is created only if none exists by that name, and it is shown only
                // when groups are displayed.
                if (!HasGroup(groupName, ref profileGroup))
                {
                    profileGroup = new RosterGroup(this, groupName);
                    if (App.configuration.UserProfile.showGroups)
                    {
                        Items.Add(profileGroup);
                    }
                }
            }
        }

        #endregion overrides

        /// <summary>
        /// Builds the Session from the profile UIN and RTPassword and attaches every handler. It
        /// runs only while _wasInited is false, so handlers are not attached twice to one Session.
        /// StatusUpdate gets two handlers, OnStatusUpdate and OnLocalStatusUpdate.
        /// </summary>
        private void Init()
        {
            if (!_wasInited)
            {
                OscarSession = new Session(profile.imId, RTPassword)
                    {ClientCapabilities = Capabilities.UseIcqServerRelay | Capabilities.UseIcq2001};
                // Client identification sent with the logon.
                OscarSession.ClientIdentification.ClientName = "SJ";
                OscarSession.ClientIdentification.ClientId = 336;
                OscarSession.LoginCompleted += OnLoginCompleted;
                OscarSession.LoginFailed += OnLoginFailed;
                OscarSession.ErrorMessage += OnErrorMessage;
                OscarSession.WarningMessage += OnWarningMessage;
                OscarSession.StatusUpdate += OnStatusUpdate;

                OscarSession.Messages.MessageReceived += OnMessageReceived;
                OscarSession.Messages.OfflineMessagesReceived += OnOfflineMessagesReceived;
                OscarSession.Messages.MessageDeliveryUpdate += OnMessageDeliveryUpdate;
                OscarSession.ContactListFinished += OnContactListFinished;
                OscarSession.ICQ.FullUserInfoReceived += OnFullUserInfoReceived;
                OscarSession.Statuses.UserInfoReceived += OnStatusUserInfoReceived;
                OscarSession.Statuses.UserStatusReceived += OnUserStatusReceived;
                OscarSession.Statuses.UserOffline += OnUserOffline;
                OscarSession.StatusUpdate += OnLocalStatusUpdate;

                OscarSession.MasterGroupItemReceived += OnMasterGroupItemReceived;
                OscarSession.GroupItemReceived += OnGroupItemReceived;
                OscarSession.BuddyItemReceived += OnBuddyItemReceived;
                OscarSession.Messages.TypingNotification += MessagesTypingNotification;
                OscarSession.AuthorizationRequestReceived += OscarSessionAuthorizationRequestReceived;
                OscarSession.AuthorizationResponseReceived += OscarSessionAuthorizationResponseReceived;
                OscarSession.FutureAuthorizationReceived += OscarSessionFutureAuthorizationReceived;
                OscarSession.BuddyItemRemoved += OscarSessionBuddyItemRemoved;
                _wasInited = true;
            }
        }

        void OscarSessionFutureAuthorizationReceived(Session sess, string screenname, string reason)
        {
            
        }

        void OscarSessionBuddyItemRemoved(Session sess, SSIBuddy buddy)
        {
            
        }

        void OscarSessionAuthorizationResponseReceived(Session sess, string screenname, bool authorizationGranted, string reason)
        {
            
        }

        /// <summary>
        /// Asks the user on the UI thread whether to accept the request. On yes, authorization is
        /// granted, and if the UIN is not yet in the roster the add-contact window opens prefilled
        /// with it. On no, the request is rejected.
        /// </summary>
        private void OscarSessionAuthorizationRequestReceived(Session sess, string screenname, string reason)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    var answer = MBox.Confirm(DORDETEC.Resources.CommonConfirm, String.Format(DORDETEC.Resources.SubscriptionRequestConfirm, screenname), DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);
                    // Confirm returns a nullable bool. A dialog closed without a choice gives
                    // null, which is handled like No.
                    if (answer.GetValueOrDefault() && (answer.HasValue))
                    {
                        try
                        {
                            OscarSession.SendAuthorizationResponse(screenname, true, "Authorization granted");
                        }
                        catch (NotLoggedInException)
                        {

                        }
                        var check = FindContact(screenname);
                        if (check == null)
                        {
                            var addIcqContact = new AddIcqContact(this);
                            addIcqContact.SetUinText(screenname);
                            addIcqContact.Show();
                        }
                    }
                    else
                    {
                        try
                        {
                            OscarSession.SendAuthorizationResponse(screenname, false, "Authorization rejected");
                        }
                        catch (NotLoggedInException)
                        {

                        }
                    }
                })));
        }

        /// <summary>
        /// Typing events from screen names that are not in the roster are ignored. Typing turns the
        /// indicator on and any other notification turns it off.
        /// </summary>
        void MessagesTypingNotification(object sender, TypingNotificationEventArgs e)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    var chat = App.Instance().GetChatWindow(profile.profileName);
                    var contact =FindContact(e.ScreenName);
                    if (contact != null)
                    {
                        var typing = e.Notification == TypingNotification.Typing;
                        chat.NotifyIcqTyping(contact, typing);
                    }
                })));
        }

        private void OscarSessionLoginStatusUpdate(Session sess, string message, double percentdone)
        {
            System.Console.WriteLine(message);
        }

        /// <summary>
        /// Maps the presence Show value to an ICQ status, but only for available presences. Other
        /// presence types, and Show values that are not listed, leave the current status as it is.
        /// For example, Show xa gives ICQStatus.NA.
        /// </summary>
        private void SendStatus(Presence pres)
        {
            var show = pres.Show;
            if (pres.Type == PresenceType.available)
            {
                switch (show)
                {
                    case ShowType.NONE:
                        OscarSession.Statuses.ICQStatus = ICQStatus.Online;
                        break;
                    case ShowType.away:
                        OscarSession.Statuses.ICQStatus = ICQStatus.Away;
                        break;
                    case ShowType.xa:
                        OscarSession.Statuses.ICQStatus = ICQStatus.NA;
                        break;
                    case ShowType.dnd:
                        OscarSession.Statuses.ICQStatus = ICQStatus.DND;
                        break;
                }
            }

        }

        /// <summary>
        /// The port is stored as a string in the profile, and Convert.ToInt32 throws if it is not
        /// numeric. When already logged in, nothing happens.
        /// </summary>
        private void Login()
        {
            if (!OscarSession.LoggedIn)
            {
                OscarSession.Logon(profile.host, Convert.ToInt32(profile.port), false);
            }
        }

        /// <summary>
        /// A null buddy leaves the roster unchanged. A new UIN in this profile and group is simply
        /// added. A known one is removed and built again from the buddy, then given the old state,
        /// presence and data, the realBuddy flag, and the group name from _groupsMap by GroupID. If
        /// that ID is not in the map, the name is null. The contact is then saved. Errors go to
        /// App.HandleError, so a failure does not escape the dispatcher callback.
        /// </summary>
        private void AddOrUpdateContact(SSIBuddy buddy, string profileName, string group, bool realBuddy = false)
        {
            try
            {
                if (buddy != null)
                {
                    var old = FindContact(profileName, buddy.Name, group);
                    if (old == null)
                    {
                        AddContact(buddy);
                    }
                    else
                    {
                        RemoveContact(old);
                        AddContact(buddy);
                        // The new entry is looked up by profile and group, as the removed one was.
                        var newContact = FindContact(profileName, buddy.Name, group);
                        newContact.state = old.state;
                        newContact.presence = old.presence;
                        newContact.data = old.data;
                        newContact.IsReal = realBuddy;
                        newContact.InitVisualState();
                        string groupName;
                        _groupsMap.TryGetValue(buddy.GroupID, out groupName);
                        newContact.data.groupName = groupName;
                        ExecuteWrapperHelper.Execute(newContact.Save);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// Same rebuild as the overload above, but the old and new entries are found by UIN alone,
        /// without profile or group.
        /// </summary>
        private void AddOrUpdateContact(SSIBuddy buddy, bool realBuddy = false)
        {
            try
            {
                if (buddy != null)
                {
                    var old = FindContact(buddy.Name);
                    if (old == null)
                    {
                        AddContact(buddy);
                    }
                    else
                    {
                        RemoveContact(old);
                        AddContact(buddy);
                        // The rebuilt entry is found again by UIN so the old entry's values can be
                        // carried over to it.
                        var newContact = FindContact(buddy.Name);
                        newContact.state = old.state;
                        newContact.presence = old.presence;
                        newContact.data = old.data;
                        newContact.IsReal = realBuddy;
                        newContact.InitVisualState();
                        string groupName;
                        _groupsMap.TryGetValue(buddy.GroupID, out groupName);
                        newContact.data.groupName = groupName;
                        ExecuteWrapperHelper.Execute(newContact.Save);
                    }
                }
            }
            catch (Exception ex)
            {
                App.HandleError(ex);
            }
        }

        /// <summary>
        /// A GroupID of 0, or one missing from _groupsMap, gives the empty group name. For example,
        /// GroupID 7 with no map entry makes TryGetValue return null, and the contact goes to the
        /// empty-named group.
        /// </summary>
        private void AddContact(SSIBuddy item)
        {
            var groupName = string.Empty;
            if (item.GroupID != 0)
            {
                _groupsMap.TryGetValue(item.GroupID, out groupName);
            }
            AddIntoGroup(!string.IsNullOrEmpty(groupName) ? groupName : string.Empty, item);
        }

        /// <summary>
        /// With groups shown, the contact is removed from its group, and a group left empty is
        /// removed from the roster. Otherwise the contact is removed from the flat top-level list.
        /// </summary>
        private void RemoveContact(RosterContact contact)
        {
            if (contact != null)
            {
                if (App.configuration.UserProfile.showGroups && contact.group != null)
                {
                    contact.group.Items.Remove(contact);
                    if (contact.group.Items.Count == 0)
                    {
                        Items.Remove(contact.group);
                    }
                }
                else
                {
                    Items.Remove(contact);
                }
            }
        }

        /// <summary>
        /// The group is found or created here. A new group is added to the roster only when groups
        /// are shown, but the contact keeps a reference to it either way.
        /// </summary>
        private void AddIntoGroup(string groupName, SSIBuddy item)
        {
            RosterGroup group = null;
            if (!HasGroup(groupName, ref group))
            {
                group = new RosterGroup(this, groupName);
                if (App.configuration.UserProfile.showGroups)
                {
                    Items.Add(group);
                }
            }
            AddIntoGroupObject(ref group, item);
        }

        /// <summary>
        /// Builds the RosterContact for one buddy and places it according to the showGroups
        /// setting. A contact that already has a stored row is not saved here.
        /// </summary>
        private void AddIntoGroupObject(ref RosterGroup group, SSIBuddy item)
        {
            var contact = new RosterContact(this, item.DisplayName, item.Name, "SJ");
            StatusCodes status;
            // The cached status from _statusMap is applied, so a contact built after a status
            // event shows that status. Without a cached entry, the contact keeps its default
            // icqState.
            if (_statusMap.ContainsKey(item.Name))
            {
                _statusMap.TryGetValue(item.Name, out status);
                contact.icqState = status;
            }
            // A buddy that is not awaiting authorization is marked as subscribed both ways.
            // Otherwise the default subscription stays.
            if (!item.AwaitingAuthorization)
            {
                contact.data.subscr = SubscriptionType.both;
            }
            contact.isIcq = true;
            contact.InitVisualState();
            contact.data.profileName = profile.profileName;
            contact.group = group;
            if (App.configuration.UserProfile.showGroups)
            {
                if (group != null)
                {
                    // Contacts are de-duplicated by UIN. A second entry for a UIN already in the
                    // group is not added, although it is still saved below.
                    if (group.Items.OfType<RosterContact>().ToArray().All(x => x.data.imId != contact.data.imId))
                    {
                        group.Items.Add(contact);
                    }
                }
                else
                {
                    // When no group object was found, the contact goes into the empty-named group.
                    // If that group already holds a contact with the same UIN, a second
                    // empty-named group is created to hold it.
                    group = FindGroup(string.Empty);
                    if (group != null)
                    {
                        if (group.Items.OfType<RosterContact>().ToArray().All(x => x.data.imId != contact.data.imId))
                        {
                            group.Items.Add(contact);
                        }
                        else
                        {
                            group = new RosterGroup(this, string.Empty);
                            Items.Add(group);
                            group.Items.Add(contact);
                        }
                    }
                    else
                    {
                        group = new RosterGroup(this, string.Empty);
                        Items.Add(group);
                        group.Items.Add(contact);
                    }
                }
            }
            else
            {
                // With groups hidden, contacts sit directly in Items and are de-duplicated by UIN.
                if (Items.OfType<RosterContact>().ToArray().All(x => x.data.imId != contact.data.imId))
                {
                    Items.Add(contact);
                }
            }

            // Only a new contact is saved here: AddOrUpdateContact saves a stored one with its data.
            if (App.ContactManager.GetContactRowId(contact.data.imId, contact.data.profileName) == null)
                ExecuteWrapperHelper.Execute(contact.Save);
        }


        /// <summary>
        /// Unknown senders are added from the server list, unless strangers are ignored, in which
        /// case the message is dropped. If the sender is not in the server list either, the buddy
        /// is null, no contact is made, and the message is dropped. Messages from ignored contacts
        /// are also dropped. A delivered message is shown in the chat and the XML console, and the
        /// sender's icqState is set to Online.
        /// </summary>
        private void OnMessageReceived(Object sender, MessageReceivedEventArgs e)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    LogWindow.Log("ICQ message recieved from " + e.Message.ScreenName + ": " + e.Message.Message);
                    var chatTab = App.Instance().GetChatWindow(profile.profileName);
                    var contact = FindContact(e.Message.ScreenName);
                    if (contact == null)
                    {
                        if (!App.configuration.UserProfile.ignoreStrangers)
                        {
                            // A new SSIManager is created over the current session to look up the
                            // buddy by screen name.
                            var ssiManager = new SSIManager(OscarSession);
                            var buddy = ssiManager.GetBuddyByName(e.Message.ScreenName);
                            AddOrUpdateContact(buddy, false);
                            RefreshRoster();
                            contact = FindContact(e.Message.ScreenName);
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (contact.data.ignore)
                        {
                            return;
                        }
                    }

                    if (contact != null)
                    {
                        chatTab.ReceiveIcqMessage(contact, e.Message.Message);
                        App.Instance().roster.xmlConsole.AddIncomingText(contact.ShowName, e.Message.Message);
                        contact.icqState = StatusCodes.Online;
                    }
                })));
        }

        /// <summary>
        /// Each stored message goes through roster.Dispatch on its own and follows the same
        /// stranger and ignore rules as live messages. Unlike live messages, these are not echoed
        /// to the XML console and do not change the contact's status.
        /// </summary>
        void OnOfflineMessagesReceived(object sender, OfflineMessagesReceivedEventArgs e)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    foreach (OfflineIM receivedMessage in e.ReceivedMessages)
                    {
                        App.Instance().roster.Dispatch(() =>
                       {
                           var chatTab = App.Instance().GetChatWindow(profile.profileName);
                           var contact = FindContact(receivedMessage.ScreenName);
                           if (contact == null)
                           {
                               if (!App.configuration.UserProfile.ignoreStrangers)
                               {
                                   var ssiManager = new SSIManager(OscarSession);
                                   var buddy = ssiManager.GetBuddyByName(receivedMessage.ScreenName);
                                   AddOrUpdateContact(buddy, false);
                                   RefreshRoster();
                                   contact = FindContact(receivedMessage.ScreenName);
                               }
                               else
                               {
                                   return;
                               }
                           }
                           else
                           {
                               if (contact.data.ignore)
                               {
                                   return;
                               }
                           }

                           if (contact != null)
                           {
                               chatTab.ReceiveIcqMessage(contact, receivedMessage.Message);
                           }
                       }, true);
                    }
                })));
        }

        void OnMessageDeliveryUpdate(object sender, MessageStatusEventArgs e)
        {
            
        }

        /// <summary>
        /// Only the screen name and the nickname from the reply are shown.
        /// </summary>
        public void OnFullUserInfoReceived(object sender, FullUserInfo ui)
        {
            LogWindow.Log("Test#2");
            LogWindow.Log("FullUserInfo received");
            // Shown read-only in the contact-info window, as the XMPP path shows a vCard
            App.Instance().roster.Dispatch(() => new ContactInfoEdit(new agsXMPP.protocol.iq.vcard.Vcard { JabberId = new agsXMPP.Jid(ui.ScreenName), Nickname = ui.Nickname }) { Editable = false }.Show());
        }

        private void OnLocalStatusUpdate(Session sess, string message)
        {
            
        }

        private void OnStatusUserInfoReceived(object sender, UserInfoResponse info)
        {

        }

        /// <summary>
        /// The status is cached before the contact is rebuilt, so AddIntoGroupObject reads the new
        /// value from _statusMap. The roster is refreshed even when the screen name is not a
        /// contact.
        /// </summary>
        private void OnUserStatusReceived(object sender, UserInfo userinfo)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    var contact = FindContact(userinfo.ScreenName);
                    UpdateUserStatus(userinfo);
                    if (contact != null)
                    {
                        var buddy = OscarSession.SSI.GetBuddyByName(userinfo.ScreenName);
                        AddOrUpdateContact(buddy, false);
                        contact.InitVisualState();
                        MainWindow.UpdateUserChatTab(userinfo.AvailableMessage, contact);
                    }
                    RefreshRoster();
                })));
        }

        /// <summary>
        /// An OnlineTime of UInt32.MaxValue is treated as Offline before the status value is
        /// checked. Listed values map as written, and any unlisted value gives Online. For example,
        /// 0x0013 gives NotAvailable, and 0x0040 falls to the default and gives Online.
        /// </summary>
        private StatusCodes MarshalStatus(UserInfo info)
        {
            if (info.OnlineTime == UInt32.MaxValue)
            {
                return StatusCodes.Offline;
            }
            switch ((ushort)info.ICQUserStatus)
            {
                case 0x0020:
                    return StatusCodes.Online;
                case 0x0100:
                    return StatusCodes.Invisible;
                case 0x0001:
                    return StatusCodes.SeemsAway;
                case 0x0004:
                    return StatusCodes.NotAvailable;
                case 0x0005:
                    return StatusCodes.NotAvailable;
                case 0x0002:
                    return StatusCodes.NotAvailable;
                case 0x0013:
                    return StatusCodes.NotAvailable;
                case 0x0010:
                    return StatusCodes.NotAvailable;
                case 0x0011:
                    return StatusCodes.NotAvailable;
                default:
                    return StatusCodes.Online;
            }
        }

        /// <summary>
        /// Maps a local status to the ICQ status sent to the server. Phantom and Invisible both
        /// become Invisible. Offline and every other code not listed become Online.
        /// </summary>
        private ICQStatus MarshalStatus(StatusCodes status)
        {
            switch (status)
            {
                case StatusCodes.SeemsAway:
                    return ICQStatus.Away;
                case StatusCodes.Phantom:
                    return ICQStatus.Invisible;
                case StatusCodes.Invisible:
                    return ICQStatus.Invisible;
                case StatusCodes.NotAvailable:
                    return ICQStatus.NA;
                default:
                    return ICQStatus.Online;
            }
        }



        /// <summary>
        /// Resets the contact's state, shows it as offline and clears its chat-tab status text.
        /// _statusMap is not changed here, so a contact rebuilt later takes the last status cached
        /// by UpdateUserStatus.
        /// </summary>
        private void OnUserOffline(object sender, UserInfo userinfo)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    var contact = FindContact(userinfo.ScreenName);
                    if (contact != null)
                    {
                        contact.state = StateTypes.NONE;
                        contact.icqState = StatusCodes.Offline;
                        contact.InitVisualState();
                        MainWindow.UpdateUserChatTab(null, contact);
                    }

                    RefreshRoster();
                })));
        }

        /// <summary>
        /// Inserts or overwrites the cached status for this screen name, using the status worked
        /// out by MarshalStatus.
        /// </summary>
        private void UpdateUserStatus(UserInfo ui)
        {
            var status = MarshalStatus(ui);
            if (_statusMap.ContainsKey(ui.ScreenName))
            {
                _statusMap[ui.ScreenName] = status;
            }
            else
            {
                _statusMap.TryAdd(ui.ScreenName, status);
            }
        }

        /// <summary>
        /// Both NA and DND map to NotAvailable. Offline and any other state fall back to Online.
        /// </summary>
        private StatusCodes GetCurrentStatus()
        {
            StatusCodes status;
            switch (LastState)
            {
                case MyState.S_ONLINE:
                    status = StatusCodes.Online;
                    break;
                case MyState.S_AWAY:
                    status = StatusCodes.SeemsAway;
                    break;
                case MyState.S_NA:
                    status = StatusCodes.NotAvailable;
                    break;
                case MyState.S_DND:
                    status = StatusCodes.NotAvailable;
                    break;
                default :
                    status = StatusCodes.Online;
                    break;
            }

            return status;
        }

       /// <summary>
       /// Runs the post-login setup on the UI thread. The status is derived from LastState, the
       /// flags are cleared, the capabilities are reported and offline messages are requested;
       /// those arrive through OnOfflineMessagesReceived. For example, LastState S_DND gives
       /// NotAvailable, which gives ICQStatus.NA.
       /// </summary>
       private void OnLoginCompleted(Session sess)
        {
           Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
               new Action(() =>
               {
                   LogWindow.Log("Successful ICQ login for: " + sess.ScreenName);
                   _statusManager = OscarSession.Statuses;
                   _icqManager = OscarSession.ICQ;
                   _msgManager = OscarSession.Messages;
                   _ssiManager = OscarSession.SSI;

                   // The account logs in with the status of its saved state.
                   _statusManager.ICQStatus = MarshalStatus(GetCurrentStatus());
                   _statusManager.ICQFlags = ICQFlags.Nothing;

                   _statusManager.ReportClientCapabilities();
                   _msgManager.RetrieveOfflineMessages();
                   var chatWnd = App.Instance().GetChatWindow(this);
                   if (chatWnd != null)
                   {
                       chatWnd.EnableOnlineControls();
                   }
                   App.Instance().roster.InitRosterState();
               })));
        }

        /// <summary>
        /// Unlike the other handlers, this one calls Dispatcher.Invoke directly, so the calling
        /// thread waits for it. Every failure sets LastState to offline and is logged. A balloon is
        /// shown if balloons are enabled, with its time given in seconds and converted to
        /// milliseconds.
        /// </summary>
        private void OnLoginFailed(Session sess, LoginErrorCode errorcode)
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    if (OscarSession != null)
                    {
                        LastState = MyState.S_OFFLINE;
                        if (App.configuration.UserProfile.showBalloon)
                        {
                            var alert = new AlertBaloon(this);
                            alert.SetText("ICQ login failed: " + errorcode);
                            App.Instance().roster.trayIcon.ShowCustomBalloon(alert, System.Windows.Controls.Primitives.PopupAnimation.Slide, App.configuration.UserProfile.baloonTime * 1000);
                        }
                        LogWindow.Log("ICQ login failed: " + errorcode);
                        // On a wrong password, the user is asked for a new one. When the dialog is
                        // confirmed, clearing _wasInited makes Init build a new Session with the
                        // new password, and the account logs in again as online.
                        if (errorcode == LoginErrorCode.InvalidUsernameOrPassword)
                        {
                            var accountWindow = new AccountLogin(profile.imId, DORDETEC.Resources.IcqProfileTitle, 8);
                            var result = accountWindow.ShowDialog();
                            if (result.GetValueOrDefault() && (result.HasValue))
                            {
                                RTPassword = accountWindow.PasswordTextBox.Password;
                                _wasInited = false;
                                IsReconnect = true;
                                Init();
                                LastState = MyState.S_ONLINE;
                                BackgroundImSessionOpen();
                                _mainWindow.SetConnectingRosterState();
                                var newPr = profile;
                                // The password is stored encrypted only when the user asks for it.
                                // Otherwise the stored value is cleared. If encryption fails, an
                                // error is shown and the configuration is not saved, although the
                                // relogin has already started.
                                if (!accountWindow.savePassword)
                                {
                                    newPr.encryptedPassword = string.Empty;
                                }
                                else
                                {
                                    if (!Accounts.EncryptPassword(accountWindow.PasswordTextBox.Password, out newPr.encryptedPassword))
                                    {
                                        MBox.Error(DORDETEC.Resources.ErrorEncryptAndSaveAccountData + ": " + newPr.encryptedPassword);
                                        return;
                                    }
                                }
                                // The configuration is reloaded before the profile entry is
                                // replaced and saved, so the change is written into the current
                                // file contents.
                                App.configuration.Reload();
                                App.configuration.ImProfileList[profile.profileName] = newPr;
                                App.SaveConfig();
                            }
                        }
                    }
                }));
        }

        private void OnMasterGroupItemReceived(Session sess, int numgroups)
        {
           
        }

        /// <summary>
        /// The first name received for a group ID is kept, and later items with the same ID do not
        /// change it. The placeholder group's name is stored as an empty string.
        /// </summary>
        private void OnGroupItemReceived(Session sess, SSIGroup group)
        {
            if (!_groupsMap.ContainsKey(group.ID))
            {
                _groupsMap.Add(group.ID, group.Name == EmptyGroupName ? string.Empty : group.Name);
            }
            LogWindow.Log(String.Format("Received Group({0}): {1}", group.ID, group.Name));
        }

        /// <summary>
        /// Handles one server buddy. The task body blocks on Dispatcher.Invoke, so an exception in
        /// the UI action is rethrown into the task, marks it faulted and runs the logging
        /// continuation. Buddies from the server are rebuilt with realBuddy set to true. When the
        /// roster has already loaded and the contact existed, its chat-tab status text is cleared
        /// and the roster refreshed.
        /// </summary>
        private void OnBuddyItemReceived(Session sess, SSIBuddy buddy)
        {
            var task = new Task(() =>
                           {
                               Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                                                                     new Action(() =>
                                                                                {
                                                                                    LogWindow.Log(String.Format("SSIBuddy= GroupID={0}, DisplayName={1}, Name ={2} , ItemId ={3}, Email={4}, ID={5}", buddy.GroupID, buddy.DisplayName, buddy.Name, buddy.ItemID, buddy.Email, buddy.ID));
                                                                                    // Buddies are added only when the account's UIN
                                                                                    // matches the session's screen name. Otherwise an
                                                                                    // internal error is shown.
                                                                                    if (profile.imId == sess.ScreenName)
                                                                                    {
                                                                                        var existContact = FindContact(buddy.Name);
                                                                                        AddOrUpdateContact(buddy, true);
                                                                                        if (App.Instance().roster.rosterLoaded && existContact != null)
                                                                                        {
                                                                                            MainWindow.UpdateUserChatTab(string.Empty, existContact);
                                                                                            RefreshRoster();
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        MBox.Error(DORDETEC.Resources.ErrorInternalCantFindClient);
                                                                                        App.Current.Shutdown();
                                                                                    }
                                                                                }));
                           });

            // Exactly one of these two continuations runs: the first when the task faults and the
            // second otherwise. Each only writes to the log.
            task.ContinueWith(antecedent => LogWindow.Log(String.Format("OnBuddyItemReceived Exception: Message = {0}, StackTrace={1}, Type={2}", antecedent.Exception.StackTrace, antecedent.Exception.Message, antecedent.Exception.GetType())), TaskContinuationOptions.OnlyOnFaulted);
            task.ContinueWith(antecedent => LogWindow.Log("OnBuddyItemReceived Success"), TaskContinuationOptions.NotOnFaulted);
            // This try covers only starting the task. Errors inside the task body are reported by
            // the continuation above.
            try
            {
                task.Start();
            }
            catch (AggregateException ex)
            {
                ex.Handle(inner =>
                              {
                                  LogWindow.Log(String.Format("OnBuddyItemReceived AggregateException: Message = {0}, StackTrace={1}, Type={2}", ex.StackTrace, ex.Message, ex.GetType()));
                                  return true;
                              });
            }
            catch (Exception ex)
            {
                LogWindow.Log(String.Format("OnBuddyItemReceived Exception: Message = {0}, StackTrace={1}, Type={2}", ex.StackTrace, ex.Message, ex.GetType()));
            }
        }

        /// <summary>
        /// ActivateBuddyList runs on a new background STA thread, so this event handler returns
        /// before activation and the thread does not keep the process alive.
        /// </summary>
        private void OnContactListFinished(Session sess, DateTime lastModificationDate)
        {
            LogWindow.Log("ICQ contact list finished");
            var t = new Thread(ActivateClientBuddyList)
            {
                IsBackground = true,

            };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        private void ActivateClientBuddyList()
        {
            OscarSession.ActivateBuddyList();
        }

        /// <summary>
        /// Server errors take the account offline without saving the roster. The error is logged
        /// even when the session is null.
        /// </summary>
        private void OnErrorMessage(Session sess, ServerErrorCode errorcode)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    if (OscarSession != null)
                    {
                        if (App.configuration.UserProfile.showBalloon)
                        {
                            var alert = new AlertBaloon(this);
                            alert.SetText("ICQ error: " + errorcode);
                            App.Instance().roster.trayIcon.ShowCustomBalloon(alert, System.Windows.Controls.Primitives.PopupAnimation.Slide, App.configuration.UserProfile.baloonTime * 1000);
                        }
                        GoOffline(false);
                    }
                    LogWindow.Log("ICQ error: " + errorcode);
                })));
        }

        private void OnWarningMessage(Session sess, ServerErrorCode errorcode)
        {
            
        }

        private void OnStatusUpdate(Session sess, string message)
        {
            
        }

        /// <summary>
        /// The sender address for this account is its UIN.
        /// </summary>
        public override string GetFullFrom()
        {
            return profile.imId;
        }

        /// <summary>
        /// Renames a server buddy and moves it to the named group, creating that group when needed.
        /// It runs on the caller's thread, not through the dispatcher. Nothing happens when the UIN
        /// is not in the server list. For example, with "Work" on the server as ID 3 and the buddy
        /// in group 5, the buddy is moved to group 3, GroupID becomes 3 and the change is sent.
        /// </summary>
        public override void UpdateContact(string imId, string nickname, string group)
        {
            ushort groupId = 0;

            var buddy = OscarSession.SSI.GetBuddyByName(imId);
            if (buddy == null)
            {
                return;
            }

            SSIGroup newGroup = null;
            var sGroup = OscarSession.SSI.GetGroupByName(group);
            // An empty group name targets the placeholder group. It uses the empty-named entry in
            // _groupsMap, or creates the placeholder on the server. A placeholder created here is
            // not added to _groupsMap.
            if (string.IsNullOrEmpty(group))
            {
                if (_groupsMap.Any(x => String.IsNullOrEmpty(x.Value)))
                {
                    var map = _groupsMap.Single(x => String.IsNullOrEmpty(x.Value));
                    groupId = (ushort)map.Key;
                }
                else
                {
                    newGroup = OscarSession.SSI.AddGroup(EmptyGroupName);
                    groupId = newGroup.ID;
                }
            }
            // A named group that is not on the server is taken from _groupsMap by name if present.
            // Otherwise it is created on the server and recorded in _groupsMap.
            if (sGroup == null && !String.IsNullOrEmpty(group))
            {
                if (_groupsMap.Any(x=> x.Value == group))
                {
                    var map = _groupsMap.Single(x => x.Value == group);
                    groupId = (ushort)map.Key;
                }
                else
                {
                    newGroup = OscarSession.SSI.AddGroup(group);
                    groupId = newGroup.ID;
                    _groupsMap.Add(groupId, group);
                }
            }

            if (sGroup != null)
            {
                // A group ID of 0 from the server keeps the ID chosen above. Any other ID wins.
                // For example, sGroup.ID = 5 gives groupId = 5.
                groupId = sGroup.ID == 0 ? groupId : sGroup.ID;
            }

            buddy.DisplayName = nickname;
            // The buddy is moved only when the target ID differs from its current one. GroupID is
            // then set to groupId so ModifyBuddy sends the new placement even when no move happened.
            if (buddy.GroupID != groupId)
            {
                if (newGroup == null)
                {
                    // When no group was created above, the target group is fetched by name. For an
                    // empty name, that is the placeholder group under its server name.
                    newGroup =  OscarSession.SSI.GetGroupByName(string.IsNullOrEmpty(group) ?  EmptyGroupName : group);
                }
                OscarSession.SSI.MoveBuddy(buddy, newGroup ?? sGroup, 0);
            }
            buddy.GroupID = groupId;
            OscarSession.SSI.ModifyBuddy(buddy);
            // The roster entry is rebuilt from the modified buddy, so the new name and group show
            // up locally.
            AddOrUpdateContact(buddy, false);
        }
    }
}
