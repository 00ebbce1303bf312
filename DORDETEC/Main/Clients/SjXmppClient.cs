/*
 * Connects one account profile to an XMPP server through the agsXMPP library and mirrors that
 * connection in the WPF roster tree. The constructor copies the profile's host, credentials and
 * proxy settings into the session. InitProtocol then attaches the session events once, and
 * CheckState, CheckReconnect or BackgroundImSessionOpen open the connection. Session events may
 * arrive off the UI thread, so most handlers pass their work to the WPF dispatcher or the roster's
 * Dispatch before they touch contacts, groups or windows. Roster and presence handlers build
 * RosterContact objects inside RosterGroup nodes of this client's Items, and error and close
 * handlers take the account offline. Incoming fingerprint queries are answered with the local PGP
 * key, and the user is asked first when the peer's key is new or has changed.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using agsXMPP;
using agsXMPP.Net;
using agsXMPP.Net.Dns;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.caps;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml.Dom;
using agsXMPP.Xml.Xpnet;
using Org.BouncyCastle.Bcpg.OpenPgp;
using DORDETEC.Config;
using DORDETEC.Helper;
using DORDETEC.Main.Enums;
using DORDETEC.Main.Interfaces;
using PGP;
using DORDETEC.Windows;
using DORDETEC.Main.Clients;

namespace DORDETEC.Main
{
    /// <summary>
    /// Класс реализации клиента Jabber
    /// </summary>
    public sealed class SJXmppClient : SJBaseClient
    {
        /// <summary>
        /// Text that a stream error carries when the server closes this connection because the same
        /// account logged in elsewhere. ClientOnStreamError compares the last node's value with it
        /// so that no tray balloon is shown in that case; the account still goes offline.
        /// </summary>
        private const string ReplacedByNewConnection = "Replaced by new connection";

        /// <summary>
        /// Roster window given through SetRosterWindow. CheckState and GoOffline use it without a
        /// null check, so SetRosterWindow must run before CheckState handles a disconnected session
        /// and before any GoOffline that saves the roster.
        /// </summary>
        private MainWindow _mainWindow;

        /// <summary>
        /// Set at the end of InitProtocol so that handlers, discovery features and capabilities are
        /// registered only once. CheckState, CheckReconnect and the reconnect path call
        /// InitProtocol on every attempt, and without this flag each attempt would add another
        /// subscription and every event would be handled several times.
        /// </summary>
        private bool _wasInited;

        /// <summary>
        /// Service discovery manager bound to the session; it is created once, inside
        /// InitProtocol's guarded block.
        /// </summary>
        private DiscoManager _discoManager;

        #region Constructor

        /// <summary>
        /// Creates the session around this client before calling Init, because Init writes the
        /// profile's host, port, credentials and proxy settings straight into that session object.
        /// No event handlers are attached here; a caller must run InitProtocol before the
        /// connection is opened.
        /// </summary>
        public SJXmppClient(SJIMProfile prof, string password) : base(prof, password)
        {
            session = new SJXmppSession(this);

            Init();

            // Starts false; GoOffline sets it to true only after it has closed a session that was
            // not disconnected.
            IsReconnect = false;
            Style = FindResourceHelper.FindStyle("AccountList");

            IsExpanded = true;

            InitStateIcon();
        }
        #endregion

        #region bool IsOnline

        /// <summary>
        /// Определяет состояние Online
        /// </summary>
        public override bool IsOnline
        {
            get
            {
                // Only SessionStarted counts as online. While the connection is still connecting,
                // authenticating or binding, this returns false, so an open socket that has not
                // finished login still reports offline.
                return session.XmppConnectionState == XmppConnectionState.SessionStarted;
            }
        }
        #endregion

        #region SJXmppSession session
        /// <summary>
        /// Сессия для клиента
        /// </summary>
        public override SJXmppSession session { get; set; }
        #endregion

        #region void InitProtocol()

        /// <summary>
        /// Инициализация Jabber клиента
        /// </summary>
        public override void InitProtocol()
        {
            // The guard makes this block run once per client. Later calls return without touching
            // the session, so the resource, features and capabilities set here take effect only on
            // the first call.
            if (!_wasInited)
            {
                // Registration and automatic presence are turned off, so the library does not
                // announce presence on its own after login. Presence sent through SendPresence
                // gets its capabilities from the OnBeforePresenceOut hook.
                session.RegisterAccount = false;
                session.AutoPresence = false;
                session.ClientVersion = "SJ";

                session.Resource = "SJ";

                // Each handler is attached once because of _wasInited. Network events can reach
                // these methods on a non-UI thread, which is why most of them forward their work
                // to the dispatcher.
                session.OnError += ClientOnError;
                session.OnSocketError += ClientOnSocketError;
                session.OnStreamError += ClientOnStreamError;
                session.OnLogin += ClientOnLogin;
                session.OnAuthError += ClientOnAuthError;
                session.OnRosterStart += ClientOnRosterStart;
                session.OnRosterItem += ClientOnRosterItem;
                session.OnRosterEnd += ClientOnRosterEnd;
                session.OnPresence += ClientOnPresence;
                session.OnMessage += XmppOnMessage;
                session.OnReadXml += XmppOnReadXml;
                session.OnWriteXml += XmppOnWriteXml;
                session.OnIq += XmppOnIq;
                session.OnClose += ClientXmppOnClose;

                    // Capabilities are turned on here, and the identity and features below
                    // describe this client to peers. XmppOnBeforePresenceOut computes the
                    // capability version from this DiscoInfo, so adding or removing a feature
                    // changes the version string that peers receive.
                    session.EnableCapabilities = true;

                    session.DiscoInfo.AddIdentity(new DiscoIdentity("pc", "SafetyJabber", "client"));

                    session.DiscoInfo.AddFeature(new DiscoFeature("http://jabber.org/protocol/disco#info"));

                    // Добавляем разрешения от XEP-0045
                    session.DiscoInfo.AddFeature(new DiscoFeature("http://jabber.org/protocol/muc"));

                    session.DiscoInfo.AddFeature(new DiscoFeature("http://jabber.org/protocol/chatstates"));

                    session.DiscoInfo.AddFeature(new DiscoFeature("http://jabber.org/protocol/caps"));
                    session.DiscoInfo.AddFeature(new DiscoFeature("jabber:x:encrypted"));
                    // A freshly generated Guid is added as one more feature on the first
                    // initialization. Because the version is computed from the feature list, it
                    // differs from one client instance to the next.
                    session.DiscoInfo.AddFeature(new DiscoFeature(Guid.NewGuid().ToString()));

                    _discoManager = new DiscoManager(session);

                // The capabilities object is set once the feature list is complete, and
                // UpdateCapsVersion runs right after it, so the version it produces reflects every
                // feature added above.
                session.Capabilities = new Capabilities("3.1", "http://im-client.example/caps");

                session.UpdateCapsVersion();

                // Inside its own class an event can be assigned directly. This assignment replaces
                // every handler subscribed earlier with XmppOnBeforePresenceOut, so any other
                // handler has to be added with += after the first InitProtocol call.
                OnBeforePresenceOut = XmppOnBeforePresenceOut;

                _wasInited = true;
            }  
        }
        #endregion

        #region public DiscoInfo DiscoInfo
        /// <summary>
        /// Exposes the session's discovery info. InitProtocol fills its identity and features, and
        /// outgoing capabilities are versioned from this same object.
        /// </summary>
        public DiscoInfo DiscoInfo
        {
            get { return session.DiscoInfo; }
        }
        #endregion

        #region public event PresenceHandler OnBeforePresenceOut

        /// <summary>
        /// Raised with the outgoing presence before it is sent, so a handler can still change the
        /// stanza. InitProtocol sets XmppOnBeforePresenceOut as its handler.
        /// </summary>
        public event PresenceHandler OnBeforePresenceOut;
        #endregion

        #region public event PresenceHandler OnAfterPresenceOut

        /// <summary>
        /// Raised with the same presence object after session.Send has been called, in both
        /// SendPresence overloads.
        /// </summary>
        public event PresenceHandler OnAfterPresenceOut;
        #endregion

        /// <summary>
        /// Attaches the session's capabilities to every presence that passes through SendPresence.
        /// The version is recomputed from the current DiscoInfo on each call, so a feature added
        /// after InitProtocol shows up in the next presence.
        /// </summary>
        private void XmppOnBeforePresenceOut(object sender, Presence pres)
        {
            var caps = session.Capabilities;
            caps.SetVersion(session.DiscoInfo);
            pres.Capabilities = caps;
        }

        #region SendPresence()

        /// <summary>
        /// Отправка Presence в сеть
        /// </summary>
        public void SendPresence(PresenceType presenceType, ShowType showType, string status, int priority = 50)
        {
            // Only priorities from -128 through 127 are accepted, and the check runs before
            // anything is built or sent. For example, 200 throws ArgumentException naming
            // "priority", while the default 50 and the limit 127 both pass.
            if (priority < -128 || priority > 127)
                throw new ArgumentException(DORDETEC.Resources.PrecencePriorityRange, "priority");
            var pres = new Presence {Show = showType, Status = status, Type = presenceType, Priority = priority};

            // The order matters. The before-hook runs first so that the capabilities it adds are
            // part of the sent stanza, and the after-hook runs only once Send has been called.
            if (OnBeforePresenceOut != null)
                OnBeforePresenceOut(this, pres);

            session.Send(pres);

            if (OnAfterPresenceOut != null)
                OnAfterPresenceOut(this, pres);
        }

        /// <summary>
        /// Отправка Presence в сеть
        /// </summary>
        public void SendPresence(Presence presence)
        {
            // This overload takes a prepared presence, such as one addressed to a single contact.
            // It skips the priority range check but runs the same before, send and after sequence.
            if (OnBeforePresenceOut != null)
                OnBeforePresenceOut(this, presence);

            session.Send(presence);

            if (OnAfterPresenceOut != null)
                OnAfterPresenceOut(this, presence);
        }
        #endregion

        #region void CreateGroup(string groupName)
        /// <summary>
        /// Создание нового группа в списке контактов. XMPP keeps groups on roster items, so the
        /// group is only added to the tree; it reaches the server when a contact is moved into it.
        /// </summary>
        /// <param name="groupName">имя новой группы</param>
        public override void CreateGroup(string groupName)
        {
            // HasGroup looks the name up among this client's groups and may fill group through the
            // ref argument. Here only its true or false result is used.
            RosterGroup group = null;
            // A group node is added only when the name is new and the profile shows groups. With
            // groups hidden the call does nothing, and a name that already exists does not create
            // a second node.
            if (!HasGroup(groupName, ref group) && App.configuration.UserProfile.showGroups)
            {
                Items.Add(new RosterGroup(this, groupName));
            }
        }
        #endregion
        
        #region void Init()

        /// <summary>
        /// Инициализация Jabber клиента
        /// </summary>
        private void Init()
        {
            // The session copies host, port, user name and the SSL and StartTLS choices from the
            // profile. The password comes from RTPassword, which ClientOnAuthError replaces after
            // the login dialog.
            session.Server = profile.host;
            session.Port = profile.port;
            session.Password = RTPassword;
            session.Username = profile.userName;
            session.UseSSL = profile.useSSL;
            session.UseStartTLS = profile.useStartTLS;
            session.AutoResolveConnectServer = true;

            // запрашивать список контактов
            session.AutoRoster = true;
            // AutoPresence is also switched off in InitProtocol. Either way, presence leaves only
            // through explicit calls in this class, and AutoRoster above makes the login fire the
            // roster start, item and end events.
            session.AutoPresence = false;

            // ConnectServer starts out equal to the XMPP host. The direct path keeps this value,
            // and the SOCKS5 and HTTP CONNECT cases read it as the final destination before they
            // point ConnectServer at the proxy.
            session.ConnectServer = session.Server;

            session.Resource = "SJ";

            // With a proxy, the XMPP host stays in session.Server. Polling and BOSH connect to a
            // URL built from the proxy host and port, while SOCKS5 and HTTP CONNECT hand the XMPP
            // host to the proxy socket and switch ConnectServer and Port to the proxy itself.
            if (profile.useProxy)
            {
                // The profile's proxy type is shifted up by one, so its first value maps to the
                // connection type that follows Direct. A result of Direct is rejected below as
                // unexpected.
                session.SocketConnectionType = (SocketConnectionType)profile.proxyType + 1;

                switch (session.SocketConnectionType)
                {
                    case SocketConnectionType.Direct:
                        throw new Exception(DORDETEC.Resources.CommonUnexpectedError);
                    case SocketConnectionType.HTTP_POLL:
                        // For polling and BOSH, the proxy address becomes the connect URL. The
                        // real server stays in session.Server.
                        var url = "http://" + profile.proxyHost + ":" + profile.proxyPort;
                        // Credentials are attached only when the profile asks for proxy
                        // authentication and the session's client socket is a PollClientSocket.
                        // Otherwise the proxy URL is still used, but without credentials.
                        if (profile.useProxyAuth)
                        {
                            var pollClientSocket = session.ClientSocket as PollClientSocket;

                            if (pollClientSocket != null) pollClientSocket.Proxy.Credentials = new System.Net.NetworkCredential(profile.proxyUser, profile.proxyPass);
                        }
                        session.ConnectServer = url;
                        break;
                    case SocketConnectionType.HTTP_BOSH:
                        // BOSH is handled the same way as polling, except that the credentials go
                        // to a BoshClientSocket.
                        var boshUrl = "http://" + profile.proxyHost + ":" + profile.proxyPort;
                        if (profile.useProxyAuth)
                        {
                            var boshClientSocket = session.ClientSocket as BoshClientSocket;

                            if (boshClientSocket != null) boshClientSocket.Proxy.Credentials = new System.Net.NetworkCredential(profile.proxyUser, profile.proxyPass);
                        }
                        session.ConnectServer = boshUrl;
                        break;
                    case SocketConnectionType.SOCKS5_PROXY:
                        // If the session's client socket is not a Socks5Socket, the case breaks
                        // before it changes ConnectServer or Port. Both keep the XMPP server's
                        // values while the connection type stays SOCKS5.
                        var socks5Socket = session.ClientSocket as Socks5Socket;

                        if (socks5Socket == null) break;

                        // The SOCKS5 target is the XMPP host still held in ConnectServer, with the
                        // profile's server port. The cast to ushort keeps only the low 16 bits of
                        // that port.
                        socks5Socket.socks5host = session.ConnectServer;
                        socks5Socket.socks5port = (ushort)profile.port;
                        if (profile.useProxyAuth)
                        {
                            socks5Socket.socks5user = profile.proxyUser;
                            socks5Socket.socks5pass = profile.proxyPass;
                        }
                        // Only now does ConnectServer switch to the proxy host. Int32.Parse throws
                        // FormatException when proxyPort is not a number and OverflowException
                        // when it does not fit an int, and either exception aborts Init and the
                        // constructor. With proxyPort "1080", the session connects to the proxy on
                        // port 1080 and asks it for the XMPP host on profile.port.
                        session.ConnectServer = profile.proxyHost;
                        session.Port = Int32.Parse(profile.proxyPort);
                        break;
                    case SocketConnectionType.HTTP_CONNECT:
                        var connectSocket = session.ClientSocket as ConnectClientSocket;

                        if (connectSocket == null) break;

                        // HTTP CONNECT follows the SOCKS5 pattern. The proxy socket receives the
                        // XMPP host and server port plus optional credentials, and then the
                        // session connects to the proxy host on the parsed proxy port.
                        connectSocket.HTTPConnectAddr = session.ConnectServer;
                        connectSocket.HTTPConnectPort = profile.port;
                        if (profile.useProxyAuth)
                        {
                            connectSocket.HTTPProxyUser = profile.proxyUser;
                            connectSocket.HTTPProxyPass = profile.proxyPass;
                        }
                        session.ConnectServer = profile.proxyHost;
                        session.Port = Int32.Parse(profile.proxyPort);
                        break;
                }
            }
            else
            {
                // Without a proxy, the type is set back to Direct, and ConnectServer and Port stay
                // at the profile's host and port.
                session.SocketConnectionType = SocketConnectionType.Direct;
            }

            // Logs the chosen type next to both host values, which shows whether a proxy moved
            // ConnectServer away from Server.
            LogWindow.Log("INIT: type=" + session.SocketConnectionType + " Server=" + session.Server + " ConnectServer=" + session.ConnectServer);
        }
        #endregion

        #region string GetFullFrom()
        public override string GetFullFrom()
        {
            // Builds the full address from the profile's imId, a slash and the session resource.
            // With imId "user@host" and resource "SJ" the result is "user@host/SJ"; with no
            // session or no resource it is "user@host/".
            var result = profile.imId + "/";
            if (session != null)
            {
                if (session.Resource != null)
                {
                    result += session.Resource;
                }
            }
            return result;
        }
        #endregion

        #region void AddContact(string imId, string nickname, string group = null)

        /// <summary>
        ///   Добавление контакта в ростер
        /// </summary>
        /// <param name="imId"> ID пользователя </param>
        /// <param name="nickname"> Ник пользователя </param>
        /// <param name="group"> Выбранная группа </param>
        public override void AddContact(string imId, string nickname, string group = null)
        {
            // A null or empty group becomes an empty array, so the roster item is created with no
            // groups instead of with a group that has an empty name.
            AddContact(imId, nickname, string.IsNullOrEmpty(group) ? new string[0] : new[] {group});
        }

        /// <summary>
        ///   Добавление контакта в ростер
        /// </summary>
        /// <param name="imId"> ID пользователя </param>
        /// <param name="nickname"> Ник пользователя </param>
        /// <param name="group"> Список с выбранными группами </param>
        public void AddContact(string imId, string nickname, string[] group)
        {
            // Only sends the request to the roster manager. The local tree changes when roster
            // items arrive through ClientOnRosterItem, not as part of this call.
            session.RosterManager.AddRosterItem(imId, nickname, group);
        }
        #endregion

        #region void UpdateContact(string imId, string nickname, string group = null)

        /// <summary>
        ///   Обновление контакта в ростере
        /// </summary>
        /// <param name="imId"> ID пользователя </param>
        /// <param name="nickname"> Ник пользователя </param>
        /// <param name="group"> Выбранная группа </param>
        public override void UpdateContact(string imId, string nickname, string group = null)
        {
            // The imId is parsed into a Jid, and the group string, null included, goes unchanged
            // to the roster manager.
            session.RosterManager.UpdateRosterItem(new Jid(imId), nickname, group);
        }
        #endregion

        #region Удаление контактов
        /// <summary>
        /// Removes the given contact from the roster of the authenticated user.
        /// </summary>
        public override void RemoveRosterItem(string imId)
        {
            var jid = new Jid(imId);
            session.RosterManager.RemoveRosterItem(jid);
        }

        /// <summary>
        /// Removes the given contact from the roster of the authenticated user.
        /// </summary>
        public override void RemoveRosterItem(string imId, string profileName, string groupName, bool removeYourself)
        {
               // The profile name, group name and removeYourself arguments are not used; the item
               // is removed by imId alone.
               RemoveRosterItem(imId);
        }
        #endregion

        #region void Subscribe(string imId)

        /// <summary>
        ///   Отправка авторизационного запроса 
        /// </summary>
        /// <param name="imId"> ID пользователя </param>
        public override void Subscribe(string imId)
        {
            var jid = new Jid(imId);
            // Sends a subscription request to the JID. The reply comes back later as a presence
            // that ClientOnPresence handles, and a subscribed reply makes it send an available
            // presence back.
            session.PresenceManager.Subscribe(jid);
        }
        #endregion

        #region void Unsubscribe(string imId)

        /// <summary>
        ///   Запрос на удаление авторизации
        /// </summary>
        /// <param name="imId"> ID пользователя </param>
        public override void Unsubscribe(string imId)
        {
            var jid = new Jid(imId);
            session.PresenceManager.Unsubscribe(jid);
        }
        #endregion

        #region void ApproveSubscriptionRequest(string imId)

        /// <summary>
        ///   Ответение на авторизационный запрос
        /// </summary>
        /// <param name="imId"> ID пользователя </param>
        public override void ApproveSubscriptionRequest(string imId)
        {
            var jid = new Jid(imId);
            // Approves a pending request from this JID, the same call ClientOnPresence makes when
            // the user answers Yes.
            session.PresenceManager.ApproveSubscriptionRequest(jid);
        }
        #endregion

        #region SetRosterWindow(MainWindow mainWindow)
        /// <summary>
        /// Привязка и настройка контактов в ростере
        /// </summary>
        public override void SetRosterWindow(MainWindow mainWindow)
        {
            // Stores the window that CheckState and GoOffline use; nothing else is set up here.
            _mainWindow = mainWindow;
        }
        #endregion

        #region void CheckState(Presence pres)

        /// <summary>
        ///   Проверка состояние клиента и соответственно этому отправляет в сеть информацию о своем состоянии
        /// </summary>
        /// <param name="pres"></param>        
        public override void CheckState(Presence pres)
        {
            // Three cases by connection state. A live session sends the presence, a disconnected
            // one reconnects unless the user chose offline, and any state in between is dropped if
            // the user has since chosen offline.
            switch (session.XmppConnectionState)
            {
                case XmppConnectionState.SessionStarted:
                    // The presence is sent before any switch to offline. When LastState is
                    // offline, the server therefore receives the given presence first, and only
                    // then is the session closed and the roster saved.
                    SendPresence(pres);
                    if (LastState == MyState.S_OFFLINE)
                    {
                        GoOffline();
                    }
                    break;
                // Disconnected
                case XmppConnectionState.Disconnected:
                    if (LastState != MyState.S_OFFLINE)
                    {
                        // InitProtocol does its setup only once, so calling it again here is
                        // harmless. The session then opens in the background while the roster
                        // shows the connecting state.
                        InitProtocol();
                        BackgroundImSessionOpen();

                        _mainWindow.SetConnectingRosterState();
                    }
                    break;
                default:
                    if (LastState == MyState.S_OFFLINE)
                    {
                        // GoOffline(false) closes the pending connection without saving and
                        // reloading the roster.
                        GoOffline(false);
                    }
                    break;
            }
        }
        #endregion

        #region void CloseSession()

        /// <summary>
        ///   Закрытие клиента
        /// </summary>
        public override void CloseSession()
        {
            LogWindow.Log("XMPPClose");

            // Close and SocketDisconnect are skipped for a session that is already disconnected,
            // so a second call only writes the log line. The stream is closed first, then the
            // socket.
            if (session != null && session.XmppConnectionState != XmppConnectionState.Disconnected)
            {
                session.Close();

                session.SocketDisconnect();
            }
        }
        #endregion

        #region void GoOffline()

        /// <summary>
        ///   Переход в состояние OffLine
        /// </summary>
        public override void GoOffline(bool saveRoster = true)
        {
            if (session != null)
            {
                // IsReconnect is set only when this call actually closed a session that was not
                // disconnected; an already disconnected session leaves the flag unchanged.
                if (session.XmppConnectionState != XmppConnectionState.Disconnected)
                {
                    CloseSession();
                    IsReconnect = true;
                }

                // With saveRoster, the roster is written and then reloaded under the profile name.
                // The main window then shows either the all-disconnected state or the normal
                // roster state, depending on whether every account is offline. This path needs
                // _mainWindow to be set.
                if (saveRoster)
                {
                    SaveRoster();

                    LoadRoster(profile.profileName);

                    if (_mainWindow.IsAllOffline())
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
        #endregion

        #region void CheckReconnect()

        /// <summary>
        ///   Проверка включена и авторизация и если нет то он сразу пытается соединиться заново
        /// </summary>
        public override void CheckReconnect()
        {
            // Reconnects only when the session is disconnected and the user did not choose
            // offline. Unlike CheckState, it changes no window state.
            if (session.XmppConnectionState == XmppConnectionState.Disconnected && LastState != MyState.S_OFFLINE)
            {
                InitProtocol();
                BackgroundImSessionOpen();
            }
        }
        #endregion

        #region void BackgroundImSessionOpen()

        /// <summary>
        /// Старт сессии в отдельном потоке
        /// </summary>
        public override void BackgroundImSessionOpen()
        {
            LogWindow.Log("OS=" + Environment.OSVersion.Version);

            // When the Windows major version is 5 or lower, Open runs on the calling thread. From
            // major version 6 on, a new thread is started and receives the session as its state
            // argument.
            if (Environment.OSVersion.Version.Major <= 5)
            {
                session.Open();
            }
            else
            {
                var thread = new Thread(BackgroundOpenThread);
                thread.Start(session);
            }
        }
        #endregion

        #region void SetWaitState()

        /// <summary>
        /// Установка визуальных элементов перевода в состоянии "Ожидание соединения"
        /// </summary>
        private void SetWaitState()
        {
            // The roster window is created if it is missing, so the dispatched call below has a
            // target.
            if (App.Instance().roster == null)
                App.Instance().ContinueRunRoster();

            // The LastState test runs inside the dispatched action. If the user switches to
            // offline before the action runs, the connecting state is not shown.
            App.Instance().roster.Dispatch(
                () =>
                    {
                        if (LastState != MyState.S_OFFLINE)
                            App.Instance().roster.SetConnectingRosterState();
                    }, true);
        }
        #endregion

        #region void BackgroundOpenThread(object state)

        /// <summary>
        /// Функция выполняющееся в потоке при создании подключения
        /// </summary>
        /// <param name="state">объект сессии Jabber</param>
        private void BackgroundOpenThread(object state)
        {
            LogWindow.Log("BackgroundOpenThread");

            // This local session hides the property. It is checked for Disconnected again because
            // the state can change between the thread's start and this point, and Open is not
            // repeated on a session that is already connecting.
            var session = state as SJXmppSession;
            if (session != null && session.XmppConnectionState == XmppConnectionState.Disconnected)
            {
                session.Open();
            }
        }
        #endregion

        #region ShowType GetXmppState()

        /// <summary>
        ///   Получение xmpp статуса клиента из перечисления состояний клиента
        /// </summary>
        private ShowType GetXmppState()
        {
            // Maps the user's chosen state to an XMPP show value: away to away, not available to
            // xa, and do not disturb to dnd. Every other state, online and offline included, gives
            // NONE.
            switch (LastState)
            {
                case MyState.S_AWAY:
                    return ShowType.away;
                case MyState.S_NA:
                    return ShowType.xa;
                case MyState.S_DND:
                    return ShowType.dnd;
                default:
                    return ShowType.NONE;
            }
        }
        #endregion

        #region void XmppOnReadXml(object sender, string xml)

        /// <summary>
        /// Событие на получение данных из сети
        /// </summary>
        /// <param name="sender">отправитель события</param>
        /// <param name="xml">получаемые данные</param>
        private static void XmppOnReadXml(object sender, string xml)
        {
            // The network thread only queues a task. The pool thread then waits on
            // Dispatcher.Invoke while the UI thread adds the stanza to the XML console under the
            // session's profile name.
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(new Action(() =>
                                                                                    {
                                                                                        var client = sender as SJXmppSession;
                                                                                        if (client != null)
                                                                                        {
                                                                                            // Incoming text is shown only when the roster window
                                                                                            // exists; a stanza that arrives before that is not
                                                                                            // kept.
                                                                                            if (App.Instance() != null && App.Instance().roster != null)
                                                                                                App.Instance().roster.xmlConsole.
                                                                                                    AddIncomingText(
                                                                                                        client.profileName, xml);

                                                                                            // A plain substring search over the raw stanza. Any
                                                                                            // incoming XML that contains this exact text raises
                                                                                            // the decryption error box, wherever the text
                                                                                            // appears.
                                                                                            if (xml.Contains("Unable to decrypt PGP encrypted message"))
                                                                                            {
                                                                                                Application.Current.Dispatcher.Invoke(new Action(() => MBox.Error(DORDETEC.Resources.UnableToDecryptPGPEncryptedMessage)), DispatcherPriority.Normal);
                                                                                            }
                                                                                        }
                                                                                    }), DispatcherPriority.Normal));
        }
        #endregion

        #region XmppOnWriteXml(object sender, string xml)

        /// <summary>
        /// Событие на отправку данных в сеть
        /// </summary>
        /// <param name="sender">отправитель</param>
        /// <param name="xml">отправляемые данные</param>
        public static void XmppOnWriteXml(object sender, string xml)
        {
            // Uses the same hand-off as incoming XML: a pool task waits on the dispatcher, so the
            // sending thread is not held while the console is updated.
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(new Action(() =>
                                                                                    {
                                                                                        var client = sender as SJXmppSession;
                                                                                            if (client != null && App.Instance() != null && App.Instance().roster != null)
                                                                                                App.Instance().roster.xmlConsole.
                                                                                                    AddOutgoingText(
                                                                                                        client.profileName, xml);
                                                                                        }
                                                                                    ), DispatcherPriority.Normal));
        }
        #endregion

        #region IsCheckIq(Element query)

        /// <summary>
        /// Function for checking the iq stanza with the element neccessarry for the pgp security
        /// </summary>
        /// <param name="query"></param>
        /// <returns>The result of the check</returns>
        private bool IsCheckIq(Element query)
        {
            // Returns true whenever a fingerprint element is present, with or without pkey.
            // Fingerprint with pkey gives true, fingerprint alone gives true, and pkey alone gives
            // false, so XmppOnIq ignores that last case.
            var result = false;
            if (query.HasTag("fingerprint") && query.HasTag("pkey"))
            {
                result = true;
            }
            else
            {
                if (query.HasTag("fingerprint"))
                {
                    result = true;
                }
            }

            return result;
        }
        #endregion

        #region void XmppOnIq(object sender, IQ iq)

        /// <summary>
        /// Событие на получение Iq event
        /// </summary>
        /// <param name="sender">объект отправитель события</param>
        /// <param name="iq">объект запроса</param>
        private void XmppOnIq(object sender, IQ iq)
        {
            // Work runs through the roster's Dispatch because it can show dialogs and change
            // stored contacts. Only get requests with a fingerprint are answered; results, sets
            // and errors pass through without a reply.
            App.Instance().roster.Dispatch(() =>
                                                 {
                                                     var query = iq.Query;
                                                     var client = sender as SJXmppSession;

                                                     if (client != null && query != null && IsCheckIq(query) && iq.Type == IqType.get)
                                                     {
                                                         // The answer starts as a copy of the request's
                                                         // fingerprint and key, and each value is null when
                                                         // its tag is missing.
                                                         var answer = new SJPGPCheck
                                                                          {
                                                                              Fingerprint = query.HasTag("fingerprint") ? query.GetTag("fingerprint") : null,
                                                                              PublicKey = query.HasTag("pkey") ? query.GetTag("pkey") : null
                                                                          };
                                                         // The local public key is read from the configured
                                                         // key file on every query. Its fingerprint is the
                                                         // hex text of the key's fingerprint bytes, and that
                                                         // text is what the peer receives.
                                                         var myPubKey = PGPTools.ReadPublicKey(SJConfig.GetPublicKeyFileName());
                                                         var myPkString = PGPTools.PublicKeyToString(myPubKey);
                                                         var myPKFingerprint = PGPTools.BytesToHex(myPubKey.GetFingerprint());

                                                         // A request that carries pkey is a key exchange: the
                                                         // peer's key is compared with the stored one, or
                                                         // offered for acceptance when none is stored.
                                                         // Without pkey, the peer only asks for the local
                                                         // fingerprint, which is filled in below while
                                                         // PublicKey stays null.
                                                         if (answer.PublicKey != null)
                                                         {
                                                             var xmppClient = App.Instance().roster.FindClientByProfileName(client.profileName) as SJXmppClient;
                                                             if (xmppClient != null)
                                                             {
                                                                 var contact = xmppClient.FindContact(iq.From.Bare);
                                                                 if (contact != null)
                                                                 {
                                                                     if (contact.data.hasPGP)
                                                                     {
                                                                         // Matching fingerprints need no prompt. The reply
                                                                         // carries the local key and fingerprint, and the
                                                                         // stored peer key stays as it was.
                                                                         if (contact.data.pKeyFingerprint == answer.Fingerprint)
                                                                         // Совпадает отпечаток, отдаем свой корректный
                                                                         {
                                                                             answer.PublicKey = myPkString;
                                                                             answer.Fingerprint = myPKFingerprint;
                                                                         }
                                                                         else // He совпалает отпечаток, ща будет спрашивать
                                                                         {
                                                                             ChatWindow.PlaySound(App.configuration.UserProfile.systemSound);
                                                                             var confirmResult = MBox.Confirm(DORDETEC.Resources.CapsWarnin, string.Format(DORDETEC.Resources.ConfirmPGPPublicKeyChange, iq.From.Bare), DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);

                                                                             // A closed dialog returns null and counts as No. The
                                                                             // reply then carries an empty key and fingerprint,
                                                                             // and the stored peer key is kept.
                                                                             if (confirmResult == null || confirmResult == false)
                                                                             {
                                                                                 answer.PublicKey = string.Empty;
                                                                                 answer.Fingerprint = string.Empty;
                                                                             }
                                                                             else
                                                                             {
                                                                                 // On Yes, the peer's fingerprint and key replace the
                                                                                 // stored ones, and the contact is saved before the
                                                                                 // local key is put into the reply.
                                                                                 contact.data.hasPGP = true;
                                                                                 contact.data.pKeyFingerprint = answer.Fingerprint;
                                                                                 contact.data.pKeyData = answer.PublicKey;

                                                                                 xmppClient.SaveRosterContact(contact);

                                                                                 answer.PublicKey = myPkString;
                                                                                 answer.Fingerprint = myPKFingerprint;
                                                                             }
                                                                         }
                                                                     }
                                                                     else
                                                                     {
                                                                         ChatWindow.PlaySound(App.configuration.UserProfile.systemSound);
                                                                         // No key is stored for this contact yet, so the user
                                                                         // is asked whether to start a key exchange with the
                                                                         // sender. Yes marks the contact as having PGP,
                                                                         // stores the peer's key and returns ours; No returns
                                                                         // empty values.
                                                                         var confirmResult = MBox.Confirm(DORDETEC.Resources.CapsWarnin, string.Format(DORDETEC.Resources.ConfirmPGPPublicKeyNegotiation, iq.From.Bare), DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);

                                                                         if (confirmResult == null || confirmResult == false)
                                                                         {
                                                                             answer.PublicKey = string.Empty;
                                                                             answer.Fingerprint = string.Empty;
                                                                         }
                                                                         else
                                                                         {
                                                                             contact.data.hasPGP = true;

                                                                             contact.data.pKeyFingerprint = answer.Fingerprint;
                                                                             contact.data.pKeyData = answer.PublicKey;

                                                                             xmppClient.SaveRosterContact(contact);

                                                                             answer.PublicKey = myPkString;
                                                                             answer.Fingerprint = myPKFingerprint;
                                                                         }
                                                                     }
                                                                     // The contact's visuals are refreshed after every
                                                                     // key-exchange branch, so the PGP state shown
                                                                     // matches the stored data.
                                                                     contact.InitVisualState();
                                                                 }
                                                             }
                                                         }
                                                         else
                                                         {
                                                             answer.Fingerprint = PGPTools.BytesToHex(myPubKey.GetFingerprint());
                                                         }
                                                         // The original iq object becomes the reply: its
                                                         // query is replaced by the answer, To and From are
                                                         // swapped, and the type becomes result. Because the
                                                         // same object is reused, it keeps the request's id.
                                                         iq.Query = answer;
                                                         iq.SwitchDirection();
                                                         iq.Type = IqType.result;
                                                         client.Send(iq);
                                                     }
                                                 }, true);
        }
        #endregion

        #region void XmppOnMessage(object sender, Message msg)

        /// <summary>
        /// Событие на получение сообщения из сети
        /// </summary>
        /// <param name="sender">отправитель события</param>
        /// <param name="msg">сообщение</param>
        private void XmppOnMessage(object sender, Message msg)
        {
            // Message handling moves to the dispatcher because it can add a contact to the tree
            // and deliver into the chat window.
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(new Action(() =>
                                                                                    {
                                                                                        var client = sender as
                                                                                            SJXmppSession;
                                                                                        if (client != null && App.Instance() != null && App.Instance().roster != null)
                                                                                        {
                                                                                            var xmppClient = App.Instance().roster.FindClientByProfileName(client.profileName) as SJXmppClient;
                                                                                            if (xmppClient != null)
                                                                                            {
                                                                                                var tabWindow = App.Instance().GetChatWindow(xmppClient);

                                                                                                var contact = xmppClient.FindContact(msg.From.Bare);
                                                                                                // For an unknown sender, unless strangers are
                                                                                                // ignored, the sender is added as a non-real roster
                                                                                                // contact, the tree is refreshed, and the contact is
                                                                                                // looked up again so the message has a target. With
                                                                                                // ignoreStrangers set, the message is dropped.
                                                                                                if (contact == null)
                                                                                                {
                                                                                                    if (!App.configuration.UserProfile.ignoreStrangers)
                                                                                                    {
                                                                                                        var item = new RosterItem(msg.From);

                                                                                                        xmppClient.AddOrUpdateContact(item, false);
                                                                                                        xmppClient.RefreshRoster();

                                                                                                        contact = xmppClient.FindContact(msg.From.Bare);
                                                                                                    }
                                                                                                    else
                                                                                                    {
                                                                                                        return;
                                                                                                    }
                                                                                                }
                                                                                                else if (contact.data.ignore)
                                                                                                {
                                                                                                    // Messages from a contact marked ignore are dropped
                                                                                                    // without notice.
                                                                                                    return;
                                                                                                }

                                                                                                // The sender's resource is stored on the contact
                                                                                                // before delivery, so the contact record shows the
                                                                                                // resource this message came from.
                                                                                                contact.data.resource = msg.From.Resource;
                                                                                                
                                                                                                tabWindow.ReceiveMessage(contact, msg);
                                                                                            }
                                                                                        }
                                                                                    }), DispatcherPriority.Normal));
        }
        #endregion

        #region void ClientOnLogin(object sender)

        /// <summary>
        /// Событие при подключении в клиенту
        /// </summary>
        /// <param name="sender">отправитель события</param>
        private void ClientOnLogin(object sender)
        {
            // Does nothing when no roster window exists yet. Otherwise the chat window's online
            // controls are enabled and the roster state is reinitialized on the dispatcher.
            if (App.Instance().roster != null)
            {
                App.Instance().roster.Dispatch(() =>
                                                     {
                                                         var session = sender as SJXmppSession;
                                                         if (session != null)
                                                         {
                                                             var window = App.Instance().GetChatWindow(this);
                                                             window?.EnableOnlineControls();
                                                         }
                                                         App.Instance().roster.InitRosterState();
                                                     }, true);
            }
        }
        #endregion

        #region void ClientOnError(object sender, Exception ex)

        /// <summary>
        /// Событие при ошибке в клиенте
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="ex">отправитель события</param>
        private void ClientOnError(object sender, Exception ex)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(new Action(() =>
                                           {
                                               var client = sender as SJXmppSession;
                                               // Exceptions of the types listed here are neither
                                               // logged nor shown in a balloon, but the account
                                               // still goes offline below. Any other type is logged
                                               // with its stack trace and, if balloons are on,
                                               // shown for baloonTime seconds; a setting of 5 gives
                                               // 5000 milliseconds.
                                               if (client != null && App.Instance() != null && App.Instance().roster != null && !(ex is NoResponseException) &&
                                                   !(ex is ConnectClientException) && !(ex is InvalidCastException) &&
                                                   !(ex is InvalidTokenException) && !(ex is AuthenticationException) &&
                                                   !(ex is NullReferenceException) && !(ex is ArgumentNullException))
                                               {
                                                   LogWindow.Log("ERROR: " + ex.Message);
                                                   LogWindow.Log("Exception Type: " + ex.GetType());
                                                   LogWindow.Log("Exception StackTrace): " + ex.StackTrace);

                                                   if (App.configuration.UserProfile.showBalloon)
                                                   {
                                                       var baloonClient = App.Instance().roster.FindClientByProfileName(client.profileName);

                                                       var baloon = new AlertBaloon(baloonClient);

                                                       baloon.SetText(DORDETEC.Resources.CommonSocketError + " - " + ex.Message);
                                                       App.Instance().roster.trayIcon.
                                                           ShowCustomBalloon(
                                                                               baloon, PopupAnimation.Slide,
                                                                               App.configuration.UserProfile.baloonTime*1000);
                                                   }
                                               }

                                               if (client != null)
                                               {
                                                   // For any session sender, the handler pauses half a
                                                   // second inside the dispatcher callback, then closes
                                                   // the session without saving the roster and shows
                                                   // the waiting state. SetWaitState shows connecting
                                                   // only while LastState is not offline.
                                                   Thread.Sleep(500);
                                                   GoOffline(false);
                                                   SetWaitState();
                                               }
                                           }), DispatcherPriority.Normal));
        }
        #endregion

        #region ClientOnSocketError(object sender, Exception ex)

        /// <summary>
        /// The client on socket error.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="ex">
        /// The ex.
        /// </param>
        private void ClientOnSocketError(object sender, Exception ex)
        {
            Task.Factory.StartNew(
                () =>
                Application.Current.Dispatcher.Invoke(
                    new Action(() =>
                    {
                        var client = sender as SJXmppSession;
                        // Unlike ClientOnError, this filter does not require a session sender,
                        // though the balloon does. ObjectDisposedException,
                        // AuthenticationException, ConnectTimeoutException, NullReferenceException
                        // and ArgumentNullException skip logging and the balloon.
                        if (App.Instance() != null && App.Instance().roster != null && !(ex is ObjectDisposedException) &&
                            !(ex is AuthenticationException) && !(ex is ConnectTimeoutException) && !(ex is NullReferenceException)
                            && !(ex is ArgumentNullException))
                        {
                            LogWindow.Log("SOCKET ERROR: " + ex.Message);
                            LogWindow.Log("Exception Type: " + ex.GetType());
                            LogWindow.Log("StackTrace: " + ex.StackTrace);

                            if (client != null && App.configuration.UserProfile.showBalloon)
                            {
                                var baloonClient = App.Instance().roster.FindClientByProfileName(client.profileName);
                                var baloon = new AlertBaloon(baloonClient);

                                baloon.SetText(DORDETEC.Resources.CommonSocketError + " - " + ex.Message);

                                App.Instance().roster.trayIcon.
                                    ShowCustomBalloon(
                                                        baloon, PopupAnimation.Slide,
                                                        App.configuration.UserProfile.baloonTime*1000);
                            }
                        }
                        if (client != null)
                        {
                            Thread.Sleep(500);
                            // Same offline sequence as ClientOnError: pause, close without saving
                            // the roster, then show the waiting state.
                            GoOffline(false);
                            SetWaitState();
                        }
                    }), DispatcherPriority.Normal));
        }
        #endregion

        #region void ClientOnStreamError(object sender, Element e)

        /// <summary>
        /// Событие на ошибку в потоке event
        /// </summary>
        /// <param name="sender">объект отправителя события</param>
        /// <param name="e">Объект event аргументов</param>
        private void ClientOnStreamError(object sender, Element e)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(new Action(() =>
                                                                                    {
                                                                                        var client = sender as SJXmppSession;
                                                                                        if (client != null && App.Instance() != null && App.Instance().roster != null)
                                                                                        {
                                                                                            string errormsg;

                                                                                            Error error;
                                                                                            // The message depends on the last child of the
                                                                                            // stream error. An Error node is turned into text
                                                                                            // through its code, and any other node contributes
                                                                                            // its own text value.
                                                                                            if (e.LastNode is Error)
                                                                                            {
                                                                                                // The error child is looked up by name again. When
                                                                                                // it is not found, the whole element is appended to
                                                                                                // the unexpected-error text.
                                                                                                error = (Error)e.SelectSingleElement("error");
                                                                                                if (error != null)
                                                                                                {
                                                                                                    errormsg = DORDETEC.Resources.CommonStreamError + " " + CreateProfile2.GetRegErrorMsg(error.Code);
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    errormsg = DORDETEC.Resources.CommonUnexpectedError + " " +
                                                                                                                   e;
                                                                                                }
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                errormsg = DORDETEC.Resources.CommonStreamError + " " + e.LastNode.Value;
                                                                                            }

                                                                                            // для случая, когда произошел вход с другого места и сервер закрывает старое соединение
                                                                                            var isReplaced = e.LastNode.Value == ReplacedByNewConnection;

                                                                                            // A takeover by a new login on the same account
                                                                                            // shows no balloon but still goes offline below.
                                                                                            // Every other stream error shows its message when
                                                                                            // balloons are enabled.
                                                                                            if (!isReplaced && App.configuration.UserProfile.showBalloon)
                                                                                            {
                                                                                                var baloonClient = App.Instance().roster.FindClientByProfileName(client.profileName);
                                                                                                var baloon = new AlertBaloon(baloonClient);

                                                                                                baloon.SetText(errormsg);
                                                                                                App.Instance().roster.trayIcon.
                                                                                                   ShowCustomBalloon(
                                                                                                                       baloon, PopupAnimation.Slide,
                                                                                                                       App.configuration.UserProfile.baloonTime*1000);
                                                                                            }
                                                                                        }

                                                                                        if (client != null)
                                                                                        {
                                                                                            Thread.Sleep(500);
                                                                                            GoOffline(false);
                                                                                            SetWaitState();
                                                                                        }
                                                                                    }), DispatcherPriority.Normal));
        }
        #endregion

        #region ClientOnAuthError(object sender, Element e)

        /// <summary>
        /// Событие на ошибку аутентефикации
        /// </summary>
        /// <param name="sender">отправитель события</param>
        /// <param name="e"></param>
        private void ClientOnAuthError(object sender, Element e)
        {
            // Unlike the other handlers, this one calls Dispatcher.Invoke directly. The thread
            // that raised the event therefore waits until the login dialog is closed and the
            // follow-up work is done.
            Application.Current.Dispatcher.Invoke(new Action(() =>
                                                        {
                                                            var client = sender as SJXmppSession;

                                                            // check to see if this is our client
                                                            if (client != null && profile.profileName == client.profileName)
                                                            {
                                                                var dlg = new AccountLogin(profile.imId, DORDETEC.Resources.CommonJabberID);
                                                                var result = dlg.ShowDialog();

                                                                // ShowDialog returns a nullable bool. Only true
                                                                // continues; null or false puts the account offline
                                                                // as the user's choice.
                                                                if (result != null && (bool)result)
                                                                {
                                                                    // The new password goes into RTPassword and the
                                                                    // session, and the session reopens before the
                                                                    // password is stored, so a failed encryption below
                                                                    // does not stop the new login.
                                                                    RTPassword = dlg.PasswordTextBox.Password;
                                                                    session.Password = RTPassword;
                                                                    App.Instance().roster.SetConnectingRosterState();

                                                                    session.Open();

                                                                    // save password to accounts.cfg if needed
                                                                    var p = profile;
                                                                    // Without savePassword, the stored encrypted
                                                                    // password is cleared. With it, a failed
                                                                    // EncryptPassword shows an error that includes
                                                                    // whatever was written to encryptedPassword, and the
                                                                    // method returns before the configuration is saved.
                                                                    if (!dlg.savePassword)
                                                                    {
                                                                        p.encryptedPassword = string.Empty;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (Accounts.EncryptPassword(dlg.PasswordTextBox.Password, out p.encryptedPassword) == false)
                                                                        {
                                                                            MBox.Error(DORDETEC.Resources.ErrorEncryptAndSaveAccountData + ": " + p.encryptedPassword);
                                                                            return;
                                                                        }
                                                                    }

                                                                    // The configuration is reloaded first and this
                                                                    // profile's entry is replaced afterwards, so this
                                                                    // entry wins while other profiles stay as reloaded.
                                                                    App.configuration.Reload();
                                                                    App.configuration.ImProfileList[profile.profileName] = p;
                                                                    App.SaveConfig();
                                                                }
                                                                else
                                                                {
                                                                    // Cancelling records offline as the user's choice,
                                                                    // so SetWaitState, CheckState and CheckReconnect do
                                                                    // not bring the account back.
                                                                    LastState = MyState.S_OFFLINE;
                                                                    GoOffline(false);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // A session that does not belong to this client's
                                                                // profile is treated as an internal error, and the
                                                                // application shuts down.
                                                                MBox.Error(DORDETEC.Resources.ErrorInternalCantFindClient);
                                                                App.Current.Shutdown();
                                                            }
                                                        }), DispatcherPriority.Normal);
        }
        #endregion

        #region void ClientOnRosterEnd(object sender)

        /// <summary>
        /// Конец обновления ростера
        /// </summary>
        /// <param name="sender">объект отправителя</param>
        private void ClientOnRosterEnd(object sender)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(new Action(() =>
                                                                                    {
                                                                                        // rosterLoaded belongs to the shared roster window,
                                                                                        // not to this client. It is set before the profile
                                                                                        // check, so the end of any account's roster load
                                                                                        // marks it as loaded.
                                                                                        App.Instance().roster.rosterLoaded = true;

                                                                                        var client = sender as SJXmppSession;
                                                                                        if (client != null && profile.profileName == client.profileName)
                                                                                        {
                                                                                            // For this client's own session, once the full list
                                                                                            // has arrived, the current presence is applied, the
                                                                                            // tree is refreshed and the configuration is saved.
                                                                                            App.Instance().roster.ChangeCurrentPresence(this);
                                                                                            RefreshRoster();
                                                                                            App.SaveConfig();
                                                                                        }
                                                                                    }), DispatcherPriority.Normal));
        }
        #endregion

        #region void ClientXmppOnClose(object sender)

        /// <summary>
        /// Событие на закрытия клиента
        /// </summary>
        /// <param name="sender">отправитель события</param>
        private void ClientXmppOnClose(object sender)
        {
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(new Action(() =>
                                                                                    {
                                                                                        var client = sender as SJXmppSession;
                                                                                        if (App.Instance() != null && client != null)
                                                                                        {
                                                                                            LogWindow.Log("SOCKET CLOSED: " + client.profileName);

                                                                                            var instance = App.Instance();
                                                                                            if (instance != null)
                                                                                            {
                                                                                                // On close, the chat window's online controls are
                                                                                                // disabled and GoOffline runs with the default
                                                                                                // saveRoster. The roster is saved and reloaded and
                                                                                                // the main window state updated, which needs
                                                                                                // _mainWindow to be set.
                                                                                                var chatWindow = instance.GetChatWindow(this);

                                                                                                chatWindow?.DisableOnlineControls();

                                                                                                GoOffline();
                                                                                            }
                                                                                        }
                                                                                    }), DispatcherPriority.Normal));
        }
        #endregion

        #region void ClientOnRosterStart(object sender)

        /// <summary>
        /// Запуск обновления ростера
        /// </summary>
        /// <param name="sender">объект отправителя</param>
        private void ClientOnRosterStart(object sender)
        {
            // Runs on the raising thread without dispatching. While the flag is false,
            // ClientOnRosterItem only adds or updates contacts and skips the per-item save and
            // refresh.
            App.Instance().roster.rosterLoaded = false;
        }
        #endregion

        #region void ClientOnPresence(object sender, Presence pres)

        /// <summary>
        /// Событие изменения состояние контакта
        /// </summary>
        /// <param name="sender">объект отправителя</param>
        /// <param name="pres">объект Presence</param>
        private void ClientOnPresence(object sender, Presence pres)
        {
            // Presence handling moves to the dispatcher because it can open confirmation dialogs
            // and changes contact visuals and chat tabs.
            Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(new Action(() =>
                                        {
                                            LogWindow.Log("== presence=" + pres);
                                            var client = sender as SJXmppSession;
                                            if (client != null && profile.profileName == client.profileName)
                                            {
                                                // The contact is looked up once before the switch;
                                                // the subscribe branch looks it up again after
                                                // adding it.
                                                var contact = FindContact(pres.From.Bare);
                                                switch (pres.Type)
                                                {
                                                    case PresenceType.subscribe:
                                                        ChatWindow.PlaySound(App.configuration.UserProfile.systemSound);
                                                        var confirmResult = MBox.Confirm(DORDETEC.Resources.CommonConfirm, string.Format(DORDETEC.Resources.SubscriptionRequestConfirm, pres.From.Bare), DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);

                                                        // Yes approves the request. If the JID is not in the
                                                        // roster yet, it is also added on the server and a
                                                        // subscription is requested in return.
                                                        if (confirmResult != null && (bool)confirmResult)
                                                        {
                                                            var jid = new Jid(pres.From.Bare);

                                                            session.PresenceManager.ApproveSubscriptionRequest(jid);

                                                            // Добавляем подтвердившего в "From" в ростер
                                                            if (FindContact(jid.Bare) == null)
                                                            {
                                                                session.RosterManager.AddRosterItem(jid);
                                                                session.PresenceManager.Subscribe(jid);
                                                            }

                                                            // The requester is also added locally as a non-real
                                                            // contact. If a chat tab for that contact is open,
                                                            // its visuals are refreshed.
                                                            var item = new RosterItem(new Jid(pres.From.Bare));
                                                            AddOrUpdateContact(item, false);

                                                            contact = FindContact(pres.From.Bare);

                                                            var chatWindow = App.Instance().GetChatWindow(this);
                                                            var tab = chatWindow?.FindContactTab(contact);
                                                            if (tab != null)
                                                            {
                                                                tab.InitVisualState();
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // No, or a closed dialog, refuses the request.
                                                            session.PresenceManager.RefuseSubscriptionRequest(new Jid(pres.From.Bare));
                                                        }

                                                        break;
                                                    case PresenceType.subscribed:
                                                        // When a peer accepts our request, an available
                                                        // presence with our current show is sent to the
                                                        // exact sender. For sender "user@host" with resource
                                                        // "res" the To is "user@host/res"; with no resource
                                                        // it is "user@host/".
                                                        SendPresence(new Presence {To = pres.From.Bare + '/' + pres.From.Resource, Show = GetXmppState(), Type = PresenceType.available});
                                                        break;
                                                    // я превентивно обновляю презенс : )
                                                    case PresenceType.probe:
                                                        // A probe gets the same reply as subscribed: an
                                                        // available presence with our show, addressed to the
                                                        // prober's full address.
                                                        var from = pres.From.Bare + '/' + pres.From.Resource;

                                                        var myState = new Presence {To = from, Show = GetXmppState(), Type = PresenceType.available };
                                                        SendPresence(myState);
                                                        break;
                                                    default:
                                                        // C# matches case labels regardless of their order,
                                                        // so unavailable below still takes its own case.
                                                        // Every remaining type, available included, stores
                                                        // the sender's resource.
                                                        if (contact != null)
                                                            contact.data.resource = pres.From.Resource;
                                                        break;
                                                    case PresenceType.unavailable:
                                                        // An unavailable presence clears the stored
                                                        // resource.
                                                        if (contact != null)
                                                            contact.data.resource = string.Empty;
                                                        break;
                                                }

                                                // это вообще не присутствие запросы если отдельно их обрабатывать
                                                if (contact != null && pres.Type != PresenceType.subscribe)
                                                {
                                                    // Subscribe requests are excluded here. For every
                                                    // other presence from a known contact, the type and
                                                    // show are copied onto the contact, and show is cast
                                                    // by numeric value into StateTypes, so both enums
                                                    // must keep matching values.
                                                    contact.presence = pres.Type;
                                                    contact.state = (StateTypes)pres.Show;
                                                    contact.InitVisualState();

                                                    MainWindow.UpdateUserChatTab(pres.Status, contact);
                                                }

                                                // The tree is refreshed after every presence from
                                                // this client's session, subscription requests
                                                // included.
                                                RefreshRoster();
                                            }
                                            else
                                            {
                                                MBox.Error(DORDETEC.Resources.ErrorInternalCantFindClient);
                                                App.Current.Shutdown();
                                            }
                                        }), DispatcherPriority.Normal));
        }
        #endregion

        #region ClientOnRosterItem(object sender, RosterItem item)

        /// <summary>
        /// It is called every time a roster item is received from the server.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="item">The item.</param>
        void ClientOnRosterItem(object sender, RosterItem item)
        {
            App.Instance().roster.Dispatch(() =>
                                                 {
                                                     LogWindow.Log("Roster Item=" + item);

                                                     var client = sender as SJXmppSession;
                                                     if (client != null && profile.profileName == client.profileName)
                                                     {
                                                         // The existing contact is looked up before
                                                         // AddOrUpdateContact runs, so for a new JID it stays
                                                         // null and the extra steps below are skipped.
                                                         var contact = FindContact(item.Jid.Bare);
                                                         switch (item.Subscription)
                                                         {
                                                             // All four subscription states go through the same
                                                             // add-or-update path as real roster contacts, which
                                                             // stores the item's subscription on the contact.
                                                             case SubscriptionType.both:
                                                             case SubscriptionType.from:
                                                             case SubscriptionType.to:
                                                             case SubscriptionType.none:
                                                                 AddOrUpdateContact(item, true);

                                                                 // Once the initial list has finished, each item also
                                                                 // updates its chat tab, saves the contact and
                                                                 // refreshes the tree. During the initial load,
                                                                 // ClientOnRosterEnd refreshes the tree once at the
                                                                 // end.
                                                                 if (App.Instance().roster.rosterLoaded && contact != null)
                                                                 {
                                                                     MainWindow.UpdateUserChatTab(string.Empty, contact);
                                                                     SaveRosterContact(contact);
                                                                     RefreshRoster();
                                                                 }
                                                                 break;
                                                             case SubscriptionType.remove:
                                                                 // A remove item deletes the stored contact and takes
                                                                 // it out of the tree; an unknown JID is ignored.
                                                                 if (contact != null)
                                                                 {
                                                                     DeleteContact(contact);
                                                                     RefreshRoster();
                                                                 }
                                                                 break;
                                                         }
                                                     }
                                                     else
                                                     {
                                                         MBox.Error(DORDETEC.Resources.ErrorInternalCantFindClient);
                                                         App.Current.Shutdown();
                                                     }
                                                 }, true);
        }
        #endregion

        #region void AddIntoGroupObject(ref RosterGroup group, RosterItem item, bool realRosterItem = false)

        /// <summary>
        ///   Добавление контакта в группу
        /// </summary>
        /// <param name="group"> группа, где добавляется контакт </param>
        /// <param name="item"> добавляемый контакт </param>
        /// <param name="realRosterItem"> флаг реального контакта</param>
        protected void AddIntoGroupObject(ref RosterGroup group, RosterItem item, bool realRosterItem = false)
        {
            // Each call creates a new contact object. The roster list avoids duplicates
            // by comparing JID, not display text.
            var contact = new RosterContact(this, item.Name, item.Jid.Bare, item.Jid.Resource)
            {
                IsReal = realRosterItem,
                data = { subscr = item.Subscription, profileName = profile.profileName }
            };
            contact.InitVisualState();
            // The group is recorded on the contact before placement, and RemoveContact later uses
            // it to find the node to remove from. The contact is saved only when no database row
            // exists yet for its imId and profile.
            contact.group = group;

            // Сохранение контакта в базе данных: only a new one, AddOrUpdateContact saves a stored one with its data
            if (App.ContactManager.GetContactRowId(contact.data.imId, contact.data.profileName) == null)
                ExecuteWrapperHelper.Execute(contact.Save);

            // Добавление в группу контакта
            if (App.configuration.UserProfile.showGroups)
            {
                // With groups shown, the contact joins the given group unless a contact with the
                // same imId is already there, so repeated roster items do not duplicate it.
                if (group != null)
                {
                    // save to Roster GUI list
                    var items = group.Items.OfType<RosterContact>().ToArray();
                    if (items.All(x => x.data.imId != contact.data.imId))
                    {
                        group.Items.Add(contact);
                    }
                }
                else
                {
                    // Without a group, the contact goes to the group with an empty name, again
                    // checked by imId, and the method returns once it is added.
                    group = FindGroup(String.Empty);
                    if (group != null)
                    {
                        // save to Roster GUI list
                        var items = group.Items.OfType<RosterContact>().ToArray();
                        if (items.All(x => x.data.imId != contact.data.imId))
                        {
                            group.Items.Add(contact);
                            return;
                        }
                    }

                    // Reached when no unnamed group is found or the found one already lists this
                    // imId. A new unnamed group is then appended to the client's items with the
                    // contact in it.
                    group = new RosterGroup(this, String.Empty);
                    Items.Add(group);       // save to Roster GUI list
                    group.Items.Add(contact);
                }
            }
            else
            {
                // save to Roster GUI list
                var contacts = Items.OfType<RosterContact>().ToArray();
                // With groups hidden, contacts sit directly under the client's items and are
                // deduplicated by imId there. The group argument is still recorded on the contact.
                if (contacts.All(x => x.data.imId != contact.data.imId))
                {
                    Items.Add(contact);
                }
            }
        }
        #endregion

        #region AddIntoGroup(string groupName, RosterItem item, bool realRosterItem = false)

        /// <summary>
        ///   Добавление контакта в группу
        /// </summary>
        /// <param name="groupName"> Имя группы </param>
        /// <param name="item"> Добавляемый контакт </param>
        /// <param name="realRosterItem"> Флаг реального контакта </param>
        public void AddIntoGroup(string groupName, RosterItem item, bool realRosterItem = false)
        {
            RosterGroup group = null;
            // An existing group is reused through the ref argument. A new group object is created
            // otherwise, but it enters the tree only when groups are shown; with groups hidden it
            // serves only as the contact's group reference.
            if (!HasGroup(groupName, ref group))
            {
                group = new RosterGroup(this, groupName);

                if (App.configuration.UserProfile.showGroups)
                    Items.Add(group);
            }

            AddIntoGroupObject(ref group, item, realRosterItem);
        }
        #endregion

        #region void DeleteContact(RosterContact contact)

        /// <summary>
        ///   Удаление контакта
        /// </summary>
        /// <param name="contact"> Удаляемый контакт </param>
        public void DeleteContact(RosterContact contact)
        {
            // Delete runs first, then the node leaves the tree. RemoveContact logs failures
            // instead of throwing them.
            contact.Delete();
            RemoveContact(contact);
        }
        #endregion

        #region RemoveContact(RosterContact contact)
        /// <summary>
        /// Удаление контакта
        /// </summary>
        /// <param name="contact">удаляемый контакт</param>
        public void RemoveContact(RosterContact contact)
        {
            if (contact != null)
            {
                try
                {
                    // With groups shown, the contact leaves its own group, and a group left empty
                    // is removed from the client's items too. Removing the last contact of a group
                    // named "Work", for example, also removes the "Work" node.
                    if (App.configuration.UserProfile.showGroups && contact.group != null)
                    {
                        contact.group.Items.Remove(contact);
                        if (contact.group.Items.Count == 0)
                            Items.Remove(contact.group);
                    }
                    else
                    {
                        // With groups hidden, or for a contact without a group, it is removed
                        // directly from the client's items.
                        Items.Remove(contact);
                    }
                }
                catch (Exception e)
                {
                    LogWindow.Log(string.Format("RemoveContact: Exception. Message: {0}", e.Message));
                }
            }
        }
        #endregion

        #region AddContact(RosterItem item, bool realRosterItem = false)
        /// <summary>
        /// Добавление контакта
        /// </summary>
        /// <param name="item">добавляемый контакт</param>
        /// <param name="realRosterItem">Флаг реального контакта</param>
        public void AddContact(RosterItem item, bool realRosterItem = false)
        {
            if (item != null)
            {
                try
                {
                    // Each group on the item gets its own call, so an item in two groups appears
                    // as two contact objects, one in each group. An item without groups goes to
                    // the group with an empty name.
                    var groups = item.GetGroups();

                    if (groups.Count > 0)
                    {
                        for (var i = 0; i < groups.Count; i++)
                        {
                            var subItem = groups.Item(i);
                            AddIntoGroup(subItem.Value, item, realRosterItem);
                        }
                    }
                    else
                    {
                        AddIntoGroup(String.Empty, item, realRosterItem);
                    }
                }
                catch (Exception e)
                {
                    // Any exception is logged, and the rest of the add is abandoned.
                    LogWindow.Log(string.Format("AddContact: Exception. Message: {0}", e.Message));
                }
            }
        }
        #endregion

        #region AddOrUpdateContact(RosterItem item, bool realRosterContact = false, bool onlyRefresh = false)
        /// <summary>
        /// Добавление или обновление контакта
        /// </summary>
        /// <param name="item">контакт</param>
        /// <param name="realRosterContact">Флаг реального контакт</param>
        /// <param name="onlyRefresh">Обновить контакты в ростере</param>
        public void AddOrUpdateContact(RosterItem item, bool realRosterContact = false, bool onlyRefresh = false)
        {
            try
            {
                if (item != null)
                {
                    // Contacts are matched by bare JID, so different resources of one address
                    // count as the same contact.
                    var oldContact = FindContact(item.Jid.Bare);

                    if (oldContact == null)
                    {
                        // just add to roster
                        AddContact(item, realRosterContact);
                    }
                    else
                    {
                        // remove from roster, because the new contact can be in another
                        // group
                        if (!onlyRefresh)
                        {
                            // The rebuilt contact is added with realRosterItem false; IsReal is
                            // set from realRosterContact further down.
                            RemoveContact(oldContact);

                            // add to roster new updated item
                            AddContact(item);
                        }

                        // With onlyRefresh, no rebuild happens, and this finds the old contact
                        // itself. The copies below then change nothing except subscription, IsReal
                        // and the group name.
                        var contact = FindContact(item.Jid.Bare);
                        contact.state = oldContact.state;
                        contact.presence = oldContact.presence;
                        // The old contact's state, presence and data carry over, so stored fields
                        // such as the PGP key, the ignore flag and the resource survive the
                        // rebuild. Only the subscription, IsReal and the first group's name are
                        // taken from the item.
                        contact.data = oldContact.data;
                        contact.data.subscr = item.Subscription;
                        contact.IsReal = realRosterContact;
                        // With several groups only the first is recorded as groupName; an item
                        // with no groups keeps the previous name.
                        if (item.GetGroups().Count > 0)
                            contact.data.groupName = item.GetGroups().Item(0).Value;

                        contact.InitVisualState();

                        // The updated contact is saved through the execution wrapper;
                        // AddIntoGroupObject saves only contacts that have no stored row yet.
                        ExecuteWrapperHelper.Execute(contact.Save);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception goes to App.HandleError and does not reach the roster or presence
                // handler that called this method.
                App.HandleError(e);
            }
        }
        #endregion
        
        #region void SendTypingNotification(string imId)

        /// <summary>
        /// Отправка сообщения о том что вы что-то набираете
        /// </summary>
        /// <param name="imId"> Адрес собеседника </param>
        public override void SendTypingNotification(string imId)
        {
            LogWindow.Log("SendTypingNotification: NotImpelemented");
        }
        #endregion

        #region void SendStopTypingNotification(string imId)

        /// <summary>
        /// Отправка сообщения о том что вы закончили набор текста
        /// </summary>
        /// <param name="imId"> Адрес собеседника </param>
        public override void SendStopTypingNotification(string imId)
        {
            LogWindow.Log("SendStopTypingNotification: NotImpelemented");
        }
        #endregion

        #region void GetUinInfo(string imId)

        /// <summary>
        /// Запрос о информации об интернет - пейджере
        /// </summary>
        /// <param name="imId"> Информации UIN </param>
        public override void GetUinInfo(string imId)
        {
            LogWindow.Log("GetUinInfo: NotImpelemented");
        }
        #endregion

        #region void SendMessage(string screenName, string msg)
        public override void SendMessage(string screenName, string msg)
        {
            LogWindow.Log("SendMessage: NotImpelemented");
        }
        #endregion
    }
}
