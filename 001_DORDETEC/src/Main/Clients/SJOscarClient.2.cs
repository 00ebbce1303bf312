using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using DORDETEC.Main.Enums;
using DORDETEC.Main.Interfaces;
using DORDETEC.Windows;
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using csammisrun.OscarLib;
using StatusManager = csammisrun.OscarLib.StatusManager;
using ICQStatus = csammisrun.OscarLib.ICQStatus;
using NormalMessageEventArgs = csammisrun.OscarLib.MessageReceivedEventArgs;
using DORDETEC.Config;
using System.Threading;

namespace DORDETEC.Main.Clients
{
    public class SJOscarClient : SJBaseClient
    {
        private StatusManager statusManager;
        private IcqManager icqManager;
        private MessageManager msgManager;
        private SSIManager ssiManager;
        private System.Collections.Generic.Dictionary<int, string> groupsMap = new Dictionary<int,string>();
        private System.Collections.Generic.Dictionary<string, StatusCodes> statusMap = new Dictionary<string, StatusCodes>();
        private bool wasInited = false;
        private MainWindow mainWindow;
        #region Internal members
        
        public Session oscarSession { get; set; }

        private void ActivateClientBuddyList()
        {
            oscarSession.ActivateBuddyList();
        }
        #endregion Internal members
        public SJOscarClient(SJIMProfile profile, string password)
            : base(profile, password)
        {
            this.Style = this.FindResource("AccountList") as Style;
            this.IsExpanded = true;
            this.InitStateIcon();
            Init();
            IsReconnect = false;
        }
        public override bool IsOnline
        {
            get { 
                if (oscarSession.LoggedIn) return true ;
                return false ;
            }
        }
        public override void InitProtocol()
        {
            if(IsReconnect) Init();
            Login();
        }

        public override void SendMessage(string screenName, string msg)
        {
            if (oscarSession.LoggedIn)
            {
                oscarSession.Messages.SendMessage(screenName, msg);
            }
        }

        public override void GoOffline(bool saveRoster = true)
        {
            // close ICQ session
            if (oscarSession != null)
            {
                if (oscarSession.LoggedIn)
                {
                    oscarSession.Logoff();
                    IsReconnect = true;
                }
                // save roster
                if (saveRoster)
                {
                    SaveRoster();
                    LoadRoster(profile.profileName);
                    if (mainWindow.IsAllOffline())
                    {
                        mainWindow.SetAllDisconnectedRosterState();
                    }
                    else
                    {
                        mainWindow.InitRosterState();
                    }
                }
            }
        }

        public override void CheckReconnect()
        {
        }

        public override void SetRosterWindow(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        public override void GetUinInfo(string imId)
        {
            if (oscarSession.LoggedIn)
            {
                oscarSession.ICQ.RequestFullUserInfo(imId);
            }
        }

        public override void CheckState(Presence pres)
        {
            // Go offline if the session is still open while the state is offline
            if ((oscarSession.LoggedIn) && LastState == MyState.S_OFFLINE)
            {
                GoOffline();
            }
            else if (!(oscarSession.LoggedIn) && LastState != MyState.S_OFFLINE)
            {
                InitProtocol();
            }
            // Check for state changes in the roster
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

        public override void CloseSession()
        {
            if ((oscarSession != null) && (oscarSession.LoggedIn))
            {
                oscarSession.Logoff();
            }
        }

        public override List<string> GetAllGroups()
        {
            List<string> list = new List<string>();
            if (groupsMap.Count > 0)
            {
                foreach (string item in groupsMap.Values)
                {
                    list.Add(item);
                }
            }
            return list;
        }

        public override void AddContact(string imId, string nickname, string group = null)
        {
            App.Instance().roster.Dispatch(new System.Action(() =>
            {
                ushort groupId = 0;
                SSIGroup ssiGroup = this.oscarSession.SSI.GetGroupByName(group);
                if (ssiGroup != null) groupId = ssiGroup.ID;

                RosterContact item = null;
                SSIBuddy lItem = null;
                if (FindContact(imId) == null)
                {
                    lItem = oscarSession.SSI.AddBuddy(imId, groupId, nickname, "","","","",true,"");
                    oscarSession.SendAuthorizationRequest(imId, "");
                }
                AddOrUpdateContact(lItem);
                item = FindContact(imId);
                // Refresh ManagerChat
                ChatWindow chatWindow = App.Instance().GetChatWindow(this);
                SJChatTab cTab = chatWindow.FindContactTab(item);
                if (cTab != null)
                {
                    cTab.InitVisualState();
                }
            }), true);
        }

        public override void ApproveSubscriptionRequest(string imId)
        {
            if (oscarSession.LoggedIn)
            {
                SSIBuddy lItem = oscarSession.SSI.GetBuddyByName(imId);
                if (lItem != null && lItem.AwaitingAuthorization)
                {
                    oscarSession.SendAuthorizationResponse(imId, true, "");
                }
            }
        }

        public override void Subscribe(string imId)
        {
            if (oscarSession.LoggedIn)
            {
                oscarSession.SendAuthorizationRequest(imId, "");
            }
        }

        public override void RemoveRosterItem(string imId)
        {
            SSIBuddy lItem = oscarSession.SSI.GetBuddyByName(imId);
            if (lItem != null)
            {
                oscarSession.SSI.RemoveBuddy(lItem);
                oscarSession.SSI.RemoveYourself(imId);
                
            }
            RosterContact item = FindContact(imId);
            if(item != null){
                item.Delete();
                RemoveContact(item);
            }
        }

        public override void Unsubscribe(string imId)
        {
        }

        public override void SendTypingNotification(string imId)
        {
            if (oscarSession.LoggedIn)
            {
                oscarSession.Messages.SendTypingNotification(imId, TypingNotification.Typing);
            }
        }

        public override void SendStopTypingNotification(string imId)
        {
            if (oscarSession.LoggedIn)
            {
                oscarSession.Messages.SendTypingNotification(imId, TypingNotification.Finished);
            }
        }

        public override void CreateGroup(string groupName)
        {
            if (oscarSession.LoggedIn)
            {
                oscarSession.AddGroup(groupName);
                RosterGroup group = null;
                if (!HasGroup(groupName, out group))
                {
                    group = new RosterGroup(this, groupName);
                    if (App.configuration.UserProfile.showGroups)
                    {
                        this.Items.Add(group);
                    }
                }
            }
        }
        #region Internal methods

        // Initialize base setting
        private void Init()
        {
            if (!wasInited)
            {
                oscarSession = new Session(profile.imId, RTPassword);
                oscarSession.ClientCapabilities = (Capabilities)0x10100C;
                oscarSession.ClientIdentification.ClientName = "DORDETEC";
                oscarSession.ClientIdentification.ClientId = 0x0150;
                // Install callbacks for OscarLib notifications
                oscarSession.LoginCompleted += new LoginCompletedHandler(OnLoginCompleted); // OnLoginSuccessfull
                oscarSession.LoginFailed += new LoginFailedHandler(OnLoginFailed);
                oscarSession.ErrorMessage += new ErrorMessageHandler(OnErrorMessage);
                oscarSession.WarningMessage += new WarningMessageHandler(OnWarningMessage);
                oscarSession.StatusUpdate += new InformationMessageHandler(OnStatusUpdate);

                oscarSession.Messages.MessageReceived += new MessageReceivedHandler(OnMessageReceived);
                oscarSession.Messages.OfflineMessagesReceived += new OfflineMessagesReceivedEventHandler(OnOfflineMessagesReceived);
                oscarSession.Messages.MessageDeliveryUpdate += new MessageDeliveryUpdateEventHandler(OnMessageDeliveryUpdate);
                oscarSession.ContactListFinished += new ContactListFinishedHandler(OnContactListFinished);

                // Trying to extract user info by uin
                oscarSession.ICQ.FullUserInfoReceived += new FullUserInfoReceivedHandler(OnFullUserInfoReceived);
                oscarSession.Statuses.UserInfoReceived += new UserInfoReceivedHandler(OnStatusUserInfoReceived);
                oscarSession.Statuses.UserStatusReceived += new UserStatusReceivedHandler(OnUserStatusReceived);
                oscarSession.Statuses.UserOffline += new UserOfflineHandler (OnUserOffline);

                oscarSession.StatusUpdate += new InformationMessageHandler (OnLocalStatusUpdate);

                // Install item recieve callbacks
                oscarSession.MasterGroupItemReceived += new MasterGroupItemReceivedHandler(OnMasterGroupItemReceived);
                oscarSession.GroupItemReceived += new GroupItemReceivedHandler(OnGroupItemReceived);
                oscarSession.BuddyItemReceived += new BuddyItemReceivedHandler(OnBuddyItemReceived);
                oscarSession.Messages.TypingNotification += new TypingNotificationEventHandler(Messages_TypingNotification);

                oscarSession.AuthorizationRequestReceived += new AuthorizationRequestReceivedHandler(oscarSession_AuthorizationRequestReceived);
                oscarSession.AuthorizationResponseReceived += new AuthorizationResponseReceivedHandler(oscarSession_AuthorizationResponseReceived);
                oscarSession.FutureAuthorizationReceived += new FutureAuthorizationReceivedHandler(oscarSession_FutureAuthorizationReceived);
                oscarSession.BuddyItemRemoved += new BuddyItemRemovedHandler(oscarSession_BuddyItemRemoved);
                wasInited = true;
            }
        }

        void oscarSession_FutureAuthorizationReceived(Session sess, string screenname, string reason)
        {
        }

        void oscarSession_BuddyItemRemoved(Session sess, SSIBuddy buddy)
        {
        }

        void oscarSession_AuthorizationResponseReceived(Session sess, string screenname, bool authorizationGranted, string reason)
        {
        }

        void oscarSession_AuthorizationRequestReceived(Session sess, string screenname, string reason)
        {
            App.Instance().roster.Dispatch(new System.Action(() =>
                {
                    SSIBuddy item = this.oscarSession.SSI.GetBuddyByName(screenname);

                    Nullable<bool> needApprove = DORDETEC.Windows.MBox.Confirm(
                        DORDETEC.Resources.CommonConfirm,
                        String.Format(DORDETEC.Resources.SubscriptionRequestConfirm, screenname),
                        DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);
                    // If all the no problems process the request
                    if (needApprove.GetValueOrDefault() == true && needApprove.HasValue)
                    {
                        oscarSession.SendAuthorizationResponse(screenname, true, "Authorization granted");
                        if (FindContact(screenname) == null)
                        {
                            AddIcqContact addContactControl = new AddIcqContact(this);
                            addContactControl.SetUinText(screenname);
                            addContactControl.Show();
                        }
                    }
                    else
                    {
                        oscarSession.SendAuthorizationResponse(screenname, false, "Authorization rejected");
                    }
                }), true);
        }

        void Messages_TypingNotification(object sender, TypingNotificationEventArgs e)
        {
            App.Instance().roster.Dispatch(new System.Action(() =>
            {
                ChatWindow chat = App.Instance().GetChatWindow(profile.profileName);
                RosterContact contact = FindContact(e.ScreenName);
                // Doesn't sure that cotact was in roster when message revieve
                if (contact != null)
                {
                    bool isTyping = false;
                    if (e.Notification == TypingNotification.Typing)
                    {
                        isTyping = true;
                    }
                    chat.NotifyIcqTyping(contact, isTyping);
                }
            }), true);
        }

        void oscarSession_LoginStatusUpdate(Session sess, string message, double percentdone)
        {
            Console.WriteLine(message);
        }

        // Set our status from roster item presence
        private void SendStatus(Presence pres)
        {
            ShowType show = pres.Show;
            if (pres.Type == PresenceType.available)
            {
                switch (show)
                {
                    case ShowType.NONE:
                        oscarSession.Statuses.ICQStatus = csammisrun.OscarLib.ICQStatus.Online;
                        break;
                    case ShowType.away:
                        oscarSession.Statuses.ICQStatus = csammisrun.OscarLib.ICQStatus.Away;
                        break;
                    case ShowType.dnd:
                        oscarSession.Statuses.ICQStatus = ICQStatus.DoNotDisturb;
                        break;
                    case ShowType.xa:
                        oscarSession.Statuses.ICQStatus = csammisrun.OscarLib.ICQStatus.NotAvailable;
                        break;
                    default:
                        break;
                }
            }
        }
        private void Login()
        {
            if (!oscarSession.LoggedIn)
            {
                oscarSession.Logon(profile.host, Convert.ToInt32(profile.port), false);
            }
        }

        /// <summary>
        /// Set the connecting state on main window
        /// </summary>
        private void SetWaitState()
        {
            App.Instance().roster.Dispatch(new System.Action(() =>
            {
                if (LastState != MyState.S_OFFLINE)
                {
                    App.Instance().roster.SetConnectingRosterState();
                }
            }), true);
        }

        /// <summary>
        /// Add new item or update exists
        /// </summary>
        /// <param name="item">SSI item</param>
        private void AddOrUpdateContact(SSIBuddy item)
        {
            RosterContact rosterContact = FindContact(item.Name);
            if(rosterContact == null){
                AddContact(item);
            }else{
                RemoveContact(rosterContact);
                AddContact(item);
                RosterContact newRosterContact = FindContact(item.Name);
                // Save status if was updated
                newRosterContact.state = rosterContact.state;
                newRosterContact.presence = rosterContact.presence;
                newRosterContact.data = rosterContact.data;
                // Refresh item state
                newRosterContact.InitVisualState();

                string groupName = "";
                groupsMap.TryGetValue(item.GroupID, out groupName);
                newRosterContact.data.groupName = groupName;
            }
        }
        private void AddContact(SSIBuddy item)
        {
            string group = "";
            if (item.GroupID != 0)
            {
                groupsMap.TryGetValue(item.GroupID, out group);
            }
            if (!String.IsNullOrEmpty(group))
            {
                AddIntoGroup(group, item);
            }
            else AddIntoGroup("", item);
        }
        private void RemoveContact(RosterContact contact)
        {
            if (contact != null)
            {
                // remove buddy and group if no buddies in it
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
        /// Create and add contact with group into tree
        /// </summary>
        /// <param name="groupName">Name of group</param>
        /// <param name="item">Contact item</param>
        private void AddIntoGroup(string groupName, SSIBuddy item)
        {
            RosterGroup group = null;
            if (!HasGroup(groupName, out group))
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
        /// Add contact to existed group by Group reference
        /// </summary>
        /// <param name="group">Group to add</param>
        /// <param name="item">Contact item</param>
        private void AddIntoGroupObject(ref RosterGroup group, SSIBuddy item)
        {
            RosterContact contactItem = new RosterContact(this, item.DisplayName, item.Name, "DORDETEC");
            if (statusMap.ContainsKey(item.Name))
            {
                StatusCodes statusItem = StatusCodes.Offline;
                statusMap.TryGetValue(item.Name, out statusItem);
                 contactItem.icqState = statusItem;
            }
            if (!item.AwaitingAuthorization)
            {
                contactItem.data.subscr = SubscriptionType.both;
            }
            contactItem.isIcq = true;
            contactItem.InitVisualState();

            contactItem.data.profileName = this.profile.profileName;
            contactItem.group = group;
            if (App.configuration.UserProfile.showGroups)
            {
                group.Items.Add(contactItem);
             }
            else Items.Add(contactItem);
            
            contactItem.Save();
        }

        #endregion Internal methods

        #region Callback reaction routines

        // Message notification callback
        private void OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            LogWindow.Log("ICQ message recieved from " + e.Message.ScreenName + ": " + e.Message.Message);
            // Logic for normal message arrival
            App.Instance().roster.Dispatch(new System.Action(() =>
            {
                ChatWindow chat = App.Instance().GetChatWindow(profile.profileName);
                RosterContact contact = FindContact(e.Message.ScreenName);

                // Way to create new contact if it isn't present in roster.
                // It sometimes happen with users online invisible.
                if (contact == null)
                {
                    if (!App.configuration.UserProfile.ignoreStrangers)
                    {
                        SSIManager manager = new SSIManager(this.oscarSession);
                        SSIBuddy buddy = manager.GetBuddyByName(e.Message.ScreenName);
                        AddOrUpdateContact(buddy);
                        RefreshRoster();
                        contact = FindContact(e.Message.ScreenName);
                    }
                    else return;
                }
                else if (contact.data.ignore)
                {
                    return;
                }
                chat.ReceiveIcqMessage(contact, e.Message.Message);
            }), true);
        }



        // Offline message notification callback
        private void OnOfflineMessagesReceived(object sender, OfflineMessagesReceivedEventArgs e)
        {
            foreach (OfflineIM im in e.ReceivedMessages)
            {
                App.Instance().roster.Dispatch(new System.Action(() =>
                {
                    ChatWindow chat = App.Instance().GetChatWindow(profile.profileName);
                    RosterContact contact = FindContact(im.ScreenName);

                    // Way to create new contact if it isn't present in roster.
                    // It sometimes happen with users online invisible.
                    if (contact == null)
                    {
                        if (!App.configuration.UserProfile.ignoreStrangers)
                        {
                            SSIManager manager = new SSIManager(this.oscarSession);
                            SSIBuddy buddy = manager.GetBuddyByName(im.ScreenName);
                            AddOrUpdateContact(buddy);
                            RefreshRoster();
                            contact = FindContact(im.ScreenName);
                        }
                        else return;
                    }
                    else if (contact.data.ignore)
                    {
                        return;
                    }
                    chat.ReceiveIcqMessage(contact, im.Message);
                } ), true);
            }
        }

         // Message delivery update callback
        private void OnMessageDeliveryUpdate(object sender, MessageStatusEventArgs e)
        {
        }

        public void OnFullUserInfoReceived(object sender, FullUserInfo ui)
        {
            LogWindow.Log("Test#2");

            LogWindow.Log("FullUserInfo received");
        }

        private void OnLocalStatusUpdate(Session sess, string message)
        {
        }

        private void OnStatusUserInfoReceived(object sender, UserInfoResponse info){
		}

		private void OnUserStatusReceived(object sender, UserInfo userinfo)
		{
            App.Instance().roster.Dispatch(new System.Action(() =>
            {
                RosterContact contact = FindContact(userinfo.ScreenName);
                UpdateUserStatus(userinfo);
                // Refresh roster
                if (contact != null)
                {
                    MarshalStatus(userinfo);
                    SSIBuddy buddy = oscarSession.SSI.GetBuddyByName(userinfo.ScreenName);
                    AddOrUpdateContact(buddy);
                    contact.InitVisualState();
                    MainWindow.UpdateUserChatTab(userinfo.AvailableMessage, contact);
                }
                RefreshRoster();
            }), true);
		}

        /// <summary>
        /// Convert OscarLib status to DORDETEC status-codes
        /// </summary>
        /// <param name="info">OscarLib user info</param>
        /// <returns>DORDETEC status-code</returns>
		private StatusCodes MarshalStatus(UserInfo info)
		{
            if (info.OnlineTime == UInt32.MaxValue) {
                return StatusCodes.Offline;
            }
            switch (info.ICQUserStatus)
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

        private ICQStatus MarshalStatus(StatusCodes status)
        {
            switch (status)
            {
                case StatusCodes.SeemsAway:
                    return ICQStatus.Away;
                // Will be not work for invisible status
                case StatusCodes.Phantom:
                    return ICQStatus.Invisible;
                case StatusCodes.Invisible:
                    return ICQStatus.Invisible;
                case StatusCodes.NotAvailable:
                    return ICQStatus.NotAvailable;
                default:
                    return ICQStatus.Online;
            }
        }

        private void OnUserOffline(object sender, UserInfo userinfo)
        {
            App.Instance().roster.Dispatch(new System.Action(() =>
            {
                RosterContact contact = FindContact(userinfo.ScreenName);
                // Refresh roster
                if (contact != null)
                {
                    contact.state = StateTypes.NONE;
                    contact.icqState = StatusCodes.Offline;
                    contact.InitVisualState();
                    MainWindow.UpdateUserChatTab(null, contact);
                }
                RefreshRoster();
            }), true);
        }

        /// <summary>
        /// Update status of arrived the user info
        /// </summary>
        /// <param name="ui">Arrived user info</param>
        private void UpdateUserStatus(UserInfo ui)
        {
            if (statusMap.ContainsKey(ui.ScreenName))
            {
                statusMap.Remove(ui.ScreenName);
            }
            StatusCodes status = MarshalStatus(ui);
            statusMap.Add(ui.ScreenName, status);
        }

        /// <summary>
        /// Return state from DORDETEC roster state
        /// </summary>
        /// <returns>Status of user in roster</returns>
        private StatusCodes GetCurrentStatus()
        {
            StatusCodes status = StatusCodes.Online;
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
                default:
                    status = StatusCodes.Online;
                    break;
            }
            return status;
        }

        // Login callback
        private void OnLoginCompleted(Session sess)
        {
            LogWindow.Log("Successful ICQ login for: " + sess.ScreenName);
            statusManager = oscarSession.Statuses;
            icqManager = oscarSession.ICQ;
            msgManager = oscarSession.Messages;
            ssiManager = oscarSession.SSI;
            // Was maybe problem with user login. Just seted online after the login
            this.statusManager.ICQStatus = MarshalStatus(GetCurrentStatus());
            this.statusManager.ICQFlags = 0;
            this.statusManager.ReportClientCapabilities();
            // Retrieve offline messages
            msgManager.RetrieveOfflineMessages();
            App.Instance().roster.Dispatch(new System.Action(() =>
            {
                ChatWindow chat = App.Instance().GetChatWindow(this);
                if (chat != null)
                {
                    chat.EnableOnlineControls();
                }
                App.Instance().roster.InitRosterState();
            }), true);
        }

        // Login failed callback
        private void OnLoginFailed(Session sess, LoginErrorCode errorcode)
        {
            App.Instance().roster.Dispatch(new System.Action(() => 
            {
            if (oscarSession != null)
            {
                LastState = MyState.S_OFFLINE;
                if (App.configuration.UserProfile.showBalloon)
                {
                    AlertBaloon alert = new AlertBaloon(this);
                    alert.SetText("ICQ login failed: " + errorcode);
                    App.Instance().roster.trayIcon.ShowCustomBalloon(alert, PopupAnimation.Slide,
                        (int?)App.configuration.UserProfile.baloonTime * 1000);
                }
                LogWindow.Log("ICQ login failed: " + errorcode);
                if (errorcode == LoginErrorCode.InvalidScreenname)
                {
                    // Show notification window to enter new password
                    string title = DORDETEC.Resources.IcqProfileTitle;
                    AccountLogin newDialog = new AccountLogin(profile.imId, title, 8);
                    Nullable<bool> editResult = newDialog.ShowDialog();
                    SJIMProfile newProfile;
                    if (editResult.GetValueOrDefault() == true && editResult.HasValue)
                    {
                        this.RTPassword = newDialog.PasswordTextBox.Password;
                        wasInited = false;
                        this.IsReconnect = true;
                        this.Init();
                        this.LastState = MyState.S_ONLINE;
                        BackgroundImSessionOpen();
                        mainWindow.SetConnectingRosterState();
                        newProfile = profile;
                        if (newDialog.savePassword == false)
                        {
                            newProfile.encryptedPassword = "";
                        }
                        else
                        {
                            if (!Accounts.EncryptPasswod(newDialog.PasswordTextBox.Password, out newProfile.encryptedPassword))
                            {
                                MBox.Error(DORDETEC.Resources.ErrorEncryptAndSaveAccountData + ": " + newProfile.encryptedPassword);
                                return;
                            }
                        }

                        App.configuration.Reload();

                        App.configuration.ImProfileList[profile.profileName] = newProfile;

                        App.SaveConfig();
                    }
                }
            }
            }), false);
        }

        // MasterGroup item rvecieved callback
        private void OnMasterGroupItemReceived(Session sess, int k)
        {
        }

        // Contact Group item received callback
        private void OnGroupItemReceived(Session sess, SSIGroup group)
        {
            // Save group into Group map
            groupsMap[group.ID] = group.Name;
            LogWindow.Log(String.Format("Received Group({0}): {1}", group.ID, group.Name));
        }

        // Contact Buddy item received callback
        private void OnBuddyItemReceived(Session sess, SSIBuddy buddy)
        {
            App.Instance().roster.Dispatch(new System.Action(() => 
            {
               // Condition for avoid mulpiply items insertion
             LogWindow.Log("SSIBuddy="+buddy);
            if (profile.profileName == sess.ScreenName)
            {
                RosterContact item = FindContact(buddy.Name);
                AddOrUpdateContact(buddy);
                if (App.Instance().roster.rosterLoaded)
                {
                    if (item != null)
                    {
                        MainWindow.UpdateUserChatTab("", item);
                        RefreshRoster();
                    }
                }

            }
            else
            {
                MBox.Error(DORDETEC.Resources.ErrorInternalCantFindClient);
                // Close application
                App.Current.Shutdown();
            }
            }), true);

        }

        // Contact list Load Finished callback
        private void OnContactListFinished(Session sess, DateTime lastModificationDate)
        {
            LogWindow.Log("ICQ contact list finished");
            Thread ackThread = new Thread(ActivateClientBuddyList);
            ackThread.IsBackground = true;
            ackThread.SetApartmentState(ApartmentState.STA);
            ackThread.Start();
        }

        // Message error callback
        private void OnErrorMessage(Session sess, ServerErrorCode errorcode)
        {
            App.Instance().roster.Dispatch(new System.Action(() =>
            {
                if (oscarSession != null)
                {
                    if (App.configuration.UserProfile.showBalloon)
                    {
                        AlertBaloon alert = new AlertBaloon(this);
                        alert.SetText("ICQ error: " + errorcode);
                        App.Instance().roster.trayIcon.ShowCustomBalloon(alert, PopupAnimation.Slide,
                            (int?)App.configuration.UserProfile.baloonTime * 1000);
                    }
                    GoOffline(false);
                }


                LogWindow.Log("ICQ error: " + errorcode);
            }), false);
        }

        // Message warning callback
        private void OnWarningMessage(Session sess, ServerErrorCode errorcode)
        {
        }

        // Session message/status update callback
        private void OnStatusUpdate(Session sess, string message)
        {
        }

        #endregion Callback reaction routines

        public override string GetFullFrom()
        {
            return this.profile.imId;
        }

        public override void UpdateContact(string imId, string nickname, string group)
        {
            SSIGroup ssiGroup = null;
            ushort groupId = 0;
            ssiGroup = this.oscarSession.SSI.GetGroupByName(group);
            if (ssiGroup != null) groupId = ssiGroup.ID;
            SSIBuddy lItem = oscarSession.SSI.GetBuddyByName(imId);
            if (lItem == null)
            {
                return;
            }
            lItem.DisplayName = nickname;
            lItem.GroupID = groupId;
            oscarSession.SSI.ModifyBuddy(lItem);
            AddOrUpdateContact(lItem);
        }

        internal class ContactListGroup
        {
            public SSIGroup group;
            public SSIBuddy[] buddies;
        }
    }
}
