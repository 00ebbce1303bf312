/*
 * Contract for a session that exposes an XMPP connection, a read-only profile name and a close
 * call.
 */
namespace DORDETEC.Main.Interfaces
{
    using agsXMPP;

    public interface ISJClientSession
    {
        XmppClientConnection xmpp { get; set; }

        string profileName { get; }

        void CloseSession();
    }
}
