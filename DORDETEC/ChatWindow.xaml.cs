/*
 * The chat window of one account profile: one SJChatTab per contact. Incoming messages find or
 * open the contact's tab; a tab opened for an online contact whose PGP key is not yet known starts
 * the key negotiation (XMPP: SendPGPCheck, ICQ: CheckIcqPGP). Closing only hides the window, so
 * its tabs stay; App.CloseProfileTabs drops the window with its account.
 */
using System;
using System.IO;
using System.Media;
using System.Windows;

using agsXMPP.protocol.client;
using agsXMPP.protocol.extensions.chatstates;

using DORDETEC.Config;
using DORDETEC.Main;
using DORDETEC.Main.Enums;

namespace DORDETEC
{
    public partial class ChatWindow : CustomCloseWindow
    {
        public ChatWindow(SJIMProfile profile)
        {
            InitializeComponent();
            Title = profile.profileName;
        }

        public static void PlaySound(string file)
        {
            PlaySound(file, false);
        }

        /// <summary>Plays a .wav file when sounds are on, or always when forced (the settings' preview).</summary>
        public static void PlaySound(string file, bool force)
        {
            // the default sounds are relative to the program's folder
            file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
            if ((force || App.configuration.UserProfile.soundsEnabled) && File.Exists(file))
            {
                new SoundPlayer(file).Play();
            }
        }

        public SJChatTab FindContactTab(RosterContact contact)
        {
            if (contact != null)
            {
                foreach (SJChatTab tab in chatTabs.Items)
                {
                    if (tab.imId == contact.data.imId)
                        return tab;
                }
            }
            return null;
        }

        public SJChatTab FindOrCreateChatTab(RosterContact contact)
        {
            SJChatTab tab = FindContactTab(contact);
            if (tab == null)
            {
                tab = new SJChatTab(contact.data.imId, contact.data.resource, contact.client, this);
                chatTabs.Items.Add(tab);
                if (chatTabs.SelectedItem == null)
                    chatTabs.SelectedItem = tab;

                // No key yet for a contact that is online: ask its client for one.
                if (!contact.data.hasPGP && contact.IsClientOnline)
                {
                    if (contact.isIcq)
                    {
                        if (contact.icqState != StatusCodes.Offline)
                            tab.CheckIcqPGP();
                    }
                    else if (contact.presence == PresenceType.available)
                    {
                        tab.SendPGPCheck();
                    }
                }
            }
            return tab;
        }

        public SJChatTab FocusContact(RosterContact contact)
        {
            SJChatTab tab = FindOrCreateChatTab(contact);
            if (!IsVisible)
                Show();
            chatTabs.SelectedItem = tab;
            tab.tabContent.FocusInput();
            return tab;
        }

        public void CloseContactTab(RosterContact contact)
        {
            SJChatTab tab = FindContactTab(contact);
            if (tab != null)
            {
                chatTabs.Items.Remove(tab);
                if (chatTabs.Items.Count == 0)
                    Hide();
            }
        }

        public void ReceiveMessage(RosterContact contact, Message msg)
        {
            SJChatTab tab = FindContactTab(contact);
            if (String.IsNullOrEmpty(msg.Body))
            {
                // a chat state only: shown in an open tab
                if (tab != null)
                    tab.ReceiveMessage(msg);
                return;
            }
            ShowOnMessage();
            FindOrCreateChatTab(contact).ReceiveMessage(msg);
        }

        public void ReceiveIcqMessage(RosterContact contact, string message)
        {
            ShowOnMessage();
            FindOrCreateChatTab(contact).ReceiveIcqMessage(message);
        }

        public void NotifyIcqTyping(RosterContact contact, bool isTyping)
        {
            SJChatTab tab = FindContactTab(contact);
            if (tab != null)
                tab.ChangeChatState(isTyping ? Chatstate.composing : Chatstate.paused);
        }

        private void ShowOnMessage()
        {
            if (!IsVisible && App.configuration.UserProfile.openChatWindow)
                Show();
        }

        public void SendMessage()
        {
            SJChatTab tab = chatTabs.SelectedItem as SJChatTab;
            if (tab != null)
                tab.SendMessage();
        }

        public void EnableOnlineControls()
        {
            foreach (SJChatTab tab in chatTabs.Items)
            {
                tab.EnableOnlineControls();
                tab.tabContent.EnableOnlineControls();
            }
        }

        public void DisableOnlineControls()
        {
            foreach (SJChatTab tab in chatTabs.Items)
            {
                tab.DisableOnlineControls();
                tab.tabContent.DisableOnlineControls();
            }
        }

        /// <summary>Stops the taskbar flashing once no tab has unread messages.</summary>
        public void UpdateTaskBarBlink()
        {
            foreach (SJChatTab tab in chatTabs.Items)
            {
                if (tab.contact != null && tab.contact.data.hasMessages)
                    return;
            }
            FlashWindow.Flash(this, 0);
        }
    }
}
