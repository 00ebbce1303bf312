using System.Collections.Generic;
using System.Windows;
using DORDETEC.Config;
using DORDETEC.Main;
using DORDETEC.Main.Helpers;

namespace DORDETEC.Windows
{
    /// <summary>
    /// Licence-key entry of the About/trial window. The key is the signature of the own public key;
    /// it is kept in UserProfile.RSASign only when it verifies as App.CheckRegistration verifies it
    /// at start, and is then posted to the licence server.
    /// </summary>
    public partial class License : Window
    {
        public License()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            string sign = LicenseKeyText.Text.Trim();

            if (!App.VerifyLicenseKey(sign))
            {
                MBox.Error(DORDETEC.Resources.ErrorInvalidKeySignature);
                LicenseKeyText.Focus();
                return;
            }

            App.configuration.UserProfile.RSASign = sign;
            App.SaveConfig();
            App.isReminder = false;

            string fingerprint = PGP.PGPTools.BytesToHex(PGP.PGPTools.ReadPublicKey(SJConfig.GetPublicKeyFileName()).GetFingerprint());
            if (!WebRequestTools.PostLicense(new Dictionary<string, string> { { "fp", fingerprint }, { "sign", sign } }))
                MainWindow.ShowLicensePostError();

            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
