// Stands in for the csammisrun.OscarLib OSCAR (ICQ) client library, which no package registry serves:
// the Session, i.e. one ICQ account's connection. Login is the ICQ channel-1 login (screen name and
// roasted password) at the authorization server, then the cookie at the BOS server it names; after
// that the server-stored contact list is fetched, the status set and the client announced as ready.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace csammisrun.OscarLib
{
    public class Session
    {
        private readonly string password;
        private readonly object sendLock = new object();
        private TcpClient connection;
        private NetworkStream stream;
        private ushort flapSeq;
        private int requestId;
        // the server-stored contact list; SSIManager instances made for this session share it (lock on Buddies)
        internal readonly List<SSIGroup> Groups = new List<SSIGroup>();
        internal readonly List<SSIBuddy> Buddies = new List<SSIBuddy>();

        public Session(string screenname, string password)
        {
            ScreenName = screenname;
            this.password = password;
            ClientIdentification = new ClientIdentification();
            SSI = new SSIManager(this);
            Messages = new MessageManager(this);
            Statuses = new StatusManager(this);
            ICQ = new IcqManager(this);
        }

        public string ScreenName { get; private set; }
        public Capabilities ClientCapabilities { get; set; }
        public ClientIdentification ClientIdentification { get; private set; }
        public SSIManager SSI { get; private set; }
        public MessageManager Messages { get; private set; }
        public StatusManager Statuses { get; private set; }
        public IcqManager ICQ { get; private set; }
        public bool LoggedIn { get; private set; }

        public event LoginCompletedHandler LoginCompleted;
        public event LoginFailedHandler LoginFailed;
        public event ErrorMessageHandler ErrorMessage;
        public event WarningMessageHandler WarningMessage;
        public event InformationMessageHandler StatusUpdate;
        public event ContactListFinishedHandler ContactListFinished;
        public event MasterGroupItemReceivedHandler MasterGroupItemReceived;
        public event GroupItemReceivedHandler GroupItemReceived;
        public event BuddyItemReceivedHandler BuddyItemReceived;
        public event BuddyItemRemovedHandler BuddyItemRemoved;
        public event AuthorizationRequestReceivedHandler AuthorizationRequestReceived;
        public event AuthorizationResponseReceivedHandler AuthorizationResponseReceived;
        public event FutureAuthorizationReceivedHandler FutureAuthorizationReceived;

        internal uint Uin
        {
            get { uint uin; uint.TryParse(ScreenName, out uin); return uin; }
        }

        /// <summary>
        /// Connects on a background thread; LoginCompleted or LoginFailed tells the outcome. The connection
        /// is plain TCP (the program always passes useSsl false).
        /// </summary>
        public void Logon(string host, int port, bool useSsl)
        {
            new Thread(() => Run(host, port)) { IsBackground = true }.Start();
        }

        public void Logoff()
        {
            // under the send lock, so the reading thread sees the connection gone before the server's close
            lock (sendLock)
            {
                SendFlap(Flap.Close, new byte[0]);
                Disconnect();
            }
        }

        /// <summary>Asks the server for the presence of everyone on the contact list.</summary>
        public void ActivateBuddyList()
        {
            SendSnac(Writer.Snac(0x13, 0x07));
        }

        public void AddGroup(string groupName)
        {
            SSI.AddGroup(groupName);
        }

        public void SendAuthorizationRequest(string screenname, string reason)
        {
            SendSnac(Writer.Snac(0x13, 0x18).Str8(screenname).Str16(reason).U16(0));
        }

        public void SendAuthorizationResponse(string screenname, bool grantAuthorization, string reason)
        {
            if (!LoggedIn)
            {
                throw new NotLoggedInException();
            }
            SendSnac(Writer.Snac(0x13, 0x1A).Str8(screenname).U8(grantAuthorization ? 1 : 0).Str16(reason));
        }

        internal uint NextRequestId()
        {
            return (uint)Interlocked.Increment(ref requestId);
        }

        internal void SendSnac(Writer snac)
        {
            SendFlap(Flap.Data, snac.ToArray());
        }

        private void SendFlap(int channel, byte[] data)
        {
            lock (sendLock)
            {
                try
                {
                    if (stream != null)
                    {
                        Flap.Write(stream, channel, ref flapSeq, data);
                    }
                }
                catch (IOException)
                {
                    // the reading thread sees the broken connection and reports it
                }
            }
        }

        private void Disconnect()
        {
            lock (sendLock)
            {
                LoggedIn = false;
                if (connection != null)
                {
                    connection.Close();
                }
                connection = null;
                stream = null;
            }
            lock (Buddies)
            {
                Buddies.Clear();
                Groups.Clear();
            }
        }

        private void Run(string host, int port)
        {
            Dictionary<int, byte[]> reply;
            TcpClient client = null;
            int channel;
            try
            {
                StatusUpdate?.Invoke(this, "Connecting to the authorization server");
                using (var auth = new TcpClient(host, port))
                {
                    var s = auth.GetStream();
                    ushort seq = 0;
                    Flap.Read(s, out channel);
                    var login = new Writer().U32(1).Tlv(1, Encoding.UTF8.GetBytes(ScreenName))
                        .Tlv(2, Flap.Roast(Encoding.UTF8.GetBytes(password ?? "")))
                        .Tlv(3, Encoding.UTF8.GetBytes(ClientIdentification.ClientName ?? ""))
                        .Tlv(0x16, new Writer().U16(ClientIdentification.ClientId));
                    Flap.Write(s, Flap.Login, ref seq, login.ToArray());
                    reply = new Reader(Flap.Read(s, out channel)).Tlvs();
                }
            }
            catch (Exception)
            {
                LoginFailed?.Invoke(this, LoginErrorCode.CantReachAuthServer);
                return;
            }
            if (reply.ContainsKey(8) || !reply.ContainsKey(5))
            {
                // server code 0x01: no such screen name; otherwise the password does not match
                var unknown = reply.ContainsKey(8) && new Reader(reply[8]).U16() == 0x01;
                LoginFailed?.Invoke(this, unknown ? LoginErrorCode.InvalidScreenname : LoginErrorCode.InvalidUsernameOrPassword);
                return;
            }
            try
            {
                StatusUpdate?.Invoke(this, "Connecting to the BOS server");
                var bos = Encoding.ASCII.GetString(reply[5]).Split(':');
                client = new TcpClient(bos[0], int.Parse(bos[1]));
                lock (sendLock)
                {
                    connection = client;
                    stream = client.GetStream();
                }
                Flap.Read(stream, out channel);
                SendFlap(Flap.Login, new Writer().U32(1).Tlv(6, reply[6]).ToArray());
            }
            catch (Exception)
            {
                Disconnect();
                LoginFailed?.Invoke(this, LoginErrorCode.CantReachBOSServer);
                return;
            }
            try
            {
                byte[] data;
                var s = stream;
                while (s != null && (data = Flap.Read(s, out channel)) != null && channel != Flap.Close)
                {
                    if (channel == Flap.Data)
                    {
                        HandleSnac(new Reader(data));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (sendLock)
            {
                if (connection != client)
                {
                    return; // logged off, or a new logon took over
                }
            }
            var wasLoggedIn = LoggedIn;
            Disconnect();
            if (wasLoggedIn)
            {
                ErrorMessage?.Invoke(this, ServerErrorCode.LostBOSConnection);
            }
            else
            {
                LoginFailed?.Invoke(this, LoginErrorCode.CantReachBOSServer);
            }
        }

        private void HandleSnac(Reader r)
        {
            var family = r.U16();
            var subtype = r.U16();
            r.U16();
            r.U32();
            switch ((family << 16) | subtype)
            {
                case 0x00010003: // server ready: fetch the contact list
                    StatusUpdate?.Invoke(this, "Requesting the contact list");
                    SendSnac(Writer.Snac(0x13, 0x04, NextRequestId()));
                    break;
                case 0x00130006:
                    ReadContactList(r);
                    break;
                case 0x00130008:
                case 0x00130009:
                    while (r.More)
                    {
                        var b = SSI.Store(SsiItem.Read(r));
                        if (b != null)
                        {
                            BuddyItemReceived?.Invoke(this, b);
                        }
                    }
                    break;
                case 0x0013000A:
                    while (r.More)
                    {
                        var b = SSI.Forget(SsiItem.Read(r));
                        if (b != null)
                        {
                            BuddyItemRemoved?.Invoke(this, b);
                        }
                    }
                    break;
                case 0x0013000E:
                    var code = r.U16();
                    if (code != 0)
                    {
                        WarningMessage?.Invoke(this, (ServerErrorCode)code);
                    }
                    break;
                case 0x00130015:
                    FutureAuthorizationReceived?.Invoke(this, r.Str8(), r.Str16());
                    break;
                case 0x00130019:
                    AuthorizationRequestReceived?.Invoke(this, r.Str8(), r.Str16());
                    break;
                case 0x0013001B:
                    var sn = r.Str8();
                    var granted = r.U8() != 0;
                    AuthorizationResponseReceived?.Invoke(this, sn, granted, r.Str16());
                    break;
                case 0x0003000B:
                    Statuses.Arrived(ReadUserInfo(r));
                    break;
                case 0x0003000C:
                    Statuses.Departed(ReadUserInfo(r));
                    break;
                case 0x00040007:
                    Messages.Received(r);
                    break;
                case 0x0004000C:
                    Messages.Delivered();
                    break;
                case 0x00040014:
                    Messages.TypingReceived(r);
                    break;
                case 0x00150003:
                    ICQ.MetaReply(new Reader(r.Tlvs()[1]));
                    break;
                default:
                    if (subtype == 0x0001)
                    {
                        WarningMessage?.Invoke(this, (ServerErrorCode)r.U16());
                    }
                    break;
            }
        }

        private void ReadContactList(Reader r)
        {
            r.U8();
            var items = new List<SsiItem>();
            for (var n = r.U16(); n > 0; n--)
            {
                items.Add(SsiItem.Read(r));
            }
            var modified = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(r.U32());
            SSIGroup[] groups;
            SSIBuddy[] buddies;
            lock (Buddies)
            {
                Groups.Clear();
                Buddies.Clear();
                foreach (var item in items)
                {
                    if (item.Type == 1 && item.Gid != 0)
                    {
                        Groups.Add(new SSIGroup { Name = item.Name, ID = (ushort)item.Gid });
                    }
                    else if (item.Type == 0)
                    {
                        Buddies.Add(SSIManager.ToBuddy(item));
                    }
                }
                // buddies keep the order their group's member list gives them
                var order = items.Where(i => i.Type == 1 && i.Tlvs.ContainsKey(SsiItem.Members))
                    .SelectMany(i => SSIManager.Members(i)).ToList();
                var sorted = Buddies.OrderBy(b => order.IndexOf(b.ItemID) < 0 ? int.MaxValue : order.IndexOf(b.ItemID)).ToList();
                Buddies.Clear();
                Buddies.AddRange(sorted);
                groups = Groups.ToArray();
                buddies = Buddies.ToArray();
            }
            MasterGroupItemReceived?.Invoke(this, groups.Length);
            foreach (var g in groups)
            {
                GroupItemReceived?.Invoke(this, g);
            }
            foreach (var b in buddies)
            {
                BuddyItemReceived?.Invoke(this, b);
            }
            ContactListFinished?.Invoke(this, modified.ToLocalTime());
            Statuses.SendStatus();
            SendSnac(Writer.Snac(0x01, 0x02));
            LoggedIn = true;
            StatusUpdate?.Invoke(this, "Logged in");
            LoginCompleted?.Invoke(this);
        }

        internal static UserInfo ReadUserInfo(Reader r)
        {
            var info = new UserInfo { ScreenName = r.Str8() };
            r.U16();
            var tlvs = r.Tlvs(r.U16());
            byte[] v;
            if (tlvs.TryGetValue(0x06, out v))
            {
                info.ICQUserStatus = (ushort)new Reader(v, 2).U16();
            }
            if (tlvs.TryGetValue(0x0F, out v))
            {
                info.OnlineTime = new Reader(v).U32();
            }
            return info;
        }
    }
}
