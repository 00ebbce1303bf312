/*
 * The message history window over history.db3 (HistoryStore): accounts and their contacts in a
 * tree (HistoryAccount/HistoryContact, History.cs), the selected contact's messages on the right.
 * Created once by App; closing only hides it. Messages are stored encrypted under the PGP pass
 * phrase in force (App.RTPGPPassword), so ChangePassword re-encrypts them to the new one before
 * the settings window changes the secret key's pass phrase.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using DORDETEC.Config;
using DORDETEC.Main;
using DORDETEC.Main.Interfaces;

namespace DORDETEC
{
    public partial class History : CustomCloseWindow
    {
        public delegate void ChangePasswordProcessEnd();
        public delegate void ChangePasswordProcessError();

        private HistoryStore store = new HistoryStore();

        public History()
        {
            InitializeComponent();
            ConnectDb();
        }

        public void ConnectDb()
        {
            store.Connect(SJConfig.GetDbConnectionString());
        }

        public void DisconnectDb()
        {
            store.Disconnect();
        }

        public void AddHistoryMessage(string profileName, string imId, string text, HistoryMessage.MessageType type)
        {
            if (!App.configuration.UserProfile.logHistory)
                return;

            store.Add(profileName, imId, text, (int)type, App.RTPGPPassword);

            HistoryContact shown = HistoryTree.SelectedItem as HistoryContact;
            if (IsVisible && shown != null && shown.profileId == profileName && shown.id == imId)
                ShowMessages(shown);
        }

        public void RenewRosterData()
        {
            HistoryTree.Items.Clear();
            MessagesBox.Document.Blocks.Clear();
            foreach (string account in store.GetAccounts())
            {
                HistoryAccount item = new HistoryAccount(account, account);
                ISJIMClient client = App.Instance().roster == null ? null : App.Instance().roster.FindClientByProfileName(account);
                foreach (string jid in store.GetContacts(account))
                {
                    RosterContact contact = client == null ? null : client.FindContact(jid);
                    item.Items.Add(new HistoryContact(jid, contact == null ? jid : contact.ShowName, account));
                }
                HistoryTree.Items.Add(item);
            }
        }

        public void SelectContact(string profileName, string imId)
        {
            foreach (HistoryAccount account in HistoryTree.Items)
            {
                if (account.id != profileName)
                    continue;
                foreach (HistoryContact contact in account.Items)
                {
                    if (contact.id == imId)
                    {
                        account.IsExpanded = true;
                        contact.IsSelected = true;
                        ShowMessages(contact);
                        return;
                    }
                }
            }
            MessagesBox.Document.Blocks.Clear();
            MessagesBox.Document.Blocks.Add(new HistoryMessage(imId, DORDETEC.Resources.CommonNoHistoryForContact,
                HistoryMessage.MessageType.M_NOTE));
        }

        private void HistoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            HistoryContact contact = e.NewValue as HistoryContact;
            if (contact != null)
                ShowMessages(contact);
        }

        private void ShowMessages(HistoryContact contact)
        {
            MessagesBox.Document.Blocks.Clear();
            try
            {
                foreach (KeyValuePair<int, string> msg in store.GetMessages(contact.profileId, contact.id, App.RTPGPPassword))
                {
                    HistoryMessage.MessageType type = (HistoryMessage.MessageType)msg.Key;
                    string from = type == HistoryMessage.MessageType.M_FROM_ME ? contact.profileId : contact.name;
                    MessagesBox.Document.Blocks.Add(new HistoryMessage(from, msg.Value, type));
                }
            }
            catch (Exception e)
            {
                App.HandleError(DORDETEC.Resources.ErrorDBMS + " " + e.Message, e);
            }
            MessagesBox.ScrollToEnd();
        }

        public void DeleteHistoryByJid(string profileName, string imId)
        {
            store.DeleteByJid(profileName, imId);
            RenewRosterData();
        }

        public void RenameAccount(string oldProfileName, string newProfileName)
        {
            store.RenameAccount(oldProfileName, newProfileName);
            RenewRosterData();
        }

        /// <summary>
        /// Encrypts the rows an older version left in plain text (App.CheckHistoryEncryption), then
        /// goes on starting the roster, which App left for this to do.
        /// </summary>
        public void EncryptAllMessages()
        {
            try
            {
                store.EncryptAll(App.RTPGPPassword);
            }
            catch (Exception e)
            {
                App.HandleError(DORDETEC.Resources.ErrorDBMS + " " + e.Message, e);
            }
            App.Instance().ContinueRunRoster();
        }

        public void ChangePassword(string newPassword, ChangePasswordProcessEnd onEnd, ChangePasswordProcessError onError)
        {
            try
            {
                store.ChangePassword(App.RTPGPPassword, newPassword);
            }
            catch (Exception)
            {
                onError();
                return;
            }
            onEnd();
        }
    }
}
