/*
 * Shows a dialog with an account's JID and protocol, takes a password, and reports Next as a true
 * DialogResult and the close button as false.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace DORDETEC
{
    /// <summary>
    /// Interaction logic for AccountLogin.xaml
    /// </summary>
    public partial class AccountLogin : Window
    {
        public AccountLogin(string jid, string protocol, int FieldPassLength = 0)
        {
            InitializeComponent();
            // DragMove throws if the left button is no longer pressed when it runs, so the
            // exception is swallowed and the click just does nothing.
            this.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                try
                {
                    DragMove();
                }
                catch ( Exception )
                {
                }
            };   
            JabberID.Content = jid;
            ProtocolID.Content = protocol ;
            PasswordTextBox.Focus();
            // A MaxLength of 0, the default here, means no length limit in WPF text and password
            // boxes.
            PasswordTextBox.MaxLength = FieldPassLength;
        }
        public bool savePassword{get;set;}
        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
