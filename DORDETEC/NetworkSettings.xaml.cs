/*
 * Lets the user edit a copy of an SJIMProfile's proxy settings in a draggable dialog and returns
 * that copy through reflect. The constructor copies the profile, fills the password box and proxy
 * type, and sets whether the login and password fields are enabled. The checkbox handlers then
 * toggle those two fields. Save validates the server and port pair, writes the password into the
 * copy and closes with DialogResult true, while the close button closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DORDETEC.Config;

namespace DORDETEC
{
    public partial class NetworkSettings : Window
    {
        /// <summary>
        /// Edits go to this copy, made in the constructor, and not to the profile passed in.
        /// </summary>
        private SJIMProfile profile;
        
        public SJIMProfile reflect
        {
            get { return profile; }
        }

        public NetworkSettings(SJIMProfile profile)
        {
            this.profile = profile.Copy();
            InitializeComponent();
            // DragMove throws when the left button is no longer pressed, so any exception is
            // ignored rather than ending the dialog.
            MouseLeftButtonDown += (sender, e) =>
                                       {
                                           try
                                           {
                                               DragMove();
                                           }
                                           catch (Exception)
                                           {
                                           }
                                       };
            // The password box is filled by hand here, and its value is copied back only in
            // SaveButton_Click.
            if (profile.proxyPass != null)
                Password.Password = profile.proxyPass;
            ProxyTypeComboBox.SelectedIndex = profile.proxyType;
            // Comparing with true already excludes null. The Value reads below assume the auth
            // checkbox is not in its null, indeterminate state.
            if (UseProxyCheckBox.IsChecked == true && UseProxyCheckBox.IsChecked != null)
            {
                Login.IsEnabled = CheckBoxUseAuth.IsChecked.Value;
                Password.IsEnabled = CheckBoxUseAuth.IsChecked.Value;
            }
            else
            {
                Login.IsEnabled = false;
                Password.IsEnabled = false;
            }
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            bool valid = true;
            // This check runs only when useProxy is set. A host without a port, a port without a
            // host, or both empty each show their own error and keep the dialog open.
            if (profile.useProxy && ServerTextbox.Text != string.Empty && PortTextbox.Text == string.Empty)
            {
                valid = false;
                Main.MBox.Error(DORDETEC.Resources.ProfileProxyPortEmpty);
            }
            else if (profile.useProxy && ServerTextbox.Text == string.Empty && PortTextbox.Text != string.Empty)
            {
                valid = false;
                Main.MBox.Error(DORDETEC.Resources.ProfileProxyHostEmpty);
            }
            else if (profile.useProxy && ServerTextbox.Text == string.Empty && PortTextbox.Text == string.Empty)
            {
                valid = false;
                Main.MBox.Error(DORDETEC.Resources.ProfileProxyEmpty);
            }
            if (!valid)
                return;
            // The copy takes the typed password only when both proxy and auth are on. Otherwise it
            // keeps its earlier value.
            if (profile.useProxy && profile.useProxyAuth)
                profile.proxyPass = Password.Password;
            DialogResult = true;
        }

        private void UseProxyCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Checked events can fire during InitializeComponent before later controls exist. The
            // constructor sets the enabled state once they are all built.
            if (CheckBoxUseAuth == null)
                return;
            Login.IsEnabled = CheckBoxUseAuth.IsChecked.Value;
            Password.IsEnabled = CheckBoxUseAuth.IsChecked.Value;
        }

        private void UseProxyCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (Login == null || Password == null)
                return;
            Login.IsEnabled = false;
            Password.IsEnabled = false;
        }

        private void CheckBoxUseAuth_Checked(object sender, RoutedEventArgs e)
        {
            if (Login == null || Password == null)
                return;
            Login.IsEnabled = true;
            Password.IsEnabled = true;
        }

        private void CheckBoxUseAuth_Unchecked(object sender, RoutedEventArgs e)
        {
            if (Login == null || Password == null)
                return;
            Login.IsEnabled = false;
            Password.IsEnabled = false;
        }
    }
}
