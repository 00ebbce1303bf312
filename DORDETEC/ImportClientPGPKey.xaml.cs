/*
 * A dialog takes a pasted PGP public key for the named contact and checks it by parsing it. A
 * valid key's text and hex fingerprint go into the public fields, and the dialog closes with a
 * true result. Cancel and the close control close it with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace DORDETEC
{
    public partial class ImportClientPGPKey : Window
    {
        public string PGPFingerprint;
        public string PGPPublicKey;

        public ImportClientPGPKey(string user)
        {
            // Both fields start empty, so a caller that reads them after a cancel gets empty
            // strings, not null.
            PGPFingerprint = "";
            PGPPublicKey = "";
            InitializeComponent();
            MouseLeftButtonDown += (sender, e) =>
            {
                try
                {
                    // DragMove throws when the left button is no longer pressed, so that failure
                    // is ignored.
                    DragMove();
                }
                catch (Exception)
                {
                }
            };
            ContactName.Text = user;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            string publicKey = PGPKeyText.Text.Trim();
            Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey key = PGP.PGPTools.PublicKeyFromString(publicKey);
            if (key != null)
            {
                PGPFingerprint = PGP.PGPTools.BytesToHex(key.GetFingerprint());
                PGPPublicKey = publicKey;
                // The fields are set first, because setting DialogResult closes the window.
                DialogResult = true;
            }
            else
                DORDETEC.Main.MBox.Error(DORDETEC.Resources.ErrorPGPInvalidPublicKey);
        }
        
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }
    }
}
