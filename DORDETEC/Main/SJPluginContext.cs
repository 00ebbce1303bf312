/*
 * Gives plugins a context tied to one XMPP client, with fixed version and build strings, the
 * current contact, a PGP-protected storage created with the context, and a way to send chat
 * messages. When encryption is requested, the text is encrypted to the recipient's public key and
 * sent in a jabber:x:encrypted child, while the message body carries only placeholder text.
 */
using System;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;
using BRAVOVEL.Base;
namespace DORDETEC.Main
{
    public class SJPluginContext : ISJPluginContext
    {
        private SJXmppClient _Client = null;
        /// <summary>
        /// Assigned from inside the assembly rather than by the constructor, so Contact returns
        /// null until something sets it.
        /// </summary>
        internal RosterContact _Contact = null;
        private PGP.PGPProtectedStorage _Storage = null;

        public SJPluginContext(SJXmppClient client)
        {
            _Client = client;
            _Storage = new PGP.PGPProtectedStorage();
        }

        public override string Version
        {
            get { return "2.2"; }
        }

        public override string Build
        {
            get { return "13020500"; }
        }

        public override ISJContact Contact
        {
            get { return _Contact; }
        }

        public override ISJProtectedStorage Storage
        {
            get { return _Storage; }
        }

        public override void SendMessage(ISJPluginContext context, ISJContact to, bool encrypt, string message)
        {
            agsXMPP.protocol.client.Message m = null;

            if (encrypt)
            {
                // Encryption needs the recipient's public key, so a contact without one makes the
                // call throw before anything is sent.
                if (!to.PGPKeyAssigned)
                    throw new InvalidOperationException(DORDETEC.Resources.ErrorEncryptingMessage);
                string encrypted = PGP.PGPTools.EncryptWithTextKey(message, to.PGPPublicKey);
                encrypted = PGP.PGPTools.RemoveHeaderAndFooter(encrypted);
                // The trimmed ciphertext becomes the text of this element, and the body below is
                // only the fixed placeholder, so a receiver needs the x element to read the
                // message.
                agsXMPP.Xml.Dom.Element entry = new agsXMPP.Xml.Dom.Element("x", encrypted, "jabber:x:encrypted");
                m = new agsXMPP.protocol.client.Message(new agsXMPP.Jid(to.FullJID), new agsXMPP.Jid(_Client.GetFullFrom()), agsXMPP.protocol.client.MessageType.chat, "encrypted message");
                m.AddChild(entry);
            }
            else
            {
                m = new agsXMPP.protocol.client.Message(new agsXMPP.Jid(to.FullJID), new agsXMPP.Jid(_Client.GetFullFrom()), agsXMPP.protocol.client.MessageType.chat, message);                
            }

            _Client.session.Send(m);
        }
    }
}
