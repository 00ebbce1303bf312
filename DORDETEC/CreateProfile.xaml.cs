/*
 * Dialog that asks for an account name and closes with a true result only when the name is
 * non-empty and a folder of that name does not yet exist under the profiles directory and can be
 * created there. The window can be dragged by any left-click, and focus returns to the name box on
 * load and after each rejected name.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace DORDETEC
{
    public partial class CreateProfile : Window
    {
        /// <summary>
        /// Bound to the "Register new account" checkbox.
        /// </summary>
        public bool RegisterNewAcc { get; set; }
        public CreateProfile()
        {
            InitializeComponent();
            // Any exception from DragMove is swallowed, so a click that cannot start a drag does
            // nothing.
            MouseLeftButtonDown += (sender, e) => { try { DragMove(); } catch (Exception) { } };
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        public static bool ValidateProfileName(string name)
        {
            string newProfileDir = Config.SJConfig.GetProfilesDir() + "\\" + name;
            if (Directory.Exists(newProfileDir))
            {
                // exists
                return false;
            }
            try
            {
                // The name is tested by actually creating and then deleting the folder; any
                // exception, such as characters the file system rejects, makes the name invalid.
                Directory.CreateDirectory(newProfileDir);
                Directory.Delete(newProfileDir, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (AccountName.Text.Length == 0)
            {
                Main.MBox.Error(DORDETEC.Resources.ErrorEmptyAccountName);
                AccountName.Focus();
            }
            else if (!ValidateProfileName(AccountName.Text))
            {
                Main.MBox.Error(DORDETEC.Resources.ErrorInvalidAccountName);
                AccountName.Focus();
            }
            else
            {
                // Setting DialogResult closes the window and makes ShowDialog return true to the
                // caller.
                this.DialogResult = true;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            AccountName.Focus();
        }
    }
}
