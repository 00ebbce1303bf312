/*
 * First-run wizard that lets the user either create a new PGP key pair or import one; the two
 * Checked handlers record the choice in createKeyPair. Next hides the wizard and opens the chosen
 * key dialog modally. On success it starts the roster and closes the wizard; otherwise the wizard
 * is shown again. Both the close button and Cancel ask for confirmation and then shut the whole
 * application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORDETEC
{
    public partial class FirstWindow : Window
    {
        public bool createKeyPair;

        public FirstWindow()
        {
            // Set before InitializeComponent, so a Checked event raised while the XAML loads can
            // still overwrite it.
            createKeyPair = true;
            InitializeComponent();

            MouseLeftButtonDown += (sender, e) =>
            {
                try
                {
                    // DragMove throws when the left mouse button is not actually down, so the
                    // exception is swallowed to keep a stray click from crashing the window.
                    DragMove();
                }
                catch (Exception)
                {
                }
            };
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            bool? answer = Main.MBox.Confirm(DORDETEC.Resources.CommonConfirm, DORDETEC.Resources.CommonConfirmExit, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);
            if (answer == true)
            {
                Application.Current.Shutdown();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            bool? answer = Main.MBox.Confirm(DORDETEC.Resources.CommonConfirm, DORDETEC.Resources.CommonConfirmExit, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);
            if (answer == true)
            {
                Application.Current.Shutdown();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // Hiding instead of closing keeps this window alive, so it can be shown again if the
            // key dialog is cancelled.
            Hide();

            if (createKeyPair)
            {
                var window = new CreatePGPKey();
                bool? result = window.ShowDialog();

                if (result != true)
                {
                    // The key dialog was cancelled or closed, so the wizard comes back with the
                    // same choice still selected.
                    Show();
                }
                else
                {

                    App.Instance().RunRoster();
                    Close();
                }
               

            }
            else
            {
                var window = new ImportPGPKey();
               
                bool? result = window.ShowDialog();

                if (result != true)
                {
                    Show();
                }
                else
                {

                    (Application.Current as DORDETEC.App).RunRoster();
                    Close();
                }
               
                
            }

          
        }

        private void createNewKey_Checked(object sender, RoutedEventArgs e)
        {
            createKeyPair = true;
        }

        private void importKey_Checked(object sender, RoutedEventArgs e)
        {
            createKeyPair = false;
        }
    }
}
