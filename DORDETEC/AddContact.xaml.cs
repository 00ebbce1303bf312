/*
 * Dialog that adds a contact to one XMPP account. It validates the typed Jabber ID, adds it to the
 * roster with an optional nickname and group, and can subscribe to and pre-approve presence. Two
 * buttons send a vCard query for the typed ID: one answer fills the nickname box, the other opens
 * a read-only contact card. Replies are marshalled onto the UI thread through Dispatch. The id of
 * the last query is kept so its callback can be removed when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using agsXMPP.protocol.client;


using BRAVOVEL;
using DORDETEC.Main;
using DORDETEC.Main.Interfaces;

namespace DORDETEC {
    /// <summary>
    /// Interaction logic for AddContact.xaml
    /// </summary>
    public partial class AddContact : Window {
        /// <summary>
        /// The cast yields null for non-XMPP clients, and Init dereferences it at once, so callers
        /// must pass an XMPP client.
        /// </summary>
        SJXmppClient client;
        /// <summary>
        /// Id of the most recent vCard query. It stays null until one is sent, and only the latest
        /// is kept.
        /// </summary>
        string packetId = null;
        bool _RequestSubscription = true;
        public bool RequestSubscription {
            get {
                return _RequestSubscription;
            }
            set {
                _RequestSubscription = value;
            }

        }

        public AddContact(ISJIMClient cli) {
            this.InitializeComponent();
            // Insert code required on object creation below this point.
            this.MouseLeftButtonDown += delegate {
                try {
                    // layout root handles this event, and drags window
                	this.DragMove();
                } catch (Exception) { // Prevent errors 
				}
            };

            // Init runs after InitializeComponent because it fills GroupComboBox.
            client = cli as SJXmppClient;
            Init();
        }

        private void Init() {
            this.Title = DORDETEC.Resources.CommonAddContactTo + ": " + client.profile.imId;
            GroupComboBox.Items.Clear();
            // add children
            List<string> groups = client.GetAllGroups();
            for (int i = 0; i < groups.Count; ++i) {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = groups[i];
                GroupComboBox.Items.Add(item);
            }
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private bool IsValidJID(string jid) {
            // A Jabber ID counts as valid only when both its user and server parts, as split by
            // CreateProfile2, are non-empty.
            if (CreateProfile2.GetServerFromJID(jid).Length > 0 && CreateProfile2.GetUserFromJID(jid).Length > 0) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The checks run in order: the account must be online, the ID valid, and the contact not
        /// yet listed. Only a successful add closes the window; on the other failures focus returns
        /// to the ID box for correction.
        /// </summary>
        private void AddButton_Click(object sender, RoutedEventArgs e) {
            if (client.IsOnline) {
                if (IsValidJID(this.JabberID.Text)) {
                    if (client.FindContact(JabberID.Text) == null) {
                        // add friend
                        agsXMPP.Jid thisJid = new agsXMPP.Jid(JabberID.Text);
                        
                        string nick = "";
                        if (NickTextbox.Text.Length > 0) {
                            nick = NickTextbox.Text;
                        } else {
                            // With no nickname typed, the Jabber ID text itself becomes the
                            // nickname.
                            nick = JabberID.Text;
                        }
                        
                        string group = GroupComboBox.Text;
                        if (group.Length > 0) {
                            client.AddContact(thisJid, nick, group);
                        } else {
                            // An empty group box adds the contact with a null group rather than an
                            // empty group name.
                            client.AddContact(thisJid, nick, (string)null);
                        }

                        if (RequestSubscription) {
                            // Subscribing asks to see the contact's presence, and approving in
                            // advance lets the contact see ours as well.
                            client.session.PresenceManager.Subscribe(thisJid);
                            client.session.PresenceManager.ApproveSubscriptionRequest(thisJid);
                        }
                        this.Close();

                    } else {
                        MBox.Error(DORDETEC.Resources.ErrorContactAlreadyInList);
                        JabberID.Focus();
                        return;
                    }
                } else {
                        MBox.Error(DORDETEC.Resources.ErrorInvalidJID);
                        JabberID.Focus();                
                }
            } else {
                        MBox.Error(DORDETEC.Resources.ErrorAddContactMustBeOnline);
            }
        }

        private void JabberID_TextChanged(object sender, TextChangedEventArgs e) {
            // Both vCard buttons need an ID to query, so they are enabled only while the box is
            // non-empty.
            if (this.JabberID.Text.Length > 0) {
                this.InfoButton.IsEnabled = true;

                this.ResolveButton.IsEnabled = true;
            } else {
                this.InfoButton.IsEnabled = false;
                this.ResolveButton.IsEnabled = false;
            }
        }

        private void ResolveButton_Click(object sender, RoutedEventArgs e) {
            if (client.IsOnline) {
                // get the card
                agsXMPP.protocol.iq.vcard.VcardIq vc = new agsXMPP.protocol.iq.vcard.VcardIq();
                vc.Type = agsXMPP.protocol.client.IqType.get;
                vc.To = JabberID.Text;
                // The id is stored before sending so that Window_Closing can drop the pending
                // callback.
                packetId = vc.Id;

                WaitWindow.Wait(DORDETEC.Resources.CommonResolvingWait);
                client.session.IqGrabber.SendIq(vc, new agsXMPP.IqCB(this.VcardResult), null);
            }
        }

        private void Dispatch(Action act) {
            // BeginInvoke queues the action asynchronously on this window's dispatcher thread,
            // since WPF controls may only be touched there.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
        }

        private void VcardResult(object sender, IQ iq, object data) {
            Dispatch(
                delegate {
                    WaitWindow.StopWait();
                    // Only a result reply is handled. An error reply just ends the wait without a
                    // message.
                    if (iq.Type == IqType.result) {
                        agsXMPP.protocol.iq.vcard.Vcard vcard = iq.Vcard;
                        if (vcard != null) {
                            NickTextbox.Text = vcard.Nickname;
                        } else {
                            MBox.Error(DORDETEC.Resources.ErrorNovCardFoundFor + " '" + JabberID.Text + "'");
                        }
                    }
                }
            );
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Removing the pending query stops its callback from touching controls after the
            // window has closed.
            if ((client.session.IqGrabber != null) && (packetId != null)) {
                client.session.IqGrabber.Remove(packetId);
            }
        }


        private void InfoButton_Click(object sender, RoutedEventArgs e) {
            if (client.IsOnline) {
                // get the card
                agsXMPP.protocol.iq.vcard.VcardIq vc = new agsXMPP.protocol.iq.vcard.VcardIq();
                vc.Type = agsXMPP.protocol.client.IqType.get;
                vc.To = JabberID.Text;
                packetId = vc.Id;

                WaitWindow.Wait(DORDETEC.Resources.CommonFetchingvCardWait);
                client.session.IqGrabber.SendIq(vc, new agsXMPP.IqCB(this.VcardShowResult), null);
            }
        }

        private void VcardShowResult(object sender, IQ iq, object data) {
            Dispatch(
                delegate {
                    WaitWindow.StopWait();
                    if (iq.Type == IqType.result) {
                        agsXMPP.protocol.iq.vcard.Vcard vcard = iq.Vcard;
                        if (vcard != null) {
                            // The card opens as a separate non-modal window in read-only mode.
                            ContactInfoEdit ci = new ContactInfoEdit(vcard);
                            ci.Editable = false;
                            ci.Show();
                        } else {
                            MBox.Error(DORDETEC.Resources.ErrorNovCardFoundFor + " '" + JabberID.Text + "'");
                        }
                    }
                }
            );
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Focus starts in the Jabber ID box, since every action depends on it.
            JabberID.Focus();
            // The check box starts from the flag, true unless the caller cleared it before
            // showing; the flag raises no change notification for the binding.
            this.SendAuthCheckbox.IsChecked = this.RequestSubscription;
        }
    }
}
