using System;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using Org.BouncyCastle.Bcpg.OpenPgp;
using DORDETEC.Config;
using DORDETEC.Main;

namespace DORDETEC
{
    /// <summary>
    /// First-run import of an own key pair instead of creating one: an armored private key, from a
    /// file or pasted, is written with its public key into the settings folder (private.asc,
    /// public.asc) as CreatePGPKey writes a new pair. The pass phrase is asked at start.
    /// </summary>
    public partial class ImportPGPKey : Window
    {
        public ImportPGPKey()
        {
            InitializeComponent();
        }

        private void ImportFromFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                DefaultExt = ".asc",
                Filter = DORDETEC.Resources.CommonArmoredKeys + " (.asc)|*.asc"
            };
            if (dlg.ShowDialog() != true)
                return;

            string text;
            try
            {
                text = File.ReadAllText(dlg.FileName, Encoding.ASCII);
            }
            catch (Exception ex)
            {
                App.HandleError(DORDETEC.Resources.ErrorPGPImportKeysFromFile + " - " + ex.Message, ex);
                return;
            }
            Import(text, DORDETEC.Resources.PGPKeyImportedFromFile);
        }

        private void ImportFromTextButton_Click(object sender, RoutedEventArgs e)
        {
            Import(PGPKeyText.Text, DORDETEC.Resources.PGPKeyImportedFromText);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Import(string text, string doneMessage)
        {
            PgpSecretKey key = null;
            try
            {
                Stream input = PgpUtilities.GetDecoderStream(new MemoryStream(Encoding.ASCII.GetBytes(text.Trim())));
                foreach (PgpSecretKeyRing ring in new PgpSecretKeyRingBundle(input).GetKeyRings())
                {
                    key = ring.GetSecretKey();
                    break;
                }
            }
            catch (Exception)
            {
            }
            // The program encrypts to and decrypts with this one key, as CreatePGPKey makes it.
            if (key == null || !key.PublicKey.IsEncryptionKey)
            {
                MBox.Error(DORDETEC.Resources.PGPSecretKeyNotValid);
                return;
            }

            try
            {
                Directory.CreateDirectory(SJConfig.GetSettingsDir());
                File.WriteAllText(SJConfig.GetPrivateKeyFileName(), PGP.PGPTools.SecretKeyToString(key));
                File.WriteAllText(SJConfig.GetPublicKeyFileName(), PGP.PGPTools.PublicKeyToString(key.PublicKey));
            }
            catch (Exception ex)
            {
                App.HandleError(DORDETEC.Resources.ErrorPGPImportKeys + " - " + ex.Message, ex);
                return;
            }

            App.configuration.UserProfile.pgpConfigured = true;
            App.SaveConfig();
            MBox.Show(DORDETEC.Resources.CommonMessage, doneMessage);
            DialogResult = true;
        }
    }
}
