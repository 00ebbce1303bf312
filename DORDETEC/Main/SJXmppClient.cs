/*
 * Runs one XMPP account on an agsXMPP session. The constructor copies the profile's server,
 * credentials and proxy settings into the session. InitProtocol wires the session events once, and
 * opening runs either inline or on a worker thread. Session callbacks mostly move their work onto
 * the roster window through Dispatch, where they update roster contacts, chat windows and tray
 * balloons, and answer PGP fingerprint queries. Roster items become RosterContact nodes under
 * RosterGroup children or directly in the account's own Items, depending on showGroups. Errors,
 * closes and auth failures lead to GoOffline, and CheckState and CheckReconnect reopen the session
 * unless LastState is offline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DORDETEC.Config;
using DORDETEC.Main.Interfaces;
using agsXMPP;
using agsXMPP.Net;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.client;
using agsXMPP.Xml.Dom;
using PGP;
using Org.BouncyCastle.Bcpg.OpenPgp;
using DORDETEC.Windows;
using DORDETEC.Main.Clients;
using DORDETEC.Main.Enums;
using DORDETEC.Main.Utils;
using System.Net;
using System.Threading;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;


namespace DORDETEC.Main
{
    public class SJXmppClient : SJBaseClient
    {
        /// <summary>
        /// Set through SetRosterWindow after construction. CheckState's reopening branch and
        /// GoOffline with saveRoster both call into it, so it must be assigned before either runs.
        /// </summary>
        private MainWindow mainWindow;
        /// <summary>
        /// Guards InitProtocol, which the reconnect paths call again and again. Adding the same
        /// handlers twice with += would make every session event run its callback twice.
        /// </summary>
        private bool wasInited = false;

        public SJXmppClient(SJIMProfile prof, String password)
            : base(prof, password)
        {
            // The session must exist before Init, because Init writes every connection setting
            // into it.
            this.session = new SJXmppSession(this);
            Init();
            IsReconnect = false;
            // The client is itself a node of the roster tree. It takes the AccountList style from
            // resources and starts expanded.
            Style = FindResource("AccountList") as Style;
            IsExpanded = true;
            InitStateIcon();
        }

        public override bool IsOnline
        {
            get
            {
                // Only SessionStarted counts as online. Every other connection state, including
                // the stages between socket connect and session start, reports false.
                if (session.XmppConnectionState == XmppConnectionState.SessionStarted)
                    return true;
                else
                    return false;
            }
        }

        public override SJXmppSession session { get; set; }

        public override void InitProtocol()
        {
            if (!this.wasInited)
            {
                // AutoPresence stays off, so presence is only what the client sends itself, as
                // CheckState does once the session has started.
                session.RegisterAccount = false;
                session.AutoPresence = false;
                session.ClientVersion = "SJ";
                session.Resource = "SJ";
                session.OnError += new ErrorHandler(client_OnError);
                session.OnSocketError += new ErrorHandler(client_OnSocketError);
                session.OnStreamError += new XmppElementHandler(client_OnStreamError);
                session.OnLogin += new ObjectHandler(client_OnLogin);
                session.OnAuthError += new XmppElementHandler(client_OnAuthError);
                session.OnRosterStart += new ObjectHandler(client_OnRosterStart);
                session.OnRosterItem += new XmppClientConnection.RosterHandler(client_OnRosterItem);
                session.OnRosterEnd += new ObjectHandler(client_OnRosterEnd);
                session.OnPresence += new agsXMPP.protocol.client.PresenceHandler(client_OnPresence);
                session.OnMessage += new agsXMPP.protocol.client.MessageHandler(xmpp_OnMessage);
                session.OnReadXml += new XmlHandler(xmpp_OnReadXml);
                session.OnWriteXml += new XmlHandler(xmpp_OnWriteXml);
                session.OnIq += new agsXMPP.protocol.client.IqHandler(xmpp_OnIq);
                session.OnClose += new ObjectHandler(client_xmpp_OnClose);
                // With capabilities on, the identity and features added below are what other
                // clients discover about this one: disco#info, MUC, chat states and
                // jabber:x:encrypted.
                session.EnableCapabilities = true;
                session.DiscoInfo.AddIdentity(new DiscoIdentity("pc", "SafetyJabber", "client"));
                session.DiscoInfo.AddFeature(new DiscoFeature("http://jabber.org/protocol/disco#info"));
                session.DiscoInfo.AddFeature(new DiscoFeature("http://jabber.org/protocol/muc"));
                session.DiscoInfo.AddFeature(new DiscoFeature("http://jabber.org/protocol/chatstates"));
                session.DiscoInfo.AddFeature(new DiscoFeature("jabber:x:encrypted"));
                // This feature string comes from a fresh GUID. The block runs once per client, so
                // the value is fixed for the client's lifetime.
                session.DiscoInfo.AddFeature(new DiscoFeature(Guid.NewGuid().ToString()));
                this.wasInited = true;
            }
        }

        public override void CreateGroup(string groupName)
        {
            
        }

        /// <summary>
        /// Copies the profile into the session. For a proxy, it switches the socket type, gives the
        /// proxy socket the real server details, and points ConnectServer and Port at the proxy.
        /// Called only from the constructor.
        /// </summary>
        private void Init()
        {
            session.Server = profile.host;
            session.Port = profile.port;
            session.Password = RTPassword;
            session.Username = profile.userName;
            session.UseSSL = profile.useSSL;
            session.UseStartTLS = profile.useStartTLS;
            session.AutoResolveConnectServer = true;
            session.AutoRoster = true;
            session.AutoPresence = false;
            // ConnectServer starts equal to the XMPP host. The direct path keeps it, while the
            // proxy branches read it or overwrite it.
            session.ConnectServer = session.Server;
            session.Resource = "SJ";

            if (profile.useProxy)
            {
                // The cast applies to proxyType first, then 1 is added, so the enum value's number
                // is proxyType + 1. For example, a stored 0 gives the member numbered 1. A result
                // of Direct is treated as invalid and throws just below.
                SocketConnectionType type = (SocketConnectionType)profile.proxyType + 1;
                session.SocketConnectionType = type;

                switch( session.SocketConnectionType )
                {
                case SocketConnectionType.Direct:
                    throw new Exception(Resources.CommonUnexpectedError);
                case SocketConnectionType.HTTP_POLL:
                    // Polling goes through a URL made of the http scheme, the proxy host, a colon
                    // and the proxy port. This URL replaces ConnectServer.
                    string connectServerHttpPoll = "http://" + profile.proxyHost + ":" + profile.proxyPort;

                    if (profile.useProxyAuth)
                    {
                        // ClientSocket is read only after SocketConnectionType was assigned above,
                        // and the proxy credentials are set on that socket's Proxy.
                        PollClientSocket pollSocket = session.ClientSocket as PollClientSocket;
                        pollSocket.Proxy.Credentials = new NetworkCredential(profile.proxyUser, profile.proxyPass);
                    }

                    session.ConnectServer = connectServerHttpPoll;

                    break;
                case SocketConnectionType.HTTP_BOSH:
                    string boshConnectAddr = "http://" + profile.proxyHost + ":" + profile.proxyPort;

                    if (profile.useProxyAuth)
                    {
                        // Same handling as the polling case, applied to the BOSH socket.
                        BoshClientSocket boshSocket = session.ClientSocket as BoshClientSocket;
                        boshSocket.Proxy.Credentials = new NetworkCredential(profile.proxyUser, profile.proxyPass);
                    }

                    session.ConnectServer = boshConnectAddr;
                    break;
                case SocketConnectionType.SOCKS5_PROXY:
                    // The SOCKS5 socket is given the real target: ConnectServer, which still
                    // equals the XMPP host here, and profile.port.
                    Socks5Socket sock5Socket = session.ClientSocket as Socks5Socket;
                    sock5Socket.socks5host = session.ConnectServer;
                    // In the default unchecked context, a port above 65535 keeps only its low 16
                    // bits.
                    sock5Socket.socks5port = (UInt16)profile.port;

                    if (profile.useProxyAuth)
                    {
                        sock5Socket.socks5user = profile.proxyUser;
                        sock5Socket.socks5pass = profile.proxyPass;
                    }

                    // Order matters: the socket read ConnectServer above, before it is replaced
                    // with the proxy host. A proxyPort that is not a number makes int.Parse throw,
                    // and the exception leaves the constructor.
                    session.ConnectServer = profile.proxyHost; 
                    session.Port = int.Parse(profile.proxyPort);
                    break;
                case SocketConnectionType.HTTP_CONNECT:
                    // Same pattern as SOCKS5: the CONNECT socket learns the real host and port,
                    // then the session's own target becomes the proxy.
                    ConnectClientSocket connectSocket = session.ClientSocket as ConnectClientSocket;
                    connectSocket.HTTPConnectAddr = session.ConnectServer;
                    connectSocket.HTTPConnectPort = profile.port;

                    if (profile.useProxyAuth)
                    {
                        connectSocket.HTTPProxyUser = profile.proxyUser;
                        connectSocket.HTTPProxyPass = profile.proxyPass;
                    }

                    session.ConnectServer = profile.proxyHost;
                    session.Port = int.Parse(profile.proxyPort);

                    break;
                }
            }
            else
            {
                session.SocketConnectionType = SocketConnectionType.Direct;
            }

            LogWindow.Log("INIT: type=" + session.SocketConnectionType + " Server=" + session.Server + " ConnectServer=" +session.ConnectServer);
        }

        /// <summary>
        /// Builds imId, a slash, then the resource. With resource SJ the result ends in /SJ. With
        /// no session or no resource it ends in a bare slash.
        /// </summary>
        public override String GetFullFrom()
        {
            String me = profile.imId + "/";

            if (session != null && session.Resource != null)
            {
                me += session.Resource;
            }

            return me;
        }

        /// <summary>
        /// Only sends the roster request. Visible contacts are built when roster items are handled
        /// in client_OnRosterItem.
        /// </summary>
        public override void AddContact(String imId, String nickname, String group = null)
        {
            if (group == null)
            {
                session.RosterManager.AddRosterItem(imId, nickname);
            }
            else
            {
                session.RosterManager.AddRosterItem(imId, nickname, group);
            }
        }

        /// <summary>
        /// A null group is passed through unchanged to UpdateRosterItem.
        /// </summary>
        public override void UpdateContact(String imId, String nickname, String group = null)
        {
            session.RosterManager.UpdateRosterItem(new Jid(imId), nickname, group);
        }

        public override void RemoveRosterItem(String imId)
        {
            Jid jid = new Jid(imId);
            session.RosterManager.RemoveRosterItem(jid);
        }

        public override void Subscribe(String imId)
        {
            Jid jid = new Jid(imId);
            this.session.PresenceManager.Subscribe(jid);
        }

        public override void Unsubscribe(String imId)
        {
            Jid jid = new Jid(imId);
            this.session.PresenceManager.Unsubscribe(jid);
        }

        public override void ApproveSubscriptionRequest(String imId)
        {
            Jid jid = new Jid(imId);
        }

        public override void SetRosterWindow(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        /// <summary>
        /// Applies the user's chosen state against the connection state. With a started session,
        /// the presence is sent, and an offline choice then closes the session. When disconnected
        /// and not offline, the protocol is initialised and the session opened in the background.
        /// In any other state, an offline choice closes the session without saving the roster.
        /// </summary>
        public override void CheckState(Presence pres)
        {
            XmppConnectionState state = session.XmppConnectionState;
            switch (state)
            {
                case XmppConnectionState.SessionStarted:
                    // The presence goes out before GoOffline closes the stream, so the server
                    // still receives it on the open session.
                    session.Send(pres);
                    if (LastState == MyState.S_OFFLINE) 
                    {
                        GoOffline();
                    }
                    break;
                case XmppConnectionState.Disconnected:
                    if (LastState != MyState.S_OFFLINE) 
                    {
                        InitProtocol();
                        BackgroundImSessionOpen();
                        // Uses mainWindow, so SetRosterWindow must have run before this branch is
                        // reached.
                        mainWindow.SetConnectingRosterState();
                    } 
                    break;
                default:
                    if (LastState == MyState.S_OFFLINE) 
                    {
                        GoOffline( false );
                    }
                    break;
            }
        }

        /// <summary>
        /// Closes the XMPP stream and then the socket. A session already Disconnected is left
        /// alone.
        /// </summary>
        public override void CloseSession()
        {
            LogWindow.Log("XMPPClose");
            if (session != null && session.XmppConnectionState != XmppConnectionState.Disconnected)
            {
                session.Close();
                session.SocketDisconnect();
            }
        }

        /// <summary>
        /// saveRoster false is used by the error handlers and CheckState, which only need the
        /// session closed. The roster save and reload and the window state reset happen only with
        /// true.
        /// </summary>
        public override void GoOffline(bool saveRoster = true)
        {
            if (session != null)
            {
                if (session.XmppConnectionState != XmppConnectionState.Disconnected)
                {
                    CloseSession();
                    // IsReconnect is set only when a live session was actually closed.
                    IsReconnect = true;
                }

                if (saveRoster)
                {
                    SaveRoster();
                    LoadRoster(profile.profileName);
                    // The all-disconnected look is used only when the main window reports every
                    // account offline; otherwise the normal roster state is restored.
                    if (mainWindow.IsAllOffline())
                        mainWindow.SetAllDisconnectedRosterState();
                    else
                        mainWindow.InitRosterState();
                }
            }
        }

        /// <summary>
        /// Reopens only a disconnected session whose user state is not offline, so a deliberate
        /// offline choice is never undone here.
        /// </summary>
        public override void CheckReconnect()
        {
            if (session.XmppConnectionState == XmppConnectionState.Disconnected &&
                LastState != MyState.S_OFFLINE)
            {
                InitProtocol();
                BackgroundImSessionOpen();
            }
        }

        /// <summary>
        /// On an OS with major version 5 or lower (for example 5.1), Open runs on the calling
        /// thread. From 6 up (for example 6.1), a new thread runs BackgroundOpenThread with the
        /// session.
        /// </summary>
        public override void BackgroundImSessionOpen()
        {
            LogWindow.Log("OS=" + Environment.OSVersion.Version);
            if (Environment.OSVersion.Version.Major <= 5)
            {
                session.Open();
            }
            else
            {
                ParameterizedThreadStart pts = new ParameterizedThreadStart(this.BackgroundOpenThread);
                Thread thread = new Thread(pts);
                // The empty loop below spins until the thread reports alive, so this method
                // returns only after the worker has started.
                thread.Start(session);
                while (!thread.IsAlive) ;
            }
        }

        /// <summary>
        /// Error handlers call this after GoOffline(false). The roster shows the connecting state
        /// only if the user has not chosen offline.
        /// </summary>
        private void SetWaitState()
        {
            App.Instance().roster.Dispatch(() => 
            {
                if (LastState != MyState.S_OFFLINE)
                {
                    App.Instance().roster.SetConnectingRosterState();
                }
            }
            );
        }

        private void BackgroundOpenThread(Object obj)
        {
            LogWindow.Log("BackgroundOpenThread");
            SJXmppSession session = obj as SJXmppSession;
            if (session != null)
            {
                // The state is checked again on the worker, so a session that left Disconnected in
                // the meantime is not opened a second time.
                if (session.XmppConnectionState == XmppConnectionState.Disconnected)
                {
                    session.Open();
                }
            }
        }

        #region XMPP callbacks
        /// <summary>
        /// Away, not available and do-not-disturb map to away, xa and dnd. Any other LastState,
        /// S_OFFLINE included, gives NONE, meaning no show value.
        /// </summary>
        private ShowType GetXMPPState()
        {
            switch( this.LastState )
            {
            case(MyState.S_AWAY): return agsXMPP.protocol.client.ShowType.away;
            case(MyState.S_NA) : return agsXMPP.protocol.client.ShowType.xa ;
            case(MyState.S_DND) : return agsXMPP.protocol.client.ShowType.dnd ;
            }

            return agsXMPP.protocol.client.ShowType.NONE;
        }

        /// <summary>
        /// Copies incoming raw XML into the XML console under the session's profile name. Nothing
        /// is logged while the app or its roster window does not exist.
        /// </summary>
        private static void xmpp_OnReadXml(object sender, string xml)
        {
            if (App.Instance() != null && App.Instance().roster != null)
            {
                App.Instance().roster.Dispatch(() =>
                {
                    SJXmppSession session = sender as SJXmppSession;
                    App.Instance().roster.xmlConsole.AddIncomingText(session.profileName, xml);
                });
            }
        }

        public static void xmpp_OnWriteXml(object sender, string xml)
        {
            if (App.Instance() != null && App.Instance().roster != null)
            {
                App.Instance().roster.Dispatch(() =>
                {
                    SJXmppSession session = sender as SJXmppSession;
                    App.Instance().roster.xmlConsole.AddOutgoingText(session.profileName, xml);
                });
            }
        }

        /// <summary>
        /// The result is true whenever a fingerprint tag is present, with or without pkey. A query
        /// carrying only pkey is not treated as a check.
        /// </summary>
        private Boolean IsCheckIq(agsXMPP.Xml.Dom.Element query)
        {
            Boolean isCheck = false;
            if (query.HasTag("fingerprint") && query.HasTag("pkey"))
            {
                isCheck = true;
            }
            else if (query.HasTag("fingerprint"))
            {
                isCheck = true;
            }

            return isCheck;
        }

        /// <summary>
        /// Answers fingerprint queries of type get on the UI thread; other IQs are ignored here.
        /// The reply reuses the request object with an SJPGPCheck as its query.
        /// </summary>
        void xmpp_OnIq(object sender, agsXMPP.protocol.client.IQ iq)
        {
            App.Instance().roster.Dispatch(() => 
            {
                agsXMPP.Xml.Dom.Element query = iq.Query;
                SJXmppSession session = sender as SJXmppSession;
                if (query != null && IsCheckIq(query) && iq.Type == agsXMPP.protocol.client.IqType.get)
                {
                    SJPGPCheck check = new SJPGPCheck();
                    check.Fingerprint = (query.HasTag("fingerprint")) ? query.GetTag("fingerprint") : null;
                    check.PublicKey = (query.HasTag("pkey")) ? query.GetTag("pkey") : null;
                    // The local public key is read from the configured key file on every check.
                    // Its fingerprint is sent hex-encoded.
                    PgpPublicKey myPkey = PGPTools.ReadPublicKey(SJConfig.GetPublicKeyFileName());
                    String myPkeyString = PGPTools.PublicKeyToString(myPkey);
                    String myPkeyFingerprint = PGPTools.BytesToHex(myPkey.GetFingerprint());

                    if (check.PublicKey != null)
                    {
                        // Remote client sent public key data
                        SJXmppClient sjClient = App.Instance().roster.FindClientByProfileName(session.profileName) as SJXmppClient;
                        // The lookup uses the bare JID, so a key sent from any resource of the
                        // contact matches the same roster entry.
                        RosterContact rContact = sjClient.FindContact(iq.From.Bare);

                        if (rContact != null)
                        {
                            if (rContact.data.hasPGP)
                            {
                                // Remote client have already sent public key.
                                if (rContact.data.pKeyFingerprint == check.Fingerprint)
                                {
                                    // Everything is Ok
                                    check.PublicKey = myPkeyString;
                                    // With a known contact whose stored fingerprint matches, no
                                    // dialog appears, and the reply carries the local key and
                                    // fingerprint.
                                    check.Fingerprint = myPkeyFingerprint;
                                }
                                else
                                {
                                    ChatWindow.PlaySound(App.configuration.UserProfile.systemSound, false);
                                    Boolean? res = MBox.Confirm(
                                        Resources.CapsWarnin,
                                        String.Format(Resources.ConfirmPGPPublicKeyChange, iq.From.Bare),
                                        Resources.CommonYes,
                                        Resources.CommonNo);

                                    // This is true only for an explicit No. A dialog returning
                                    // null falls into the else branch and stores the new key like
                                    // a Yes.
                                    if (res.GetValueOrDefault(false) == false && res.HasValue)
                                    {
                                        // Remote PGP fingerprint is different from previous.
                                        check.PublicKey = "";
                                        // Empty key and fingerprint in the reply tell the other
                                        // side the change was not accepted. The stored key stays
                                        // as it was.
                                        check.Fingerprint = "";
                                    }
                                    else
                                    {
                                        rContact.data.hasPGP = true;
                                        rContact.data.pKeyFingerprint = check.Fingerprint;
                                        rContact.data.pKeyData = check.PublicKey;
                                        // The new fingerprint and key are saved for the contact
                                        // before the local key is put into the reply.
                                        sjClient.SaveRosterContact(rContact);
                                        check.PublicKey = myPkeyString;
                                        check.Fingerprint = myPkeyFingerprint;
                                    }
                                }
                            }
                            else
                            {
                                // Remote client sends first public key
                                ChatWindow.PlaySound(App.configuration.UserProfile.systemSound, false);
                                Boolean? res = MBox.Confirm(
                                    Resources.CapsWarnin, 
                                    String.Format(Resources.ConfirmPGPPublicKeyNegotiation, iq.From.Bare), 
                                    Resources.CommonYes, 
                                    Resources.CommonNo);

                                // As above, only an explicit No refuses the first key. A null
                                // dialog result stores it.
                                if (res.GetValueOrDefault(false) == false && res.HasValue)
                                {
                                    check.PublicKey = "";
                                    check.Fingerprint = "";
                                }
                                else
                                {
                                    rContact.data.hasPGP = true;
                                    rContact.data.pKeyFingerprint = check.Fingerprint;
                                    rContact.data.pKeyData = check.PublicKey;
                                    sjClient.SaveRosterContact(rContact);
                                    check.PublicKey = myPkeyString;
                                    check.Fingerprint = myPkeyFingerprint;
                                }
                            }


                            // Runs after both the known-key and first-key branches, so the contact
                            // is refreshed from its possibly changed PGP data.
                            rContact.InitVisualState();
                        }
                    }
                    else
                    {
                        // A query with only a fingerprint gets back only the local fingerprint,
                        // overwriting the received one.
                        check.Fingerprint = PGP.PGPTools.BytesToHex(myPkey.GetFingerprint());
                    }

                    iq.Query = check;
                    // SwitchDirection swaps From and To, so the result goes back to the sender of
                    // the get.
                    iq.SwitchDirection();
                    iq.Type = agsXMPP.protocol.client.IqType.result;
                    session.Send(iq);
                }
            }
            );                   
        }

        /// <summary>
        /// Routes an incoming message to this account's chat window. A stranger is added to the
        /// local roster unless ignoreStrangers is set, in which case the message is dropped. A
        /// known contact marked ignore is dropped too.
        /// </summary>
        void xmpp_OnMessage(object sender, Message msg)
        {
            App.Instance().roster.Dispatch(() => 
            {
                SJXmppSession session = sender as SJXmppSession;
                SJXmppClient sjClient = App.Instance().roster.FindClientByProfileName(session.profileName) as SJXmppClient;

                ChatWindow window = App.Instance().GetChatWindow(sjClient);
                RosterContact rosterContact = sjClient.FindContact(msg.From.Bare);
                if (rosterContact == null)
                {
                    if (!App.configuration.UserProfile.ignoreStrangers)
                    {
                        // The stranger goes only into the local tree through AddOrUpdateContact;
                        // no roster request is sent to the server. The lookup after RefreshRoster
                        // fetches the new node.
                        agsXMPP.protocol.iq.roster.RosterItem rosterItem = new RosterItem(msg.From);
                        sjClient.AddOrUpdateContact(rosterItem);
                        sjClient.RefreshRoster();
                        rosterContact = sjClient.FindContact(msg.From.Bare);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    if (rosterContact.data.ignore)
                    {
                        return;
                    }
                }

                // The sender's resource is stored on the contact before the window receives the
                // message.
                rosterContact.data.resource = msg.From.Resource;
                window.ReceiveMessage(rosterContact, msg);
            }
            );
        }
        #endregion


        /// <summary>
        /// After login, online controls are turned back on in this account's chat window if one
        /// exists, and the roster state is reset.
        /// </summary>
        private void client_OnLogin(object sender)
        {
            App.Instance().roster.Dispatch(() =>
            {
                SJXmppSession xmpp = sender as SJXmppSession;
                if (xmpp != null)
                {
                    ChatWindow window = App.Instance().GetChatWindow(this);
                    if (window != null)
                    {
                        window.EnableOnlineControls();
                    }
                }

                App.Instance().roster.InitRosterState();
            }
            );
        }

        /// <summary>
        /// Reports the error on the UI thread, with a balloon if enabled, and goes offline without
        /// saving. Then, on the thread that raised the error, it waits three seconds, goes offline
        /// again and shows the connecting state.
        /// </summary>
        private void client_OnError(object sender, Exception ex)
        {
            SJXmppSession xmpp = sender as SJXmppSession;
            if (App.Instance().roster != null)
            {
                App.Instance().roster.Dispatch(() =>
                {
                    LogWindow.Log("ERROR: " + ex.Message);
                    if (xmpp != null)
                    {
                        if (App.configuration.UserProfile.showBalloon)
                        {
                            ISJIMClient client = App.Instance().roster.FindClientByProfileName(xmpp.profileName);
                            AlertBaloon customBL = new AlertBaloon(client);
                            customBL.SetText(Resources.CommonSocketError + " - " + ex.Message);
                            // baloonTime is in seconds and is multiplied by 1000 here, so for
                            // example 5 gives 5000 ms.
                            App.Instance().roster.trayIcon.ShowCustomBalloon(customBL,
                                                                    PopupAnimation.Slide,
                                                                    App.configuration.UserProfile.baloonTime * 1000);
                        }
                        GoOffline( false );
                    }
                }
                , false);
            }

            if (xmpp != null)
            {
                // This sleep blocks the raising thread for 3000 ms. Nothing in this handler
                // reopens the session; SetWaitState only changes what the roster shows.
                Thread.Sleep(3000);
                GoOffline( false );
                SetWaitState();
            }
        }

        /// <summary>
        /// Same sequence as client_OnError: a UI-thread report with an optional balloon, then a
        /// three-second pause, GoOffline(false) and SetWaitState. Unlike client_OnError, it does
        /// not go offline inside the dispatched block.
        /// </summary>
        private void client_OnSocketError(object sender, Exception ex)
        {
            SJXmppSession xmpp = sender as SJXmppSession;
            App.Instance().roster.Dispatch(() =>
            {
                LogWindow.Log("SOCKET ERROR: " + ex.Message);
                if (xmpp != null && App.configuration.UserProfile.showBalloon)
                {
                    ISJIMClient client = App.Instance().roster.FindClientByProfileName(xmpp.profileName);
                    AlertBaloon customBL = new AlertBaloon(client);
                    customBL.SetText(Resources.CommonSocketError + " - " + ex.Message);
                    App.Instance().roster.trayIcon.ShowCustomBalloon(customBL,
                                                            PopupAnimation.Slide,
                                                            App.configuration.UserProfile.baloonTime * 1000);
                }
            }
            , false);

            if (xmpp != null)
            {
                Thread.Sleep(3000);
                GoOffline( false );
                SetWaitState();
            }
        }

        /// <summary>
        /// Builds the balloon text from the stream error. If its last child is a client Error, the
        /// code is turned into text by CreateProfile2.GetRegErrorMsg. If no error element can be
        /// selected, the whole element is appended. Otherwise the last child's text is used.
        /// </summary>
        private void client_OnStreamError(object sender, Element e)
        {
            SJXmppSession xmpp = sender as SJXmppSession;
            App.Instance().roster.Dispatch(() =>
            {
                if (xmpp != null)
                {
                    string errorMsg = Resources.CommonStreamError;
            
                    if (e.LastNode is agsXMPP.protocol.client.Error)
                    {
                        agsXMPP.protocol.client.Error xmppError = (agsXMPP.protocol.client.Error)e.SelectSingleElement("error");
                        if (xmppError != null)
                        {
                            errorMsg = Resources.CommonStreamError + " " + CreateProfile2.GetRegErrorMsg(xmppError.Code);
                        }
                        else
                        {
                            errorMsg = Resources.CommonUnexpectedError + " " + e;
                        }
                    }
                    else
                    {
                        // Casts LastNode to Element, so this branch expects the stream error's
                        // last child to be an element.
                        errorMsg = Resources.CommonStreamError + " " + ((Element)e.LastNode).Value;
                    }

                    if (App.configuration.UserProfile.showBalloon)
                    {
                        ISJIMClient client = App.Instance().roster.FindClientByProfileName(xmpp.profileName);
                        AlertBaloon customBL = new AlertBaloon(client);
                        customBL.SetText(errorMsg);
                        App.Instance().roster.trayIcon.ShowCustomBalloon(customBL,
                            PopupAnimation.Slide,
                            App.configuration.UserProfile.baloonTime * 1000);
                    }
                }
            }
            );

            // After the dispatched report, the same three-second pause, offline and wait-state
            // steps follow as for the other error events.
            if (xmpp != null)
            {
                Thread.Sleep(3000);
                GoOffline( false );
                SetWaitState();
            }
        }

        /// <summary>
        /// On failed authentication, asks for the password again. Only an explicit OK (true)
        /// retries; false or null leaves the account offline.
        /// </summary>
        private void client_OnAuthError(object sender, Element e)
        {
            App.Instance().roster.Dispatch(() =>
            {
                SJXmppSession xmpp = sender as SJXmppSession;
                // An event from a session of another profile shows an internal error and shuts the
                // application down. The presence and roster item handlers follow the same rule.
                if (profile.profileName == xmpp.profileName)
                {
                    string server = Resources.CommonJabberID;
                    AccountLogin login = new AccountLogin(profile.imId, server, 0);
                    Boolean? res = login.ShowDialog();
                    if (res.GetValueOrDefault(false)==true && res.HasValue)
                    {
                        // The new password replaces RTPassword and the session's password, then
                        // the session is reopened before the profile is saved.
                        RTPassword = login.PasswordTextBox.Password;
                        session.Password = RTPassword;
                        App.Instance().roster.SetConnectingRosterState();
                        session.Open();
                        SJIMProfile profile = this.profile;

                        if (login.savePassword == true)
                        {
                            // If the password cannot be encrypted, an error shows and the method
                            // returns. The session has already been reopened, but the
                            // configuration is not saved.
                            if (!Accounts.EncryptPassword(login.PasswordTextBox.Password, out profile.encryptedPassword))
                            {
                                MBox.Error(Resources.ErrorEncryptAndSaveAccountData + ": " + profile.encryptedPassword);
                                return;
                            }
                        }
                        else
                        {
                            profile.encryptedPassword = "";
                        }

                        // Reload runs first, then the updated profile is put into ImProfileList
                        // under its name, and only then is the configuration saved.
                        App.configuration.Reload();
                        App.configuration.ImProfileList[profile.profileName] = profile;
                        App.SaveConfig();
                    }
                    else
                    {
                        // Setting LastState to offline first makes CheckReconnect and CheckState
                        // leave this account closed.
                        LastState = MyState.S_OFFLINE;
                        GoOffline( false );
                    }
                }
                else
                {
                    MBox.Error(Resources.ErrorInternalCantFindClient);
                    App.Current.Shutdown();
                }
            }
            , false);
        }

        /// <summary>
        /// Marks the roster as loaded, undoing client_OnRosterStart. For this profile it then
        /// applies the current presence, refreshes the tree and saves the configuration.
        /// </summary>
        private void client_OnRosterEnd(object sender)
        {
            App.Instance().roster.Dispatch(() =>
            {
                App.Instance().roster.rosterLoaded = true;

                SJXmppSession xmpp = sender as SJXmppSession;
                if (profile.profileName == xmpp.profileName)
                {
                    App.Instance().roster.ChangeCurrentPresence(this);
                    RefreshRoster();
                    App.SaveConfig();
                }
            }

            );
        }

        /// <summary>
        /// On stream close, the chat window's online controls are turned off and the client goes
        /// offline with the roster saved. This needs mainWindow to be set.
        /// </summary>
        private void client_xmpp_OnClose(object sender)
        {
            SJXmppSession xmpp = sender as SJXmppSession;
            if (App.Instance().roster != null)
            {
                App.Instance().roster.Dispatch(() =>
                {
                    LogWindow.Log("SOCKET CLOSED: " + xmpp.profileName);
                    if (xmpp != null)
                    {
                        App app = App.Instance();
                        if (app != null)
                        {
                            ChatWindow chatWindow = app.GetChatWindow(this);
                            if (chatWindow != null)
                            {
                                chatWindow.DisableOnlineControls();
                            }
                            GoOffline( true );
                        }
                    }
                }
                , false);
            }
        }

        /// <summary>
        /// Runs directly on the event's thread without Dispatch. While rosterLoaded is false,
        /// client_OnRosterItem skips its per-item tab update, save and refresh until
        /// client_OnRosterEnd.
        /// </summary>
        private void client_OnRosterStart(object sender)
        {
            App.Instance().roster.rosterLoaded = false;
        }

        /// <summary>
        /// Handles presence for this profile on the UI thread. A subscribe asks the user. On Yes
        /// the request is approved, and an unknown sender is added to the server roster and
        /// subscribed to back; No refuses it. A subscribed answers with the user's presence.
        /// Available and unavailable set or clear the contact's resource.
        /// </summary>
        private void client_OnPresence(object sender, Presence pres)
        {
            App.Instance().roster.Dispatch(() =>
                {
                    RosterContact contact = null;
                    LogWindow.Log("== presence=" + pres);

                    SJXmppSession xmpp = sender as SJXmppSession;
                    if (profile.profileName == xmpp.profileName)
                    {
                        contact = FindContact(pres.From.Bare);

                        switch (pres.Type)
                        {
                            case agsXMPP.protocol.client.PresenceType.subscribe:
                                ChatWindow.PlaySound(App.configuration.UserProfile.systemSound, false);
                                Boolean? res = MBox.Confirm(
                                    Resources.CommonConfirm,
                                    String.Format(Resources.SubscriptionRequestConfirm, pres.From.Bare),
                                    Resources.CommonYes,
                                    Resources.CommonNo);

                                // Only an explicit Yes approves. A null dialog result refuses, the
                                // opposite of the PGP dialogs.
                                if (res.GetValueOrDefault(false) == true && res.HasValue)
                                {
                                    Jid jid = new agsXMPP.Jid(pres.From.Bare);
                                    this.session.PresenceManager.ApproveSubscriptionRequest(jid);
                                    if (this.FindContact(jid.Bare) == null)
                                    {
                                        this.session.RosterManager.AddRosterItem(jid);
                                        this.session.PresenceManager.Subscribe(jid);
                                    }
                                    RosterItem newItem = new RosterItem(new Jid(pres.From.Bare));
                                    AddOrUpdateContact(newItem);
                                    contact = FindContact(pres.From.Bare);
                                    ChatWindow chat = App.Instance().GetChatWindow(this);
                                    // The contact found after AddOrUpdateContact is the new node,
                                    // and its chat tab is refreshed only if this account has a
                                    // window and that tab exists.
                                    SJChatTab tab = chat != null ? chat.FindContactTab((DORDETEC.Main.Interfaces.ISJContact)contact) : null;
                                    if (tab != null)
                                    {
                                        tab.InitVisualState();
                                    }
                                }
                                else
                                {
                                    this.session.PresenceManager.RefuseSubscriptionRequest(new agsXMPP.Jid(pres.From.Bare));
                                }
                                break;
                            case agsXMPP.protocol.client.PresenceType.subscribed:
                                // The full JID is rebuilt from the bare JID and the resource. A
                                // null resource gives the bare JID followed by a slash.
                                String full = pres.From.Bare + '/' + pres.From.Resource;
                                agsXMPP.protocol.client.Presence myPres = new Presence();
                                myPres.To = (Jid)full;
                                // The show value follows LastState, so the new contact sees the
                                // user's current away, xa or dnd state.
                                myPres.Show = GetXMPPState();
                                myPres.Type = agsXMPP.protocol.client.PresenceType.available;
                                session.Send(myPres);
                                break;
                            case agsXMPP.protocol.client.PresenceType.available:
                                if (contact != null)
                                {
                                    contact.data.resource = pres.From.Resource;
                                }

                                break;
                            case agsXMPP.protocol.client.PresenceType.unavailable:
                                if (contact != null)
                                {
                                    contact.data.resource = "";
                                }
                                break;
                        }

                        // Subscribe is excluded here, so presence type, show and status are
                        // applied to a known contact only for the other presence types.
                        if ((contact != null) && (pres.Type != agsXMPP.protocol.client.PresenceType.subscribe))
                        {
                            contact.presence = pres.Type;
                            contact.state = pres.Show;
                            contact.InitVisualState();
                            MainWindow.UpdateUserChatTab(pres.Status, contact);
                        }

                        RefreshRoster();
                    }
                    else
                    {
                        MBox.Error(Resources.ErrorInternalCantFindClient);
                        App.Current.Shutdown();
                    }
                }
                );
        }

        /// <summary>
        /// Handles one roster item from the server for this profile. A remove deletes the contact
        /// and refreshes the tree. Every other subscription type adds or rebuilds the contact.
        /// </summary>
        private void client_OnRosterItem(object sender, RosterItem item)
        {
            App.Instance().roster.Dispatch(() => 
            {
                LogWindow.Log("roster item=" + item.ToString());
                SJXmppSession xmpp = sender as SJXmppSession;
                if (profile.profileName == xmpp.profileName)
                {
                    RosterContact contact = FindContact(item.Jid.Bare);
                    switch (item.Subscription)
                    {
                        case SubscriptionType.remove:
                            if (contact != null)
                            {
                                DeleteContact(contact);
                                RefreshRoster();
                            }
                            break;
                        case SubscriptionType.both:
                        case SubscriptionType.from:
                        case SubscriptionType.to:
                        case SubscriptionType.none:

                            AddOrUpdateContact(item);

                            // During the initial roster load (rosterLoaded false), items are only
                            // added. Afterwards, the contact found before the update also gets its
                            // chat tab updated, is saved, and the tree is refreshed.
                            if (App.Instance().roster.rosterLoaded && contact != null)
                            {
                                MainWindow.UpdateUserChatTab("", contact);
                                SaveRosterContact(contact);
                                RefreshRoster();
                            }
                            break;
                    }
                }
                else
                {
                    MBox.Error(Resources.ErrorInternalCantFindClient);
                    App.Current.Shutdown();
                }
            }
                );

        }

        #region Roster manipulation
        /// <summary>
        /// Builds a contact from the item's name and its bare and resource JID parts. The contact's
        /// group is set even when groups are hidden; in that case the contact goes straight into
        /// this client's Items.
        /// </summary>
        protected void AddIntoGroupObject(
            ref RosterGroup group,
            RosterItem item)
        {
            RosterContact contact = new RosterContact(
                this,
                item.Name,
                item.Jid.Bare,
                item.Jid.Resource);
            contact.data.subscr = item.Subscription;
            contact.data.profileName = profile.profileName;

            contact.InitVisualState();

            contact.group = group;
            if (App.configuration.UserProfile.showGroups)
            {
                group.Items.Add(contact);
            }
            else
            {
                Items.Add(contact);
            }
        }

        /// <summary>
        /// Reuses a group found by HasGroup or creates one. A new group is placed in the tree only
        /// when showGroups is on. Ungrouped items use the empty name.
        /// </summary>
        public void AddIntoGroup(String groupName, RosterItem item)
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
        /// The contact's own Delete runs first, then the node is taken out of the tree.
        /// </summary>
        public void DeleteContact(RosterContact contact)
        {
            contact.Delete();
            RemoveContact(contact);
        }

        /// <summary>
        /// Null does nothing. With groups shown, the contact leaves its group, and a group left
        /// empty is removed from Items; otherwise the contact leaves Items directly. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        public void RemoveContact(RosterContact contact)
        {
            if (contact != null)
            {
                try
                {
                    if (App.configuration.UserProfile.showGroups &&
                    (contact.group != null))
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
                catch (Exception ex)
                {
                    LogWindow.Log(String.Format("RemoveContact: Exception. Message: {0}", ex.Message));
                }
            }
        }

        /// <summary>
        /// One node is made per group, so an item in Friends and Work yields two RosterContact
        /// objects for the same JID. An item with no group goes under the empty name. An exception
        /// is logged and stops the remaining groups.
        /// </summary>
        public void AddContact(RosterItem item)
        {
            if (item != null)
            {
                try
                {
                    ElementList grouplist = item.GetGroups();
                    if (grouplist.Count > 0)
                    {
                        for (int i = 0; i < grouplist.Count; i++)
                        {
                            Element e = grouplist.Item(i);
                            AddIntoGroup(e.Value, item);
                        }
                    }
                    else
                    {
                        AddIntoGroup("", item);
                    }
                }
                catch (Exception ex)
                {
                    LogWindow.Log(String.Format("AddContact: Exception. Message: {0}", ex.Message));
                }
            }
        }

        public void AddOrUpdateContact(RosterItem item)
        {
            if (item != null)
            {
                RosterContact contact = FindContact(item.Jid.Bare);
                if (contact == null)
                {
                    // Add the new contact
                    AddContact(item);
                }
                else
                {
                    // Change contact: every copy goes, as each of the item's groups gets a new one
                    RemoveContact(contact);     
                    // Removes the other nodes with the same imId. For example, an item in two
                    // groups has two nodes, and both go before AddContact rebuilds them.
                    GetAllContacts().Where(x => x.data.imId == contact.data.imId).ToList().ForEach(RemoveContact);
                    AddContact(item);
            
                    // Copy state, presence and data (PGP included) to our new contact
                    RosterContact newContact = FindContact(item.Jid.Bare);
                    // FindContact returns a single node, so only that copy receives the old state,
                    // presence and data; other group copies keep what AddContact gave them.
                    newContact.state = contact.state;
                    newContact.presence = contact.presence;
                    newContact.data = contact.data;
                    newContact.data.subscr = item.Subscription;
                    newContact.InitVisualState();

                    // groupName is taken from the first group only. An item without groups keeps
                    // the groupName carried over in data.
                    if (item.GetGroups().Count > 0)
                    {
                        Element f = item.GetGroups().Item(0);
                        newContact.data.groupName = f.Value;
                    }
                }
            }
        }

        #endregion

        public override void SendTypingNotification(String imId)
        {
            LogWindow.Log("SendTypingNotification: NotImpelemented");
        }

        public override void SendStopTypingNotification(String imId)
        {
            LogWindow.Log("SendStopTypingNotification: NotImpelemented");
        }

        public override void GetUinInfo(String imId)
        {
            LogWindow.Log("GetUinInfo: NotImpelemented");
        }

        public override void SendMessage(String screenName, String msg)
        {
            LogWindow.Log("SendMessage: NotImpelemented");
        }
    }
}
