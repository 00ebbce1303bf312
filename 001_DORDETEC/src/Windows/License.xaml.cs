using System.Collections.Generic;
using System.IO;
using System.Text;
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
        // The signer key App.CheckRegistration verifies UserProfile.RSASign with.
        private const string SignerKey = "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAxniBsKnnT8jTgJNgODfc\n138SyLjlJcb/C9L+DqfzA2n1m1p5vK+Ce2Zcesy1vsexWEfwsLB6VrYJb84n80L3\nf8snFTaJwJdfjYdzqCcE/5mKJj6dRotfUvO0bwoDBpuUCHmrpXZHvXDtFAL3Z+Os\nT7O0nyipGXNkilLdMDyJZA8ZrpJJc1AZWtuAtQ3lWlSRamKuY4oi1CjdBeOSC07A\nuFZ8uEQCSFpAv05TElK0eAJmgEoxPmOYjqeedF3G4gOAms/cFgneCADWLNOt4Xr2\ngzuYWA2iX9Rv2ynkpkKjtSwaiIuOjCA3L9oG1dlJdULlzT6UHywl/JjxpigrhwH4\nQPTSF5bLYDuVIqrgTMIGX6CfTiTVq8iWujlrV8oAQPKlfqeZVlSTybAP0Arc8Nh9\nlO0UPS+ICYWDqYnn2Bm3F74TpntZVQZPPWZEucVC8Dw4iCnuSuutnIZET5K2N0o0\n82YnNw1/bgvw4U2m7icJYgtfDXOKbI6iJUQACHAmqcgCwGbT+lH5E1f8kIhw+w/k\nLVr9ZvF7yJt9yZ0CiOXzX7EpidAv7CBzO1ziD8Ce1Ee9RH/uBW03mDOPrzxaeQaC\n8EDWDsDlJllldk+hRBY0qbZAZuAZqX6FZjTuzfWoSvOiFq4xi5LBuJgvVhW+bvAc\n0FeEUenvnUUXEZaKit4y9YsCAwEAAQ==\n-----END PUBLIC KEY-----\n";

        public License()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // The signed text is the own public key without line breaks, as App.CheckRegistration reads it.
            string key = File.ReadAllText(SJConfig.GetPublicKeyFileName(), Encoding.UTF8).Trim();
            key = key.Replace("\n", "");
            key = key.Replace("\r", "");
            string sign = LicenseKeyText.Text.Trim();

            if (!CipherTools.Verify(key, sign, SignerKey))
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
