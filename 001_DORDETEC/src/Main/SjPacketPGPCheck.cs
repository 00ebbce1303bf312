#region Using Directives

using System;
using System.Security.Cryptography;

using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.Util;
using agsXMPP;
using DORDETEC.Main.Helpers;

#endregion Using Directives

namespace DORDETEC.Main
{
    internal class SjPacketPGPCheck : Element
    {
        public SjPacketPGPCheck()
        {
            TagName = "query";
            Namespace = "safetyjabber:pgp";
        }

        public string Fingerprint
        {
            get
            {
                return GetTag("fingerprint");
            }

            set
            {
                SetTag("fingerprint", value);
            }
        }

        public string PublicKey
        {
            get
            {
                return GetTag("pkey");
            }

            set
            {
                SetTag("pkey", value);
            }
        }
    }

    internal class SjpgpCheckIq : IQ
    {
        private readonly SjPacketPGPCheck _check = new SjPacketPGPCheck();

        public SjpgpCheckIq()
        {
            base.Query = _check;
            GenerateId();
        }

        public SjpgpCheckIq(IqType type) : this()
        {
            Type = type;
        }

        public SjpgpCheckIq(IqType type, Jid to)
            : this(type)
        {
            To = to;
        }

        public SjpgpCheckIq(IqType type, Jid to, Jid from)
            : this(type, to)
        {
            From = from;
        }

        public SjPacketPGPCheck Query
        {
            get
            {
                return _check;
            }
        }
    }
}
