// Part of the agsXMPP stand-in (see XmppClientConnection.cs): the transports. Each socket gives
// the connection a byte stream to read the XMPP stream from and takes whole XML pieces to send:
// plain TCP (with STARTTLS or direct TLS), TCP through a SOCKS5 (RFC 1928/1929) or HTTP CONNECT
// proxy, BOSH (XEP-0124/0206) and HTTP polling (XEP-0025).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using agsXMPP.Xml.Dom;

namespace agsXMPP.Net
{
    // Values in the order the program casts them from its proxy combo box (index + 1).
    public enum SocketConnectionType { Direct, HTTP_POLL, HTTP_BOSH, SOCKS5_PROXY, HTTP_CONNECT }

    public class ConnectTimeoutException : Exception
    {
        public ConnectTimeoutException(string message) : base(message) { }
    }

    public class ConnectClientException : Exception
    {
        public ConnectClientException(string message) : base(message) { }
    }

    // Direct TCP; the base of the other sockets.
    public class ClientSocket
    {
        private TcpClient tcp;
        internal Stream stream;
        private readonly object writeLock = new object();

        internal InStream input;

        internal virtual Stream ReadStream
        {
            get { return input = new EofStream(stream); }
        }

        // True once the server has closed its end.
        internal bool Eof
        {
            get { return input != null && input.Eof; }
        }

        // Connects to host:port; server is the XMPP domain.
        internal virtual void Connect(string host, int port, string server)
        {
            tcp = new TcpClient();
            var ar = tcp.BeginConnect(host, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(20)))
            {
                tcp.Close();
                throw new ConnectTimeoutException("Connecting to " + host + ":" + port + " timed out");
            }
            tcp.EndConnect(ar);
            stream = tcp.GetStream();
        }

        // The server's certificate is not checked (a local server has a self-signed one).
        internal void StartTls(string server)
        {
            var ssl = new SslStream(stream, false, (s, c, ch, e) => true);
            ssl.AuthenticateAsClient(server);
            stream = ssl;
        }

        internal virtual void Send(string xml)
        {
            var bytes = Encoding.UTF8.GetBytes(xml);
            lock (writeLock)
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        internal virtual void Disconnect()
        {
            if (tcp != null) tcp.Close();
        }

        internal static string ReadLine(Stream s)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n')
                if (b != '\r') sb.Append((char)b);
            if (b < 0) throw new ConnectClientException("The proxy closed the connection");
            return sb.ToString();
        }
    }

    public class Socks5Socket : ClientSocket
    {
        public string socks5host;
        public ushort socks5port;
        public string socks5user;
        public string socks5pass;

        internal override void Connect(string host, int port, string server)
        {
            base.Connect(host, port, server);
            var auth = !string.IsNullOrEmpty(socks5user);
            Write(5, 1, (byte)(auth ? 2 : 0));
            var reply = Read(2);
            if (reply[1] == 2 && auth)
            {
                var u = Encoding.UTF8.GetBytes(socks5user);
                var p = Encoding.UTF8.GetBytes(socks5pass ?? "");
                var m = new MemoryStream();
                m.WriteByte(1);
                m.WriteByte((byte)u.Length);
                m.Write(u, 0, u.Length);
                m.WriteByte((byte)p.Length);
                m.Write(p, 0, p.Length);
                Write(m.ToArray());
                if (Read(2)[1] != 0) throw new ConnectClientException("SOCKS5 proxy refused the user name or password");
            }
            else if (reply[1] != 0)
                throw new ConnectClientException("SOCKS5 proxy accepts none of the offered methods");
            var h = Encoding.ASCII.GetBytes(socks5host);
            var req = new MemoryStream();
            req.Write(new byte[] { 5, 1, 0, 3, (byte)h.Length }, 0, 5);
            req.Write(h, 0, h.Length);
            req.WriteByte((byte)(socks5port >> 8));
            req.WriteByte((byte)socks5port);
            Write(req.ToArray());
            var head = Read(5);
            if (head[1] != 0) throw new ConnectClientException("SOCKS5 connect failed with code " + head[1]);
            // the bound address: IPv4, domain name or IPv6, then the port; one byte of it is in head
            Read(head[3] == 1 ? 5 : head[3] == 4 ? 17 : head[4] + 2);
        }

        private void Write(params byte[] b)
        {
            stream.Write(b, 0, b.Length);
        }

        private byte[] Read(int n)
        {
            var b = new byte[n];
            for (var got = 0; got < n;)
            {
                var r = stream.Read(b, got, n - got);
                if (r <= 0) throw new ConnectClientException("The SOCKS5 proxy closed the connection");
                got += r;
            }
            return b;
        }
    }

    public class ConnectClientSocket : ClientSocket
    {
        public string HTTPConnectAddr;
        public int HTTPConnectPort;
        public string HTTPProxyUser;
        public string HTTPProxyPass;

        internal override void Connect(string host, int port, string server)
        {
            base.Connect(host, port, server);
            var target = HTTPConnectAddr + ":" + HTTPConnectPort;
            var req = "CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n";
            if (!string.IsNullOrEmpty(HTTPProxyUser))
                req += "Proxy-Authorization: Basic " +
                       Convert.ToBase64String(Encoding.UTF8.GetBytes(HTTPProxyUser + ":" + HTTPProxyPass)) + "\r\n";
            Send(req + "\r\n");
            var status = ReadLine(stream);
            while (ReadLine(stream).Length > 0) { }
            var parts = status.Split(' ');
            if (parts.Length < 2 || parts[1] != "200")
                throw new ConnectClientException("HTTP proxy answered: " + status);
        }
    }

    // A stream the connection's XML reader reads from; Eof tells that it has ended.
    internal abstract class InStream : Stream
    {
        internal bool Eof;

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    }

    internal class EofStream : InStream
    {
        private readonly Stream inner;

        public EofStream(Stream inner) { this.inner = inner; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = inner.Read(buffer, offset, count);
            if (n == 0) Eof = true;
            return n;
        }
    }

    // Incoming bytes handed from the HTTP requests to the connection's XML reader. A restarted
    // stream's header goes in front of what the server already sent for that stream.
    internal class Pipe : InStream
    {
        private readonly LinkedList<byte[]> chunks = new LinkedList<byte[]>();
        private bool ended;
        private byte[] current = new byte[0];
        private int pos;

        public void Put(string text, bool first = false)
        {
            lock (chunks)
            {
                var b = Encoding.UTF8.GetBytes(text);
                if (first) chunks.AddFirst(b);
                else chunks.AddLast(b);
                Monitor.PulseAll(chunks);
            }
        }

        public void End()
        {
            lock (chunks)
            {
                ended = true;
                Monitor.PulseAll(chunks);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (chunks)
            {
                while (pos == current.Length)
                {
                    while (chunks.Count == 0 && !ended) Monitor.Wait(chunks);
                    if (chunks.Count == 0)
                    {
                        Eof = true;
                        return 0;
                    }
                    current = chunks.First.Value;
                    chunks.RemoveFirst();
                    pos = 0;
                }
            }
            var n = Math.Min(count, current.Length - pos);
            Array.Copy(current, pos, buffer, offset, n);
            pos += n;
            return n;
        }
    }

    // Base of the two HTTP transports: requests to the URL (ConnectServer) through Proxy.
    public abstract class HttpClientSocket : ClientSocket
    {
        private readonly IWebProxy proxy = WebRequest.GetSystemWebProxy();
        internal Pipe pipe;
        internal string url;
        internal string server;
        internal volatile bool closed;

        public IWebProxy Proxy
        {
            get { return proxy; }
        }

        internal override Stream ReadStream
        {
            get { return input = pipe; }
        }

        internal override void Connect(string host, int port, string server)
        {
            url = host;
            this.server = server;
            closed = false;
            pipe = new Pipe();
        }

        internal override void Disconnect()
        {
            closed = true;
            if (pipe != null) pipe.End();
        }

        internal string Post(string contentType, string body, out WebHeaderCollection headers)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Proxy = proxy;
            req.ContentType = contentType;
            req.Timeout = 120000;
            req.ReadWriteTimeout = 120000;
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream())
                s.Write(bytes, 0, bytes.Length);
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                headers = resp.Headers;
                return r.ReadToEnd();
            }
        }
    }

    public class BoshClientSocket : HttpClientSocket
    {
        private const string NS = "http://jabber.org/protocol/httpbind";
        private const string StreamHeader =
            "<stream:stream xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>";
        private long rid;
        private string sid;
        // Answers not yet in the stream by rid, and the rid whose answer goes in next.
        private readonly Dictionary<long, List<string>> answers = new Dictionary<long, List<string>>();
        private long fed;

        internal override void Send(string xml)
        {
            if (xml.StartsWith("<?xml") || xml.StartsWith("<stream:stream"))
            {
                // the connection's stream header opens or restarts the BOSH session
                pipe.Put(StreamHeader, true);
                if (sid == null)
                {
                    fed = rid = new Random().Next(1, int.MaxValue);
                    Request("", "to='" + server + "' xml:lang='en' wait='60' hold='1' content='text/xml; charset=utf-8' ver='1.6' xmpp:version='1.0' xmlns:xmpp='urn:xmpp:xbosh'");
                    new Thread(Poll) { IsBackground = true }.Start();
                }
                else
                    Request("", "to='" + server + "' xml:lang='en' xmpp:restart='true' xmlns:xmpp='urn:xmpp:xbosh'");
            }
            else if (xml == "</stream:stream>")
                Request("", "type='terminate'");
            else
                Request(xml, null);
        }

        internal override void Disconnect()
        {
            base.Disconnect();
            sid = null;
        }

        private void Poll()
        {
            var mySid = sid;
            try
            {
                while (!closed && sid == mySid)
                    Request("", null);
            }
            catch (Exception)
            {
                // the request failing ends the session; the connection sees the stream end
                Disconnect();
            }
        }

        private void Request(string payload, string attributes)
        {
            var r = Interlocked.Increment(ref rid) - 1;
            var body = "<body xmlns='" + NS + "' rid='" + r + "'" + (sid != null ? " sid='" + sid + "'" : "") +
                       (attributes != null ? " " + attributes : "") + ">" + payload + "</body>";
            WebHeaderCollection headers;
            var answer = Post("text/xml; charset=utf-8", body, out headers);
            var reader = XmlReader.Create(new StringReader(answer));
            reader.MoveToContent();
            if (sid == null) sid = reader.GetAttribute("sid");
            var terminate = reader.GetAttribute("type") == "terminate";
            var elements = new List<string>();
            if (!reader.IsEmptyElement)
                while (reader.Read())
                    if (reader.NodeType == XmlNodeType.Element)
                        elements.Add(ElementReader.Read(reader).ToString());
            // the answers go into the stream in rid order, not in the order they come back
            lock (answers)
            {
                answers[r] = elements;
                for (List<string> next; answers.TryGetValue(fed, out next); answers.Remove(fed++))
                    foreach (var e in next) pipe.Put(e);
            }
            if (terminate) Disconnect();
        }
    }

    public class PollClientSocket : HttpClientSocket
    {
        private string id;
        private readonly object sendLock = new object();

        internal override void Connect(string host, int port, string server)
        {
            id = null;
            base.Connect(host, port, server);
        }

        internal override void Send(string xml)
        {
            var first = id == null;
            Exchange(xml);
            if (xml == "</stream:stream>") Disconnect();
            else if (first) new Thread(Poll) { IsBackground = true }.Start();
        }

        private void Poll()
        {
            try
            {
                while (!closed)
                {
                    Thread.Sleep(2000);
                    Exchange("");
                }
            }
            catch (Exception)
            {
                Disconnect();
            }
        }

        // One request: "id,xml" (id 0 opens the session); the answer is the next piece of the
        // server's stream, and the ID cookie names the session.
        private void Exchange(string xml)
        {
            lock (sendLock)
            {
                WebHeaderCollection headers;
                var answer = Post("application/x-www-form-urlencoded", (id ?? "0") + "," + xml, out headers);
                var cookie = headers["Set-Cookie"] ?? "";
                var i = cookie.IndexOf("ID=", StringComparison.Ordinal);
                if (i >= 0) id = cookie.Substring(i + 3).Split(';')[0];
                if (id == null || id.EndsWith(":0")) throw new ConnectClientException("HTTP polling refused: " + id);
                if (answer.Length > 0) pipe.Put(answer);
            }
        }
    }
}

namespace agsXMPP.Net.Dns
{
    public class NoResponseException : Exception
    {
        public NoResponseException(string message) : base(message) { }
    }

    // One SRV lookup over UDP to the machine's first DNS server.
    internal static class SrvResolver
    {
        // Returns false when the name has no SRV record.
        public static bool Resolve(string name, out string host, out int port)
        {
            host = null;
            port = 0;
            IPAddress dns = null;
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                foreach (var a in ni.GetIPProperties().DnsAddresses)
                    if (dns == null && a.AddressFamily == AddressFamily.InterNetwork) dns = a;
            if (dns == null) throw new NoResponseException("No DNS server is configured");
            var q = new MemoryStream();
            var id = (ushort)new Random().Next(ushort.MaxValue);
            q.Write(new byte[] { (byte)(id >> 8), (byte)id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 12);
            foreach (var label in name.TrimEnd('.').Split('.'))
            {
                q.WriteByte((byte)label.Length);
                q.Write(Encoding.ASCII.GetBytes(label), 0, label.Length);
            }
            q.Write(new byte[] { 0, 0, 33, 0, 1 }, 0, 5);
            byte[] a2 = null;
            using (var udp = new UdpClient())
            {
                udp.Client.ReceiveTimeout = 3000;
                for (var attempt = 0; attempt < 2 && a2 == null; attempt++)
                {
                    udp.Send(q.ToArray(), (int)q.Length, new IPEndPoint(dns, 53));
                    try
                    {
                        var from = new IPEndPoint(IPAddress.Any, 0);
                        a2 = udp.Receive(ref from);
                    }
                    catch (SocketException) { }
                }
            }
            if (a2 == null) throw new NoResponseException("DNS server " + dns + " did not answer");
            var answers = a2[6] << 8 | a2[7];
            var p = 12;
            SkipName(a2, ref p);
            p += 4;
            var best = int.MaxValue;
            for (var i = 0; i < answers; i++)
            {
                SkipName(a2, ref p);
                var type = a2[p] << 8 | a2[p + 1];
                var len = a2[p + 8] << 8 | a2[p + 9];
                p += 10;
                var prio = a2[p] << 8 | a2[p + 1];
                if (type == 33 && prio < best)
                {
                    best = prio;
                    port = a2[p + 4] << 8 | a2[p + 5];
                    var t = p + 6;
                    host = ReadName(a2, ref t);
                }
                p += len;
            }
            return host != null && host != ".";
        }

        private static void SkipName(byte[] m, ref int p)
        {
            while (m[p] != 0 && m[p] < 0xC0) p += m[p] + 1;
            p += m[p] == 0 ? 1 : 2;
        }

        private static string ReadName(byte[] m, ref int p)
        {
            var sb = new StringBuilder();
            var t = p;
            while (m[t] != 0)
            {
                if (m[t] >= 0xC0) { t = (m[t] & 0x3F) << 8 | m[t + 1]; continue; }
                sb.Append(Encoding.ASCII.GetString(m, t + 1, m[t])).Append('.');
                t += m[t] + 1;
            }
            return sb.ToString().TrimEnd('.');
        }
    }
}
