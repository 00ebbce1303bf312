/*
 * Manages the saved instant-messaging profiles from one window. It lists the profiles held in
 * App.configuration and adds a new XMPP or OSCAR profile through a chain of protocol-specific
 * dialogs. It can also remove the selected profile or open its settings. Each change reloads or
 * writes the configuration, saves it, rebuilds the list and tells the roster, so the list box, the
 * stored configuration and the running clients stay in step. The static helpers encrypt a password
 * with the public key file before it is stored, and decrypt it with the private key file and
 * App.RTPGPPassword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using DORDETEC.Config;
using DORDETEC.Main;
using DORDETEC.Main.Interfaces;

namespace DORDETEC {
    public partial class Accounts : CustomCloseWindow {
        public Accounts() {
            this.InitializeComponent();
            // Pressing anywhere on the window drags it; DragMove throws InvalidOperationException
            // when the left button is not down, so that exception is swallowed.
            this.MouseLeftButtonDown += delegate {
                try {
                    // layout root handles this event, and drags window
                	this.DragMove();
                } catch (Exception) { // Prevent errors 
				}
            };

            InitList();
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // Hiding rather than closing keeps this window instance usable, so it can be shown
            // again later.
            this.Hide();
        }

        /// <summary>
        /// Rebuilds the list from freshly reloaded configuration. Each item's Content is the bare
        /// profile name, which Remove_Click and OpenSelectedProfileSettings read back as the key
        /// for ImProfileList and the roster.
        /// </summary>
        protected void InitList() {
            AccountListBox.Items.Clear();
            App.configuration.Reload();

            for (int i = 0; i < App.configuration.ImProfileList.Count; i++) {
                SJIMProfile profile = (SJIMProfile)App.configuration.ImProfileList.GetByIndex(i);

                ListBoxItem lbi = new ListBoxItem();
                lbi.Style = (Style)this.FindResource("ListBoxItemStyle");
                lbi.Content = profile.profileName;

                AccountListBox.Items.Add(lbi);
            }
        }

        /// <summary>
        /// Returns true with the ciphertext in encrypted. On any exception it returns false and
        /// puts the exception message in the same out parameter, which callers append to their
        /// error box.
        /// </summary>
        public static bool EncryptPassword(String password, out String encrypted) {
            try {
                encrypted = PGP.PGPTools.Encrypt(password, DORDETEC.Config.SJConfig.GetPublicKeyFileName());
                return true;
            } catch (Exception exc) {
                encrypted = exc.Message;
                return false;
            }
        }

        /// <summary>
        /// Mirrors EncryptPassword: decrypted holds either the plain text or, on failure, the
        /// exception message; App.RTPGPPassword must unlock the private key file.
        /// </summary>
        public static bool DecryptPassword(String password, out String decrypted) {
            try {
                decrypted = PGP.PGPTools.Decrypt(password, DORDETEC.Config.SJConfig.GetPrivateKeyFileName(), App.RTPGPPassword);
                return true;
            } catch (Exception exc) {
                decrypted = exc.Message;
                return false;
            }
        }


        /// <summary>
        /// Any dialog in the chain that does not return true ends the flow with nothing stored. On
        /// success the profile is written, saved and listed, and then started on the roster.
        /// </summary>
        private void AddAccountButton_Click(object sender, RoutedEventArgs e) {
            ChooseProtocol chooserWindow = new ChooseProtocol();
            bool? result = chooserWindow.ShowDialog();
            // ShowDialog returns bool?, and only an explicit true counts as confirmation;
            // cancelling or closing the dialog yields false or null.
            if (result.HasValue && result == true) {
                if (chooserWindow.SelectedProto == DORDETEC.Main.Protocols.XMPP) {

                    CreateProfile createAccWindow = new CreateProfile();
                    result = createAccWindow.ShowDialog();
                    if (result.HasValue && result == true) {
                        
                        
                        App.configuration.Reload();
                        // The name is checked against reloaded configuration before the server
                        // details are asked for, so a clash is reported before the user fills in
                        // the second dialog.
                        if (App.configuration.ImProfileList[createAccWindow.AccountName.Text] != null) {
                            MBox.Error(DORDETEC.Resources.ErrorAccountAlreadyExists + " '" + createAccWindow.AccountName.Text + "'");
                            return;
                        }

                        CreateProfile2 addAccWindow = new CreateProfile2();
                        addAccWindow.SuggestServer(chooserWindow.SuggestedServer);
                        addAccWindow.registerNew = createAccWindow.RegisterNewAcc;
                        result = addAccWindow.ShowDialog();
                        if (result.HasValue && result == true) {
                            SJIMProfile newProfile = addAccWindow.profile;

                            newProfile.profileName = createAccWindow.AccountName.Text;
                            newProfile.useSSL = addAccWindow.ServerUseSSL;

                            // When the password is not saved, an empty encrypted password is
                            // stored; the plain password still reaches AddProfile below for the
                            // current session.
                            if (!addAccWindow.ProfileSavePassword) {
                                newProfile.encryptedPassword = "";
                            } else {
                                // On failure the out field holds the exception message rather than
                                // ciphertext, so the flow returns before anything is stored.
                                if (!EncryptPassword(addAccWindow.PasswordTextBox.Password, out newProfile.encryptedPassword)) {
                                    MBox.Error(DORDETEC.Resources.ErrorEncryptAndSaveAccountData + ": " + newProfile.encryptedPassword);
                                    return;
                                }
                            }

                            // The configuration is reloaded again right before writing, so the
                            // insert and save apply to the current stored configuration rather
                            // than to the copy loaded before the dialogs.
                            App.configuration.Reload();
                            App.configuration.ImProfileList[createAccWindow.AccountName.Text] = newProfile;
                            App.SaveConfig();

                            InitList();

                            // start the newly created account with the password just checked
                            App.Instance().roster.AddProfile(newProfile, addAccWindow.PasswordTextBox.Password);
                        }
                    }
                } else if (chooserWindow.SelectedProto == DORDETEC.Main.Protocols.OSCAR) {
                    // Passing null opens the dialog for a new profile; ChangeProfileSettings
                    // passes an existing client to edit it.
                    CreateIcqProfile icqLogin = new CreateIcqProfile(null);
                    bool? result2 = icqLogin.ShowDialog();
                    if (result2.HasValue && result2 == true) {
                        App.configuration.Reload();
                        if (App.configuration.ImProfileList[icqLogin.profile.profileName] != null) {
                            MBox.Error(DORDETEC.Resources.ErrorAccountAlreadyExists + " '" + icqLogin.profile.profileName + "'");
                            return;
                        }

                        SJIMProfile newProfile = icqLogin.profile;

                        if (!icqLogin.ProfileSavePassword) {
                            newProfile.encryptedPassword = "";
                        } else {
                            if (!EncryptPassword(icqLogin.IcqPasswordTextBox.Password, out newProfile.encryptedPassword)) {
                                MBox.Error(DORDETEC.Resources.ErrorEncryptAndSaveAccountData + ": " + newProfile.encryptedPassword);
                                return;
                            }
                        }

                        App.configuration.Reload();
                        App.configuration.ImProfileList[newProfile.profileName] = newProfile;
                        App.SaveConfig();

                        this.InitList();

                        // start the newly created account
                        App.Instance().roster.AddProfile(newProfile, icqLogin.sessionPassword);
                    }
                }
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) {
            this.Hide();
        }


        /// <summary>
        /// Order matters: the profile's tabs and roster entry go first, then it is removed from
        /// reloaded configuration and saved, and finally the list and roster context menus are
        /// rebuilt.
        /// </summary>
        private void Remove_Click(object sender, RoutedEventArgs e) {
            ListBoxItem item = AccountListBox.SelectedItem as ListBoxItem;
            if (item is ListBoxItem) {
                string profileName = item.Content as string;
                bool? result = MBox.Confirm(DORDETEC.Resources.CommonConfirm,
                    String.Format(DORDETEC.Resources.ConfirmDeleteAccount, profileName),
                    "", "");
                if (result.HasValue && result == true) {

                    App.Instance().CloseProfileTabs(profileName);
                    // finally, remove it from within the config
                    App.Instance().roster.RemoveProfile(profileName);

                    App.configuration.Reload();
                    App.configuration.ImProfileList.Remove(profileName);

                    App.SaveConfig();

                    InitList();

                    App.Instance().roster.InitContextMenus();
                }
            }
        }

        /// <summary>
        /// The original name is captured before the dialog because the dialogs edit client.profile,
        /// whose profileName may change, and SaveEditedProfile needs the old key. A null client or
        /// any other protocol does nothing.
        /// </summary>
        public static void ChangeProfileSettings(ISJIMClient client) {
            if (client != null) {
                string origProfileName = client.profile.profileName;
                if (client.profile.proto == DORDETEC.Main.Protocols.XMPP) {
                    ProfileSettings settingsWindow = new ProfileSettings(client);
                    bool? startChange = settingsWindow.ShowDialog();
                    if (startChange.HasValue && startChange == true) {
                        SaveEditedProfile(client, origProfileName);
                    }
                } else if (client.profile.proto == DORDETEC.Main.Protocols.OSCAR) {
                    CreateIcqProfile icqLogin = new CreateIcqProfile(client);
                    bool? startChange = icqLogin.ShowDialog();
                    if (startChange.HasValue && startChange == true) {
                        SaveEditedProfile(client, origProfileName);
                    }
                }
            }
        }

        /// <summary>
        /// Re-keys the profile by removing the old name and adding it under its current name, which
        /// handles both renamed and unchanged names. It then updates the shown name, saves, and
        /// moves history and plugin context over to the new name.
        /// </summary>
        public static void SaveEditedProfile(ISJIMClient client, string origProfileName) {
            App.configuration.ImProfileList.Remove(origProfileName);
            App.configuration.ImProfileList.Add(client.profile.profileName, client.profile);
            client.ShowName = client.profile.profileName;
            App.SaveConfig();

            App.Instance().historyWindow.RenameAccount(origProfileName, client.profile.profileName);
            App.RemovePluginContext(origProfileName);
            App.AddPluginContext(client);

            App.Instance().roster.InitContextMenus();
        }

        /// <summary>
        /// FindClientByProfileName may find nothing; ChangeProfileSettings ignores a null client.
        /// The list is rebuilt afterwards so a renamed profile shows its new name.
        /// </summary>
        private void OpenSelectedProfileSettings() {
            ListBoxItem item = AccountListBox.SelectedItem as ListBoxItem;
            if (item is ListBoxItem) {
                string profileName = item.Content as string;
                ISJIMClient client = App.Instance().roster.FindClientByProfileName(profileName);
                ChangeProfileSettings(client);
                InitList();
            }
        }

        private void AccountListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            OpenSelectedProfileSettings();
        }

        private void ChangeAccButton_Click(object sender, RoutedEventArgs e) {
            OpenSelectedProfileSettings();
        }
    }
}
