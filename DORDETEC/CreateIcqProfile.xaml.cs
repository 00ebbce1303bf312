using System.Windows;
using DORDETEC.Config;
using DORDETEC.Main;
using DORDETEC.Main.Interfaces;

namespace DORDETEC
{
    /// <summary>
    /// Adds an ICQ account (client null) or edits the profile of an existing ICQ client in place.
    /// </summary>
    public partial class CreateIcqProfile : Window
    {
        public SJIMProfile profile;
        public string sessionPassword = "";
        private readonly ISJIMClient client;

        public bool ProfileSavePassword { get; set; }

        public CreateIcqProfile(ISJIMClient client)
        {
            InitializeComponent();
            this.client = client;
            profile = client != null ? client.profile : new SJIMProfile { proto = Protocols.OSCAR, port = 5190 };
            AccountName.Text = profile.profileName;
            UinTextBox.Text = profile.imId;
            ServerTextBox.Text = profile.host;
            PortTextBox.Text = profile.port.ToString();
            // The password of a running account is changed through the login dialog.
            IcqPasswordTextBox.IsEnabled = client == null;
            SavePasswordCheckbox.IsEnabled = client == null;
        }

        /// <summary>
        /// Shows the error of the first account field that is not valid; a new name must be free
        /// to become a profile folder and not be another account's.
        /// </summary>
        internal static bool CheckFields(SJIMProfile profile, string name, string server, string portText, out int port)
        {
            port = 0;
            string error = name.Length == 0 ? DORDETEC.Resources.ErrorEmptyAccountName
                : name != profile.profileName && !CreateProfile.ValidateProfileName(name) ? DORDETEC.Resources.ErrorInvalidAccountName
                : name != profile.profileName && App.configuration.ImProfileList[name] != null ? DORDETEC.Resources.ErrorAccountAlreadyExists + " '" + name + "'"
                : server.Length == 0 ? DORDETEC.Resources.ErrorInvalidServerName
                : !int.TryParse(portText, out port) ? DORDETEC.Resources.ErrorPortValue : null;
            if (error != null)
                MBox.Error(error);
            return error == null;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            int port;
            long uin;
            if (!CheckFields(profile, AccountName.Text, ServerTextBox.Text, PortTextBox.Text, out port))
                return;
            if (!long.TryParse(UinTextBox.Text, out uin))
            {
                MBox.Error(DORDETEC.Resources.ErrorInvalidUIN);
                return;
            }
            profile.profileName = AccountName.Text;
            profile.imId = UinTextBox.Text;
            profile.host = ServerTextBox.Text;
            profile.port = port;
            sessionPassword = IcqPasswordTextBox.Password;
            // An edited client is created again with its new settings on the next status change.
            if (client != null)
                client.IsReset = true;
            DialogResult = true;
        }
    }
}
