/*
 * Runs the main roster window of a multi-account instant messenger. Each top-level item of
 * mainRoster is one ISJIMClient account, and most handlers walk those items or act on the selected
 * contact, group or account. A presence choice is stored in
 * App.configuration.UserProfile.lastState, ChangeAllCurrentPresence copies it to every client, and
 * ChangeCurrentPresence turns each client's LastState into an XMPP presence. Background threads
 * run the reconnect checks, the hourly version check and a one-second connectivity poll, and they
 * hand UI work to the window thread through Dispatch. Suspend and loss of connectivity save the
 * presence in connectionEventLastState and go offline; resume and reconnection restore it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Reflection;
using System.Diagnostics;
using System.Net;

using System.Threading;
using System.Windows.Interop;

using Microsoft.Win32;

using DORDETEC.Config;
using DORDETEC.Main;
using DORDETEC.Main.Interfaces;
using DORDETEC.Windows;

namespace DORDETEC
{
    public partial class MainWindow : CustomCloseWindow
    {
        /// <summary>
        /// Menu entry for the contact "move to group" submenu. It carries the target group name,
        /// and an empty name stands for "no group" and is shown with the NoGroupName text.
        /// </summary>
        private class GroupMenuItem : MenuItem
        {
            /// <summary>
            /// Passed unchanged as the group argument of UpdateContact by MoveToGroupMenu_Click, so
            /// an empty value takes the contact out of every group.
            /// </summary>
            public String groupName = "";

            public GroupMenuItem(String groupName)
            {
                // FindResource throws if the key cannot be resolved, so the "DefaultMenuItem2"
                // style must be reachable from the item, for example from application resources,
                // because the item is not yet in any visual tree.
                Style = (Style)FindResource("DefaultMenuItem2");
                this.groupName = groupName;
                if (groupName == "")
                    Header = DORDETEC.Resources.NoGroupName;
                else
                    Header = groupName;
            }
        }

        #region Variables

        /// <summary>
        /// Created once with the window and reused: OpenXMLConsole shows, restores and activates
        /// this same instance each time.
        /// </summary>
        public XMLConsole xmlConsole = new XMLConsole();

        //
        // Windows
        //
        Accounts accountsWin;
        /// <summary>
        /// These two references are overwritten by each new add-contact request; a window opened
        /// earlier stays open on its own.
        /// </summary>
        AddContact addContactWin;
        AddIcqContact addIcqContactWin;
        /// <summary>
        /// Reused while it is visible; OpenSettingsWindow builds a new one once this instance is
        /// hidden or closed.
        /// </summary>
        SettingsWindow settingsWindow;

        //
        // List of contacts
        //
        ArrayList ContactPool = new ArrayList();

        // Contact's roster flash blink
        private Timer blinkTimer;
        /// <summary>
        /// Toggled on every timer tick and read by both the roster blinkers and the tray icon, so
        /// both blink in the same phase.
        /// </summary>
        private bool blinkState = false;

        //
        // Background threadining
        //
        Thread checkNewVersionThread;
        /// <summary>
        /// Loop flag for both reconnectThread and checkNewVersionThread;
        /// stopInternetCheckBackground plays the same role for the connectivity thread.
        /// </summary>
        Thread reconnectThread;
        Thread checkForInternetConnectionThread;

        private bool stopBackground = false;
        private bool stopInternetCheckBackground = false;

        /// <summary>
        /// Presence saved when the system suspends or connectivity is lost, and written back to the
        /// profile on resume or reconnection. It starts as S_OFFLINE, so a restore that comes
        /// before any saved loss sets the profile offline.
        /// </summary>
        private MyState connectionEventLastState = MyState.S_OFFLINE;

        public bool rosterLoaded = false;

        #endregion

        #region Constructor Handlers
        //
        // Constructor
        //
        //
        public MainWindow()
        {
            // Must run first: Reinitialize touches mainRoster, trayIcon, trayMenu and SoundButton,
            // which are created here from XAML.
            InitializeComponent();

            Reinitialize();

            // The connectivity poll starts before the reconnect and version threads. Each Start
            // method first stops the threads it owns, so a later restart does not leave older
            // loops running.
            StartInternetCheckBackgroundThreads();
            StartBackgroundThreads();

            // Notification from system when suspend
            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
        }

        //
        // Rebuild roster, tray and blinking timer
        //
        public void Reinitialize()
        {
            // Allow dragging the window
            this.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler((sender, e) =>
            {
                // DragMove throws InvalidOperationException when the left button is no longer
                // pressed, and the empty catch ignores that case.
                try
                {
                    DragMove();
                }
                catch (Exception)
                {
                }
            });

            // Removes every account item so that Init can add one client per stored profile
            // through RunJabberAuth without keeping earlier entries.
            mainRoster.Items.Clear();

            // Order: tray visibility and toggles first, then the presence animation from the saved
            // state, then the account clients, which may replace that animation with "connecting"
            // or "offline".
            InitTray();
            InitRosterState();
            Init();

            // The callback runs on a thread-pool thread 1000 ms after creation and then every 500
            // ms. TimerProc therefore does all its work through Dispatch, and one blink cycle (on
            // then off) lasts 1 s.
            blinkTimer = new Timer(new TimerCallback(TimerProc), this, 1000, 500);
        }

        //
        // Destructor
        //
        //
        ~MainWindow()
        {
            // Runs on the finalizer thread, and any exception is swallowed there.
            try
            {
                if (blinkTimer != null)
                    blinkTimer.Dispose();

                // A new delegate for the same target and method compares equal to the one added in
                // the constructor, so this removes that subscription.
                Microsoft.Win32.SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            }
            catch { }
        }
        #endregion

        #region BackgroundHandlers
        //
        // Start Background threads
        //
        //
        protected void StartBackgroundThreads()
        {
            // Stops any threads started earlier before new ones are created, because resume and
            // reconnection call this again while the previous threads may still exist.
            StopBackgroundThreads();

            // Cleared only after StopBackgroundThreads has set it, so the new loops see false.
            stopBackground = false;
            checkNewVersionThread = new Thread(new ThreadStart(CheckNewVersionHandler));
            checkNewVersionThread.IsBackground = true;

            checkNewVersionThread.Start();

            reconnectThread = new Thread(new ThreadStart(ReconnectHandler));
            reconnectThread.IsBackground = true;

            reconnectThread.Start();

        }

        // Internet connectivity background events
        protected void StartInternetCheckBackgroundThreads()
        {
            // Same stop-then-start pattern as StartBackgroundThreads, for the single connectivity
            // thread.
            StopInternetCheckBackgroundThreads();

            stopInternetCheckBackground = false;
            checkForInternetConnectionThread = new Thread(new ThreadStart(CheckForInternetConnection));
            checkForInternetConnectionThread.IsBackground = true;

            checkForInternetConnectionThread.Start();
        }

        // Internet connectivity background events
        protected void StopInternetCheckBackgroundThreads()
        {
            // The flag ends the loop at its next check, and Abort raises ThreadAbortException in
            // the thread at once, which also interrupts its one-second sleep.
            stopInternetCheckBackground = true;

            if (checkForInternetConnectionThread != null)
                checkForInternetConnectionThread.Abort();
        }

        //
        // Stop Background threads
        //
        protected void StopBackgroundThreads()
        {
            stopBackground = true;
            // Both threads are created together in StartBackgroundThreads, so both are null only
            // before the first start, and in that case nothing is aborted.
            if (reconnectThread != null && checkNewVersionThread != null)
            {
                reconnectThread.Abort();
                checkNewVersionThread.Abort();
            }
        }

        //
        // This thread trying to reconnect to jabber if connection were lost
        //
        //
        protected void ReconnectHandler()
        {
            // The first reconnect pass comes 3 s after the thread starts, and later passes follow
            // every 5 s.
            Thread.Sleep(3000);

            while (!stopBackground)
            {
                try
                {
                    // The UI-owned collection is copied on the UI thread; the clients are then
                    // checked here. An exception makes the catch wait 1 s before the next 5 s cycle.
                    List<ISJIMClient> clients = null;
                    // Runs synchronously on the window thread (background is false), so clients is
                    // filled before the loop below. Cast throws if any item is not an ISJIMClient,
                    // which sends this pass to the catch.
                    Dispatch(() => { clients = mainRoster.Items.Cast<ISJIMClient>().ToList(); }, false);
                    foreach (ISJIMClient c in clients)
                    {
                        // The flag is checked again for each client, so a stop request that
                        // arrives during a pass skips the remaining clients.
                        if (!stopBackground)
                            c.CheckReconnect();
                    }

                }
                catch (System.Exception ex)
                {
                    Thread.Sleep(1000);
                }

                // A pass that ends normally waits 5 s before the next one, and a failed pass waits
                // 1 + 5 = 6 s.
                Thread.Sleep(5000);
            }
        }

        //
        // This Thread is checking for new available version
        //
        //
        protected void CheckNewVersionHandler()
        {
            // The lambda is built on the first detection of a newer version and then reused on
            // later hourly hits.
            Action MsgAct = null;

            while (!stopBackground)
            {
                try
                {
                    WebClient client = new WebClient();
                    // A blocking download. Any network failure, like any parse failure below,
                    // lands in the catch.
                    byte[] data = client.DownloadData("http://messenger.example:8080/sjversion.txt");
                    string utfString = Encoding.UTF8.GetString(data);

                    // Int32.Parse accepts surrounding whitespace such as a trailing newline, but
                    // throws on anything else that is not a plain integer; the local build string
                    // must also parse.
                    int newVer = System.Int32.Parse(utfString);
                    int curVer = System.Int32.Parse(SJGlobals.Build);

                    // Example: a downloaded "57" against a local build "55" gives 57 > 55, so the
                    // prompt is queued. Because the loop repeats hourly, the prompt comes back
                    // every hour while the remote number stays higher, even after "No".
                    if (newVer > curVer)
                    {
                        if (MsgAct == null)
                            MsgAct = () =>
                            {
                                ConfirmNewVersion();
                            };

                        // Queued asynchronously, so this thread goes on to its hourly sleep
                        // without waiting for the dialog to close.
                        Dispatch(MsgAct, true);
                    }
                }
                catch
                {
                    // After a failure the thread waits this extra second and then the usual hour.
                    Thread.Sleep(1000);
                }

                // Check once per hour
                Thread.Sleep(1000 * 60 * 60);
            }

        }

        /// <summary>
        /// Asks the user and, on Yes, opens the download page with Process.Start through the shell.
        /// A start failure is reported through App.HandleError with the address appended.
        /// </summary>
        public void ConfirmNewVersion()
        {

            if (MBox.Confirm(DORDETEC.Resources.CommonConfirm, DORDETEC.Resources.NewVersionAvailableRequest, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo) == true)
            {
                try
                {
                    // Navigate url
                    Process.Start("http://messenger.example/download.php");
                }
                catch (Exception ex)
                {
                    App.HandleError(DORDETEC.Resources.CommonUnexpectedError + " " + ex.Message + " URL='http://messenger.example/download.php'", ex);
                }
            }
        }
        #endregion

        #region SystemTrayActions
        /// <summary>
        /// Used by the tray double-click. Every mainRoster item is taken as an ISJIMClient; an item
        /// of another type would give null here and the next call would throw.
        /// </summary>
        public RosterContact TrayHasMessage()
        {
            for (int i = 0; i < mainRoster.Items.Count; i++)
            {
                ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                List<RosterContact> list = client.GetAllContacts();
                for (int c = 0; c < list.Count; c++)
                {
                    RosterContact contact = list[c];
                    // The first contact found with unread messages is returned in account
                    // order, and null means none has any.
                    if (contact.data.hasMessages == true)
                    {
                        return contact;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Timer callback, running off the window thread. Each tick sets every contact's blinker
        /// image, then the tray icon, then flips blinkState, all inside one asynchronous dispatch
        /// to the window thread.
        /// </summary>
        public void TimerProc(object state)
        {
            Dispatch(() =>
            {
                bool hasMessage = false;
                // Blink contact up and down change its state and indicator
                for (int i = 0; i < mainRoster.Items.Count; i++)
                {
                    ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                    List<RosterContact> list = client.GetAllContacts();
                    for (int c = 0; c < list.Count; c++)
                    {
                        RosterContact contact = list[c];
                        // Each contact's blinker image is updated on every tick, including
                        // contacts without messages.
                        Image img = contact.GetRosterBlinker();
                        // Only contacts with unread messages follow blinkState; the others are
                        // hidden on every tick, so a blinker clears within 500 ms after its
                        // messages are read.
                        if (contact.data.hasMessages == true)
                        {
                            hasMessage = true; // it s annyng , but it s just first attemp
                            if (blinkState == true)
                            {
                                img.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                img.Visibility = Visibility.Hidden;
                            }
                        }
                        else
                        {
                            img.Visibility = Visibility.Hidden;
                        }
                    }
                }

                // Blink in tray
                try
                {
                    // Pack URIs into the SJ assembly's icon resources. okIcon is the icon for both
                    // the resting state and the "off" half of a blink.
                    Uri okIcon = new Uri("pack://application:,,,/SJ;component/Icons/icon_trayonline.ico", UriKind.RelativeOrAbsolute);

                    // The tray blinks only when some contact has messages and the profile enables
                    // blinkTrayIcon; in every other case the online icon is set again on each
                    // tick.
                    if (hasMessage == true && App.configuration.UserProfile.blinkTrayIcon)
                    {
                        Uri offIcon = new Uri("pack://application:,,,/SJ;component/Icons/icon_traymsg.ico", UriKind.RelativeOrAbsolute);
                        // When blinkState is true the tray shows the message icon at the same
                        // moment the contact blinkers are made visible, so both blink together.
                        if (blinkState == true)
                        {
                            // Switch tray icons
                            trayIcon.IconSource = BitmapFrame.Create(offIcon);
                        }
                        else
                        {
                            // Switch tray icons
                            trayIcon.IconSource = BitmapFrame.Create(okIcon);
                        }
                    }
                    else
                    {
                        // Any failure in building or assigning an icon is swallowed by the catch
                        // below, and blinkState is still flipped afterwards.
                        trayIcon.IconSource = BitmapFrame.Create(okIcon);
                    }
                }
                catch (Exception ex)
                {
                }

                // Flip state to interverve
                blinkState = !blinkState;
            }, true);
        }
        #endregion

        #region RosterActions

        /// <summary>
        /// The storyboard is looked up by key in the window's resources. FindResource throws if the
        /// key is missing, and the null check only covers a resource that is not a Storyboard.
        /// </summary>
        public void SetConnectingRosterState()
        {
            Storyboard st = FindResource("SetConnectingStatus") as Storyboard;
            if (st != null)
                st.Begin(this);
        }

        public void SetAllDisconnectedRosterState()
        {
            Storyboard st = FindResource("SetOfflineStatus") as Storyboard;
            if (st != null)
                st.Begin(this);

        }

        /// <summary>
        /// Plays the status animation that matches the saved profile presence. Any MyState value
        /// outside the five cases leaves st null, and then nothing is played.
        /// </summary>
        public void InitRosterState()
        {
            // Equivalent to !isReminder || days > 0. For example, isReminder true with days 0
            // skips the animation, and isReminder false always plays it.
            if (App.isReminder == false || (App.isReminder == true && App.days > 0))
            {
                Storyboard st = null;
                switch (App.configuration.UserProfile.lastState)
                {
                    case MyState.S_OFFLINE:
                        st = FindResource("SetOfflineStatus") as Storyboard;
                        break;
                    case MyState.S_ONLINE:
                        st = FindResource("SetOnlineStatus") as Storyboard;
                        break;
                    case MyState.S_AWAY:
                        st = FindResource("SetAwayStatus") as Storyboard;
                        break;
                    case MyState.S_NA:
                        st = FindResource("SetNAStatus") as Storyboard;
                        break;
                    case MyState.S_DND:
                        st = FindResource("SetDnDStatus") as Storyboard;
                        break;
                }

                if (st != null)
                    st.Begin(this);
            }
        }

        /// <summary>
        /// Delegates to each account in roster order; every item must be an ISJIMClient, as in
        /// TrayHasMessage.
        /// </summary>
        public void RefreshRoster()
        {
            for (int i = 0; i < mainRoster.Items.Count; i++)
            {
                ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                client.RefreshRoster();
            }
        }

        public void RebuildRoster()
        {
            for (int i = 0; i < mainRoster.Items.Count; i++)
            {
                ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                client.RebuildRoster();
            }
        }
        #endregion

        #region Initialization
        //
        // Initialize System Tray Icon
        //
        //
        public void InitTray()
        {
            // With the tray disabled the icon and its menu are both turned off, and the minimize
            // and close buttons then minimize the window instead of hiding it.
            if (App.configuration.UserProfile.useTrayIcon == false)
            {
                trayIcon.Visibility = Visibility.Hidden;
                trayMenu.IsEnabled = false;
            }
            else
            {
                trayIcon.Visibility = Visibility.Visible;
                trayMenu.IsEnabled = true;
            }

            // Setting IsChecked to a new value raises Checked or Unchecked, and those handlers
            // write soundsEnabled back and save the configuration.
            Topmost = App.configuration.UserProfile.topMost;
            SoundButton.IsChecked = App.configuration.UserProfile.soundsEnabled;
        }

        /// <summary>
        /// The flags are set first so the background loops stop. The configuration is saved before
        /// the loop below, so it is written with the presence held before the accounts go offline.
        /// Every account is then disconnected before Shutdown.
        /// </summary>
        private void TryExit()
        {
            if (MBox.Confirm(DORDETEC.Resources.CommonConfirm, DORDETEC.Resources.CommonConfirmExit, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo) == true)
            {
                stopBackground = true;
                stopInternetCheckBackground = true;

                App.SaveConfig();
                for (int i = 0; i < mainRoster.Items.Count; i++)
                {
                    ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                    client.LastState = MyState.S_OFFLINE;
                    client.GoOffline(true);
                }

                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// When tray use is off the window is minimized rather than hidden, because the tray icon
        /// is hidden too and a hidden window could then not be brought back.
        /// </summary>
        private void MinimizeWindowButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (App.configuration.UserProfile.useTrayIcon)
            {
                Hide();
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Minimized;
            }
        }

        /// <summary>
        /// Same behaviour as the minimize button, since closing also only hides or minimizes the
        /// window.
        /// </summary>
        private void CloseWindowButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (App.configuration.UserProfile.useTrayIcon)
            {
                Hide();
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Minimized;
            }
        }

        // Closing the window hides it only while the tray icon can show it again; otherwise it is minimised
        protected override void ClosingWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The close is always cancelled, and null is passed as the event args, which the
            // handler does not read. Leaving the program goes through TryExit and
            // Application.Shutdown.
            e.Cancel = true;
            CloseWindowButton_MouseLeftButtonDown(sender, null);
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            TryExit();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            TryExit();
        }

        /// <summary>
        /// Only runs the account setup when no reminder is active or days remain. A profile without
        /// pgpConfigured shows a fatal error and asks the application to shut down. Otherwise each
        /// stored profile is connected, or the Accounts window opens when there is none.
        /// </summary>
        private void Init()
        {
            if (App.isReminder == false || (App.isReminder == true && App.days > 0))
            {
                // Wrong configuration
                if (App.configuration.UserProfile.pgpConfigured == false)
                {
                    MBox.Error(DORDETEC.Resources.ErrorFatalConfig);
                    Application.Current.Shutdown();
                }
                else
                {
                    //
                    // Check for jabber profiles
                    //
                    // If we have some profile than we authentificated
                    if (App.configuration.ImProfileList.Count != 0)
                    {
                        RunJabberAuth();
                    }
                    else // Ask for profile data
                    {
                        RunJabberRegister();
                    }

                    //
                    // Init context menus
                    //
                    InitAddContactMenu();

                    // IsAllOffline is also true with zero accounts, so an empty roster always ends
                    // on the offline animation, replacing what InitRosterState played.
                    if (IsAllOffline() == true)
                        SetAllDisconnectedRosterState();
                }
            }
            else
            {
                // In the reminder state no accounts are added and the roster shows offline.
                SetAllDisconnectedRosterState();
            }
        }
        /// <summary>
        /// Public entry used by AddProfile; it rebuilds the add-contact menus from the current
        /// profile list.
        /// </summary>
        public void InitContextMenus()
        {
            InitAddContactMenu();
        }
        /// <summary>
        /// Fills two menus with one entry per profile. Each menu gets its own MenuItem, because a
        /// WPF element can have only one parent. Both menus are cleared first, so repeated calls do
        /// not duplicate entries.
        /// </summary>
        private void InitAddContactMenu()
        {
            _Add_Contact.Items.Clear();
            c_Add_Contact.Items.Clear();

            for (int c = 0; c < App.configuration.ImProfileList.Count; c++)
            {
                // Profiles are taken in the order GetByIndex yields them, and the same order is
                // used by RunJabberAuth.
                SJIMProfile profile = App.configuration.ImProfileList.GetByIndex(c) as SJIMProfile;
                MenuItem Mitem = new MenuItem();
                Mitem.Style = (Style)FindResource("MenuItemAccount");
                Mitem.Header = profile.profileName;
                // The click handler finds the account by this header text, so the header must stay
                // exactly the profile name.
                Mitem.Click += new RoutedEventHandler(profileItem_Click);

                _Add_Contact.Items.Add(Mitem);

                Mitem = new MenuItem();
                Mitem.Style = (Style)FindResource("MenuItemAccount");
                Mitem.Header = profile.profileName;
                Mitem.Click += new RoutedEventHandler(profileItem_Click);

                c_Add_Contact.Items.Add(Mitem);
            }
        }

        /// <summary>
        /// Looks up the account whose profile name equals the clicked header and opens the
        /// add-contact window for its protocol. Protocols other than XMPP and OSCAR, and names with
        /// no live client, open nothing.
        /// </summary>
        private void profileItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem profileSubMenu = sender as MenuItem;

            ISJIMClient client = FindClientByProfileName(profileSubMenu.Header as string);
            if (client != null)
            {
                switch (client.profile.proto)
                {
                    case Protocols.XMPP:
                        addContactWin = new AddContact(client);
                        addContactWin.Show();
                        break;
                    case Protocols.OSCAR:
                        addIcqContactWin = new AddIcqContact(client);
                        addIcqContactWin.Show();
                        break;
                }
            }
        }

        /// <summary>
        /// Creates and registers the client for one profile. Order: resolve the password, create
        /// the client, initialise XMPP, attach this window, add it to the tree and plugins, load
        /// the stored roster, open a session if the saved presence is not offline, then rebuild the
        /// add-contact menus.
        /// </summary>
        public void AddProfile(SJIMProfile profile, String sessionPassword = "")
        {
            LogWindow.Log("Add profile: " + profile.profileName);
            // Need to ask a password
            if (profile.encryptedPassword.Length > 0 && sessionPassword == String.Empty)
            {
                // If decryption fails the error is shown, but creation still goes ahead with
                // whatever value DecryptPassword left in sessionPassword.
                if (Accounts.DecryptPassword(profile.encryptedPassword, out sessionPassword) == false)
                    MBox.Error(DORDETEC.Resources.ErrorDecyptingData + " '" + profile.profileName + "'");
            }

            ISJIMClient client = App.ClientManager.CreateClient(profile, sessionPassword);

            // Only XMPP clients get InitProtocol here.
            if (client.profile.proto == Protocols.XMPP)
                client.InitProtocol();

            // The roster window is attached before the client enters mainRoster and before
            // LoadRoster fills it.
            client.SetRosterWindow(this);

            mainRoster.Items.Add(client);
            App.AddPluginContext(client);

            client.LoadRoster(client.profile.profileName);

            // A client whose saved state is not offline starts connecting in the background, and
            // the header switches to the "connecting" animation.
            if (client.LastState != MyState.S_OFFLINE)
            {
                client.BackgroundImSessionOpen();
                SetConnectingRosterState();
            }
            InitContextMenus();
        }

        /// <summary>
        /// Searches only the clients now in mainRoster; callers treat a null result as "no such
        /// account".
        /// </summary>
        public ISJIMClient FindClientByProfileName(String name)
        {
            return App.ClientManager.GetClientByProfileName(name, mainRoster.Items);
        }

        // uptade changing values
        public void UpdateProfile(String profileName)
        {
            // Called after a profile edit; only the display name is refreshed from the profile
            // object.
            ISJIMClient client = FindClientByProfileName(profileName);
            if (client != null)
            {
                client.ShowName = client.profile.profileName;
            }
        }

        /// <summary>
        /// Closes the session if it is online, removes the account and its plugin context (the
        /// plugin removal also runs when no client matched), then rebuilds the add-contact menus.
        /// Removing the last account forces the saved presence to offline and replays the matching
        /// animation.
        /// </summary>
        public void RemoveProfile(String profileName)
        {
            ISJIMClient client = FindClientByProfileName(profileName);
            if (client != null)
            {
                if (client.IsOnline)
                    client.CloseSession();

                mainRoster.Items.Remove(client);
            }
            App.RemovePluginContext(profileName);

            InitAddContactMenu();

            if (mainRoster.Items.Count == 0)
            {
                App.configuration.UserProfile.lastState = MyState.S_OFFLINE;

                InitRosterState();
            }
        }

        /// <summary>
        /// Adds every stored profile with no session password, so AddProfile decrypts each stored
        /// password on its own.
        /// </summary>
        private void RunJabberAuth()
        {
            for (int c = 0; c < App.configuration.ImProfileList.Count; c++)
            {
                SJIMProfile profile = App.configuration.ImProfileList.GetByIndex(c) as SJIMProfile;

                AddProfile(profile);
            }
        }

        // Check if we done all
        public bool IsAllOffline()
        {
            // Checks each account's LastState; an empty roster returns true.
            for (int i = 0; i < mainRoster.Items.Count; i++)
            {
                ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                if (client.LastState != MyState.S_OFFLINE)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Turns client.LastState into an XMPP presence and hands it to CheckState, then may update
        /// the profile presence and saves the configuration.
        /// </summary>
        public void ChangeCurrentPresence(ISJIMClient client)
        {
            // Without connectivity nothing is sent and the stored state is left unchanged, except
            // that a client can still go offline.
            if (App.IsInternetConnected == false && client.LastState != MyState.S_OFFLINE)
            {
                App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
                return;
            }

            agsXMPP.protocol.client.Presence presence = new agsXMPP.protocol.client.Presence();

            // Mapping: S_OFFLINE gives an unavailable presence, and the other four states give an
            // available presence with show NONE, away, xa or dnd. A state outside these cases
            // sends a default Presence.
            switch (client.LastState)
            {
                case MyState.S_OFFLINE:
                    {
                        presence.Show = agsXMPP.protocol.client.ShowType.NONE;
                        presence.Status = DORDETEC.Resources.CommonStatusOffline;
                        presence.Type = agsXMPP.protocol.client.PresenceType.unavailable;

                    }
                    break;
                case MyState.S_ONLINE:
                    {
                        presence.Show = agsXMPP.protocol.client.ShowType.NONE;
                        presence.Status = DORDETEC.Resources.CommonStatusOnline;
                        presence.Type = agsXMPP.protocol.client.PresenceType.available;

                    }
                    break;
                case MyState.S_AWAY:
                    {
                        presence.Show = agsXMPP.protocol.client.ShowType.away;
                        presence.Status = DORDETEC.Resources.CommonStatusAway;
                        presence.Type = agsXMPP.protocol.client.PresenceType.available;
                    }
                    break;
                case MyState.S_NA:
                    {
                        presence.Show = agsXMPP.protocol.client.ShowType.xa;
                        presence.Status = DORDETEC.Resources.CommonStatusNA;
                        presence.Type = agsXMPP.protocol.client.PresenceType.available;
                    }
                    break;
                case MyState.S_DND:
                    {
                        presence.Show = agsXMPP.protocol.client.ShowType.dnd;
                        presence.Status = DORDETEC.Resources.CommonStatusDnD;
                        presence.Type = agsXMPP.protocol.client.PresenceType.available;
                    }
                    break;
            }

            // CheckState receives the built presence; connecting, sending or disconnecting is
            // decided there.
            client.CheckState(presence);

            // Example: profile offline and one account set to Away, so the profile becomes Away.
            // With the profile Online and two accounts, setting one Offline leaves the profile
            // Online, while setting the last online one Offline makes all offline, and the profile
            // becomes Offline.
            if (App.configuration.UserProfile.lastState == MyState.S_OFFLINE || IsAllOffline() == true)
                App.configuration.UserProfile.lastState = client.LastState;

            App.SaveConfig();
        }

        /// <summary>
        /// true queues the action with BeginInvoke and returns at once; false blocks with Invoke
        /// until the action has run. Both use Normal priority.
        /// </summary>
        public void Dispatch(Action act, bool background = true)
        {
            if (background == true)
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, act);
            else
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, act);
        }

        /// <summary>
        /// Static helper: a null contact is ignored, and a contact without an open tab in its chat
        /// window changes nothing.
        /// </summary>
        public static void UpdateUserChatTab(string status, RosterContact contact)
        {
            if (contact != null)
            {
                ChatWindow window = App.Instance().GetChatWindow(contact);
                SJChatTab tab = window.FindContactTab(contact);
                if (tab != null)
                    tab.UpdateContactState(status);
            }
        }
        #endregion

        #region JabberMethods
        /// <summary>
        /// A single Accounts window is created on first use and shown and activated on every later
        /// call.
        /// </summary>
        private void RunJabberRegister()
        {
            if (accountsWin == null)
                accountsWin = new Accounts();

            accountsWin.Show();
            accountsWin.Activate();
        }

        #endregion

        #region MenuHandlers
        private void A_ccounts_Click(object sender, RoutedEventArgs e)
        {
            RunJabberRegister();
        }

        /// <summary>
        /// Replaces an account's client with a new instance built from the same profile and runtime
        /// password, at the same index. Because &amp;&amp; binds tighter than ||, renewal happens
        /// for (OSCAR and not offline and IsReconnect) or IsReset alone. Callers must use the
        /// returned reference, which is the old client when nothing was renewed.
        /// </summary>
        private ISJIMClient TryRenewIcqClient(ISJIMClient client, int pos)
        {
            if ((client.profile.proto == Protocols.OSCAR) && (client.LastState != MyState.S_OFFLINE) && client.IsReconnect == true || client.IsReset)
            {
                // The replaced client's connection is closed first (an edited account may still be online)
                client.CloseSession();
                // Recreate it
                client = App.ClientManager.CreateClient(client.profile, client.RTPassword);
                // Assign handlers
                client.SetRosterWindow(this);
                // Re-Add
                mainRoster.Items.RemoveAt(pos);
                // pos must be this client's index in mainRoster; RemoveAt and Insert keep the
                // account at the same position in the tree.
                mainRoster.Items.Insert(pos, client);
                // The new client starts with an empty roster, so the stored contacts are loaded
                // again before plugins see it.
                client.LoadRoster(client.profile.profileName);
                App.AddPluginContext(client);
                // Update tab handlers if have
                ChatWindow window = App.Instance().GetChatWindow(client.profile.profileName);
                if (window.chatTabs.Items.Count > 0)
                {
                    foreach (SJChatTab tab in window.chatTabs.Items)
                    {
                        tab.UpdateTabClient(client);
                        tab.ReinitEncryption();
                    }
                }
            }
            return client;
        }

        /// <summary>
        /// Applies the saved profile presence to every account.
        /// </summary>
        private void ChangeAllCurrentPresence()
        {
            // Going offline needs no connectivity.
            if (App.IsInternetConnected == false && App.configuration.UserProfile.lastState != MyState.S_OFFLINE)
            {
                App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
                return;
            }

            // In the reminder state with no days left no presence is sent; registration is checked
            // and the roster shows offline.
            if (App.isReminder == false || (App.isReminder == true && App.days > 0))
            {

                if (mainRoster.Items.Count > 0)
                {
                    for (int i = 0; i < mainRoster.Items.Count; i++)
                    {
                        ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                        if (client != null)
                        {
                            // check if first time online reload roster
                            if (client.IsOnline == false)
                                client.LoadRoster(client.profile.profileName);

                            // Every account gets the same profile state, so
                            // ChangeCurrentPresence's profile update leaves it unchanged: an
                            // offline profile is rewritten with that same offline value.
                            client.LastState = App.configuration.UserProfile.lastState;

                            // if in connecting or reconnecting mode , that mean, client trying to recconect , and it should be renewed
                            client = TryRenewIcqClient(client, i);
                            // TryRenewIcqClient may return a new object, and the presence must go
                            // to that one.
                            ChangeCurrentPresence(client);
                        }
                    }

                    // With zero accounts the loop is skipped and the saved presence is forced
                    // offline instead.
                    App.SaveConfig();
                }
                else
                    App.configuration.UserProfile.lastState = MyState.S_OFFLINE;
            }
            else
            {
                App.CheckRegistration();
                SetAllDisconnectedRosterState();
            }
        }

        private void Online_Click(object sender, RoutedEventArgs e)
        {
            GoOnline();
        }

        /// <summary>
        /// stateChanged records whether the profile was offline before. Coming from offline,
        /// sessions still have to open, so the header shows "connecting", or "offline" when there
        /// are no accounts (ChangeAllCurrentPresence then resets the state). Otherwise the online
        /// animation plays at once.
        /// </summary>
        private void GoOnline()
        {
            if (App.IsInternetConnected == true)
            {
                bool stateChanged = false;

                if (App.configuration.UserProfile.lastState == MyState.S_OFFLINE)
                    stateChanged = true;

                App.configuration.UserProfile.lastState = MyState.S_ONLINE;

                ChangeAllCurrentPresence();

                if (stateChanged == false)
                {
                    InitRosterState();
                }
                else
                {
                    if (mainRoster.Items.Count > 0)
                        SetConnectingRosterState();
                    else
                        SetAllDisconnectedRosterState();
                }
            }
            else
            {
                App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
            }
        }

        /// <summary>
        /// This handler and the Away, DnD and Offline ones set the profile presence, apply it to
        /// every account and replay the header animation; each shows an alert instead when there is
        /// no connectivity.
        /// </summary>
        private void N_A_Click(object sender, RoutedEventArgs e)
        {
            if (App.IsInternetConnected == true)
            {
                App.configuration.UserProfile.lastState = MyState.S_NA;
                ChangeAllCurrentPresence();
                InitRosterState();
            }
            else
            {
                App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
            }
        }

        private void Away_Click(object sender, RoutedEventArgs e)
        {
            if (App.IsInternetConnected == true)
            {
                App.configuration.UserProfile.lastState = MyState.S_AWAY;
                ChangeAllCurrentPresence();
                InitRosterState();
            }
            else
            {
                App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
            }
        }

        private void DnD_Click(object sender, RoutedEventArgs e)
        {
            if (App.IsInternetConnected == true)
            {
                App.configuration.UserProfile.lastState = MyState.S_DND;
                ChangeAllCurrentPresence();
                InitRosterState();
            }
            else
            {
                App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
            }
        }

        /// <summary>
        /// Unlike ChangeAllCurrentPresence, this handler also asks for connectivity before going
        /// offline.
        /// </summary>
        private void Offline_Click(object sender, RoutedEventArgs e)
        {
            if (App.IsInternetConnected == true)
            {
                App.configuration.UserProfile.lastState = MyState.S_OFFLINE;
                ChangeAllCurrentPresence();
                InitRosterState();
            }
            else
            {
                App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
            }
        }
        /// <summary>
        /// A pending message wins: the first such contact's chat opens. Otherwise the window
        /// toggles: hidden becomes shown and restored, visible but minimized is restored, and
        /// visible and normal is hidden.
        /// </summary>
        private void trayIcon_TrayMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            RosterContact contact = TrayHasMessage();
            if (contact != null)
            {
                ActivateChat(contact);
            }
            else
            {
                if (this.IsVisible == false)
                {
                    this.Show();
                    this.Activate();

                    if (this.WindowState == WindowState.Minimized)
                    {
                        this.WindowState = WindowState.Normal;
                    }
                }
                else
                {
                    if (this.WindowState == WindowState.Minimized)
                    {
                        this.WindowState = WindowState.Normal;
                    }
                    else
                    {
                        this.Hide();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the selection of whichever tree is visible; in search mode that selection is a copy
        /// made by RenewSearchResults.
        /// </summary>
        private void OpenSelectedContactChat()
        {
            TreeView activeTree = GetActiveRoster();
            RosterContact contact = activeTree.SelectedItem as RosterContact;
            if (contact != null)
                ActivateChat(contact);
        }

        /// <summary>
        /// A contact in rename mode does not open a chat, so a double-click can be used in its edit
        /// box. Any other selection goes to OpenSelectedContactChat, which acts only when the
        /// active tree has a contact selected.
        /// </summary>
        private void mainRoster_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RosterContact contact = mainRoster.SelectedItem as RosterContact;
            if (contact != null)
            {
                if (contact.Editable == false)
                    OpenSelectedContactChat();
            }
            else
                OpenSelectedContactChat();
        }

        /// <summary>
        /// Gets the chat window that holds this contact, brings it to the front and focuses the
        /// contact's tab.
        /// </summary>
        public void ActivateChat(RosterContact contact)
        {
            ChatWindow window = App.Instance().GetChatWindow(contact);
            window.Show();
            window.Activate();

            window.FocusContact(contact);
        }

        /// <summary>
        /// mainRoster is collapsed by ShowSearchBox, so the search results tree is active while
        /// searching.
        /// </summary>
        private TreeView GetActiveRoster()
        {
            if (mainRoster.Visibility == Visibility.Visible)
                return mainRoster;
            else
                return searchRoster;
        }

        /// <summary>
        /// Returns null when the selection is a group, an account or nothing, since those are not
        /// RosterContact.
        /// </summary>
        private RosterContact GetSelectedActiveContact()
        {
            TreeView activeTree = GetActiveRoster();
            TreeViewItem treeObj = activeTree.SelectedItem as TreeViewItem;
            return (treeObj as RosterContact);
        }

        /// <summary>
        /// Depth-first search by Name in item order that returns the first match. Children that are
        /// not MenuItem, such as separators, are skipped, and null means no match at any depth.
        /// </summary>
        private MenuItem FindSubMenuItemByName(MenuItem parent, string name)
        {
            for (int p = 0; p < parent.Items.Count; p++)
            {
                MenuItem item = parent.Items[p] as MenuItem;
                if (item != null)
                {
                    if (item.Name == name)
                        return item;
                    else if (item.Items.Count > 0)
                    {
                        item = FindSubMenuItemByName(item, name);
                        if (item != null)
                            return item;
                    }
                }

            }
            return null;
        }
        /// <summary>
        /// Same search starting from the context menu's top-level items, using
        /// FindSubMenuItemByName for nested levels.
        /// </summary>
        private MenuItem FindMenuItemByName(ContextMenu parent, string name)
        {
            for (int p = 0; p < parent.Items.Count; p++)
            {
                MenuItem item = parent.Items[p] as MenuItem;
                if (item != null)
                {
                    if (item.Name == name)
                        return item;
                    else if (item.Items.Count > 0)
                    {
                        item = FindSubMenuItemByName(item, name);
                        if (item != null)
                            return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the group submenu: "add new group" first, "no group" only when the contact has
        /// a group, then one separator before the first other group, then every other non-empty
        /// group. Example: groups "", "Work" and "Family" with the contact in "Work" give add-new,
        /// no-group, separator, Family.
        /// </summary>
        private void CreateGroupContextSubmenu(RosterContact contact, MenuItem groupsMenu)
        {
            groupsMenu.Items.Clear();
            List<string> allGroups = contact.client.GetAllGroups();

            GroupMenuItem gItem;

            // Add New Group menu handler
            gItem = new GroupMenuItem(DORDETEC.Resources.CommonAddNewGroup);
            // This item's groupName holds the caption text, but its handler reads the group name
            // from a dialog instead.
            gItem.Click += new RoutedEventHandler(AddNewGroupMenu_Click);

            groupsMenu.Items.Add(gItem);

            // Add "No Group" menu if contact have a group
            if (string.IsNullOrEmpty(contact.data.groupName) == false)
            {
                gItem = new GroupMenuItem("");
                gItem.Click += new RoutedEventHandler(MoveToGroupMenu_Click);

                groupsMenu.Items.Add(gItem);
            }

            bool separator = false;
            // Add all another groups
            for (int i = 0; i < allGroups.Count; i++)
            {
                string currentGroup = allGroups[i];
                // Exclude current & empty
                if (contact.data.groupName != currentGroup && currentGroup != "")
                {
                    gItem = new GroupMenuItem(currentGroup);
                    gItem.Click += new RoutedEventHandler(MoveToGroupMenu_Click);

                    if (separator == false)
                    {
                        groupsMenu.Items.Add(new Separator());
                        separator = true;
                    }

                    groupsMenu.Items.Add(gItem);
                }
            }


        }

        /// <summary>
        /// Acts on the contact selected in the active tree, not on the contact the menu was built
        /// for, and only while its account is online. The id goes through an agsXMPP Jid and back
        /// to a string.
        /// </summary>
        private void MoveToGroupMenu_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null && contact.IsClientOnline == true)
            {
                GroupMenuItem item = sender as GroupMenuItem;
                //set new group
                contact.client.UpdateContact((string)new agsXMPP.Jid(contact.data.imId), contact.data.name, item.groupName);
            }
        }

        /// <summary>
        /// Not offered for ICQ contacts. The dialog text becomes the group name as typed, and
        /// moving the contact into it creates the group.
        /// </summary>
        private void AddNewGroupMenu_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null && contact.IsClientOnline == true && contact.isIcq == false)
            {
                NewRenameWindow wnd = new NewRenameWindow(DORDETEC.Resources.CommonTitleNewGroup, DORDETEC.Resources.CommonInputNewGroupName, "");
                if (wnd.ShowDialog() == true)
                {
                    contact.client.UpdateContact((string)new agsXMPP.Jid(contact.data.imId), contact.data.name, wnd.WindowInput.Text);
                }
            }
        }

        /// <summary>
        /// Edits the ContactContextMenu resource object in place: the first item, which must be a
        /// MenuItem, gets the contact's name, and the group submenu is rebuilt when it exists. The
        /// menu therefore always reflects the contact passed last.
        /// </summary>
        public ContextMenu GetContactContextMenu(RosterContact contact)
        {
            ContextMenu cMenu = Resources["ContactContextMenu"] as ContextMenu;

            MenuItem header = cMenu.Items[0] as MenuItem;
            header.Header = contact.ShowName;

            MenuItem groupsMenu = FindMenuItemByName(cMenu, "GroupSubmenu");
            if (groupsMenu != null)
            {
                CreateGroupContextSubmenu(contact, groupsMenu);
            }

            return cMenu;
        }

        /// <summary>
        /// Sets the active tree's context menu by the kind of selected item: contact, group or
        /// account, and none for anything else. Each menu's first item becomes a header naming the
        /// selection.
        /// </summary>
        private void mainRoster_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            TreeView activeTree = GetActiveRoster();
            TreeViewItem treeObj = activeTree.SelectedItem as TreeViewItem;
            if (treeObj is RosterContact)
            {
                activeTree.ContextMenu = GetContactContextMenu(treeObj as RosterContact);
            }
            else if (treeObj is RosterGroup)
            {
                RosterGroup group = treeObj as RosterGroup;
                activeTree.ContextMenu = Resources["GroupContextMenu"] as ContextMenu;
                MenuItem header = activeTree.ContextMenu.Items[0] as MenuItem;
                if (group.ShowName.Length > 0)
                    header.Header = group.ShowName;
                else
                    header.Header = DORDETEC.Resources.NoGroupName;
            }
            else if (treeObj is ISJIMClient)
            {
                ISJIMClient client = treeObj as ISJIMClient;
                activeTree.ContextMenu = Resources["AccountContextMenu"] as ContextMenu;
                MenuItem header = activeTree.ContextMenu.Items[0] as MenuItem;
                header.Header = GetShortName(client.profile.profileName);
            }
            else
                activeTree.ContextMenu = null;
        }

        /// <summary>
        /// Example: a 40-character name becomes its first 31 characters plus "...", 34 characters
        /// in all; names of 32 characters or fewer are returned as they are.
        /// </summary>
        private string GetShortName(string name)
        {
            if (name.Length > 32)
                return name.Substring(0, 31) + "...";
            else
                return name;
        }

        /// <summary>
        /// Right-clicking does not select a tree item by itself. This climbs from the hit element
        /// to its TreeViewItem and focuses it, which selects it, so SelectedItemChanged installs
        /// the right context menu for the item under the pointer.
        /// </summary>
        private void mainRoster_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var tree = (sender as TreeView);
            IInputElement element = tree.InputHitTest(e.GetPosition(tree));

            // Implements Ancestor-matching :)
            while (!(element is TreeView) && element != null)
            {
                // The climb stops at a TreeViewItem, or at an element that is not a
                // FrameworkElement, because the Parent and TemplatedParent used below exist only
                // there.
                if (element is TreeViewItem || !(element is FrameworkElement))
                    break;

                FrameworkElement fe = (FrameworkElement)element;

                // Parent covers logical children; TemplatedParent covers parts created by a
                // control template, which have no logical parent.
                element = (IInputElement)(fe.Parent ?? fe.TemplatedParent);
            }

            // Repeatly calback when right mouse button down
            if (element is TreeViewItem)
            {
                element.Focus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens the chat for the selected contact in either tree.
        /// </summary>
        private void Send_Message_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
                ActivateChat(contact);
        }

        /// <summary>
        /// Copies the contact's im id through App.SafeCopyText.
        /// </summary>
        private void MenuItem_Copy_JID(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
                App.SafeCopyText(contact.data.imId);
        }

        /// <summary>
        /// Subscribes to the contact and also approves its subscription, asking for presence in
        /// both directions; this needs the account online.
        /// </summary>
        private void MenuItem_Request_Authorization(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null && contact.IsClientOnline == true)
            {
                contact.client.Subscribe(contact.data.imId);
                contact.client.ApproveSubscriptionRequest(contact.data.imId);
            }

        }

        /// <summary>
        /// Only approves the contact's pending request; nothing is sent while the account is
        /// offline.
        /// </summary>
        private void MenuItem_Authorize(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null && contact.IsClientOnline == true)
            {
                contact.client.ApproveSubscriptionRequest(contact.data.imId);
            }
        }

        /// <summary>
        /// After confirmation: close the contact's chat tab, unsubscribe, remove it from the server
        /// roster and rebuild the search results. History is deleted only if the box was checked,
        /// keyed by name for ICQ contacts and by im id for the rest.
        /// </summary>
        private void MenuItem_Delete(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null && contact.IsClientOnline == true)
            {
                ConfirmDeleteWindow wnd = new ConfirmDeleteWindow(contact.data.imId);
                if (wnd.ShowDialog() == true)
                {
                    App.Instance().GetChatWindow(contact).CloseContactTab(contact);
                    contact.client.Unsubscribe(contact.data.imId);
                    contact.client.RemoveRosterItem(contact.data.imId);
                    RenewSearchResults();

                    if (wnd.DeleteHistory.IsChecked == true)
                    {
                        App.Instance().historyWindow.DeleteHistoryByJid(contact.client.profile.profileName, contact.isIcq ? contact.data.name : contact.data.imId);
                    }
                }
            }
        }

        /// <summary>
        /// Reuses a visible settings window, otherwise makes a new one. Its data is refreshed on
        /// every call, and the window is restored if minimized, then activated and focused.
        /// </summary>
        public void OpenSettingsWindow()
        {
            if (settingsWindow == null)
                settingsWindow = new SettingsWindow();
            else if (settingsWindow.IsVisible == false)
                settingsWindow = new SettingsWindow();

            settingsWindow.RefreshData();
            settingsWindow.Show();

            if (settingsWindow.WindowState == WindowState.Minimized)
            {
                settingsWindow.WindowState = WindowState.Normal;
            }

            settingsWindow.Activate();
            settingsWindow.Focus();
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            OpenSettingsWindow();
        }

        /// <summary>
        /// Looks next to the executable for help\help-&lt;culture in lower case&gt;.chm, then
        /// help\help-en.chm, then gives the forum web address. Example: "DE" tries help-de.chm
        /// first.
        /// </summary>
        private String GetCultureHelpFileName(String culture)
        {
            string appExeDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";
            string helpCultureLang = appExeDir + String.Format("help\\help-{0}.chm", culture.ToLower());
            if (File.Exists(helpCultureLang) == true)
            {
                return helpCultureLang;
            }
            else
            {
                helpCultureLang = appExeDir + "help\\help-en.chm";
                if (File.Exists(helpCultureLang) == true)
                {
                    return helpCultureLang;
                }
                else
                {
                    return @"http://messenger.example/forum/index.php";
                }
            }


        }

        private void FaqButton_Click(object sender, RoutedEventArgs e)
        {
            string helpCultureLang = GetCultureHelpFileName(App.configuration.UserProfile.appLanguage);

            try
            {
                // Process.Start passes the value to the shell, so both a .chm file path and a web
                // address are opened by their default handler.
                Process.Start(helpCultureLang);
            }
            catch (Exception ex)
            {
                App.HandleError(DORDETEC.Resources.CommonUnexpectedError + " " + ex.Message + " URL='" + helpCultureLang + "'", ex);
            }
        }

        /// <summary>
        /// Imports a key for the contact through a dialog. On OK the key and fingerprint are
        /// stored, the pending exchange flag is cleared, the contact is saved and redrawn, and an
        /// open tab is reset to start encrypted with firstMessage set.
        /// </summary>
        private void AssignPGPPublicKey(RosterContact contact)
        {
            ImportClientPGPKey kw = new ImportClientPGPKey(contact.ShowName);
            if (kw.ShowDialog() == true)
            {
                // update contact data
                contact.data.hasPGP = true;
                contact.data.pKeyData = kw.PGPPublicKey;
                contact.data.pKeyFingerprint = kw.PGPFingerprint;
                contact.data.awaitingPgpExchange = false;
                contact.client.SaveRosterContact(contact);
                contact.InitVisualState();

                // update chat tabs data
                ChatWindow window = App.Instance().GetChatWindow(contact);
                SJChatTab tab = window.FindContactTab(contact);
                if (tab != null)
                {
                    tab.firstMessage = true;
                    tab.tabContent.EncryptionState = true;
                    tab.InitVisualState();
                }
            }
        }

        /// <summary>
        /// Replacing a key that is already assigned needs confirmation; assigning a first key does
        /// not.
        /// </summary>
        public void TryToAssignPGPPublicKey(RosterContact contact)
        {
            if (contact.data.hasPGP == true)
            {
                if (MBox.Confirm(DORDETEC.Resources.CommonConfirm, string.Format(DORDETEC.Resources.ConfirmManualPGPPublicKeyChange, contact.ShowName), DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo) == false)
                    return;
            }

            AssignPGPPublicKey(contact);
        }


        /// <summary>
        /// Applies key text received for imId to the first account, in roster order, whose roster
        /// contains that id, and then returns. Text that is not a public key leaves the contact
        /// unchanged, and an id found in no account changes nothing.
        /// </summary>
        public void TryToAssignPGPPublicKey(string imId, string publicKeyString)
        {
            for (int i = 0; i < mainRoster.Items.Count; i++)
            {
                ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                if (client != null)
                {
                    RosterContact contact = client.FindContact(imId);
                    if (contact != null)
                    {
                        Org.BouncyCastle.Bcpg.OpenPgp.PgpPublicKey pkey;
                        if (PGP.PGPTools.IsPublicKey(publicKeyString, out pkey) == true)
                        {
                            // update contact data
                            contact.data.hasPGP = true;
                            contact.data.pKeyData = PGP.PGPTools.PublicKeyToString(pkey);
                            // The fingerprint is stored as hex text made from the key's
                            // fingerprint bytes.
                            contact.data.pKeyFingerprint = PGP.PGPTools.BytesToHex(pkey.GetFingerprint());
                            contact.data.awaitingPgpExchange = false;
                            client.SaveRosterContact(contact);
                            contact.InitVisualState();
                        }
                        return;
                    }
                }
            }
        }

        private void MenuAssignPGPPublicKey_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
                TryToAssignPGPPublicKey(contact);
        }
        /// <summary>
        /// Instance and static helpers that show a fixed error message.
        /// </summary>
        public void ShowPublicKeyExtractError()
        {
            MBox.Error(DORDETEC.Resources.ErrorPGPCantExtractPublicKey);
        }

        public static void ShowLicenseCorruptedError()
        {
            MBox.Error(DORDETEC.Resources.ErrorPGPLicenseCorrupted);
        }

        public static void ShowLicenseInitError()
        {
            MBox.Error(DORDETEC.Resources.ErrorPGPLicenseInit);
        }

        public static void ShowErrorSent()
        {
            MBox.Error(DORDETEC.Resources.ErrorExceptionSent);
        }

        public static void ShowLicensePostError()
        {
            MBox.Error(DORDETEC.Resources.ErrorPGPLicensePost);
        }

        /// <summary>
        /// Two remote error codes map to messages; any other code is ignored without a message.
        /// </summary>
        public void HandleRemoteError(string errCode)
        {
            switch (errCode)
            {
                case "request.licenseerror": MBox.Error(DORDETEC.Resources.ErrorRequestLicenseOp); break;
                case "request.invalidcrc": MBox.Error(DORDETEC.Resources.ErrorRequestCrc); break;
            }
        }

        /// <summary>
        /// Removing a key needs confirmation and clears the key data, saves and redraws.
        /// FocusContact is used here, so the contact's tab is also brought forward, and it is set
        /// to send unencrypted. With no key assigned a notice is shown instead.
        /// </summary>
        public void TryToRemovePGPPublicKey(RosterContact contact)
        {
            if (contact.data.hasPGP == true)
            {
                if (MBox.Confirm(DORDETEC.Resources.CommonConfirm, string.Format(DORDETEC.Resources.ConfirmPGPPublicKeyRemove, contact.ShowName), DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo) == true)
                {
                    // update contact data
                    contact.data.hasPGP = false;
                    contact.data.pKeyData = String.Empty;
                    contact.data.pKeyFingerprint = String.Empty;
                    contact.data.awaitingPgpExchange = false;
                    contact.client.SaveRosterContact(contact);
                    contact.InitVisualState();

                    // update chat tabs data
                    ChatWindow window = App.Instance().GetChatWindow(contact);
                    SJChatTab tab = window.FocusContact(contact);
                    if (tab != null)
                    {
                        tab.firstMessage = true;
                        tab.tabContent.EncryptionState = false;
                        tab.InitVisualState();
                    }
                }
            }
            else
            {
                MBox.Show(DORDETEC.Resources.CommonMessage, string.Format(DORDETEC.Resources.PGPPublicKeyNotYetAssigned, contact.ShowName));
            }
        }

        private void MenuRemovePGPPublicKey_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
                TryToRemovePGPPublicKey(contact);
        }

        /// <summary>
        /// Does not send anything: the user's own public key, read from the configured key file
        /// with line feeds removed, is put in the contact's message box after the exchange text,
        /// ready to be sent by hand.
        /// </summary>
        public void TryToSendPGPPublicKey(RosterContact contact)
        {
            ChatWindow window = App.Instance().GetChatWindow(contact);
            SJChatTab tab = window.FocusContact(contact);

            string publicKeyData;
            if (PGP.PGPTools.IsPublicKeyFile(SJConfig.GetPublicKeyFileName(), out publicKeyData) == true)
            {
                tab.tabContent.MessageText.Text = DORDETEC.Resources.PGPPublicKeyExchangeText + "\n\n" + PGP.PGPTools.RemoveLineFeeds(publicKeyData);
            }
            else
            {
                MBox.Error(DORDETEC.Resources.ErrorPGPCantExtractPublicKey);
            }
        }
        private void MenuSendPGPPublicKey_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
                TryToSendPGPPublicKey(contact);
        }

        /// <summary>
        /// Copies the key stored for the contact; shows an error when none has been assigned.
        /// </summary>
        private void MenuCopyPGPPublicKey_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
            {
                if (contact.data.hasPGP == true)
                    App.SafeCopyText(contact.data.pKeyData);
                else
                    MBox.Error(string.Format(DORDETEC.Resources.PGPPublicKeyNotYetAssigned, contact.ShowName));
            }
        }

        /// <summary>
        /// Saved immediately through configuration.Save, which also runs when InitTray sets
        /// IsChecked from the profile.
        /// </summary>
        private void SoundButton_Checked(object sender, RoutedEventArgs e)
        {
            App.configuration.UserProfile.soundsEnabled = true;
            App.configuration.Save();
        }

        private void SoundButton_Unchecked(object sender, RoutedEventArgs e)
        {
            App.configuration.UserProfile.soundsEnabled = false;
            App.configuration.Save();
        }

        /// <summary>
        /// The single console instance is shown if hidden, restored if minimized, then activated.
        /// </summary>
        public void OpenXMLConsole()
        {
            if (xmlConsole.IsVisible == false)
            {
                xmlConsole.Show();
            }

            // Restore activity
            if (xmlConsole.WindowState == WindowState.Minimized)
            {
                xmlConsole.WindowState = WindowState.Normal;
            }

            xmlConsole.Activate();
            xmlConsole.Focus();
        }

        private void XMLButton_Click(object sender, RoutedEventArgs e)
        {
            OpenXMLConsole();
        }

        /// <summary>
        /// Collapsing mainRoster is what makes GetActiveRoster return searchRoster.
        /// </summary>
        private void ShowSearchBox()
        {
            SearchBox.Visibility = Visibility.Visible;
            mainRoster.Visibility = Visibility.Collapsed;
            RosterSearchText.Focus();
        }

        private void HideSearchBox()
        {
            // Clearing the text raises TextChanged, and RenewSearchResults with "" fills
            // searchRoster with a copy of every contact, because IndexOf("") is 0.
            RosterSearchText.Text = "";
            SearchBox.Visibility = Visibility.Collapsed;
            mainRoster.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Escape cancels a rename, hides the window, or closes the search. Return commits a rename
        /// or opens the selected chat. F2 starts a rename. A letter or digit typed while no rename
        /// is active opens the search box.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();

            switch (e.Key)
            {
                case System.Windows.Input.Key.Escape:
                    if (mainRoster.Visibility == Visibility.Visible)
                    {
                        if (contact != null)
                        {
                            if (contact.Editable == true)
                            {
                                contact.Editable = false;
                                mainRoster.Focus();
                            }
                            else
                                this.Hide();
                        }
                        else
                            this.Hide();
                    }
                    else
                        HideSearchBox();
                    break;
                case System.Windows.Input.Key.Return:
                    {
                        if (contact != null)
                        {
                            if (contact.Editable == true)
                            {
                                // Commit order: take the edited text, leave edit mode, save. In
                                // search mode the selection is a copy, so the new text is also
                                // copied to the main roster's contact.
                                contact.RenameAsCurrent();
                                contact.Editable = false;
                                contact.client.SaveRosterContact(contact);
                                if (mainRoster.Visibility != Visibility.Visible)
                                    contact.client.FindContact(contact.data.imId).ShowText = contact.ShowText;
                            }
                            else
                                OpenSelectedContactChat();
                        }
                        else
                            OpenSelectedContactChat();
                    }
                    break;
                case System.Windows.Input.Key.F2:
                    {
                        if (contact != null)
                        {
                            if (contact.Editable == false)
                            {
                                contact.Focus();
                                contact.Editable = true;
                            }
                        }
                    }
                    break;
            }
            // Letters A–Z, top-row digits and numpad digits start a search. The check is skipped
            // during a rename, so typing in the edit box does not open the search.
            if (contact == null || (contact != null && contact.Editable == false))
            {
                if ((e.Key >= System.Windows.Input.Key.A && e.Key <= System.Windows.Input.Key.Z) ||
                        (e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9) ||
                        (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9)
                        )
                    ShowSearchBox();
            }
        }

        private void StopSearch_Click(object sender, RoutedEventArgs e)
        {
            HideSearchBox();
        }

        /// <summary>
        /// Rebuilds the results from scratch: a contact matches when its display name or im id
        /// contains the text, ignoring case under the current culture. A copy is added because a
        /// RosterContact already sits in mainRoster and a WPF element can have only one parent.
        /// </summary>
        private void RenewSearchResults()
        {
            String text = RosterSearchText.Text;
            searchRoster.Items.Clear();
            for (int i = 0; i < mainRoster.Items.Count; i++)
            {
                ISJIMClient client = mainRoster.Items[i] as ISJIMClient;
                List<RosterContact> list = client.GetAllContacts();
                for (int c = 0; c < list.Count; c++)
                {
                    RosterContact contact = list[c];
                    if (contact.ShowName.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                        contact.data.imId.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        searchRoster.Items.Add(contact.Copy());
                    }
                }
            }
        }

        private void RosterSearchText_TextChanged(object sender, TextChangedEventArgs e)
        {
            RenewSearchResults();
        }

        /// <summary>
        /// The double-clicked item is a search copy, so the chat opens for the matching contact in
        /// its account's roster; nothing opens if that contact is gone.
        /// </summary>
        private void searchRoster_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            TreeView tree = sender as TreeView;
            RosterContact contact = tree.SelectedItem as RosterContact;
            if (contact != null)
            {
                if (contact.Editable == false)
                {
                    RosterContact original = contact.client.FindContact(contact.data.imId);
                    if (original != null)
                        ActivateChat(original);
                }
            }
        }
        private void HistoryMenu_Click(object sender, RoutedEventArgs e)
        {
            // Reads mainRoster's selection, not the active tree, so this does nothing while search
            // results are shown.
            RosterContact contact = mainRoster.SelectedItem as RosterContact;
            if (contact != null)
            {
                App.Instance().OpenHistoryWindow();
                // History keys ICQ contacts by data.name and all others by data.imId.
                App.Instance().historyWindow.SelectContact(contact.client.profile.profileName, contact.isIcq ? contact.data.name : contact.data.imId);
            }
        }

        /// <summary>
        /// Opens the comments window on the selected contact's data object and account; edits there
        /// act on the same data object.
        /// </summary>
        private void MenuContactCommentsItem_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = mainRoster.SelectedItem as RosterContact;
            if (contact != null)
            {
                ContactComments wnd = new ContactComments();
                wnd.contactData = contact.data;
                wnd.client = contact.client;
                wnd.Show();
            }
        }

        /// <summary>
        /// The bulk window gets every contact of the group. The client is cast with as, so it is
        /// null for an account that is not an SJXmppClient.
        /// </summary>
        private void SendMsgToGroup_Click(object sender, RoutedEventArgs e)
        {
            RosterGroup group = mainRoster.SelectedItem as RosterGroup;
            if (group != null)
            {
                BulkMessage wnd = new BulkMessage(group.GetAllContacts());
                wnd.client = group.client as SJXmppClient;
                wnd.Show();
            }
        }

        /// <summary>
        /// Same as the group case but with every contact of the selected account.
        /// </summary>
        private void SendMsgToAccount_Click(object sender, RoutedEventArgs e)
        {
            ISJIMClient client = mainRoster.SelectedItem as ISJIMClient;
            if (client != null)
            {
                BulkMessage wnd = new BulkMessage(client.GetAllContacts());
                wnd.client = client as SJXmppClient;
                wnd.Show();
            }
        }

        /// <summary>
        /// Puts the selected contact's name into edit mode; Return or Escape in Window_KeyDown ends
        /// it.
        /// </summary>
        private void RenameMenu_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
            {
                if (contact.Editable == false)
                    contact.Editable = true;
            }
        }

        /// <summary>
        /// After confirmation: mark ignored, redraw, save. In search mode the main roster's contact
        /// is redrawn too, the account roster is refreshed so the contact leaves its group, and a
        /// visible settings window reloads its data.
        /// </summary>
        public void TryToAddToIgnoreList(RosterContact contact)
        {
            if (MBox.Confirm(DORDETEC.Resources.CommonConfirm, string.Format(DORDETEC.Resources.CommonConfirmIgnoreUser, contact.data.imId), "", "") == true)
            {
                contact.data.ignore = true;
                contact.InitVisualState();
                contact.client.SaveRosterContact(contact);

                if (mainRoster.Visibility != Visibility.Visible)
                    contact.client.FindContact(contact.data.imId).InitVisualState();

                // Refresh for group remove
                contact.client.RefreshRoster();

                // Update details page
                if (settingsWindow != null)
                    if (settingsWindow.Visibility == Visibility.Visible)
                        settingsWindow.RefreshData();
            }
        }

        private void AddToIgnoreMenu_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
            {
                TryToAddToIgnoreList(contact);
            }
        }

        /// <summary>
        /// Needs the account online. ICQ contacts ask for UIN info; XMPP contacts send a vCard get
        /// request with a wait window, and VcardShowResult closes it when the reply arrives.
        /// </summary>
        private void ContactInfoMenu_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null)
            {
                if (contact.IsClientOnline == true)
                {
                    if (contact.isIcq == true)
                    {
                        contact.client.GetUinInfo(contact.data.imId);
                    }
                    else
                    {
                        agsXMPP.protocol.iq.vcard.VcardIq viq = new agsXMPP.protocol.iq.vcard.VcardIq(agsXMPP.protocol.client.IqType.get, new agsXMPP.Jid(contact.data.imId));
                        WaitWindow.Wait(DORDETEC.Resources.CommonFetchingvCardWait);
                        contact.client.session.IqGrabber.SendIq(viq, new agsXMPP.IqCB(VcardShowResult), null);
                    }
                }
            }
        }

        /// <summary>
        /// IQ callback, arriving off the window thread, so all work is queued on the roster window.
        /// The wait window always closes. A result with a vCard opens a read-only view, a result
        /// without one shows an error, and any other reply type only closes the wait.
        /// </summary>
        public static void VcardShowResult(object sender, agsXMPP.protocol.client.IQ iq, object data)
        {
            App.Instance().roster.Dispatch(() =>
            {
                WaitWindow.StopWait();

                if (iq.Type == agsXMPP.protocol.client.IqType.result)
                {
                    agsXMPP.protocol.iq.vcard.Vcard vcard = iq.Vcard;
                    if (vcard != null)
                    {
                        ContactInfoEdit wnd = new ContactInfoEdit(vcard);
                        wnd.Editable = false;
                        wnd.Show();
                    }
                    else
                        MBox.Error(DORDETEC.Resources.ErrorNovCardFoundFor + " '" + iq.From + "'");
                }
            });
        }
        /// <summary>
        /// For bulk Actions
        /// </summary>
        private void DisableAllOnlineControls()
        {
            App.Instance().DisableOnlineControls();
        }

        /// <summary>
        /// For bulk Actions
        /// </summary>
        private void EnableAllOnlineControls()
        {
            App.Instance().EnableOnlineControls();
        }

        /// <summary>
        /// Same choice of add-contact window as profileItem_Click, but for the account selected in
        /// the tree.
        /// </summary>
        private void MenuAddContact_Click(object sender, RoutedEventArgs e)
        {
            ISJIMClient client = mainRoster.SelectedItem as ISJIMClient;
            if (client != null)
            {
                switch (client.profile.proto)
                {
                    case Protocols.XMPP:
                        addContactWin = new AddContact(client);
                        addContactWin.Show();
                        break;
                    // For ICQ
                    case Protocols.OSCAR:
                        addIcqContactWin = new AddIcqContact(client);
                        addIcqContactWin.Show();
                        break;
                }
            }
        }

        /// <summary>
        /// Position of the selected account among mainRoster's top-level items. Example: with three
        /// accounts and the second selected this returns 1; with no selection, or a contact or
        /// group selected, it returns 3.
        /// </summary>
        private int GetSelectedProfileIndex()
        {
            int i = 0;
            foreach (var o in mainRoster.Items)
            {
                if (o == mainRoster.SelectedItem)
                    break;
                i++;
            }
            return i;
        }
        /// <summary>
        /// sets the right client state
        /// </summary>
        /// <param name="state"></param>
        private void SetClientState(MyState state)
        {
            // Changes one account's presence. Unlike the global menu, even going offline needs
            // connectivity here. The stored roster is reloaded if the account is not online, and
            // renewal is tried only for OSCAR accounts.
            if (App.IsInternetConnected == true)
            {
                ISJIMClient client = mainRoster.SelectedItem as ISJIMClient;
                // Taken before the null check; it is only used when the selection is an account,
                // and then it is that account's position.
                int index = GetSelectedProfileIndex();
                if (client != null)
                {
                    client.LastState = state;
                    if (client.IsOnline == false)
                        client.LoadRoster(client.profile.profileName);

                    if (client.profile.proto == Protocols.OSCAR)
                        client = TryRenewIcqClient(client, index);

                    ChangeCurrentPresence(client);
                    App.SaveConfig();
                }
            }
            else
            {
                App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
            }
        }

        /// <summary>
        /// These five handlers differ only in the state passed to SetClientState.
        /// </summary>
        private void AccOnline_Click(object sender, RoutedEventArgs e)
        {
            SetClientState(MyState.S_ONLINE);
        }

        private void AccN_A_Click(object sender, RoutedEventArgs e)
        {
            SetClientState(MyState.S_NA);
        }

        private void AccAway_Click(object sender, RoutedEventArgs e)
        {
            SetClientState(MyState.S_AWAY);
        }

        private void AccDnD_Click(object sender, RoutedEventArgs e)
        {
            SetClientState(MyState.S_DND);
        }

        private void AccOffline_Click(object sender, RoutedEventArgs e)
        {
            SetClientState(MyState.S_OFFLINE);
        }


        /// <summary>
        /// Passes the selected tree item, cast with as, to the shared settings dialog.
        /// </summary>
        private void MenuAccountSettings_Click(object sender, RoutedEventArgs e)
        {
            ISJIMClient client = mainRoster.SelectedItem as ISJIMClient;
            Accounts.ChangeProfileSettings(client);
        }

        /// <summary>
        /// Sending a file needs the account online; the two handlers differ only in the SendFile
        /// service used.
        /// </summary>
        private void MenuSendFileSJ_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null && contact.IsClientOnline == true)
            {
                SendFile send = new SendFile(SendFile.Service.SAFETY_JABBER, contact);
                send.Run();
            }
        }

        private void MenuSendFileSS_Click(object sender, RoutedEventArgs e)
        {
            RosterContact contact = GetSelectedActiveContact();
            if (contact != null && contact.IsClientOnline == true)
            {
                SendFile send = new SendFile(SendFile.Service.SEND_SPACE, contact);
                send.Run();
            }
        }


        /// <summary>
        /// Exports the selected account's contacts to a .sje file. The wait window opens first;
        /// ExportEnd closes it when the export reports back, and a synchronous exception closes it
        /// here and is reported.
        /// </summary>
        private void ContactExport_Click(object sender, RoutedEventArgs e)
        {
            ISJIMClient client = mainRoster.SelectedItem as ISJIMClient;
            if (client != null)
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.DefaultExt = ".sje";
                dlg.Filter = DORDETEC.Resources.CommonArmoredKeys + " (.sje)|*.sje";

                if (dlg.ShowDialog() == true)
                {
                    try
                    {
                        WaitWindow.Wait(DORDETEC.Resources.CommonExporting);
                        OfflineContactManager.ExportContacts(client as SJXmppClient, dlg.FileName, new OfflineContactManager.ExportEnd(ExportEnd));
                    }
                    catch (Exception ex)
                    {
                        WaitWindow.StopWait();
                        App.HandleError(string.Format(DORDETEC.Resources.ErrorExportingContacts, ex.Message), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the static result fields on the calling thread before dispatching, then closes the
        /// wait window and shows the count or the error text on the window thread.
        /// </summary>
        private void ExportEnd()
        {
            bool isOk = DORDETEC.Main.OfflineContactManager.isOk;
            string errorText = DORDETEC.Main.OfflineContactManager.errorText;
            int total = DORDETEC.Main.OfflineContactManager.total;
            Dispatch(() =>
            {
                WaitWindow.StopWait();
                if (isOk == true)
                {
                    MBox.Show(DORDETEC.Resources.CommonMessage, string.Format(DORDETEC.Resources.CommonExportOk, total));
                }
                else
                {
                    MBox.Show(DORDETEC.Resources.CommonError, string.Format(DORDETEC.Resources.ErrorExportingContacts, errorText));
                }
            });
        }

        private void ContactImport_Click(object sender, RoutedEventArgs e)
        {
            // Importing needs the selected item to be an SJXmppClient itself; any other selection
            // does nothing.
            SJXmppClient client = mainRoster.SelectedItem as SJXmppClient;
            if (client != null)
            {
                Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                dlg.DefaultExt = ".sje";
                dlg.Filter = DORDETEC.Resources.CommonArmoredKeys + " (.sje)|*.sje";

                if (dlg.ShowDialog() == true)
                {
                    try
                    {
                        WaitWindow.Wait(DORDETEC.Resources.CommonImporting);
                        OfflineContactManager.ImportContacts(client, dlg.FileName, new OfflineContactManager.ImportEnd(ImportEnd));
                    }
                    catch (Exception ex)
                    {
                        WaitWindow.StopWait();
                        App.HandleError(string.Format(DORDETEC.Resources.ErrorImportingContacts, ex.Message), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as ExportEnd, with the import messages.
        /// </summary>
        private void ImportEnd()
        {
            bool isOk = DORDETEC.Main.OfflineContactManager.isOk;
            string errorText = DORDETEC.Main.OfflineContactManager.errorText;
            int total = DORDETEC.Main.OfflineContactManager.total;
            Dispatch(() =>
            {
                WaitWindow.StopWait();
                if (isOk == true)
                {
                    MBox.Show(DORDETEC.Resources.CommonMessage, string.Format(DORDETEC.Resources.CommonImportOk, total));
                }
                else
                {
                    MBox.Show(DORDETEC.Resources.CommonError, string.Format(DORDETEC.Resources.ErrorImportingContacts, errorText));
                }
            });
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            AboutWindow wnd = new AboutWindow();
            wnd.ShowDialog();
        }

        private void Opinion_Click(object sender, RoutedEventArgs e)
        {
            LeaveComments wnd = new LeaveComments(false);
            wnd.ShowDialog();
        }
        #region Group

        /// <summary>
        /// Renaming moves every contact of the group to the new name with one UpdateContact each,
        /// and needs the account online. The first exception stops the loop, so contacts after it
        /// keep the old group.
        /// </summary>
        private void RenameGroup_Click(object sender, RoutedEventArgs e)
        {
            RosterGroup group = mainRoster.SelectedItem as RosterGroup;
            if (group != null)
            {
                NewRenameWindow wnd = new NewRenameWindow(DORDETEC.Resources.CommonRename, DORDETEC.Resources.CommonInputNewGroupName, group.realName);
                if (wnd.ShowDialog() == true)
                {
                    if (group.client.IsOnline == true)
                    {
                        WaitWindow.Wait(DORDETEC.Resources.CommonWaitPoints);
                        try
                        {
                            foreach (RosterContact contact in group.GetAllContacts())
                            {
                                contact.client.UpdateContact(contact.data.imId, contact.data.name, wnd.WindowInput.Text);
                            }
                            WaitWindow.StopWait();
                        }
                        catch (Exception ex)
                        {
                            WaitWindow.StopWait();
                            App.HandleError(DORDETEC.Resources.CommonError + ": " + ex.Message, ex);
                        }
                    }
                    else
                    {
                        MBox.Error(DORDETEC.Resources.ErrorProfileMustBeConnected);
                    }
                }
            }
        }

        private void MenuAddGroup_Click(object sender, RoutedEventArgs e)
        {
            CreateGroup();
        }

        /// <summary>
        /// Asks for a name and creates the group on the selected account, which must be online;
        /// failures close the wait window and are reported.
        /// </summary>
        private void CreateGroup()
        {
            ISJIMClient client = mainRoster.SelectedItem as ISJIMClient;
            if (client != null)
            {
                NewRenameWindow wnd = new NewRenameWindow(DORDETEC.Resources.CommonAddGroup, "", "");
                if (wnd.ShowDialog() == true)
                {
                    if (client.IsOnline == true)
                    {
                        WaitWindow.Wait(DORDETEC.Resources.CommonWaitPoints);
                        try
                        {
                            client.CreateGroup(wnd.WindowInput.Text);
                            WaitWindow.StopWait();
                        }
                        catch (Exception ex)
                        {
                            WaitWindow.StopWait();
                            App.HandleError(DORDETEC.Resources.CommonError + ": " + ex.Message, ex);
                        }
                    }
                    else
                    {
                        MBox.Error(DORDETEC.Resources.ErrorProfileMustBeConnected);
                    }
                }
            }
        }
        #endregion

        #endregion

        #region Main Handlers

        /// <summary>
        /// Resume restores the presence saved at suspend and restarts every background thread.
        /// Suspend saves the presence, stops the threads and takes every account offline.
        /// StatusChange and other modes do nothing.
        /// </summary>
        void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    LogWindow.Log(String.Format("PowerMode.Resume: Set client state from {0} to {1}", App.configuration.UserProfile.lastState, connectionEventLastState));

                    // Restores the presence captured on Suspend on every account, as the global
                    // status menu does.
                    App.configuration.UserProfile.lastState = connectionEventLastState;
                    ChangeAllCurrentPresence();

                    // Threads are restarted only after the presence has been applied; both Start
                    // methods stop any surviving threads first.
                    StartBackgroundThreads();
                    StartInternetCheckBackgroundThreads();

                    break;

                case PowerModes.Suspend:
                    LogWindow.Log(String.Format("PowerMode.Suspend: Set client state from {0} to {1}", App.configuration.UserProfile.lastState, MyState.S_OFFLINE));
                    // Stores the state from before suspend so that Resume can restore it; this
                    // must happen before the profile state is set to S_OFFLINE below.
                    connectionEventLastState = App.configuration.UserProfile.lastState;

                    // Stopped before going offline, so a reconnect pass cannot bring accounts back
                    // up during suspend.
                    StopBackgroundThreads();
                    StopInternetCheckBackgroundThreads();

                    App.configuration.UserProfile.lastState = MyState.S_OFFLINE;
                    ChangeAllCurrentPresence();


                    break;

                case PowerModes.StatusChange:
                default:
                    break;
            }
        }

        protected void CheckForInternetConnection()
        {
            // connected holds the current reading and lastState the previous one; the branches act only
            // when they differ.
            bool connected;
            // Both start from the same first reading, so the loop acts only after the first real
            // change of state, not on startup.
            bool lastState;

            Action doResume = null;
            Action doSuspend = null;

            connected = App.IsInternetConnected;
            lastState = connected;

            while (!stopInternetCheckBackground)
            {
                connected = App.IsInternetConnected;
                if (connected == true)
                {
                    if (lastState != connected)
                    {
                        // Only the transition from offline to online acts; staying online just
                        // sleeps 1 s per pass.
                        LogWindow.Log(String.Format("Internet.Available: Set client state from {0} to {1}", App.configuration.UserProfile.lastState, connectionEventLastState));

                        lastState = connected;
                        try
                        {
                            if (doResume == null)
                            {
                                doResume = () =>
                                {
                                    App.Instance().RunRoster();
                                    App.configuration.UserProfile.lastState = connectionEventLastState;
                                    ChangeAllCurrentPresence();
                                };
                            }

                            // BeginInvoke queues doResume on the UI thread and returns at once, so
                            // StartBackgroundThreads below may run before RunRoster and
                            // ChangeAllCurrentPresence have finished.
                            Dispatch(doResume, true);

                            StartBackgroundThreads();
                        }
                        catch (Exception ex)
                        {
                            LogWindow.Log(String.Format("Internet.A: Exception {0} : {1}", ex.Message, ex.StackTrace));
                        }
                    }
                    Thread.Sleep(1000);
                }
                else
                {
                    if (lastState != connected)
                    {
                        App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
                        LogWindow.Log(String.Format("Internet.NA: Set client state from {0} to {1}", App.configuration.UserProfile.lastState, MyState.S_OFFLINE));

                        // Threads stop and the presence is saved here, on this thread, before
                        // doSuspend sets the profile offline on the window thread, so the saved
                        // value is the one from before the loss.
                        StopBackgroundThreads();
                        connectionEventLastState = App.configuration.UserProfile.lastState;
                        try
                        {
                            if (doSuspend == null)
                            {
                                doSuspend = () =>
                                {
                                    App.Instance().ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
                                    App.configuration.UserProfile.lastState = MyState.S_OFFLINE;
                                    ChangeAllCurrentPresence();
                                };
                            }

                            Dispatch(doSuspend, true);
                        }
                        catch (Exception ex)
                        {
                            LogWindow.Log(String.Format("Internet.NA: Exception {0} : {1}", ex.Message, ex.StackTrace));
                        }

                        // Updated after the try, so a failure while dispatching still records the
                        // change and does not repeat the alert every second.
                        lastState = connected;
                    }
                    Thread.Sleep(1000);
                }
            }
        }


        #endregion
    }
}
