// Stands in for the csammisrun.OscarLib OSCAR (ICQ) client library, which no package registry serves:
// the session's managers for the server-stored contact list (SNAC family 0x13), messages and typing
// (ICBM, family 0x04), statuses and capabilities (families 0x01-0x03) and the ICQ meta requests
// (family 0x15: offline messages, full user info).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace csammisrun.OscarLib
{
    public class SSIManager
    {
        private static readonly Random Ids = new Random();
        private readonly Session parent;

        public SSIManager(Session parent)
        {
            this.parent = parent;
        }

        public SSIBuddy GetBuddyByName(string screenname)
        {
            lock (parent.Buddies)
            {
                return parent.Buddies.FirstOrDefault(b => string.Equals(b.Name, screenname, StringComparison.OrdinalIgnoreCase));
            }
        }

        public SSIBuddy GetBuddyByNameGroupId(string screenname, int groupId)
        {
            lock (parent.Buddies)
            {
                return parent.Buddies.FirstOrDefault(b => b.GroupID == groupId && string.Equals(b.Name, screenname, StringComparison.OrdinalIgnoreCase));
            }
        }

        public SSIGroup GetGroupByName(string name)
        {
            lock (parent.Buddies)
            {
                return parent.Groups.FirstOrDefault(g => g.Name == name);
            }
        }

        /// <summary>Stores a buddy in the group parentID; with authorizationRequired it waits for the buddy's authorization.</summary>
        public SSIBuddy AddBuddy(string screenname, ushort parentID, string alias, string comment, string smsnumber, string soundfile, string email, bool authorizationRequired, string authorizationReason)
        {
            var b = new SSIBuddy
            {
                Name = screenname, DisplayName = alias, Comment = comment, Sms = smsnumber, SoundFile = soundfile,
                Email = email, AwaitingAuthorization = authorizationRequired, GroupID = parentID, ServerGroupID = parentID
            };
            lock (parent.Buddies)
            {
                do
                {
                    b.ItemID = (ushort)Ids.Next(1, 0x7FFF);
                } while (parent.Buddies.Any(x => x.ItemID == b.ItemID));
                parent.Buddies.Add(b);
            }
            Send(0x08, ToItem(b));
            Send(0x09, GroupItem(parentID));
            return b;
        }

        /// <summary>Stores a new group, or gives the one of that name.</summary>
        public SSIGroup AddGroup(string name)
        {
            var g = GetGroupByName(name);
            if (g != null)
            {
                return g;
            }
            lock (parent.Buddies)
            {
                g = new SSIGroup { Name = name, ID = 1 };
                while (parent.Groups.Any(x => x.ID == g.ID))
                {
                    g.ID++;
                }
                parent.Groups.Add(g);
            }
            Send(0x08, GroupItem(g.ID));
            Send(0x09, GroupItem(0));
            return g;
        }

        /// <summary>Sends the buddy's changed alias; a changed GroupID moves it to that group.</summary>
        public void ModifyBuddy(SSIBuddy buddy)
        {
            if (buddy.GroupID != buddy.ServerGroupID)
            {
                Move(buddy, buddy.GroupID, -1);
            }
            else
            {
                Send(0x09, ToItem(buddy));
            }
        }

        public void MoveBuddy(SSIBuddy buddy, SSIGroup newgroup, int index)
        {
            buddy.GroupID = newgroup.ID;
            Move(buddy, newgroup.ID, index);
        }

        public void RemoveBuddy(SSIBuddy buddy)
        {
            lock (parent.Buddies)
            {
                parent.Buddies.Remove(buddy);
            }
            Send(0x0A, ToItem(buddy));
            Send(0x09, GroupItem(buddy.ServerGroupID));
        }

        /// <summary>Takes this account off the contact list of screenname.</summary>
        public void RemoveYourself(string screenname)
        {
            parent.SendSnac(Writer.Snac(0x13, 0x16).Str8(screenname));
        }

        private void Move(SSIBuddy buddy, ushort groupId, int index)
        {
            var old = ToItem(buddy);
            lock (parent.Buddies)
            {
                parent.Buddies.Remove(buddy);
                buddy.ServerGroupID = groupId;
                var members = parent.Buddies.Where(x => x.ServerGroupID == groupId).ToList();
                parent.Buddies.Insert(index >= 0 && index < members.Count ? parent.Buddies.IndexOf(members[index]) : parent.Buddies.Count, buddy);
            }
            Send(0x0A, old);
            Send(0x09, GroupItem(old.Gid));
            Send(0x08, ToItem(buddy));
            Send(0x09, GroupItem(groupId));
        }

        private void Send(int subtype, SsiItem item)
        {
            var w = Writer.Snac(0x13, subtype, parent.NextRequestId());
            item.Write(w);
            parent.SendSnac(w);
        }

        /// <summary>The group item with its member list; group 0 is the master group listing the groups.</summary>
        private SsiItem GroupItem(int groupId)
        {
            var members = new Writer();
            lock (parent.Buddies)
            {
                if (groupId == 0)
                {
                    parent.Groups.ForEach(g => members.U16(g.ID));
                }
                else
                {
                    parent.Buddies.Where(b => b.ServerGroupID == groupId).ToList().ForEach(b => members.U16(b.ItemID));
                }
                var group = parent.Groups.FirstOrDefault(g => g.ID == groupId);
                var item = new SsiItem { Name = group == null ? "" : group.Name, Gid = groupId, Type = 1 };
                item.Tlvs[SsiItem.Members] = members.ToArray();
                return item;
            }
        }

        internal static IEnumerable<ushort> Members(SsiItem group)
        {
            var r = new Reader(group.Tlvs[SsiItem.Members]);
            while (r.More)
            {
                yield return (ushort)r.U16();
            }
        }

        private static SsiItem ToItem(SSIBuddy b)
        {
            var item = new SsiItem { Name = b.Name, Gid = b.ServerGroupID, Iid = b.ItemID, Type = 0 };
            item.SetText(SsiItem.Alias, b.DisplayName);
            item.SetText(SsiItem.Email, b.Email);
            item.SetText(SsiItem.Comment, b.Comment);
            item.SetText(SsiItem.Sms, b.Sms);
            item.SetText(SsiItem.Sound, b.SoundFile);
            if (b.AwaitingAuthorization)
            {
                item.Tlvs[SsiItem.AwaitingAuth] = new byte[0];
            }
            return item;
        }

        internal static SSIBuddy ToBuddy(SsiItem item)
        {
            return new SSIBuddy
            {
                Name = item.Name, GroupID = (ushort)item.Gid, ServerGroupID = (ushort)item.Gid, ItemID = (ushort)item.Iid,
                DisplayName = item.Text(SsiItem.Alias) ?? item.Name, Email = item.Text(SsiItem.Email), Comment = item.Text(SsiItem.Comment),
                Sms = item.Text(SsiItem.Sms), SoundFile = item.Text(SsiItem.Sound), AwaitingAuthorization = item.Tlvs.ContainsKey(SsiItem.AwaitingAuth)
            };
        }

        /// <summary>A buddy item the server added or changed; gives the stored buddy (null for other items).</summary>
        internal SSIBuddy Store(SsiItem item)
        {
            if (item.Type != 0)
            {
                return null;
            }
            var fresh = ToBuddy(item);
            lock (parent.Buddies)
            {
                var b = parent.Buddies.FirstOrDefault(x => x.ItemID == item.Iid && x.ServerGroupID == item.Gid);
                if (b == null)
                {
                    parent.Buddies.Add(fresh);
                    return fresh;
                }
                b.DisplayName = fresh.DisplayName;
                b.Email = fresh.Email;
                b.AwaitingAuthorization = fresh.AwaitingAuthorization;
                return b;
            }
        }

        /// <summary>A buddy item the server deleted; gives the removed buddy (null if unknown).</summary>
        internal SSIBuddy Forget(SsiItem item)
        {
            lock (parent.Buddies)
            {
                var b = parent.Buddies.FirstOrDefault(x => item.Type == 0 && x.ItemID == item.Iid && x.ServerGroupID == item.Gid);
                parent.Buddies.Remove(b);
                return b;
            }
        }
    }

    public class MessageManager
    {
        private readonly Session parent;
        private readonly Collection<OfflineIM> offline = new Collection<OfflineIM>();
        private readonly Random cookies = new Random();

        internal MessageManager(Session parent)
        {
            this.parent = parent;
        }

        public event MessageReceivedHandler MessageReceived;
        public event OfflineMessagesReceivedEventHandler OfflineMessagesReceived;
        public event MessageDeliveryUpdateEventHandler MessageDeliveryUpdate;
        public event TypingNotificationEventHandler TypingNotification;

        /// <summary>A channel-1 ICBM with the text in UCS-2; the server keeps it if the recipient is offline.</summary>
        public void SendMessage(string screenname, string message)
        {
            var text = new Writer().U16(2).U16(0).Bytes(Encoding.BigEndianUnicode.GetBytes(message ?? "")).ToArray();
            var data = new Writer().U8(5).U8(1).U16(1).U8(1).U8(1).U8(1).U16(text.Length).Bytes(text);
            var cookie = new byte[8];
            cookies.NextBytes(cookie);
            parent.SendSnac(Writer.Snac(0x04, 0x06).Bytes(cookie).U16(1).Str8(screenname).Tlv(2, data).Tlv(3, new byte[0]));
        }

        public void SendTypingNotification(string screenname, TypingNotification tn)
        {
            parent.SendSnac(Writer.Snac(0x04, 0x14).Bytes(new byte[8]).U16(1).Str8(screenname).U16((int)tn));
        }

        public void RetrieveOfflineMessages()
        {
            parent.ICQ.Meta(0x3C, new byte[0]);
        }

        internal void Received(Reader r)
        {
            r.Bytes(8);
            var channel = r.U16();
            var sender = Session.ReadUserInfo(r).ScreenName;
            byte[] data;
            if (channel != 1 || !r.Tlvs().TryGetValue(2, out data))
            {
                return;
            }
            var text = Flap.MessageText(data);
            if (text != null)
            {
                MessageReceived?.Invoke(this, new MessageReceivedEventArgs { Message = new IM { ScreenName = sender, Message = text } });
            }
        }

        internal void Delivered()
        {
            MessageDeliveryUpdate?.Invoke(this, new MessageStatusEventArgs());
        }

        internal void TypingReceived(Reader r)
        {
            r.Bytes(8);
            r.U16();
            var sender = r.Str8();
            var code = (csammisrun.OscarLib.TypingNotification)r.U16();
            TypingNotification?.Invoke(this, new TypingNotificationEventArgs { ScreenName = sender, Notification = code });
        }

        /// <summary>One stored message (meta reply 0x41): sender UIN, date, type, flags, text.</summary>
        internal void OfflineMessage(Reader m)
        {
            var sender = m.L32();
            m.Bytes(8);
            lock (offline)
            {
                offline.Add(new OfflineIM { ScreenName = sender.ToString(), Message = m.LStr() });
            }
        }

        /// <summary>End of the stored messages (meta reply 0x42): hand them over, then have the server delete them.</summary>
        internal void OfflineDone()
        {
            Collection<OfflineIM> received;
            lock (offline)
            {
                received = new Collection<OfflineIM>(offline.ToList());
                offline.Clear();
            }
            if (received.Count > 0)
            {
                OfflineMessagesReceived?.Invoke(this, new OfflineMessagesReceivedEventArgs { ReceivedMessages = received });
            }
            parent.ICQ.Meta(0x3E, new byte[0]);
        }
    }

    public class StatusManager
    {
        // ICQ server relay, and the capability ICQ 2001-style clients announce
        private static readonly byte[] ServerRelay = { 0x09, 0x46, 0x13, 0x49, 0x4C, 0x7F, 0x11, 0xD1, 0x82, 0x22, 0x44, 0x45, 0x53, 0x54, 0x00, 0x00 };
        private static readonly byte[] Icq2001 = { 0x2E, 0x7A, 0x64, 0x75, 0xFA, 0xDF, 0x4D, 0xC8, 0x88, 0x6F, 0xEA, 0x35, 0x95, 0xFD, 0xB6, 0xDF };
        private readonly Session parent;
        private ICQStatus status;
        private ICQFlags flags;

        internal StatusManager(Session parent)
        {
            this.parent = parent;
        }

        // the program asks for no location info, so the server never answers with one
#pragma warning disable 67
        public event UserInfoReceivedHandler UserInfoReceived;
#pragma warning restore 67
        public event UserStatusReceivedHandler UserStatusReceived;
        public event UserOfflineHandler UserOffline;

        public ICQStatus ICQStatus
        {
            get { return status; }
            set { status = value; SendStatus(); }
        }

        public ICQFlags ICQFlags
        {
            get { return flags; }
            set { flags = value; SendStatus(); }
        }

        public void ReportClientCapabilities()
        {
            var caps = new Writer();
            if ((parent.ClientCapabilities & Capabilities.UseIcqServerRelay) != 0)
            {
                caps.Bytes(ServerRelay);
            }
            if ((parent.ClientCapabilities & Capabilities.UseIcq2001) != 0)
            {
                caps.Bytes(Icq2001);
            }
            parent.SendSnac(Writer.Snac(0x02, 0x04).Tlv(5, caps));
        }

        internal void SendStatus()
        {
            parent.SendSnac(Writer.Snac(0x01, 0x1E).Tlv(6, new Writer().U16((int)flags).U16((int)status)));
        }

        internal void Arrived(UserInfo info)
        {
            UserStatusReceived?.Invoke(this, info);
        }

        internal void Departed(UserInfo info)
        {
            UserOffline?.Invoke(this, info);
        }
    }

    public class IcqManager
    {
        private readonly Session parent;
        private readonly Dictionary<int, string> infoRequests = new Dictionary<int, string>();
        private int seq;

        internal IcqManager(Session parent)
        {
            this.parent = parent;
        }

        public event FullUserInfoReceivedHandler FullUserInfoReceived;

        public void RequestFullUserInfo(string screenname)
        {
            uint uin;
            uint.TryParse(screenname, out uin);
            lock (infoRequests)
            {
                infoRequests[Meta(0x07D0, new Writer().L16(0x04B2).L32(uin).ToArray())] = screenname;
            }
        }

        /// <summary>Sends an ICQ meta request (little-endian inside TLV 1); gives its sequence number.</summary>
        internal int Meta(int command, byte[] data)
        {
            var n = System.Threading.Interlocked.Increment(ref seq) & 0xFFFF;
            var body = new Writer().L32(parent.Uin).L16(command).L16(n).Bytes(data).ToArray();
            parent.SendSnac(Writer.Snac(0x15, 0x02).Tlv(1, new Writer().L16(body.Length).Bytes(body)));
            return n;
        }

        internal void MetaReply(Reader m)
        {
            m.L16();
            m.L32();
            var command = m.L16();
            var n = m.L16();
            if (command == 0x41)
            {
                parent.Messages.OfflineMessage(m);
            }
            else if (command == 0x42)
            {
                parent.Messages.OfflineDone();
            }
            else if (command == 0x07DA && m.L16() == 0x00C8 && m.U8() == 0x0A)
            {
                string screenname;
                lock (infoRequests)
                {
                    infoRequests.TryGetValue(n, out screenname);
                    infoRequests.Remove(n);
                }
                FullUserInfoReceived?.Invoke(this, new FullUserInfo { ScreenName = screenname, Nickname = m.LStr() });
            }
        }
    }
}
