/*
 * Shows an XMPP account's profile in a dialog and writes the edited values back into
 * client.profile when OK is pressed. Connection security is a single combo box. Proxy settings
 * come from a separate NetworkSettings dialog and are kept in network until OK copies them over.
 * Setting IsReset marks the client for re-creation.
 */
using System.Windows;
using DORDETEC.Config;
using DORDETEC.Main;
using DORDETEC.Main.Interfaces;

namespace DORDETEC
{
    /// <summary>
    /// Edits the profile of an XMPP client in place; the client is created again with the new
    /// settings on the next status change.
    /// </summary>
    public partial class ProfileSettings : Window
    {
        private readonly ISJIMClient client;
        /// <summary>
        /// Holds the proxy settings being edited; it starts as the client's profile and is replaced
        /// only when the advanced dialog ends with OK.
        /// </summary>
        private SJIMProfile network;

        public ProfileSettings(ISJIMClient client)
        {
            InitializeComponent();
            this.client = client;
            network = client.profile;
            AccountName.Text = client.profile.profileName;
            JabberID.Text = client.profile.imId;
            ServerTextBox.Text = client.profile.host;
            PortTextBox.Text = client.profile.port.ToString();
            // Index 0 means no encryption, 1 means SSL and 2 means StartTLS; SSL wins if both
            // flags are set.
            ComboSSLType.SelectedIndex = client.profile.useSSL ? 1 : client.profile.useStartTLS ? 2 : 0;
        }

        private void AdvSettings_Click(object sender, RoutedEventArgs e)
        {
            NetworkSettings nsWindow = new NetworkSettings(network);
            if (nsWindow.ShowDialog() == true)
                network = nsWindow.reflect;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            int port;
            SJIMProfile profile = client.profile;
            // CheckFields must pass, and it also yields the parsed port. Otherwise the handler
            // returns before touching the profile, and the dialog stays open.
            if (!CreateIcqProfile.CheckFields(profile, AccountName.Text, ServerTextBox.Text, PortTextBox.Text, out port))
                return;
            // A JID with no server part is rejected before any field is written.
            if (CreateProfile2.GetServerFromJID(JabberID.Text).Length == 0)
            {
                MBox.Error(DORDETEC.Resources.ErrorInvalidJID);
                return;
            }
            profile.profileName = AccountName.Text;
            profile.imId = JabberID.Text;
            profile.userName = CreateProfile2.GetUserFromJID(JabberID.Text);
            profile.host = ServerTextBox.Text;
            profile.port = port;
            profile.useSSL = ComboSSLType.SelectedIndex == 1;
            profile.useStartTLS = ComboSSLType.SelectedIndex == 2;
            profile.useProxy = network.useProxy;
            profile.proxyType = network.proxyType;
            profile.proxyHost = network.proxyHost;
            profile.proxyPort = network.proxyPort;
            profile.useProxyAuth = network.useProxyAuth;
            profile.proxyUser = network.proxyUser;
            profile.proxyPass = network.proxyPass;
            client.IsReset = true;
            DialogResult = true;
        }
    }
}
