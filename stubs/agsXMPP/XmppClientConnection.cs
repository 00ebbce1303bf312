/*
 * Stand-in for agsXMPP, the .NET XMPP client library the program was written against; no
 * package registry serves it. Written from the program's calls and from RFC 6120/6121 and the
 * XEPs named in each file, with only the types and members the program uses. It is a working
 * client: TCP with STARTTLS or direct TLS, SOCKS5, HTTP CONNECT, BOSH and HTTP polling; SASL
 * PLAIN, resource binding and session; in-band registration; roster, presence, messages,
 * IQ tracking, vCards and disco#info answers. Open() runs the connection on its own thread and
 * every event is raised there, with the connection as sender.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using agsXMPP.Net;
using agsXMPP.Net.Dns;
using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.caps;
using agsXMPP.protocol.iq.disco;
using agsXMPP.protocol.iq.register;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml.Dom;
using agsXMPP.Xml.Xpnet;

namespace agsXMPP
{
    public delegate void ObjectHandler(object sender);

    public delegate void ErrorHandler(object sender, Exception ex);

    public delegate void XmlHandler(object sender, string xml);

    public delegate void XmppElementHandler(object sender, Element e);

    public delegate void IqCB(object sender, IQ iq, object data);

    public enum XmppConnectionState
    {
        /// <summary>
        /// Only three states exist in this stub; agsXMPP's own XmppConnectionState also has
        /// intermediate states such as Connected, Authenticating and Binding, so code waiting for
        /// those states never sees them here.
        /// </summary>
        Disconnected, Connecting, SessionStarted
    }

    // Sends IQs and hands each reply (result or error with the same id) to its callback.
    public class IqGrabber
    {
        private readonly XmppClientConnection con;
        private readonly Dictionary<string, KeyValuePair<IqCB, object>> pending = new Dictionary<string, KeyValuePair<IqCB, object>>();

        internal IqGrabber(XmppClientConnection con) { this.con = con; }

        public void SendIq(IQ iq, IqCB cb, object cbArg)
        {
            if (iq.Id == null) iq.GenerateId();
            lock (pending) pending[iq.Id] = new KeyValuePair<IqCB, object>(cb, cbArg);
            con.Send(iq);
        }

        public void Remove(string id)
        {
            lock (pending) pending.Remove(id);
        }

        internal bool Handle(IQ iq)
        {
            KeyValuePair<IqCB, object> cb;
            if ((iq.Type != IqType.result && iq.Type != IqType.error) || iq.Id == null) return false;
            lock (pending)
            {
                if (!pending.TryGetValue(iq.Id, out cb)) return false;
                pending.Remove(iq.Id);
            }
            cb.Key(con, iq, cb.Value);
            return true;
        }
    }

    public class XmppClientConnection
    {
        public delegate void RosterHandler(object sender, RosterItem item);

        private const string StreamHeader = "<stream:stream to='{0}' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0' xml:lang='en'>";
        private ClientSocket socket;
        private SocketConnectionType socketType;
        private XmlReader reader;
        private volatile XmppConnectionState state;
        private volatile bool closing;
        private int generation;
        internal DiscoManager discoManager;

        public XmppClientConnection()
        {
            Port = 5222;
            AutoRoster = true;
            AutoPresence = true;
            AutoResolveConnectServer = true;
            UseStartTLS = true;
            DiscoInfo = new DiscoInfo();
            IqGrabber = new IqGrabber(this);
            PresenceManager = new PresenceManager(this);
            RosterManager = new RosterManager(this);
            SocketConnectionType = SocketConnectionType.Direct;
        }

        public string Server { get; set; }
        public string ConnectServer { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Resource { get; set; }
        public bool UseSSL { get; set; }
        public bool UseStartTLS { get; set; }
        public bool AutoResolveConnectServer { get; set; }
        public bool AutoRoster { get; set; }
        public bool AutoPresence { get; set; }
        public bool RegisterAccount { get; set; }
        public string ClientVersion { get; set; }
        public bool EnableCapabilities { get; set; }
        public Capabilities Capabilities { get; set; }
        public DiscoInfo DiscoInfo { get; private set; }
        public IqGrabber IqGrabber { get; private set; }
        public PresenceManager PresenceManager { get; private set; }
        public RosterManager RosterManager { get; private set; }

        public XmppConnectionState XmppConnectionState
        {
            get { return state; }
        }

        // Setting the type makes a fresh socket of the matching class for the caller to configure.
        public SocketConnectionType SocketConnectionType
        {
            get { return socketType; }
            set
            {
                socketType = value;
                switch (value)
                {
                    case SocketConnectionType.HTTP_POLL: socket = new PollClientSocket(); break;
                    case SocketConnectionType.HTTP_BOSH: socket = new BoshClientSocket(); break;
                    case SocketConnectionType.SOCKS5_PROXY: socket = new Socks5Socket(); break;
                    case SocketConnectionType.HTTP_CONNECT: socket = new ConnectClientSocket(); break;
                    default: socket = new ClientSocket(); break;
                }
            }
        }

        public ClientSocket ClientSocket
        {
            get { return socket; }
        }

        public event ObjectHandler OnLogin;
        public event ObjectHandler OnClose;
        public event ErrorHandler OnError;
        public event ErrorHandler OnSocketError;
        public event XmppElementHandler OnStreamError;
        public event XmppElementHandler OnAuthError;
        public event XmlHandler OnReadXml;
        public event XmlHandler OnWriteXml;
        public event RegisterEventHandler OnRegisterInformation;
        public event ObjectHandler OnRegistered;
        public event XmppElementHandler OnRegisterError;
        public event ObjectHandler OnRosterStart;
        public event RosterHandler OnRosterItem;
        public event ObjectHandler OnRosterEnd;
        public event IqHandler OnIq;
        public event MessageHandler OnMessage;
        public event PresenceHandler OnPresence;

        // Starts connecting and logging in on a new thread; the events tell how it goes.
        public void Open()
        {
            var gen = Interlocked.Increment(ref generation);
            closing = false;
            state = XmppConnectionState.Connecting;
            new Thread(() => Run(gen)) { IsBackground = true, Name = "XMPP " + Username + "@" + Server }.Start();
        }

        // Ends the stream; the server's closing tag then ends the connection.
        public void Close()
        {
            closing = true;
            if (state == XmppConnectionState.Disconnected) return;
            try
            {
                Send("</stream:stream>");
            }
            catch (Exception)
            {
                SocketDisconnect();
            }
        }

        public void SocketDisconnect()
        {
            closing = true;
            socket.Disconnect();
            state = XmppConnectionState.Disconnected;
        }

        public void Send(Element e)
        {
            if (state == XmppConnectionState.Disconnected) return;
            try
            {
                Send(e.ToString());
            }
            catch (Exception ex)
            {
                if (!closing && OnSocketError != null) OnSocketError(this, ex);
            }
        }

        public void UpdateCapsVersion()
        {
            if (Capabilities != null) Capabilities.SetVersion(DiscoInfo);
        }

        private void Send(string xml)
        {
            if (OnWriteXml != null) OnWriteXml(this, xml);
            socket.Send(xml);
        }

        private void Run(int gen)
        {
            var opened = false;
            try
            {
                var host = ConnectServer ?? Server;
                var port = Port;
                string srvHost;
                int srvPort;
                try
                {
                    if (AutoResolveConnectServer && socketType == SocketConnectionType.Direct &&
                        SrvResolver.Resolve((UseSSL ? "_xmpps-client._tcp." : "_xmpp-client._tcp.") + Server, out srvHost, out srvPort))
                    {
                        host = srvHost;
                        port = srvPort;
                    }
                }
                catch (Exception)
                {
                    // the SRV lookup failed (no DNS server): go on with the host itself, as agsXMPP does
                }
                socket.Connect(host, port, Server);
                if (closing) return;
                opened = true;
                // TLS is for TCP; the HTTP transports leave it to the HTTP layer
                var tcp = !(socket is HttpClientSocket);
                if (UseSSL && tcp) socket.StartTls(Server);
                var features = OpenStream();
                if (UseStartTLS && !UseSSL && tcp && features.HasTag("starttls"))
                {
                    Send("<starttls xmlns='urn:ietf:params:xml:ns:xmpp-tls'/>");
                    if (Need(Next()).TagName != "proceed") return;
                    socket.StartTls(Server);
                    features = OpenStream();
                }
                if (RegisterAccount && !Register()) return;
                if (!Authenticate(features)) return;
                features = OpenStream();
                if (!Bind(features)) return;
                state = XmppConnectionState.SessionStarted;
                if (OnLogin != null) OnLogin(this);
                if (AutoRoster) RequestRoster();
                if (AutoPresence)
                    Send(new Presence { Capabilities = EnableCapabilities ? Capabilities : null });
                Element el;
                while ((el = Next()) != null)
                {
                    try
                    {
                        Dispatch(el);
                    }
                    catch (Exception ex)
                    {
                        if (OnError != null) OnError(this, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                if (!closing && gen == generation && !(ex is EndOfStreamException)) Report(ex);
            }
            finally
            {
                if (gen == generation)
                {
                    socket.Disconnect();
                    state = XmppConnectionState.Disconnected;
                    if (opened && OnClose != null) OnClose(this);
                }
            }
        }

        private void Report(Exception ex)
        {
            if (ex is XmlException)
                ex = socket.Eof ? (Exception)new IOException("The server closed the connection") : new InvalidTokenException(ex.Message);
            if ((ex is IOException || ex is SocketException || ex is WebException || ex is ObjectDisposedException ||
                 ex is ConnectTimeoutException) && OnSocketError != null)
                OnSocketError(this, ex);
            else if (OnError != null)
                OnError(this, ex);
        }

        // Sends the stream header and returns the server's stream features.
        private Element OpenStream()
        {
            Send(string.Format(StreamHeader, Server));
            reader = XmlReader.Create(socket.ReadStream, new XmlReaderSettings { CloseInput = false, DtdProcessing = DtdProcessing.Prohibit });
            reader.MoveToContent();
            if (reader.LocalName != "stream" || reader.NamespaceURI != Streams.NS)
                throw new InvalidTokenException("Expected a stream header, got <" + reader.Name + ">");
            if (OnReadXml != null)
            {
                var header = ElementReader.Create(Streams.NS, "stream");
                foreach (var a in new[] { "from", "id", "version" })
                    header.SetAttribute(a, reader.GetAttribute(a));
                var sb = new StringBuilder();
                header.Write(sb, null, false);
                OnReadXml(this, sb.ToString());
            }
            return Need(Next());
        }

        // The next element of the stream; null when the stream ends (a stream error ends it too).
        private Element Next()
        {
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.EndElement)
                {
                    if (OnReadXml != null) OnReadXml(this, "</stream:stream>");
                    return null;
                }
                if (reader.NodeType != XmlNodeType.Element) continue;
                var e = ElementReader.Read(reader);
                if (OnReadXml != null) OnReadXml(this, e.ToString());
                if (e.TagName == "error" && e.Namespace == Streams.NS)
                {
                    if (OnStreamError != null) OnStreamError(this, e);
                    return null;
                }
                return e;
            }
            return null;
        }

        private static Element Need(Element e)
        {
            if (e == null) throw new EndOfStreamException();
            return e;
        }

        // Sends an IQ during login and waits for its reply.
        private IQ Request(IQ iq)
        {
            iq.GenerateId();
            Send(iq.ToString());
            while (true)
            {
                var reply = Need(Next()) as IQ;
                if (reply != null && reply.Id == iq.Id) return reply;
            }
        }

        // In-band registration (XEP-0077): the caller fills in the server's form.
        private bool Register()
        {
            var form = Request(new IQ { Type = IqType.get, To = Server, Query = new Register() });
            var reg = form.Query as Register;
            if (form.Type == IqType.result && reg != null)
            {
                if (OnRegisterInformation != null) OnRegisterInformation(this, new RegisterEventArgs(reg));
                var answer = new Register();
                foreach (var f in reg.Children())
                    if (f.TagName != "instructions" && f.TagName != "registered" && (f.Namespace == null || f.Namespace == reg.Namespace))
                        answer.SetTag(f.TagName, f.Value);
                form = Request(new IQ { Type = IqType.set, To = Server, Query = answer });
            }
            if (form.Type != IqType.result)
            {
                if (OnRegisterError != null) OnRegisterError(this, form);
                Send("</stream:stream>");
                return false;
            }
            if (OnRegistered != null) OnRegistered(this);
            return true;
        }

        // SASL PLAIN (RFC 4616).
        // A handler of OnAuthError may Open() again with a new password; the socket is then the
        // new connection's, so this one sends no closing tag on it.
        private bool Authenticate(Element features)
        {
            var gen = generation;
            var mechanisms = features.Child("mechanisms");
            if (mechanisms == null || !mechanisms.Children().Any(m => m.Value == "PLAIN"))
            {
                if (OnAuthError != null) OnAuthError(this, features);
                if (gen == generation) Send("</stream:stream>");
                return false;
            }
            // This stub logs in only with SASL PLAIN. agsXMPP also offers other mechanisms such as
            // DIGEST-MD5, so a server that does not list PLAIN among its mechanisms refuses the
            // login here.
            var plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Username + "\0" + Password));
            Send("<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + plain + "</auth>");
            var result = Need(Next());
            if (result.TagName != "success")
            {
                if (OnAuthError != null) OnAuthError(this, result);
                if (gen == generation) Send("</stream:stream>");
                return false;
            }
            return true;
        }

        // Resource binding, then the session if the server still wants one (RFC 3921 3).
        private bool Bind(Element features)
        {
            var bind = new Element("bind", null, "urn:ietf:params:xml:ns:xmpp-bind");
            if (Resource != null) bind.AddChild(new Element("resource", Resource, null));
            var reply = Request(new IQ { Type = IqType.set, Query = bind });
            if (reply.Type != IqType.result)
            {
                if (OnError != null) OnError(this, new Exception("Resource binding failed: " + reply));
                Send("</stream:stream>");
                return false;
            }
            Resource = new Jid(reply.Query.GetTag("jid")).Resource;
            var session = features.Child("session");
            if (session != null && !session.HasTag("optional"))
            {
                Request(new IQ { Type = IqType.set, Query = new Element("session", null, "urn:ietf:params:xml:ns:xmpp-session") });
            }
            return true;
        }

        private void RequestRoster()
        {
            var get = new IQ { Type = IqType.get, Query = new Element("query", null, RosterItem.NS) };
            IqGrabber.SendIq(get, (sender, iq, data) =>
            {
                if (OnRosterStart != null) OnRosterStart(this);
                if (iq.Query != null)
                    foreach (var item in iq.Query.Children().OfType<RosterItem>())
                        if (OnRosterItem != null) OnRosterItem(this, item);
                if (OnRosterEnd != null) OnRosterEnd(this);
            }, null);
        }

        private void Dispatch(Element el)
        {
            var iq = el as IQ;
            if (iq != null)
            {
                if (IqGrabber.Handle(iq)) return;
                var query = iq.Query;
                if (iq.Type == IqType.set && query != null && query.Namespace == RosterItem.NS)
                {
                    // a roster push (RFC 6121 2.1.6)
                    foreach (var item in query.Children().OfType<RosterItem>())
                        if (OnRosterItem != null) OnRosterItem(this, item);
                    Send(new IQ { Type = IqType.result, Id = iq.Id });
                    return;
                }
                if (discoManager != null && discoManager.Answer(iq)) return;
                if (OnIq != null) OnIq(this, iq);
            }
            else if (el is Message)
            {
                if (OnMessage != null) OnMessage(this, (Message)el);
            }
            else if (el is Presence)
            {
                if (OnPresence != null) OnPresence(this, (Presence)el);
            }
        }
    }
}
