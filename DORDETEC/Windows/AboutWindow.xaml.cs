/*
 * Fills in the about/trial window from App state: the build and version numbers, then either trial
 * text or no trial details. With App.isReminder set, it shows the days left or an expired message.
 * Otherwise the trial text and both purchase buttons are hidden. Buy opens the purchase page and
 * then, like the license button, shows the License dialog modally. A confirmed license closes this
 * window with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DORDETEC.Main;

namespace DORDETEC.Windows
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            this.MouseLeftButtonDown += delegate { try { DragMove(); } catch (Exception ex) { } };
            BuildNumber.Text = DORDETEC.Config.SJGlobals.Build;
            VersionNumber.Text = "3.0"; 

            if (App.isReminder)
            {
                this.Title = DORDETEC.Resources.TrialWindowTitle;
                // A positive App.days shows the caption with a colon plus the count; for example,
                // 5 shows the caption followed by "5". Zero or negative shows the expired text
                // with an empty count.
                if (App.days > 0)
                {
                    TrialCaption.Text = string.Format("{0}:", DORDETEC.Resources.TrialCaption);
                    TrialEstimate.Text = App.days.ToString(); 
                }
                else
                {
                    TrialCaption.Text = string.Format("{0}", DORDETEC.Resources.TrialExpired);
                    TrialEstimate.Text = string.Empty;
                }
            }
            else
            {
                TrialCaption.Text = string.Empty;
                TrialEstimate.Text = string.Empty; 
                BuyButton.Visibility = System.Windows.Visibility.Collapsed;
                EnterLicenseKeyButton.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Changes only the title and the count; the caption text set in the constructor stays as
        /// it was.
        /// </summary>
        public void SetTrialEstimate(int daysLeft)
        {
            this.Title = DORDETEC.Resources.TrialWindowTitle;
            TrialEstimate.Text = Convert.ToString(daysLeft); 
        }

        private void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            string appLanguage = App.configuration.UserProfile.appLanguage;
            // The public key is read from its key file, and its fingerprint is hex-encoded. That
            // string and the profile language are passed to ShowBuyNow.
            string fingerprint = PGP.PGPTools.BytesToHex(PGP.PGPTools.ReadPublicKey(Config.SJConfig.GetPublicKeyFileName()).GetFingerprint());
            DORDETEC.Main.Helpers.WebRequestTools.ShowBuyNow(appLanguage, fingerprint);
            // Topmost is cleared so the License dialog can come in front of this window. It is
            // restored if the dialog is cancelled.
            this.Topmost = false;
            License license = new License();
            if (license.ShowDialog() == true)
            {
                // Setting DialogResult requires this window to have been opened with ShowDialog;
                // otherwise WPF throws InvalidOperationException.
                this.DialogResult = true;
            }
            else
            {
                this.Topmost = true;
            }   
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void EnterLicenseKeyButton_Click(object sender, RoutedEventArgs e)
        {
            this.Topmost = false;
            License license = new License();
            if (license.ShowDialog() == true)
            {
                this.DialogResult = true;
            }
            else
            {
                this.Topmost = true;
            }   
        }

    }
}
