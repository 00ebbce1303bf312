/*
 * An agsXMPP connection tied to the client that owns it, exposing that client's profile name and a
 * shutdown that works from any connection state.
 */
using DORDETEC.Config;
using agsXMPP;
using DORDETEC.Windows;
using DORDETEC.Main.Interfaces;

namespace DORDETEC.Main.Clients
{
    public class SJXmppSession : XmppClientConnection
    {
        private SJXmppClient client;
        public string profileName
        {
            get { return client.profile.profileName; }
        }

        public SJXmppSession(ISJIMClient client) : base (){
            // Throws InvalidCastException unless the client passed in is an SJXmppClient.
            this.client = (SJXmppClient) client;
        }

        public void CloseSession()
        {
            if (XmppConnectionState != XmppConnectionState.Disconnected)
            {
                Close();
                SocketDisconnect();
            }
        }

    }
}
