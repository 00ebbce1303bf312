// Stands in for the ICQ servers (the OSCAR authorization server and the BOS server behind it), which can
// no longer be had. One localhost port serves both steps. Accounts are given on the command line and
// everything else lives in memory while it runs: each account's server-stored contact list, its offline
// messages, authorization requests and replies waiting for its next login, and its presence. It speaks
// the subset stubs/OscarLib uses: channel-1 login with a roasted password and a cookie, the contact list
// (SNAC family 0x13) with authorization, channel-1 messages and typing (0x04), status (0x01), buddy
// arrival and departure (0x03) and the ICQ meta requests for offline messages and basic user info (0x15).
// The client's capabilities (0x02) are ignored; a user info block carries only the status and online time.
//
//   mono OscarServer.exe PORT UIN:PASSWORD[:NICK] ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using csammisrun.OscarLib;

namespace OscarServer
{
    internal class Account
    {
        public string Uin, Password, Nick;
        public readonly List<SsiItem> Items = new List<SsiItem>();
        public readonly List<Tuple<string, DateTime, string>> Offline = new List<Tuple<string, DateTime, string>>();
        // SNACs (authorization requests and replies) kept for the next login
        public readonly List<Writer> Pending = new List<Writer>();
        // accounts this one has authorized before they asked
        public readonly HashSet<string> Granted = new HashSet<string>();
        public Client Conn;
        public bool Ready;
        public uint Status, Modified;
        public DateTime SignOn;
    }

    internal class Client
    {
        private readonly TcpClient tcp;
        private readonly Stream stream;
        private ushort seq;
        public Account Account;

        public Client(TcpClient tcp)
        {
            this.tcp = tcp;
            stream = tcp.GetStream();
        }

        public IPEndPoint Local { get { return (IPEndPoint)tcp.Client.LocalEndPoint; } }

        public void SendFlap(int channel, byte[] data)
        {
            lock (this)
            {
                try
                {
                    Flap.Write(stream, channel, ref seq, data);
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        public void Send(Writer snac)
        {
            SendFlap(Flap.Data, snac.ToArray());
        }

        public byte[] Read(out int channel)
        {
            return Flap.Read(stream, out channel);
        }

        public void Close()
        {
            tcp.Close();
        }
    }

    internal static class Program
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        private static readonly Dictionary<string, Account> Cookies = new Dictionary<string, Account>();
        private static readonly Random Rng = new Random();

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: OscarServer PORT UIN:PASSWORD[:NICK] ...");
                return 1;
            }
            foreach (var spec in args.Skip(1))
            {
                var p = spec.Split(':');
                Accounts[p[0]] = new Account { Uin = p[0], Password = p[1], Nick = p.Length > 2 ? p[2] : p[0] };
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("OSCAR stand-in on 127.0.0.1:{0}, accounts: {1}", args[0], string.Join(", ", Accounts.Keys));
            while (true)
            {
                var client = new Client(listener.AcceptTcpClient());
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(Client c)
        {
            try
            {
                c.SendFlap(Flap.Login, new Writer().U32(1).ToArray());
                int channel;
                var hello = c.Read(out channel);
                if (hello == null || channel != Flap.Login)
                {
                    return;
                }
                var tlvs = new Reader(hello, 4).Tlvs();
                if (tlvs.ContainsKey(6))
                {
                    Bos(c, tlvs[6]);
                }
                else
                {
                    Login(c, tlvs);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                c.Close();
                if (c.Account != null)
                {
                    SignOff(c.Account, c);
                }
            }
        }

        private static void Login(Client c, Dictionary<int, byte[]> tlvs)
        {
            var uin = Encoding.UTF8.GetString(tlvs[1]);
            var password = Encoding.UTF8.GetString(Flap.Roast(tlvs[2]));
            var reply = new Writer().Tlv(1, tlvs[1]);
            Account a;
            lock (Sync)
            {
                Accounts.TryGetValue(uin, out a);
            }
            if (a == null || a.Password != password)
            {
                // 0x01 unknown screen name, 0x05 screen name and password do not match
                reply.Tlv(8, new Writer().U16(a == null ? 0x01 : 0x05));
                Console.WriteLine("{0}: login refused", uin);
            }
            else
            {
                var cookie = new byte[16];
                Rng.NextBytes(cookie);
                lock (Sync)
                {
                    Cookies[Convert.ToBase64String(cookie)] = a;
                }
                reply.Tlv(5, Encoding.ASCII.GetBytes(c.Local.Address + ":" + c.Local.Port)).Tlv(6, cookie);
            }
            c.SendFlap(Flap.Close, reply.ToArray());
        }

        private static void Bos(Client c, byte[] cookie)
        {
            Account a;
            Client old = null;
            lock (Sync)
            {
                var key = Convert.ToBase64String(cookie);
                if (!Cookies.TryGetValue(key, out a))
                {
                    return;
                }
                Cookies.Remove(key);
                if (a.Conn != null)
                {
                    old = a.Conn;
                    SignOff(a, old);
                }
                a.Conn = c;
                c.Account = a;
            }
            if (old != null)
            {
                // signed on elsewhere
                old.SendFlap(Flap.Close, new Writer().Tlv(9, new Writer().U16(1)).ToArray());
                old.Close();
            }
            Console.WriteLine("{0}: signed on", a.Uin);
            c.Send(Writer.Snac(0x01, 0x03).U16(0x01).U16(0x02).U16(0x03).U16(0x04).U16(0x13).U16(0x15));
            int channel;
            byte[] data;
            while ((data = c.Read(out channel)) != null && channel != Flap.Close)
            {
                if (channel == Flap.Data)
                {
                    lock (Sync)
                    {
                        Handle(c, a, new Reader(data));
                    }
                }
            }
        }

        private static void Handle(Client c, Account a, Reader r)
        {
            var family = r.U16();
            var subtype = r.U16();
            r.U16();
            var req = r.U32();
            switch ((family << 16) | subtype)
            {
                case 0x00010002: // client ready: online
                    a.Ready = true;
                    a.SignOn = DateTime.UtcNow;
                    Broadcast(a);
                    a.Pending.ForEach(c.Send);
                    a.Pending.Clear();
                    break;
                case 0x0001001E:
                    var status = new Reader(r.Tlvs()[6]).U32();
                    if (status != a.Status)
                    {
                        a.Status = status;
                        Console.WriteLine("{0}: status {1:X8}", a.Uin, a.Status);
                        if (a.Ready)
                        {
                            Broadcast(a);
                        }
                    }
                    break;
                case 0x00130004:
                    var list = Writer.Snac(0x13, 0x06, req).U8(0).U16(a.Items.Count);
                    a.Items.ForEach(i => i.Write(list));
                    c.Send(list.U32(a.Modified));
                    break;
                case 0x00130007: // activate: presence of everyone on the list who authorized this account
                    foreach (var b in a.Items.Where(i => i.Type == 0 && !i.Tlvs.ContainsKey(SsiItem.AwaitingAuth)).Select(i => Find(i.Name)))
                    {
                        if (Visible(b))
                        {
                            c.Send(UserInfo(Writer.Snac(0x03, 0x0B), b));
                        }
                    }
                    break;
                case 0x00130008:
                case 0x00130009:
                case 0x0013000A:
                    var ack = Writer.Snac(0x13, 0x0E, req);
                    while (r.More)
                    {
                        ack.U16(Edit(c, a, subtype, SsiItem.Read(r)));
                    }
                    c.Send(ack);
                    break;
                case 0x00130016: // remove yourself from someone's list
                    var owner = Find(r.Str8());
                    if (owner != null)
                    {
                        var gone = owner.Items.Where(i => i.Type == 0 && i.Name == a.Uin).ToList();
                        owner.Items.RemoveAll(gone.Contains);
                        Touch(owner);
                        if (owner.Conn != null && gone.Count > 0)
                        {
                            var del = Writer.Snac(0x13, 0x0A);
                            gone.ForEach(i => i.Write(del));
                            owner.Conn.Send(del);
                        }
                    }
                    break;
                case 0x00130018: // authorization request
                    var sn = r.Str8();
                    var target = Find(sn);
                    if (target == null)
                    {
                        c.Send(Writer.Snac(0x13, 0x01, req).U16(0x14) /* no match */);
                    }
                    else
                    {
                        Console.WriteLine("{0}: asks {1} for authorization", a.Uin, sn);
                        Deliver(target, Writer.Snac(0x13, 0x19).Str8(a.Uin).Str16(r.Str16()).U16(0));
                    }
                    break;
                case 0x0013001A: // authorization reply
                    Authorize(a, r.Str8(), r.U8() != 0, r.Str16());
                    break;
                case 0x00040006:
                    Message(c, a, r, req);
                    break;
                case 0x00040014:
                    var cookie = r.Bytes(8);
                    var channel = r.U16();
                    var to = Find(r.Str8());
                    if (to != null && to.Ready)
                    {
                        to.Conn.Send(Writer.Snac(0x04, 0x14).Bytes(cookie).U16(channel).Str8(a.Uin).U16(r.U16()));
                    }
                    else
                    {
                        c.Send(Writer.Snac(0x04, 0x01, req).U16(0x04) /* recipient not logged in */);
                    }
                    break;
                case 0x00150002:
                    Meta(c, a, new Reader(r.Tlvs()[1]), req);
                    break;
            }
        }

        /// <summary>Adds (0x08), changes (0x09) or deletes (0x0A) an item of a's list; gives the SSI result code.</summary>
        private static int Edit(Client c, Account a, int subtype, SsiItem item)
        {
            var old = a.Items.FirstOrDefault(i => i.Gid == item.Gid && i.Iid == item.Iid && i.Type == item.Type);
            if (subtype == 0x0A || old != null)
            {
                a.Items.Remove(old);
            }
            if (subtype == 0x09 && item.Type == 0 && old != null)
            {
                // the waiting-for-authorization mark is the server's to lift
                item.Tlvs.Remove(SsiItem.AwaitingAuth);
                if (old.Tlvs.ContainsKey(SsiItem.AwaitingAuth))
                {
                    item.Tlvs[SsiItem.AwaitingAuth] = new byte[0];
                }
            }
            if (subtype != 0x0A)
            {
                var buddy = item.Type == 0 ? Find(item.Name) : null;
                if (subtype == 0x08 && buddy != null && buddy.Granted.Contains(a.Uin) && item.Tlvs.Remove(SsiItem.AwaitingAuth))
                {
                    // authorized in advance: tell the client its item is no longer waiting
                    var upd = Writer.Snac(0x13, 0x09);
                    item.Write(upd);
                    c.Send(upd);
                }
                a.Items.Add(item);
                if (subtype == 0x08 && !item.Tlvs.ContainsKey(SsiItem.AwaitingAuth) && Visible(buddy))
                {
                    c.Send(UserInfo(Writer.Snac(0x03, 0x0B), buddy));
                }
            }
            Touch(a);
            // Every add, change and delete is acknowledged with result 0. Unlike the ICQ servers,
            // this never answers with an error code, not even for an item that does not exist or a
            // contact that needs authorization.
            return 0;
        }

        private static void Authorize(Account a, string sn, bool granted, string reason)
        {
            var requester = Find(sn);
            if (requester == null)
            {
                return;
            }
            Console.WriteLine("{0}: {1} authorization of {2}", a.Uin, granted ? "grants" : "refuses", sn);
            var waiting = requester.Items.Where(i => i.Type == 0 && i.Name == a.Uin && i.Tlvs.ContainsKey(SsiItem.AwaitingAuth)).ToList();
            if (granted && waiting.Count == 0)
            {
                a.Granted.Add(sn);
                Deliver(requester, Writer.Snac(0x13, 0x15).Str8(a.Uin).Str16(reason));
                return;
            }
            if (granted)
            {
                waiting.ForEach(i => i.Tlvs.Remove(SsiItem.AwaitingAuth));
                Touch(requester);
                if (requester.Conn != null)
                {
                    var upd = Writer.Snac(0x13, 0x09);
                    waiting.ForEach(i => i.Write(upd));
                    requester.Conn.Send(upd);
                }
            }
            Deliver(requester, Writer.Snac(0x13, 0x1B).Str8(a.Uin).U8(granted ? 1 : 0).Str16(reason));
            if (granted && requester.Ready && Visible(a))
            {
                requester.Conn.Send(UserInfo(Writer.Snac(0x03, 0x0B), a));
            }
        }

        private static void Message(Client c, Account a, Reader r, uint req)
        {
            var cookie = r.Bytes(8);
            var channel = r.U16();
            var sn = r.Str8();
            var tlvs = r.Tlvs();
            var to = Find(sn);
            // Only channel-1 messages are passed on. A message on another channel, such as the
            // channel-2 rendezvous and channel-4 messages the ICQ servers relay, gets the no-match
            // error instead.
            if (to == null || channel != 1 || !tlvs.ContainsKey(2))
            {
                c.Send(Writer.Snac(0x04, 0x01, req).U16(0x14) /* no match */);
                return;
            }
            if (to.Ready)
            {
                to.Conn.Send(UserInfo(Writer.Snac(0x04, 0x07).Bytes(cookie).U16(channel), a).Tlv(2, tlvs[2]));
            }
            else
            {
                // An offline message keeps only its sender, its local arrival time and its decoded
                // text. When it is read back under 0x3C, it is always sent as a plain message
                // (type 1, flags 0).
                to.Offline.Add(Tuple.Create(a.Uin, DateTime.Now, Flap.MessageText(tlvs[2])));
            }
            Console.WriteLine("{0}: message to {1}{2}", a.Uin, sn, to.Ready ? "" : " (kept offline)");
            if (tlvs.ContainsKey(3))
            {
                c.Send(Writer.Snac(0x04, 0x0C, req).Bytes(cookie).U16(channel).Str8(sn));
            }
        }

        private static void Meta(Client c, Account a, Reader m, uint req)
        {
            m.L16();
            m.L32();
            var command = m.L16();
            var seq = m.L16();
            switch (command)
            {
                case 0x3C: // offline messages, then the end mark
                    foreach (var o in a.Offline)
                    {
                        uint from;
                        uint.TryParse(o.Item1, out from);
                        MetaReply(c, a, req, 0x41, seq, new Writer().L32(from).L16(o.Item2.Year).U8(o.Item2.Month).U8(o.Item2.Day)
                            .U8(o.Item2.Hour).U8(o.Item2.Minute).U8(1).U8(0).LStr(o.Item3));
                    }
                    MetaReply(c, a, req, 0x42, seq, new Writer().U8(0));
                    break;
                case 0x3E: // delete the offline messages
                    a.Offline.Clear();
                    break;
                case 0x07D0:
                    // Only the basic-info reply (0x00C8) is answered, and it carries the nickname
                    // followed by three empty strings. The ICQ servers answer a full-info request
                    // (0x04B2) with a series of replies holding further fields.
                    if (m.L16() == 0x04B2)
                    {
                        var who = Find(m.L32().ToString());
                        var info = new Writer().L16(0x00C8).U8(who == null ? 0x32 : 0x0A);
                        if (who != null)
                        {
                            info.LStr(who.Nick).LStr("").LStr("").LStr("");
                        }
                        MetaReply(c, a, req, 0x07DA, seq, info);
                    }
                    break;
            }
        }

        private static void MetaReply(Client c, Account a, uint req, int command, int seq, Writer data)
        {
            uint uin;
            uint.TryParse(a.Uin, out uin);
            var body = new Writer().L32(uin).L16(command).L16(seq).Bytes(data.ToArray()).ToArray();
            c.Send(Writer.Snac(0x15, 0x03, req).Tlv(1, new Writer().L16(body.Length).Bytes(body)));
        }

        private static Account Find(string uin)
        {
            Account a;
            return uin != null && Accounts.TryGetValue(uin, out a) ? a : null;
        }

        private static bool Visible(Account a)
        {
            return a != null && a.Ready && (a.Status & 0x0100) == 0;
        }

        private static void Touch(Account a)
        {
            a.Modified = (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        private static Writer UserInfo(Writer w, Account a)
        {
            var online = (uint)(DateTime.UtcNow - a.SignOn).TotalSeconds;
            return w.Str8(a.Uin).U16(0).U16(2).Tlv(0x06, new Writer().U32(a.Status)).Tlv(0x0F, new Writer().U32(online));
        }

        /// <summary>Sends a's arrival (or departure, when offline or invisible) to everyone whose list holds a with its authorization.</summary>
        private static void Broadcast(Account a)
        {
            foreach (var w in Accounts.Values.Where(w => w.Ready && w != a
                && w.Items.Any(i => i.Type == 0 && i.Name == a.Uin && !i.Tlvs.ContainsKey(SsiItem.AwaitingAuth))))
            {
                w.Conn.Send(Visible(a) ? UserInfo(Writer.Snac(0x03, 0x0B), a) : Writer.Snac(0x03, 0x0C).Str8(a.Uin).U16(0).U16(0));
            }
        }

        private static void Deliver(Account to, Writer snac)
        {
            if (to.Ready)
            {
                to.Conn.Send(snac);
            }
            else
            {
                to.Pending.Add(snac);
            }
        }

        private static void SignOff(Account a, Client c)
        {
            lock (Sync)
            {
                if (a.Conn != c)
                {
                    return;
                }
                a.Conn = null;
                a.Ready = false;
                Broadcast(a);
                a.Status = 0;
            }
            Console.WriteLine("{0}: signed off", a.Uin);
        }
    }
}
