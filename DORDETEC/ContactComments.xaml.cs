/*
 * Shows and edits a free-text note for one roster contact; the note is stored PGP-encrypted in the
 * contact's data. Assigning contactData fills the name and decrypts any stored note using the
 * private key file and App.RTPGPPassword. OK encrypts the text with the public key file, looks up
 * the contact through client by imId, and saves it. Both client and contactData must be set before
 * OK is pressed, because OkButton_Click reads both.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using DORDETEC.Main;

namespace DORDETEC
{
    public partial class ContactComments : Window
    {
        RosterContactData data;
        public DORDETEC.Main.Interfaces.ISJIMClient client;
        public RosterContactData contactData
        {
            get
            {
                return data;
            }
            set
            {
                // The setter writes straight into the controls, so it must run on a constructed
                // window. A null value throws at data.imId.
                data = value;
                ContactName.Text = data.imId;
                // Null and empty comments both clear the text box. Only a non-empty string is sent
                // to decryption.
                if (data.comments != null)
                {
                    if (data.comments.Length > 0)
                    {
                        //decrypt comments
                        try
                        {
                            string d = PGP.PGPTools.Decrypt(data.comments, DORDETEC.Config.SJConfig.GetPrivateKeyFileName(), App.RTPGPPassword);
                            ContactCommentsText.Text = d;
                        }
                        catch (Exception ex)
                        {
                            // If decryption fails, the error is reported and the text box keeps
                            // whatever it already held.
                            App.HandleError(DORDETEC.Resources.ErrorDecyptingData + " - " + ex.Message, ex); 
                        }
                    }
                    else
                        ContactCommentsText.Text = "";
                }
                else
                    ContactCommentsText.Text = ""; 
            }
        }

        public ContactComments()
        {
            InitializeComponent();
            this.MouseLeftButtonDown += delegate { try { DragMove(); } catch (Exception ex) { } };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Empty text skips saving entirely, so clearing the box does not overwrite the
                // stored note. The window still closes.
                if (ContactCommentsText.Text.Length > 0)
                {
                    string encryptedComments = PGP.PGPTools.Encrypt(ContactCommentsText.Text, DORDETEC.Config.SJConfig.GetPublicKeyFileName());
                    //save comments
                    RosterContact contact = client.FindContact(data.imId);
                    if (contact != null)
                    {
                        contact.data.comments = encryptedComments;
                        client.SaveRosterContact(contact);
                    } 
                }
            }
            catch (Exception ex)
            {
                App.HandleError(DORDETEC.Resources.ErrorDecyptingData + " - " + ex.Message, ex);
            }
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close(); 
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ContactCommentsText.Focus();
        }

    }
}
