// Part of the stand-in for the csammisrun.OscarLib OSCAR (ICQ) client library: the OSCAR wire format
// (FLAP frames, SNAC headers, TLVs, SSI items, user info blocks, ICQ meta data) as publicly documented.
// stubs/OscarServer compiles this file too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace csammisrun.OscarLib
{
    internal class Writer
    {
        private readonly MemoryStream ms = new MemoryStream();

        public Writer U8(int v) { ms.WriteByte((byte)v); return this; }
        public Writer U16(int v) { U8(v >> 8); return U8(v); }
        public Writer U32(uint v) { U16((int)(v >> 16)); return U16((int)v); }
        public Writer L16(int v) { U8(v); return U8(v >> 8); }
        public Writer L32(uint v) { L16((int)v); return L16((int)(v >> 16)); }
        public Writer Bytes(byte[] b) { ms.Write(b, 0, b.Length); return this; }
        public Writer Str8(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); U8(b.Length); return Bytes(b); }
        public Writer Str16(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); U16(b.Length); return Bytes(b); }
        /// <summary>ICQ meta string: little-endian length including the closing zero.</summary>
        public Writer LStr(string s) { var b = Encoding.UTF8.GetBytes(s ?? ""); L16(b.Length + 1); Bytes(b); return U8(0); }
        public Writer Tlv(int type, byte[] v) { U16(type); U16(v.Length); return Bytes(v); }
        public Writer Tlv(int type, Writer w) { return Tlv(type, w.ToArray()); }
        public byte[] ToArray() { return ms.ToArray(); }

        public static Writer Snac(int family, int subtype, uint requestId = 0)
        {
            return new Writer().U16(family).U16(subtype).U16(0).U32(requestId);
        }
    }

    internal class Reader
    {
        private readonly byte[] b;
        public int Pos;

        public Reader(byte[] data, int pos = 0) { b = data; Pos = pos; }
        public bool More { get { return Pos < b.Length; } }
        public int U8() { return b[Pos++]; }
        public int U16() { return (U8() << 8) | U8(); }
        public uint U32() { return ((uint)U16() << 16) | (uint)U16(); }
        public int L16() { return U8() | (U8() << 8); }
        public uint L32() { return (uint)L16() | ((uint)L16() << 16); }
        public byte[] Bytes(int n) { var r = new byte[n]; Array.Copy(b, Pos, r, 0, n); Pos += n; return r; }
        public byte[] Rest() { return Bytes(b.Length - Pos); }
        public string Str8() { return Encoding.UTF8.GetString(Bytes(U8())); }
        public string Str16() { return Encoding.UTF8.GetString(Bytes(U16())); }
        public string LStr() { var n = L16(); return n == 0 ? "" : Encoding.UTF8.GetString(Bytes(n), 0, n - 1); }

        /// <summary>Reads count TLVs, or all that are left when count is negative.</summary>
        public Dictionary<int, byte[]> Tlvs(int count = -1)
        {
            var r = new Dictionary<int, byte[]>();
            for (var i = 0; (count < 0 ? More : i < count); i++)
            {
                var t = U16();
                // A TLV type that appears more than once in a block keeps only its last value
                // here, whereas OSCAR lets a block repeat a type.
                r[t] = Bytes(U16());
            }
            return r;
        }
    }

    internal static class Flap
    {
        public const int Login = 1, Data = 2, Close = 4;
        private static readonly byte[] RoastTable = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };

        public static void Write(Stream s, int channel, ref ushort seq, byte[] data)
        {
            var frame = new Writer().U8(0x2A).U8(channel).U16(seq++).U16(data.Length).Bytes(data).ToArray();
            s.Write(frame, 0, frame.Length);
            s.Flush();
        }

        /// <summary>Reads one frame; null when the peer closed the connection.</summary>
        public static byte[] Read(Stream s, out int channel)
        {
            channel = 0;
            var head = Fill(s, 6);
            // A frame that does not begin with the 0x2A marker is handled as if the peer had
            // closed the connection, so the caller stops reading instead of getting an error.
            if (head == null || head[0] != 0x2A)
            {
                return null;
            }
            channel = head[1];
            return Fill(s, (head[4] << 8) | head[5]);
        }

        private static byte[] Fill(Stream s, int n)
        {
            var b = new byte[n];
            for (var got = 0; got < n;)
            {
                var k = s.Read(b, got, n - got);
                if (k <= 0)
                {
                    return null;
                }
                got += k;
            }
            return b;
        }

        /// <summary>The text of a channel-1 message block (ICBM TLV 2): fragment 0x0101 with its character set.</summary>
        public static string MessageText(byte[] data)
        {
            var frags = new Reader(data);
            while (frags.More)
            {
                var id = frags.U16();
                var body = new Reader(frags.Bytes(frags.U16()));
                if (id == 0x0101)
                {
                    var charset = body.U16();
                    body.U16();
                    var bytes = body.Rest();
                    return charset == 2 ? Encoding.BigEndianUnicode.GetString(bytes)
                        : charset == 3 ? Encoding.GetEncoding("ISO-8859-1").GetString(bytes) : Encoding.UTF8.GetString(bytes);
                }
            }
            return null;
        }

        /// <summary>ICQ password roasting (XOR with the published table); applying it twice gives the password back.</summary>
        public static byte[] Roast(byte[] pw)
        {
            var r = new byte[pw.Length];
            for (var i = 0; i < pw.Length; i++)
            {
                r[i] = (byte)(pw[i] ^ RoastTable[i % RoastTable.Length]);
            }
            return r;
        }
    }

    /// <summary>One server-stored (SSI) item: type 0 buddy, type 1 group (group 0 is the master group).</summary>
    internal class SsiItem
    {
        public const int Alias = 0x131, Email = 0x137, Sms = 0x13A, Comment = 0x13C, Sound = 0x13E, AwaitingAuth = 0x66, Members = 0xC8;
        public string Name;
        public int Gid, Iid, Type;
        public Dictionary<int, byte[]> Tlvs = new Dictionary<int, byte[]>();

        public void Write(Writer w)
        {
            var t = new Writer();
            foreach (var kv in Tlvs)
            {
                t.Tlv(kv.Key, kv.Value);
            }
            var tb = t.ToArray();
            w.Str16(Name).U16(Gid).U16(Iid).U16(Type).U16(tb.Length).Bytes(tb);
        }

        public static SsiItem Read(Reader r)
        {
            var i = new SsiItem { Name = r.Str16(), Gid = r.U16(), Iid = r.U16(), Type = r.U16() };
            i.Tlvs = new Reader(r.Bytes(r.U16())).Tlvs();
            return i;
        }

        public string Text(int type)
        {
            byte[] v;
            return Tlvs.TryGetValue(type, out v) ? Encoding.UTF8.GetString(v) : null;
        }

        public void SetText(int type, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                Tlvs.Remove(type);
            }
            else
            {
                Tlvs[type] = Encoding.UTF8.GetBytes(value);
            }
        }
    }
}
