// Part of the agsXMPP stand-in (see XmppClientConnection.cs): addresses and stanza classes
// (RFC 6120/6121) with the extensions the program uses: chat states (XEP-0085), entity
// capabilities (XEP-0115), disco#info (XEP-0030), in-band registration (XEP-0077), roster
// items and vcard-temp (XEP-0054).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using agsXMPP.Xml.Dom;

namespace agsXMPP
{
    /// <summary>
    /// Models XMPP addresses and stanzas as Element subclasses whose properties read and write
    /// attributes and child tags in place, so each object's state is its own XML tree. Jid splits
    /// "user@host/resource" into its parts and converts implicitly to and from string, which lets
    /// the From, To and jid properties store plain attribute text. Stanza gives iq, message and
    /// presence the jabber:client namespace and ids from a counter raised with Interlocked, so
    /// concurrent callers get distinct ids. Properties of enum type parse the text by name and fall
    /// back to a default when it is missing or unknown. The managers build stanzas and pass them to
    /// the connection's Send. DiscoManager registers itself on the connection when constructed and
    /// answers disco#info get requests with a result addressed back to the sender, carrying the
    /// connection's DiscoInfo children and the asked node.
    /// </summary>
    public class Jid
    {
        private readonly string jid;

        // An empty resource ("user@host/") counts as none, as in agsXMPP.
        public Jid(string jid)
        {
            var slash = jid.IndexOf('/');
            var bare = slash < 0 ? jid : jid.Substring(0, slash);
            Resource = slash < 0 || slash == jid.Length - 1 ? null : jid.Substring(slash + 1);
            this.jid = Resource == null ? bare : jid;
            var at = bare.IndexOf('@');
            User = at < 0 ? null : bare.Substring(0, at);
            Server = bare.Substring(at + 1);
        }

        internal string User { get; private set; }

        internal string Server { get; private set; }

        public string Resource { get; private set; }

        public string Bare
        {
            get { return User == null ? Server : User + "@" + Server; }
        }

        public override string ToString()
        {
            return jid;
        }

        public static implicit operator string(Jid j)
        {
            return j == null ? null : j.jid;
        }

        public static implicit operator Jid(string s)
        {
            return s == null ? null : new Jid(s);
        }
    }
}

namespace agsXMPP.protocol.Base
{
    // Common part of iq, message and presence.
    public class Stanza : Element
    {
        private static int lastId;

        internal Stanza(string tag)
        {
            TagName = tag;
            Namespace = "jabber:client";
        }

        public Jid From
        {
            get { return GetAttribute("from"); }
            set { SetAttribute("from", value); }
        }

        public Jid To
        {
            get { return GetAttribute("to"); }
            set { SetAttribute("to", value); }
        }

        public string Id
        {
            get { return GetAttribute("id"); }
            set { SetAttribute("id", value); }
        }

        internal static string NextId()
        {
            return "sj_" + Interlocked.Increment(ref lastId);
        }

        internal T GetEnum<T>(string attribute, T missing) where T : struct
        {
            T v;
            var s = GetAttribute(attribute);
            return s != null && Enum.TryParse(s, out v) ? v : missing;
        }
    }
}

namespace agsXMPP.protocol.client
{
    using agsXMPP.protocol.Base;
    using agsXMPP.protocol.extensions.caps;
    using agsXMPP.protocol.extensions.chatstates;
    using agsXMPP.protocol.iq.vcard;

    public enum ErrorCode
    {
        BadRequest = 400,
        Unauthorized = 401,
        NotAllowed = 405,
        NotAcceptable = 406,
        Conflict = 409
    }

    public class Error : Element
    {
        private static readonly Dictionary<string, int> codes = new Dictionary<string, int>
        {
            { "bad-request", 400 }, { "not-authorized", 401 }, { "forbidden", 403 }, { "item-not-found", 404 },
            { "not-allowed", 405 }, { "not-acceptable", 406 }, { "conflict", 409 },
            { "internal-server-error", 500 }, { "feature-not-implemented", 501 }, { "service-unavailable", 503 },
        };

        internal Error()
        {
            TagName = "error";
            Namespace = "jabber:client";
        }

        // The legacy code attribute, else the code of the first defined condition (RFC 6120 8.3.3).
        public ErrorCode Code
        {
            get
            {
                int code;
                if (int.TryParse(GetAttribute("code"), out code)) return (ErrorCode)code;
                foreach (var e in Children())
                    if (codes.TryGetValue(e.TagName, out code)) return (ErrorCode)code;
                return 0;
            }
        }
    }

    public enum IqType { get, set, result, error }

    public delegate void IqHandler(object sender, IQ iq);

    public class IQ : Stanza
    {
        public IQ() : base("iq") { }

        public IqType Type
        {
            get { return GetEnum("type", IqType.get); }
            set { SetAttribute("type", value.ToString()); }
        }

        // The payload: the first child that is not the error.
        public Element Query
        {
            get { return Children().FirstOrDefault(e => e.TagName != "error"); }
            set
            {
                nodes.RemoveAll(n => n is Element && ((Element)n).TagName != "error");
                AddChild(value);
            }
        }

        public Vcard Vcard
        {
            get { return Child<Vcard>(); }
        }

        public void GenerateId()
        {
            Id = NextId();
        }

        public void SwitchDirection()
        {
            var from = From;
            From = To;
            To = from;
        }
    }

    public enum MessageType { normal, error, chat, groupchat, headline }

    public delegate void MessageHandler(object sender, Message msg);

    public class Message : Stanza
    {
        internal const string ChatstatesNs = "http://jabber.org/protocol/chatstates";

        internal Message() : base("message") { }

        public Message(Jid to, Jid from) : this()
        {
            To = to;
            From = from;
        }

        public Message(Jid to, Jid from, MessageType type, string body) : this(to, from)
        {
            Type = type;
            Body = body;
        }

        public MessageType Type
        {
            get { return GetEnum("type", MessageType.normal); }
            set { SetAttribute("type", value == MessageType.normal ? null : value.ToString()); }
        }

        public string Body
        {
            get { return GetTag("body"); }
            set
            {
                if (value == null) RemoveTag("body");
                else SetTag("body", value);
            }
        }

        public Chatstate Chatstate
        {
            get
            {
                Chatstate c;
                foreach (var e in Children())
                    if (e.Namespace == ChatstatesNs && Enum.TryParse(e.TagName, out c)) return c;
                return Chatstate.None;
            }
            set
            {
                nodes.RemoveAll(n => n is Element && ((Element)n).Namespace == ChatstatesNs);
                if (value != Chatstate.None) AddChild(new Element(value.ToString(), null, ChatstatesNs));
            }
        }
    }

    public enum PresenceType { available, subscribe, subscribed, unsubscribe, unsubscribed, probe, error, unavailable }

    public enum ShowType { NONE = -1, away, chat, dnd, xa }

    public delegate void PresenceHandler(object sender, Presence pres);

    public class Presence : Stanza
    {
        public Presence() : base("presence") { }

        public PresenceType Type
        {
            get { return GetEnum("type", PresenceType.available); }
            set { SetAttribute("type", value == PresenceType.available ? null : value.ToString()); }
        }

        public ShowType Show
        {
            get
            {
                ShowType s;
                return Enum.TryParse(GetTag("show") ?? "", out s) && s != ShowType.NONE ? s : ShowType.NONE;
            }
            set
            {
                if (value == ShowType.NONE) RemoveTag("show");
                else SetTag("show", value.ToString());
            }
        }

        public string Status
        {
            get { return GetTag("status"); }
            set
            {
                if (value == null) RemoveTag("status");
                else SetTag("status", value);
            }
        }

        public int Priority
        {
            get
            {
                int p;
                return int.TryParse(GetTag("priority"), out p) ? p : 0;
            }
            set { SetTag("priority", value.ToString()); }
        }

        public Capabilities Capabilities
        {
            get { return Child<Capabilities>(); }
            set
            {
                nodes.RemoveAll(n => n is Capabilities);
                if (value != null) AddChild(value);
            }
        }
    }

    public class PresenceManager
    {
        private readonly XmppClientConnection con;

        internal PresenceManager(XmppClientConnection con) { this.con = con; }

        public void Subscribe(Jid to) { Send(to, PresenceType.subscribe); }

        public void Unsubscribe(Jid to) { Send(to, PresenceType.unsubscribe); }

        public void ApproveSubscriptionRequest(Jid to) { Send(to, PresenceType.subscribed); }

        public void RefuseSubscriptionRequest(Jid to) { Send(to, PresenceType.unsubscribed); }

        private void Send(Jid to, PresenceType type)
        {
            con.Send(new Presence { To = to, Type = type });
        }
    }
}

namespace agsXMPP.protocol.extensions.chatstates
{
    public enum Chatstate { None, active, inactive, composing, paused, gone }
}

namespace agsXMPP.protocol.extensions.caps
{
    using agsXMPP.protocol.iq.disco;

    public class Capabilities : Element
    {
        public Capabilities(string version, string node)
            : base("c", null, "http://jabber.org/protocol/caps")
        {
            SetAttribute("node", node);
            SetAttribute("ver", version);
        }

        // The XEP-0115 verification string of the identities and features, hashed with SHA-1.
        public void SetVersion(DiscoInfo info)
        {
            var s = new StringBuilder();
            foreach (var i in info.Children().Where(e => e.TagName == "identity")
                         .Select(e => e.GetAttribute("category") + "/" + e.GetAttribute("type") + "/" +
                                      e.GetAttribute("xml:lang") + "/" + e.GetAttribute("name"))
                         .OrderBy(x => x, StringComparer.Ordinal))
                s.Append(i).Append('<');
            foreach (var f in info.Children().Where(e => e.TagName == "feature")
                         .Select(e => e.GetAttribute("var")).OrderBy(x => x, StringComparer.Ordinal))
                s.Append(f).Append('<');
            using (var sha = SHA1.Create())
                SetAttribute("ver", Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s.ToString()))));
            SetAttribute("hash", "sha-1");
        }
    }
}

namespace agsXMPP.protocol.iq.disco
{
    public class DiscoIdentity : Element
    {
        public DiscoIdentity(string category, string name, string type) : base("identity")
        {
            SetAttribute("category", category);
            SetAttribute("type", type);
            SetAttribute("name", name);
        }
    }

    public class DiscoFeature : Element
    {
        public DiscoFeature(string var) : base("feature")
        {
            SetAttribute("var", var);
        }
    }

    public class DiscoInfo : Element
    {
        internal const string NS = "http://jabber.org/protocol/disco#info";

        internal DiscoInfo() : base("query", null, NS) { }

        public void AddIdentity(DiscoIdentity id) { AddChild(id); }

        public void AddFeature(DiscoFeature f) { AddChild(f); }
    }

    // Answers disco#info requests to the connection from its DiscoInfo.
    public class DiscoManager
    {
        private readonly XmppClientConnection con;

        public DiscoManager(XmppClientConnection con)
        {
            this.con = con;
            con.discoManager = this;
        }

        internal bool Answer(client.IQ iq)
        {
            var q = iq.Query;
            if (iq.Type != client.IqType.get || q == null || q.Namespace != DiscoInfo.NS) return false;
            var answer = new DiscoInfo();
            answer.SetAttribute("node", q.GetAttribute("node"));
            answer.nodes.AddRange(con.DiscoInfo.nodes);
            var reply = new client.IQ { Type = client.IqType.result, To = iq.From, Id = iq.Id, Query = answer };
            con.Send(reply);
            return true;
        }
    }
}

namespace agsXMPP.protocol.iq.register
{
    public class Register : Element
    {
        internal Register() : base("query", null, "jabber:iq:register") { }

        public string Username
        {
            get { return GetTag("username"); }
            set { SetTag("username", value); }
        }

        public string Password
        {
            get { return GetTag("password"); }
            set { SetTag("password", value); }
        }

        public string Name
        {
            get { return GetTag("name"); }
            set { SetTag("name", value); }
        }
    }

    public class RegisterEventArgs : EventArgs
    {
        internal RegisterEventArgs(Register register) { Register = register; }

        public Register Register { get; private set; }
    }

    public delegate void RegisterEventHandler(object sender, RegisterEventArgs args);
}

namespace agsXMPP.protocol.iq.roster
{
    using agsXMPP.protocol.client;

    public enum SubscriptionType { none, to, from, both, remove }

    public class RosterItem : Element
    {
        internal const string NS = "jabber:iq:roster";

        internal RosterItem() : base("item", null, NS) { }

        public RosterItem(Jid jid) : this()
        {
            SetAttribute("jid", jid);
        }

        public Jid Jid
        {
            get { return GetAttribute("jid"); }
        }

        public string Name
        {
            get { return GetAttribute("name"); }
        }

        public SubscriptionType Subscription
        {
            get
            {
                SubscriptionType t;
                return Enum.TryParse(GetAttribute("subscription") ?? "", out t) ? t : SubscriptionType.none;
            }
        }

        public ElementList GetGroups()
        {
            return new ElementList(Children().Where(e => e.TagName == "group").ToList());
        }
    }

    // Roster sets (RFC 6121 2.3-2.5); the server's pushes come back as OnRosterItem.
    public class RosterManager
    {
        private readonly XmppClientConnection con;

        internal RosterManager(XmppClientConnection con) { this.con = con; }

        public void AddRosterItem(Jid jid) { AddRosterItem(jid, null, new string[0]); }

        public void AddRosterItem(Jid jid, string nickname, string[] group)
        {
            var item = new RosterItem(jid);
            item.SetAttribute("name", nickname);
            foreach (var g in group)
                if (g != null) item.AddChild(new Element("group", g, null));
            Set(item);
        }

        public void UpdateRosterItem(Jid jid, string nickname, string group) { AddRosterItem(jid, nickname, new[] { group }); }

        public void RemoveRosterItem(Jid jid)
        {
            var item = new RosterItem(jid);
            item.SetAttribute("subscription", "remove");
            Set(item);
        }

        private void Set(RosterItem item)
        {
            var query = new Element("query", null, RosterItem.NS);
            query.AddChild(item);
            var iq = new IQ { Type = IqType.set, Query = query };
            iq.GenerateId();
            con.Send(iq);
        }
    }
}

namespace agsXMPP.protocol.iq.vcard
{
    using agsXMPP.protocol.client;

    public class Name : Element
    {
        public Name() : base("N", null, "vcard-temp") { }

        public string Family
        {
            get { return GetTag("FAMILY"); }
            set { SetTag("FAMILY", value); }
        }

        public string Given
        {
            get { return GetTag("GIVEN"); }
        }

        public string Middle
        {
            get { return GetTag("MIDDLE"); }
        }
    }

    public class Organization : Element
    {
        public Organization() : base("ORG", null, "vcard-temp") { }

        public string Name
        {
            get { return GetTag("ORGNAME"); }
            set { SetTag("ORGNAME", value); }
        }

        public string Unit
        {
            get { return GetTag("ORGUNIT"); }
        }
    }

    public class Vcard : Element
    {
        public Vcard() : base("vCard", null, "vcard-temp") { }

        public string Fullname
        {
            get { return GetTag("FN"); }
            set { SetTag("FN", value); }
        }

        public string Nickname
        {
            get { return GetTag("NICKNAME"); }
            set { SetTag("NICKNAME", value); }
        }

        public string Description
        {
            get { return GetTag("DESC"); }
            set { SetTag("DESC", value); }
        }

        public string Role
        {
            get { return GetTag("ROLE"); }
            set { SetTag("ROLE", value); }
        }

        public string Url
        {
            get { return GetTag("URL"); }
            set { SetTag("URL", value); }
        }

        // Without JABBERID an empty Jid (Bare ""), as in agsXMPP.
        public Jid JabberId
        {
            get { return new Jid(GetTag("JABBERID") ?? ""); }
            set { SetTag("JABBERID", value); }
        }

        // BDAY as an ISO 8601 date; DateTime.MinValue when missing or unreadable.
        public DateTime Birthday
        {
            get
            {
                DateTime d;
                return DateTime.TryParse(GetTag("BDAY"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out d) ? d : DateTime.MinValue;
            }
            set { SetTag("BDAY", value.ToString("yyyy-MM-dd")); }
        }

        public Name Name
        {
            get { return Child<Name>(); }
            set { Replace(value); }
        }

        public Organization Organization
        {
            get { return Child<Organization>(); }
            set { Replace(value); }
        }

        private void Replace(Element e)
        {
            RemoveTag(e.TagName);
            AddChild(e);
        }
    }

    public class VcardIq : IQ
    {
        public VcardIq()
        {
            GenerateId();
            AddChild(new Vcard());
        }

        public VcardIq(IqType type, Jid to) : this()
        {
            Type = type;
            To = to;
        }
    }
}
