/*
 * Edits a working copy of the user profile, wrapped in SJProfileReflection, and puts it live only
 * when Apply or OK runs ApplySettings. ApplySettings then writes the autostart entry, saves the
 * config and rebuilds the tray and the roster. The window also plays sounds from the working copy
 * and lists ignored contacts per account, which it can un-ignore or look up by vCard. It exports
 * the PGP key after checking the passphrase. A passphrase change first goes through the history
 * window, which later calls FinishChangePassword or ErrorChangePassword, so the dialog is kept in
 * a field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using agsXMPP;
using agsXMPP.Xml;
using agsXMPP.protocol;
using agsXMPP.protocol.client;
using Microsoft.Win32;
using System.Windows.Threading;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.iq.roster;
using DORDETEC.Main;
using DORDETEC.Config;
using PGP;
namespace DORDETEC
{
    public partial class SettingsWindow : CustomCloseWindow
    {
        /// <summary>
        /// Reads and writes SJConfig directly instead of the working copy, so OK, Cancel and Apply
        /// have no effect on this flag.
        /// </summary>
        public bool IsPortableVersion       {
            get { return SJConfig.CheckPortable(); }
 			set { SJConfig.SetPortable(value);}
        }
        /// <summary>
        /// Value name under the Run key; CheckAutoStart and SetAutoStart must use the same name.
        /// </summary>
        private const string RegAppName = "SJ";
        /// <summary>
        /// Stored on the working copy, so it only takes effect after Apply or OK.
        /// </summary>
        public bool IsSendCrashReports {get{return reflect.sendCrashReports;} set { reflect.sendCrashReports = value; } }
        /// <summary>
        /// Replaced by each LoadConfig; all edits made in the window land here.
        /// </summary>
        SJProfileReflection xRef;
        public SJProfileReflection reflect { get { return xRef; } }

        /// <summary>
        /// Captured at construction; ApplySettings puts a new object into
        /// App.configuration.UserProfile, so after Apply this still refers to the earlier profile.
        /// </summary>
        public SJUserProfile profile;

        /// <summary>
        /// Position in this array is the language index, e.g. "en" is 1 and "es" is 5.
        /// </summary>
        private static string[] langs = {"ru","en","de", "it", "fr", "es"};
        /// <summary>
        /// Linear search over langs; returns -1 when appLanguage is not one of the listed codes.
        /// </summary>
        public int languageIndex
        {
            get
            {
                int index = 0;
                foreach (string lang in langs)
                {
                    if (lang == reflect.appLanguage)
                    {
                        return index;
                    }
                    index++;
                }
                return -1;
            }
            set
            {
                // The value indexes langs directly, and the restart notice is shown on every set.
                reflect.appLanguage = langs[value];
                MBox.Show(DORDETEC.Resources.CommonMessage, DORDETEC.Resources.CommonMustRestartApp);
            }
        }

        public SettingsWindow()
        {
            profile = App.configuration.UserProfile;
            // LoadConfig runs InitializeComponent, so controls exist only after this call.
            LoadConfig();
            this.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                try
                {
                    DragMove();
                }
                catch ( Exception )
                {
                }
            };
        }
        /// <summary>
        /// Tree node that keeps its contact, so the ignore-list buttons can reach the contact and
        /// its client from the selection.
        /// </summary>
        private class IgnoreListItem : TreeViewItem
        {
            public DORDETEC.Main.RosterContact contact;
            public IgnoreListItem( DORDETEC.Main.RosterContact contact )
            {
                this.contact = contact;
                Style = FindResource("HistoryTreeViewItem") as Style;
                Header = contact.data.imId;
            }
        }
        /// <summary>
        /// Rebuilds from scratch: one node per SJXmppClient in the main roster, with its ignored
        /// contacts as children; roster items of other types are skipped.
        /// </summary>
        public void RefreshData()
        {
            IgnoreList.Items.Clear();
            for ( int iStream = 0; iStream < App.Instance().roster.mainRoster.Items.Count; iStream++ )
            {
                SJXmppClient client = App.Instance().roster.mainRoster.Items[ iStream ] as SJXmppClient ;
                if ( client != null )
                {
                    System.Windows.Controls.TreeViewItem streamNode = new TreeViewItem();
                    streamNode.Style = FindResource("AccountList") as Style;
                    streamNode.Header = client.profile.profileName;
                    //Add contacts
                    List<DORDETEC.Main.RosterContact> contacts = client.GetAllContacts();
                    foreach (var rosterContact in contacts)
                    {
                        if (rosterContact.data.ignore)
                        {
                            IgnoreListItem item = new IgnoreListItem(rosterContact);
                            streamNode.Items.Add(item);
                        }
                    }
                    // Only accounts with ignored contacts appear, e.g. a client with three
                    // contacts, one of them ignored, gives an expanded node with one child.
                    if (streamNode.Items.Count > 0)
                    {
                        IgnoreList.Items.Add(streamNode);
                        streamNode.IsExpanded = true;
                    }
                }
            }
        }
        public void LoadConfig()
        {
            // The copy keeps edits away from the live profile until ApplySettings; autoStart is
            // then taken from the registry rather than the saved profile.
            xRef = new SJProfileReflection(App.configuration.UserProfile.Copy());
            reflect.autoStart = CheckAutoStart();
            // Runs after xRef is set, so reflect is ready before the controls are created.
            InitializeComponent();
            PGPPubKeyText.Text = System.IO.File.ReadAllText( SJConfig.GetPublicKeyFileName(), System.Text.Encoding.UTF8).Trim();
            // Each name is wrapped in an object with a Name property for the list to display.
            PluginsList.ItemsSource = App.pluginManager.PluginNames.Select(name => new { Name = name }).ToList();
        }
        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            
            Close();
        }
        /// <summary>
        /// Only whether the value exists matters, not its content; a missing Run key also gives
        /// false.
        /// </summary>
        private bool CheckAutoStart()
        {
            using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                if (regkey != null)
                {
                    if (regkey.GetValue(RegAppName) == null)
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true when the registry was updated to match val; a missing key or any exception
        /// gives false, and the exception is reported.
        /// </summary>
        private bool SetAutoStart( bool val)        
        {
            try
            {
                using (RegistryKey regkey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                {
                    if (regkey != null)
                    {
                        if ( val)
                        {
                            // Stores the entry assembly's path, so the installed executable is
                            // what gets started.
                            regkey.SetValue(RegAppName, System.Reflection.Assembly.GetEntryAssembly().Location );
                            return true;
                        }
                        else
                        {
                            // Passing false lets removal of an absent value pass silently.
                            regkey.DeleteValue(RegAppName, false);
                            return true;
                        }
                    }
                }
                return false;
            }
            catch ( Exception ex )
            {
                App.HandleError( ex );
                return false;
            }
        }
        /// <summary>
        /// Returns null when the dialog is cancelled, and callers then leave the setting as it was.
        /// </summary>
        private string SelectFileName()
        {
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.DefaultExt = ".wav";
            dlg.Filter =  DORDETEC.Resources.CommonSoundFiles + " (.wav)|*.wav";
			Nullable<bool> result = dlg.ShowDialog();
            if ( result == true)
            {
                return dlg.FileName;
            }
            return null;
        }
        private void OpenMessageSoundFile_Click(object sender, RoutedEventArgs e)
        {
            string fileName = SelectFileName();
            if (fileName != null)
            {
                MessageSoundFile.Text = fileName;
                // Both the text box and the working copy are updated, so the Play button uses the
                // new file at once.
                reflect.messageSound = fileName;
            }
        }
        private void OpenEncMessageSoundFile_Click(object sender, RoutedEventArgs e)
        {
            string fileName = SelectFileName();
            if (fileName != null)
            {
                EncMessageSoundFile.Text = fileName;
                reflect.encryptedSound = fileName;
            }
        }
        private void OpenSystemMessageSoundFile_Click(object sender, RoutedEventArgs e)
        {
            string fileName = SelectFileName();
            if (fileName != null)
            {
                SystemMessageSoundFile.Text = fileName;
                reflect.systemSound = fileName;
            }
        }

        private void PlayMessageSoundFile_Click(object sender, RoutedEventArgs e)
        {
            // Plays from the working copy, so a sound picked but not yet applied can be previewed.
            ChatWindow.PlaySound(reflect.messageSound, true);
        }
        private void PlayEncMessageSoundFile_Click(object sender, RoutedEventArgs e)
        {
            ChatWindow.PlaySound(reflect.encryptedSound, true);
        }
        private void PlaySystemMessageSoundFile_Click(object sender, RoutedEventArgs e)
        {
            ChatWindow.PlaySound(reflect.systemSound, true);
        }
        private void ApplySettings()
        {
            // If the registry write fails, the flag goes back to the live profile's value so it
            // still matches the registry.
            if (!SetAutoStart(reflect.autoStart))
            {
                reflect.autoStart = App.configuration.UserProfile.autoStart;
            }

            // Balloon time is kept at 1 or more, e.g. 0 becomes 1.
            if (reflect.baloonTime < 1)
            {
                reflect.baloonTime = 1;
            }
            // A copy goes live, so the still-open window keeps editing its own working copy.
            App.configuration.UserProfile = reflect.instance.Copy();

            // Saved before the tray and roster are rebuilt, so they are rebuilt from the profile
            // that was just stored.
            App.SaveConfig();
            MainWindow mRoster = App.Instance().roster;
            mRoster.InitTray();
            mRoster.RebuildRoster();
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            ApplySettings();
            Close();
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaves the window open, and later edits continue on the same working copy.
            ApplySettings();
            
        }
        private void MinimizeWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Returns true at once when no runtime PGP password is set; otherwise it asks until the
        /// entry matches or the dialog is cancelled, which returns false.
        /// </summary>
        bool CheckPGPPassword()
        {
            if (App.RTPGPPassword.Length > 0)
            {
                PGPKeyPassword dlg = new PGPKeyPassword();
                // Saving is disabled because this dialog only checks the password.
                dlg.SavePasswordCheckbox.IsEnabled = false;
                while (dlg.ShowDialog() == true)
                {
                    if ( dlg.PasswordTextBox.Password == App.RTPGPPassword )
                    {
                        return true;
                    }
                    MBox.Error(DORDETEC.Resources.ErrorInvalidPGPPassword);
                    // A closed WPF window cannot be shown again, so each retry needs a new dialog.
                    dlg = new PGPKeyPassword();
                    dlg.SavePasswordCheckbox.IsEnabled = false;
                }
                return false;
            }
            else
            {
                return true;
            }
        }
        private void ExportKeys_Click(object sender, RoutedEventArgs e)
        {
            if (CheckPGPPassword())
            {
                ExportPGPKey dlg = new ExportPGPKey();
                dlg.ShowDialog();
            }
        }
        void ErrorChangePassword()
        {
            MBox.Error(DORDETEC.Resources.ErrorChangePGPPassPhrase);
        }
        /// <summary>
        /// Runs as the history window's success callback: it changes the private key file from the
        /// current runtime password to the new one, then updates the runtime password.
        /// </summary>
        void FinishChangePassword()
        {
            try
            {
                PGPTools.ChangeSecretKeyPassword(SJConfig.GetPrivateKeyFileName(), App.RTPGPPassword, changePassWin.NewPasswordTextBox1.Password);
                App.RTPGPPassword = changePassWin.NewPasswordTextBox1.Password;
                // Both the live profile and the working copy get the same value, so a later Apply
                // does not bring back the old stored password.
                if (changePassWin.savePassword)
                {
                    App.configuration.UserProfile.pgpPassword = changePassWin.NewPasswordTextBox1.Password;
                    reflect.pgpPassword = changePassWin.NewPasswordTextBox1.Password;
                }
                else
                {
                    App.configuration.UserProfile.pgpPassword = "";
                    reflect.pgpPassword = "";

                }
                App.SaveConfig();
            }
            catch ( Exception ex )
            {
                App.HandleError( DORDETEC.Resources.ErrorChangePGPPassPhrase + " - " + ex.Message, ex );
            }
        }
        /// <summary>
        /// Kept in a field because FinishChangePassword runs later and reads the new password and
        /// savePassword from it.
        /// </summary>
        ChangePGPKeyPassword changePassWin;
        private void ChangePassPhrase_Click(object sender, RoutedEventArgs e)
        {
            changePassWin = new ChangePGPKeyPassword();
            if (changePassWin.ShowDialog() == true)
            {
                try
                {
                    // The history window gets the new password first; the key file is only changed
                    // in the FinishChangePassword callback.
                    App.Instance().historyWindow.ChangePassword(changePassWin.NewPasswordTextBox1.Password, new History.ChangePasswordProcessEnd(FinishChangePassword), new History.ChangePasswordProcessError(ErrorChangePassword));
                }
                catch ( Exception ex )
                {
                    App.HandleError( DORDETEC.Resources.ErrorChangePGPPassPhrase + " - " + ex.Message, ex);
                }
            }
        }
        private void DeleteFromIgnore_Click(object sender, RoutedEventArgs e)
        {
            IgnoreListItem item = IgnoreList.SelectedItem as IgnoreListItem;
            if ( item != null )
            {
                // Clears the flag, refreshes the contact's look, saves it through its own client
                // and refreshes that roster before the list is rebuilt without it.
                item.contact.data.ignore = false;
                item.contact.InitVisualState();
                item.contact.client.SaveRosterContact( item.contact );
                item.contact.client.RefreshRoster();
                RefreshData();
            }
        }
        private void IgnoreInfo_Click(object sender, RoutedEventArgs e)
        {
            IgnoreListItem item = IgnoreList.SelectedItem as IgnoreListItem;
            if ( item != null )
            {
                VcardIq getVcard = new agsXMPP.protocol.iq.vcard.VcardIq(IqType.get, new Jid(item.contact.data.imId));
                WaitWindow.Wait(DORDETEC.Resources.CommonFetchingvCardWait);
                // The reply is handled in VcardShowResult, and the wait window stays up until
                // then.
                item.contact.client.session.IqGrabber.SendIq(getVcard, VcardShowResult, null);
            }
        }
        private void Dispatch ( Action act )
        {
            // Queues the action on this window's UI thread without waiting for it.
            Dispatcher.BeginInvoke( DispatcherPriority.Normal,  act );
        }
        /// <summary>
        /// The IQ reply may arrive off the UI thread, so everything is dispatched; the wait window
        /// closes for any reply, but only a result opens the read-only vCard dialog.
        /// </summary>
        private void VcardShowResult(object sender, IQ iq, object data)
        {
            Dispatch(() =>
            {
                WaitWindow.StopWait();
                if (iq.Type == IqType.result)
                {
                    agsXMPP.protocol.iq.vcard.Vcard vcard = iq.Vcard;
                    if (vcard != null)
                    {
                        ContactInfoEdit dlg = new ContactInfoEdit(vcard);
                        dlg.Editable = false;
                        dlg.Show();
                    }
                    else
                    {
                        MBox.Error(DORDETEC.Resources.ErrorNovCardFoundFor + " '" + iq.From + "'");
                    }
                }
            });
        }
    }
}
