// Part of the agsXMPP stand-in (see XmppClientConnection.cs): the small XML DOM that stanzas
// are built on, and the reader that turns the incoming stream into elements.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace agsXMPP.Xml.Dom
{
    /// <summary>
    /// Provides a small XML DOM in which an Element keeps an ordered list of child elements and
    /// text nodes plus a dictionary of attributes, with GetTag, SetTag and attribute helpers that
    /// the stanza classes build on. Write serializes recursively and emits xmlns only where the
    /// namespace changes from the parent's. It adds the "stream:" prefix for elements in the
    /// streams namespace, and with close false it stops after the start tag. ElementReader walks an
    /// XmlReader and picks a stanza class from a namespace-plus-tag table, falling back to a plain
    /// Element. It copies every attribute except namespace declarations and recurses until the
    /// matching end tag, and it throws InvalidTokenException if the input ends first.
    /// </summary>
    public class Node
    {
        internal string text;

        public string Value
        {
            get
            {
                var e = this as Element;
                if (e == null) return text;
                var sb = new StringBuilder();
                foreach (var n in e.nodes)
                    if (!(n is Element)) sb.Append(n.text);
                return sb.ToString();
            }
        }
    }

    public class Element : Node
    {
        internal readonly List<Node> nodes = new List<Node>();
        internal readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

        // Set by SetTag with a null text: GetTag then gives null for that tag, as agsXMPP does.
        internal bool nullValue;

        public Element() { }

        internal Element(string tagName) { TagName = tagName; }

        public Element(string tagName, string tagText, string ns)
        {
            TagName = tagName;
            Namespace = ns;
            SetValue(tagText);
        }

        public string TagName { get; set; }

        public string Namespace { get; set; }

        public Node LastNode
        {
            get { return nodes.Count == 0 ? null : nodes[nodes.Count - 1]; }
        }

        public Node AddChild(Node e)
        {
            nodes.Add(e);
            return e;
        }

        public string GetTag(string name)
        {
            var e = Child(name);
            return e == null || e.nullValue ? null : e.Value;
        }

        public bool HasTag(string name)
        {
            return Child(name) != null;
        }

        public void SetTag(string name, string value)
        {
            var e = Child(name);
            if (e == null) e = (Element)AddChild(new Element(name));
            e.SetValue(value);
            e.nullValue = value == null;
        }

        public Element SelectSingleElement(string name)
        {
            foreach (var e in Children())
            {
                if (e.TagName == name) return e;
                var d = e.SelectSingleElement(name);
                if (d != null) return d;
            }
            return null;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            Write(sb, null, true);
            return sb.ToString();
        }

        internal IEnumerable<Element> Children()
        {
            foreach (var n in nodes)
            {
                var e = n as Element;
                if (e != null) yield return e;
            }
        }

        internal Element Child(string name)
        {
            foreach (var e in Children())
                if (e.TagName == name) return e;
            return null;
        }

        internal T Child<T>() where T : Element
        {
            foreach (var e in Children())
                if (e is T) return (T)e;
            return null;
        }

        internal void RemoveTag(string name)
        {
            nodes.RemoveAll(n => n is Element && ((Element)n).TagName == name);
        }

        internal void SetValue(string value)
        {
            nodes.RemoveAll(n => !(n is Element));
            if (value != null) nodes.Add(new Node { text = value });
        }

        internal string GetAttribute(string name)
        {
            string v;
            return attributes.TryGetValue(name, out v) ? v : null;
        }

        internal void SetAttribute(string name, string value)
        {
            if (value == null) attributes.Remove(name);
            else attributes[name] = value;
        }

        // Writes the element; xmlns is written where the namespace differs from the parent's.
        // With close false only the start tag is written (the stream header).
        internal void Write(StringBuilder sb, string parentNs, bool close)
        {
            var name = TagName;
            if (Namespace == Streams.NS) name = "stream:" + name;
            sb.Append('<').Append(name);
            if (Namespace != null && Namespace != parentNs && Namespace != Streams.NS)
                sb.Append(" xmlns=\"").Append(Escape(Namespace)).Append('"');
            foreach (var a in attributes)
                sb.Append(' ').Append(a.Key).Append("=\"").Append(Escape(a.Value)).Append('"');
            if (!close) { sb.Append('>'); return; }
            if (nodes.Count == 0) { sb.Append("/>"); return; }
            sb.Append('>');
            foreach (var n in nodes)
            {
                var e = n as Element;
                if (e != null) e.Write(sb, Namespace ?? parentNs, true);
                else sb.Append(Escape(n.text));
            }
            sb.Append("</").Append(name).Append('>');
        }

        internal static string Escape(string s)
        {
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }

    public class ElementList
    {
        private readonly List<Element> list;

        internal ElementList(List<Element> list) { this.list = list; }

        public int Count
        {
            get { return list.Count; }
        }

        public Element Item(int index)
        {
            return list[index];
        }
    }

    internal static class Streams
    {
        public const string NS = "http://etherx.jabber.org/streams";
    }

    // Builds elements from an XmlReader, one top-level element at a time, choosing the stanza
    // classes by tag and namespace.
    internal static class ElementReader
    {
        private static readonly Dictionary<string, Func<Element>> types = new Dictionary<string, Func<Element>>
        {
            { "jabber:client iq", () => new protocol.client.IQ() },
            { "jabber:client message", () => new protocol.client.Message() },
            { "jabber:client presence", () => new protocol.client.Presence() },
            { "jabber:client error", () => new protocol.client.Error() },
            { "jabber:iq:roster item", () => new protocol.iq.roster.RosterItem() },
            { "jabber:iq:register query", () => new protocol.iq.register.Register() },
            { "vcard-temp vCard", () => new protocol.iq.vcard.Vcard() },
            { "vcard-temp N", () => new protocol.iq.vcard.Name() },
            { "vcard-temp ORG", () => new protocol.iq.vcard.Organization() },
        };

        public static Element Create(string ns, string tag)
        {
            Func<Element> f;
            var e = types.TryGetValue(ns + " " + tag, out f) ? f() : new Element();
            e.TagName = tag;
            e.Namespace = ns;
            return e;
        }

        // Reads the element the reader stands on, with its subtree.
        public static Element Read(XmlReader r)
        {
            var e = Create(r.NamespaceURI, r.LocalName);
            var empty = r.IsEmptyElement;
            if (r.MoveToFirstAttribute())
            {
                do
                {
                    if (r.Prefix != "xmlns" && r.Name != "xmlns") e.attributes[r.Name] = r.Value;
                } while (r.MoveToNextAttribute());
                r.MoveToElement();
            }
            if (empty) return e;
            while (r.Read())
            {
                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        e.AddChild(Read(r));
                        break;
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        e.AddChild(new Node { text = r.Value });
                        break;
                    case XmlNodeType.EndElement:
                        return e;
                }
            }
            throw new Xpnet.InvalidTokenException("stream ended inside <" + e.TagName + ">");
        }
    }
}

namespace agsXMPP.Xml.Xpnet
{
    public class InvalidTokenException : Exception
    {
        public InvalidTokenException(string message) : base(message) { }
    }
}
