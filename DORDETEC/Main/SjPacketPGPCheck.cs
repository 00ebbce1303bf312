/*
 * Defines a custom XMPP IQ payload for exchanging a PGP fingerprint and public key. SJPGPCheck is
 * a query element in the safetyjabber:pgp namespace with fingerprint and pkey child tags.
 * SJPGPCheckIQ carries one such element as its query.
 */
#region Using Directives

using System;
using System.Security.Cryptography;

using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP;
using DORDETEC.Main.Helpers;

#endregion Using Directives

namespace DORDETEC.Main
{
    internal class SJPGPCheck : Element
    {
        public SJPGPCheck()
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

    internal class SJPGPCheckIQ : IQ
    {
        private readonly SJPGPCheck _check = new SJPGPCheck();

        /// <summary>
        /// Every other constructor chains to this one, so the query is attached and an id generated
        /// before type, to and from are set.
        /// </summary>
        public SJPGPCheckIQ()
        {
            base.Query = _check;
            GenerateId();
        }

        public SJPGPCheckIQ(IqType type) : this()
        {
            Type = type;
        }

        public SJPGPCheckIQ(IqType type, Jid to)
            : this(type)
        {
            To = to;
        }

        public SJPGPCheckIQ(IqType type, Jid to, Jid from)
            : this(type, to)
        {
            From = from;
        }

        public SJPGPCheck Query
        {
            get
            {
                return _check;
            }
        }
    }
}
