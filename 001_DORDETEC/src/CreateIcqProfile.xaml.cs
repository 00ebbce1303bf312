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
            profile = client != null ? client.profile : new SJIMProfile { proto = Protocols.OSCAR, host = "login.icq.com", port = 5190 };
            AccountName.Text = profile.profileName;
            UinTextBox.Text = profile.imId;
            ServerTextBox.Text = profile.host;
            PortTextBox.Text = profile.port.ToString();
            // The password of a running account is changed through the login dialog.
            IcqPasswordTextBox.IsEnabled = client == null;
            SavePasswordCheckbox.IsEnabled = client == null;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            int port;
            long uin;
            if (AccountName.Text.Length == 0)
            {
                MBox.Error(DORDETEC.Resources.ErrorEmptyAccountName);
                return;
            }
            if (AccountName.Text != profile.profileName && !CreateProfile.ValidateProfileName(AccountName.Text))
            {
                MBox.Error(DORDETEC.Resources.ErrorInvalidAccountName);
                return;
            }
            if (!long.TryParse(UinTextBox.Text, out uin))
            {
                MBox.Error(DORDETEC.Resources.ErrorInvalidUIN);
                return;
            }
            if (ServerTextBox.Text.Length == 0)
            {
                MBox.Error(DORDETEC.Resources.ErrorInvalidServerName);
                return;
            }
            if (!int.TryParse(PortTextBox.Text, out port))
            {
                MBox.Error(DORDETEC.Resources.ErrorPortValue);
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
