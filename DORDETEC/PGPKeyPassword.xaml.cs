/*
 * A modal dialog that asks for a PGP key password: Next returns true, while Cancel or the close
 * button returns false. Turning on savePassword first needs the user to confirm a warning.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DORDETEC.Main;
using agsXMPP.Xml.Dom;

namespace DORDETEC
{
    public partial class PGPKeyPassword : Window
    {
        private bool xSavePassword = false;

        /// <summary>
        /// Writing true takes effect only if the user confirms the warning; declining leaves the
        /// earlier value as it was. Writing false always clears the flag without asking.
        /// </summary>
        public bool savePassword
        {
            get { return xSavePassword; }
            set
            {
                if (value == true)
                {
                    bool? mBoxResult = MBox.Confirm(DORDETEC.Resources.CommonConfirm, DORDETEC.Resources.PGPSavePasswordWarning, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);
                    if (mBoxResult == true)
                        xSavePassword = true; 
                }
                else
                {
                    xSavePassword = false;   
                }
            }
        }

        public PGPKeyPassword()
        {
            InitializeComponent();

            // A press anywhere on the window drags it, and any exception from DragMove is
            // swallowed.
            this.MouseLeftButtonDown += delegate
            {
                try
                {
                    this.DragMove();
                }
                catch (Exception)
                {
                };
            };


        }


        /// <summary>
        /// Closing by this button reports false, the same as Cancel.
        /// </summary>
        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DialogResult = false;
        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;

        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
			// Focus goes straight to the password box so the user can type at once.
			PasswordTextBox.Focus();
        }


    }
}
