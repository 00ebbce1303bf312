/*
 * Window that sends one typed text to every contact in a list supplied by the caller, showing each
 * contact's imId in a list box. The user can exclude selected entries, which removes them from
 * both the list box and contactList. SendButton_Click trims the text and passes it to
 * SendBulkMessage once per contact. SendBulkMessage PGP-encrypts the text when the contact has a
 * public key, sends it on that contact's own client session, records it in the history window and
 * removes the contact from the list box. The window closes after the send loop, whatever the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DORDETEC.Main;
using System.Windows.Threading;

namespace DORDETEC
{
    /// <summary>
    /// Interaction logic for BulkMessage.xaml
    /// </summary>
    public partial class BulkMessage : System.Windows.Window
    {
        /// <summary>
        /// ExcludeButton_Click pairs list box item i with contactList[i]. InitContactList skips
        /// null entries, so the two stay aligned only when the list holds no nulls.
        /// </summary>
        public List<RosterContact> contactList;
        /// <summary>
        /// Set by the caller. SendButton_Click does nothing while it is null and checks only this
        /// client's online state, but each message goes out through contact.client.
        /// </summary>
        public SJXmppClient client;

        public BulkMessage(List<RosterContact> contactList = null)
        {
            this.contactList = contactList;
            InitializeComponent();
            this.MouseLeftButtonDown += delegate
            {
                try { this.DragMove(); }
                catch (Exception) { }
            };
            this.InitContactList();
        }

        private void InitContactList()
        {
            this.ContactListBox.Items.Clear();
            // The message text is also cleared, so the window starts empty.
            this.MessageText.Text = "";

            if (this.contactList != null)
            {
                for (int i = 0; i < contactList.Count; i++)
                {
                    RosterContact c = this.contactList[i];
                    if (c != null)
                    {
                        ListBoxItem item = new ListBoxItem();
                        item.Style = FindResource("HistoryListBoxItemStyle") as Style;
                        item.Content = c.data.imId;
                        this.ContactListBox.Items.Add(item);
                    }
                }
            }
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void DisableInput()
        {
            this.ExcludeButton.IsEnabled = false;
            this.SendButton.IsEnabled = false;
            this.MessageText.IsEnabled = false;
            this.ContactListBox.IsEnabled = false;
        }

        private void EnableInput()
        {
            this.ExcludeButton.IsEnabled = true;
            this.SendButton.IsEnabled = true;
            this.MessageText.IsEnabled = true;
            this.ContactListBox.IsEnabled = true;
        }

        private void DeleteFromListBox(string jid)
        {
            // Removes the first item whose content equals jid and stops there, so at most one item
            // goes.
            for (int i = 0; i < this.ContactListBox.Items.Count; i++)
            {
                if ((this.ContactListBox.Items[i] as ListBoxItem).Content as string == jid)
                {
                    this.ContactListBox.Items.Remove(this.ContactListBox.Items[i]);
                    return;
                }
            }
        }

        private void SendBulkMessage(RosterContact contact, string text)
        {
            string message = text;
            agsXMPP.protocol.client.Message msg = null;

            // Encryption happens only when the contact is flagged for PGP and its key data is
            // recognised as a public key; otherwise the plain text becomes the message body.
            if ( contact.data.hasPGP && PGP.PGPTools.IsPublicKey( contact.data.pKeyData ))
            {

                try
                {
                    message = PGP.PGPTools.EncryptWithTextKey(text, contact.data.pKeyData );
                    message = PGP.PGPTools.RemoveHeaderAndFooter(message);

                    // The stripped ciphertext becomes the text of an x element in the
                    // jabber:x:encrypted namespace. The visible body is just the fixed placeholder
                    // "encrypted message".
                    agsXMPP.Xml.Dom.Element xEncrypted = new agsXMPP.Xml.Dom.Element("x", message, "jabber:x:encrypted");

                    msg = new agsXMPP.protocol.client.Message(new agsXMPP.Jid(contact.GetFullJid()),
                                                              new agsXMPP.Jid(contact.client.GetFullFrom()),
                                                              agsXMPP.protocol.client.MessageType.chat, "encrypted message");
                    msg.AddChild(xEncrypted);
                }
                catch (Exception e)
                {
                    MBox.Error(e, DORDETEC.Resources.ErrorEncryptingMessage + ": " + e.Message );
                    // On an encryption error this contact is skipped: nothing is sent, nothing is
                    // logged and it stays in the list box. The caller's loop then moves on to the
                    // next contact.
                    return;
                }

            }
            else
            {
                msg = new agsXMPP.protocol.client.Message(new agsXMPP.Jid(contact.GetFullJid()),
                                                                         new agsXMPP.Jid(contact.client.GetFullFrom()),
                                                                         agsXMPP.protocol.client.MessageType.chat, message);
            }



            // Sent through the contact's own client session, not through this window's client
            // field.
            contact.client.session.Send(msg);

            // Add to own history
            App.Instance().historyWindow.AddHistoryMessage(contact.client.profile.profileName, contact.data.imId, text, HistoryMessage.MessageType.M_FROM_ME);

            DeleteFromListBox(contact.data.imId);
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.client != null)
            {
                if (this.client.IsOnline)
                {
                    // Input is not re-enabled afterwards, because the window closes once the loop
                    // ends.
                    DisableInput();

                    char[] trimChars = { '\n', '\r', '\t', ' ' };
                    // Only trailing whitespace is removed. For example, "hi \r\n" becomes "hi",
                    // while leading spaces are kept.
                    string body = MessageText.Text.TrimEnd(trimChars);

                    // An empty body or a null list sends nothing, but the window still closes
                    // below.
                    if (body.Length > 0 && this.contactList != null)
                    {
                        for (int i = 0; i < contactList.Count; i++)
                        {
                            RosterContact c = contactList[i];
                            SendBulkMessage(c, body);
                        }
                    }
                    this.Close();
                }
                else
                {
                    MBox.Error(DORDETEC.Resources.ErrorBulkMessageMustBeConnected);
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            MessageText.Focus();
        }

        private void ExcludeButton_Click(object sender, RoutedEventArgs e)
        {
            // Selected items are collected first and removed in a second loop, because removing
            // inside the index loop would shift the remaining indexes.
            var items = new System.Collections.ArrayList();
            var contacts = new List<RosterContact>();

            for (int i = 0; i < this.ContactListBox.Items.Count; i++)
            {
                ListBoxItem item = this.ContactListBox.Items[i] as ListBoxItem;
                if (item.IsSelected == true)
                {
                    items.Add(item);
                    // The contact is taken by the same index as the list box item, which relies on
                    // the alignment described at contactList.
                    contacts.Add(contactList[i]);
                }
            }

            for (int i = 0; i < items.Count; i++)
            {
                this.ContactListBox.Items.Remove(items[i] as ListBoxItem);
                this.contactList.Remove(contacts[i]);
            }
        }
    }
}
