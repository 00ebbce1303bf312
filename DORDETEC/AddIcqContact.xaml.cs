/*
 * Dialog that adds one contact, by numeric UIN, to the client it is given. The constructor casts
 * the client to SJOscarClient, and init then fills the title and the group list from that client.
 * AddButton_Click checks three things in order: the client is online, the UIN is a valid integer,
 * and the contact is not already in the list. Only then does it call AddContact and close the
 * window. Each failed check shows an error through MBox.Error and leaves the window open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DORDETEC.Main;
using DORDETEC.Main.Clients;
using DORDETEC.Main.Interfaces;

namespace DORDETEC
{
    /// <summary>
    /// Interaction logic for AddIcqContact.xaml
    /// </summary>
    public partial class AddIcqContact : System.Windows.Window
    {
        private SJOscarClient client;
        /// <summary>
        /// Starts true, and Window_Loaded sets it to true again on every load.
        /// </summary>
        private bool _RequestSubscription = true;

        public bool RequestSubscription
        {
            get { return _RequestSubscription; }
            set { _RequestSubscription = value; }
        }

        public AddIcqContact(ISJIMClient cli)
        {
            InitializeComponent();

            // Lets the user drag the borderless window by pressing anywhere on it. DragMove throws
            // when the left button is no longer down, so any exception is swallowed here.
            this.MouseLeftButtonDown += delegate
                { try { this.DragMove(); } catch (Exception) { } };

            // The as cast yields null when cli is not an SJOscarClient, and init then dereferences
            // client.profile at once, so callers must pass an SJOscarClient.
            client = cli as SJOscarClient;
            this.init();
        }


        private void init()
        {
            this.Title = DORDETEC.Resources.CommonAddContactTo + ": " + client.profile.imId;

            // The combo box is cleared first so that calling init again does not duplicate groups.
            this.GroupComboBox.Items.Clear();
            List<string> groups = client.GetAllGroups();
            for (int i = 0; i < groups.Count; i++)
            {
                ComboBoxItem item = new ComboBoxItem();
                item.Content = groups[i];
                this.GroupComboBox.Items.Add(item);
            }
        }

        // CLOSE
        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        /// <summary>
        /// The text is trimmed before parsing. For example, " 12345 " passes, while "12a" or
        /// anything beyond 2147483647 fails.
        /// </summary>
        private bool IsValidUin(string input)
        {
            input = input.Trim();
            int test;
            return int.TryParse(input, out test);
        }

        public void SetUinText(string uin)
        {
            UIN.Text = uin;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // The online check comes first, so an offline client never reaches validation or the
            // FindContact lookup.
            if (this.client.IsOnline)
            {
                if (this.IsValidUin(this.UIN.Text))
                {
                    // The duplicate check and AddContact use the trimmed text, as validated.
                    string uin = this.UIN.Text.Trim();
                    if (this.client.FindContact(uin) == null)
                    {
                        string nick = "";
                        string group = "";
                        // An empty nickname falls back to the UIN, so the contact always gets a
                        // display name.
                        if (this.NickTextbox.Text.Length > 0)
                        {
                            nick = this.NickTextbox.Text;
                        }
                        else
                        {
                            nick = uin;
                        }

                        // The combo box text is the chosen group name. An empty string means no
                        // group, and null is passed to AddContact instead.
                        group = this.GroupComboBox.Text;
                        if (group.Length != 0)
                        {
                            this.client.AddContact(uin, nick, group);
                        }
                        else
                        {
                            this.client.AddContact(uin, nick, null);
                        }
                        this.Close();
                    }
                    else
                    {
                        MBox.Error(DORDETEC.Resources.ErrorContactAlreadyInList);
                        // Focus returns to the UIN box so the user can correct it, and the window
                        // stays open.
                        this.UIN.Focus();
                    }
                }
                else
                {
                    MBox.Error(DORDETEC.Resources.ErrorInvalidUIN);
                    this.UIN.Focus();
                }
            }
            else
            {
                // Unlike the other errors, focus is not moved here.
                MBox.Error(DORDETEC.Resources.ErrorAddContactMustBeOnline);
            }
        }

        private void Dispatch(Action act)
        {
            // Queues act asynchronously on this window's UI thread at Normal priority, so the
            // caller does not wait for it.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, act);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The UIN box gets focus on load, ready for typing.
            this.UIN.Focus();
            this.RequestSubscription = true;
        }
    }
}
