/*
 * Runs the application's startup and holds its shared state. OnStartup installs exception
 * handlers, sets the UI culture from the saved configuration and takes a per-user named mutex so
 * that one instance runs per user. It then loads plugins and opens either first-time setup or
 * RunRoster. When a connection exists, RunRoster asks for the PGP key password until it checks
 * out, checks registration and history encryption, and only then shows the main window and runs
 * the plugin startup handlers. Static fields (configuration, managers, runtime PGP password) are
 * shared across the program, chat windows are cached per profile name, and errors go through
 * HandleError.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.SharpZipLib.Zip;
using System.Text;

using BRAVOVEL.Base;

using DORDETEC.Main;
using DORDETEC.Main.Interfaces;
using DORDETEC.Main.Helpers;
using DORDETEC.Config;
using DORDETEC.Windows;

using System.Runtime.InteropServices;

namespace DORDETEC
{
    /// <summary>
    /// Класс приложения
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Holds the PGP key password that passed CheckPGPPassword for this run; it is set even
        /// when the password is not saved to the configuration.
        /// </summary>
        public static string RTPGPPassword = "";
        public static SJConfig configuration = new SJConfig();

        public static SJClientManager ClientManager = new SJClientManager();
        public static SJContactManager ContactManager = new SJContactManager();

        //Плагины груженые
        public static SJPluginManager pluginManager { get { return SJPluginManager.Instance; } }

        /// <summary>
        /// Является ли этот экземпляр программы первым запущенным.
        /// </summary>
        private static bool instantiated;
        /// <summary>
        /// Kept in a static field so the mutex created in OnStartup stays referenced for the life
        /// of the process.
        /// </summary>
        private static Mutex mutex;

        public MainWindow roster;
        public History historyWindow;

        /// <summary>
        /// Native WinINet query used by IsInternetConnected; the flags returned in Description are
        /// ignored.
        /// </summary>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);

        /// <summary>
        /// One chat window per profile name; GetChatWindow fills this lazily and CloseProfileTabs
        /// removes entries.
        /// </summary>
        protected Dictionary<string, ChatWindow> chatWindows = new Dictionary<string, ChatWindow>();

        /// <summary>
        /// isReminder is cleared only when CheckRegistration verifies a stored signature; days
        /// receives CheckKeyLicense's result when no signature is stored.
        /// </summary>
        public static bool isReminder = true;
        public static int days = 0;

        public App()
            : base()
        {
            new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters());
        }

        /// <summary>
        /// Закрытие всех вкладок на указанном аккаунте
        /// </summary>
        /// <param name="profileName">Имя аккаунта</param>
        public void CloseProfileTabs(string profileName)
        {
            // An unknown profile name does nothing; otherwise the window is closed and forgotten,
            // so the next GetChatWindow for that name builds a new one.
            if (chatWindows.ContainsKey(profileName))
            {
                chatWindows[profileName].Close();
                chatWindows.Remove(profileName);
            }
        }

        public ChatWindow GetChatWindow(string profileName)
        {
            System.Console.WriteLine(chatWindows);
            if (chatWindows.ContainsKey(profileName))
            {
                return chatWindows[profileName];
            }

            // On a cache miss the profile is looked up in the configuration, and a new window is
            // stored under the name; an unknown name returns null and caches nothing.
            SJIMProfile profile = configuration.GetProfileByName(profileName);
            if (profile != null)
            {
                ChatWindow window = new ChatWindow(profile);
                chatWindows.Add(profileName, window);

                return window;
            }

            return null;
        }

        /// <summary>
        /// Shutdown is requested first, then Environment.Exit ends the process with code 0 whatever
        /// is still running.
        /// </summary>
        public static void Kill()
        {
            Application.Current.Shutdown();
            Environment.Exit(0);
        }

        /// <summary>
        /// Any exception, including a null contact, client or profile, is reported through
        /// HandleError and turns into null, so callers must check the result.
        /// </summary>
        public ChatWindow GetChatWindow(RosterContact contact)
        {
            try
            {
                return GetChatWindow(contact.client.profile.profileName);
            }
            catch (Exception ee)
            {
                HandleError(ee);
                return null;
            }
        }

        /// <summary>
        /// Same as the contact overload: failures are reported and yield null.
        /// </summary>
        public ChatWindow GetChatWindow(ISJIMClient client)
        {
            try
            {
                return GetChatWindow(client.profile.profileName);
            }
            catch (Exception ee)
            {
                HandleError(ee);
                return null;
            }
        }

        public void DisableOnlineControls()
        {
            foreach (ChatWindow window in chatWindows.Values)
            {
                window.DisableOnlineControls();
            }
        }

        public void EnableOnlineControls()
        {
            foreach (ChatWindow window in chatWindows.Values)
            {
                window.EnableOnlineControls();
            }
        }

        protected void SetLocale()
        {
            configuration.Reload();
            // An empty language marks a first run. The UI culture's two-letter code is stored, or
            // "en" if that is null, and saved at once so it persists; for example, a German system
            // stores "de".
            if (configuration.UserProfile.appLanguage.Length == 0)
            {
                System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                if (culture.TwoLetterISOLanguageName != null)
                    configuration.UserProfile.appLanguage = culture.TwoLetterISOLanguageName;
                else
                    configuration.UserProfile.appLanguage = "en";
                configuration.Save(); // Иначе не сохранится, а при первом запуске треба
            }
            // GetCultureInfo throws for an unknown name, so an invalid stored language fails
            // startup here.
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo(configuration.UserProfile.appLanguage);
        }

        protected void RunFirstConfig()
        {
            FirstWindow window = new FirstWindow();
            window.Show();
        }

        /// <summary>
        /// Loops until the private key file accepts the password, starting from the saved password,
        /// or from an empty one when force is true. Returns false only when the user cancels the
        /// dialog and then confirms stopping the app.
        /// </summary>
        public static bool CheckPGPPassword(bool force = false)
        {
            string a = configuration.UserProfile.pgpPassword;

            if (force)
                a = "";

            bool alt = true;
            string errmsg = "";
            PGPKeyPassword dlg = null;
            // The first failure only opens the dialog. A later failure first shows an error, but
            // only if the previous dialog was accepted, so cancelling and declining to quit
            // reopens the dialog without an error box.
            while (!PGP.PGPTools.CheckPrivateKeyPass(SJConfig.GetPrivateKeyFileName(), a, out errmsg))
            {
                if (dlg != null)
                {
                    if (alt)
                    {
                        if (errmsg.Length == 0)
                            MBox.Error(DORDETEC.Resources.ErrorInvalidPGPPassword);
                        else
                            MBox.Error(DORDETEC.Resources.ErrorInvalidPGPPassword + " - " + errmsg);
                    }
                }

                dlg = new PGPKeyPassword();
                if (dlg.ShowDialog() == true)
                {
                    a = dlg.PasswordTextBox.Password;
                    alt = true;
                }
                else
                {
                    alt = false;
                    if (MBox.Confirm(DORDETEC.Resources.CommonConfirm, DORDETEC.Resources.StopAppRequest, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo) == true)
                    {
                        Application.Current.Shutdown();
                        return false;
                    }
                }
            }
            // With a connection, CheckNonSignedKey is given the verified password.
            if (IsInternetConnected)
                PGP.PGPTools.CheckNonSignedKey(a);
            RTPGPPassword = a;
            // The password is written to the configuration only when it came from a dialog whose
            // save option was set; a saved password that worked at once leaves dlg null and
            // nothing is rewritten.
            if (dlg != null && dlg.savePassword)
            {
                configuration.UserProfile.pgpPassword = a;
                SaveConfig();
            }
            return true;
        }

        /// <summary>
        /// Does nothing offline. Without a stored signature, days is fetched and AboutWindow is
        /// shown repeatedly until it returns true. With a signature, a failed check reports an
        /// error and returns with isReminder still true; success saves the configuration and clears
        /// isReminder.
        /// </summary>
        public static void CheckRegistration()
        {
            if (IsInternetConnected)
            {
                if (string.IsNullOrEmpty(configuration.UserProfile.RSASign))
                {
                    days = PGP.PGPTools.CheckKeyLicense();
                    
                    bool loop;
                    do
                    {
                        AboutWindow wnd = new AboutWindow();
                        loop = wnd.ShowDialog() == true;
                    }
                    while (!loop);
                }
                else
                {
                    if (!VerifyLicenseKey(configuration.UserProfile.RSASign))
                    {
                        MBox.Error(DORDETEC.Resources.ErrorInvalidKeySignature);
                        return;
                    }
                    SaveConfig();
                    isReminder = false;
                }
            }
        }

        /// <summary>
        /// Whether the licence key is the signer's signature of the own public key without line breaks.
        /// </summary>
        public static bool VerifyLicenseKey(string sign)
        {
            // The public key file is read, trimmed and stripped of every CR and LF so the verified
            // text is a single line; a missing file throws out of this method.
            string key = File.ReadAllText(SJConfig.GetPublicKeyFileName(), Encoding.UTF8).Trim();
            key = key.Replace("\n", "");
            key = key.Replace("\r", "");
            // CipherTools.Verify receives the flattened key text, the signature and an embedded
            // PEM public key.
            return CipherTools.Verify(key, sign, "-----BEGIN PUBLIC KEY-----\nMIICIjANBgkqhkiG9w0BAQEFAAOCAg8AMIICCgKCAgEAxniBsKnnT8jTgJNgODfc\n138SyLjlJcb/C9L+DqfzA2n1m1p5vK+Ce2Zcesy1vsexWEfwsLB6VrYJb84n80L3\nf8snFTaJwJdfjYdzqCcE/5mKJj6dRotfUvO0bwoDBpuUCHmrpXZHvXDtFAL3Z+Os\nT7O0nyipGXNkilLdMDyJZA8ZrpJJc1AZWtuAtQ3lWlSRamKuY4oi1CjdBeOSC07A\nuFZ8uEQCSFpAv05TElK0eAJmgEoxPmOYjqeedF3G4gOAms/cFgneCADWLNOt4Xr2\ngzuYWA2iX9Rv2ynkpkKjtSwaiIuOjCA3L9oG1dlJdULlzT6UHywl/JjxpigrhwH4\nQPTSF5bLYDuVIqrgTMIGX6CfTiTVq8iWujlrV8oAQPKlfqeZVlSTybAP0Arc8Nh9\nlO0UPS+ICYWDqYnn2Bm3F74TpntZVQZPPWZEucVC8Dw4iCnuSuutnIZET5K2N0o0\n82YnNw1/bgvw4U2m7icJYgtfDXOKbI6iJUQACHAmqcgCwGbT+lH5E1f8kIhw+w/k\nLVr9ZvF7yJt9yZ0CiOXzX7EpidAv7CBzO1ziD8Ce1Ee9RH/uBW03mDOPrzxaeQaC\n8EDWDsDlJllldk+hRBY0qbZAZuAZqX6FZjTuzfWoSvOiFq4xi5LBuJgvVhW+bvAc\n0FeEUenvnUUXEZaKit4y9YsCAwEAAQ==\n-----END PUBLIC KEY-----\n");
        }

        /// <summary>
        /// Returns true when the roster may be shown now, and false when encryption of old history
        /// was started instead; errors also return true. It also migrates the history table when
        /// needed.
        /// </summary>
        private bool CheckHistoryEncryption()
        {
            try
            {
                if (File.Exists(SJConfig.GetHistoryFileName()))
                {
                    System.Data.SQLite.SQLiteConnection cn = new System.Data.SQLite.SQLiteConnection(SJConfig.GetDbConnectionString());
                    cn.Open();

                    // Определим, нужно ли обновлять БД
                    DataTable dt = new DataTable();
                    System.Data.SQLite.SQLiteCommand sc = new System.Data.SQLite.SQLiteCommand("PRAGMA table_info(history)", cn);
                    System.Data.SQLite.SQLiteDataReader r = sc.ExecuteReader();

                    dt.Load(r);
                    r.Close();
                    sc.Dispose();

                    if (dt.Rows.Count == 5)
                    {
                        // Добавим колонку encrypted
                        sc = new System.Data.SQLite.SQLiteCommand("ALTER TABLE history ADD encrypted INT DEFAULT 0", cn);
                        sc.ExecuteNonQuery();

                        // Добавим индекс для неё
                        sc.Dispose();
                        sc = new System.Data.SQLite.SQLiteCommand("CREATE INDEX encrypted_index ON history(encrypted)", cn);
                        sc.ExecuteNonQuery();
                        sc.Dispose();
                    }

                    sc = new System.Data.SQLite.SQLiteCommand("SELECT COUNT(id) FROM history WHERE encrypted=0", cn);
                    // SQLite returns COUNT as a 64-bit integer, hence the cast to long.
                    long unencryptedCount = (long)sc.ExecuteScalar();
                    sc.Dispose();
                    cn.Close();

                    // Example: 12 rows with encrypted=0 show the warning with 12, create the
                    // history window and start EncryptAllMessages; the false result keeps
                    // RunRoster from calling ContinueRunRoster.
                    if (unencryptedCount != 0)
                    {
                        MBox.Show(DORDETEC.Resources.CapsWarnin, String.Format(DORDETEC.Resources.CommonHistoryUnencrypted, unencryptedCount));

                        historyWindow = new History();
                        historyWindow.EncryptAllMessages();

                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // A database error is reported but still returns true, so startup goes on to the
                // roster.
                HandleError(DORDETEC.Resources.ErrorDBMS + " " + e.Message, e);
                return true;
            }

            return true;
        }

        /// <summary>
        /// The first call creates the main window and later calls reinitialize the same one; the
        /// history window is created once and reused, and plugin startup handlers run after the
        /// roster is shown.
        /// </summary>
        public void ContinueRunRoster()
        {
            if (roster == null)
            {
                roster = new MainWindow();
            }
            else
            {
                roster.Reinitialize();
            }

            if (historyWindow == null)
            {
                historyWindow = new History();
            }

            roster.Show();

            PluginsStartup();
        }

        public void RunRoster()
        {
            // Without a connection the password, registration and history checks are all skipped,
            // and the roster opens right after the alert.
            if (!IsInternetConnected)
            {
                ShowAlert(DORDETEC.Resources.CommonSocketError + " - No Internet Connection");
                ContinueRunRoster();
            }
            else
            {
                try
                {

                    // False means the user chose to quit and Shutdown was already requested.
                    if (!CheckPGPPassword())
                        return;
                    CheckRegistration();

                    if (CheckHistoryEncryption())
                    {
                        ContinueRunRoster();
                    }
                }
                catch (Exception e)
                {
                    HandleError(e);
                    // At start there is no window yet to go on with.
                    if (roster == null)
                        Shutdown();
                }
            }
        }

        /// <summary>
        /// Relies on historyWindow being set by ContinueRunRoster or CheckHistoryEncryption; roster
        /// data is renewed on every open.
        /// </summary>
        public void OpenHistoryWindow()
        {
            if (!historyWindow.IsVisible)
            {
                historyWindow.Show();
            }
            if (!historyWindow.IsActive)
            {
                historyWindow.Activate();
            }
            historyWindow.Focus();
            historyWindow.RenewRosterData();
        }

        public static App Instance()
        {
            return (App)Current;
        }

        public static void SaveConfig()
        {
            configuration.Save();
        }

        /// <summary>
        /// With a main window, the alert is dispatched through it: a tray balloon lasting
        /// baloonTime*2000 ms when the tray icon is in use (baloonTime 3 gives 6000 ms), otherwise
        /// a message box.
        /// </summary>
        internal void ShowAlert(string alert)
        {
            if (roster != null)
            {
                roster.Dispatch(() =>
                {
                    if (configuration.UserProfile.useTrayIcon)
                    {
                        if (roster == null)
                        {
                            roster = new MainWindow();
                        }

                        AlertBaloon baloon = new AlertBaloon(null);
                        baloon.SetText(alert);
                        App.Instance().roster.trayIcon.ShowCustomBalloon(baloon, System.Windows.Controls.Primitives.PopupAnimation.Slide, configuration.UserProfile.baloonTime * 2000);
                    }
                    else
                    {
                        MBox.Error(alert);
                    }
                }, true);
            }
            else
            {
                // Before the main window exists the alert is shown as a message box.
                Dispatcher.BeginInvoke(new Action(() => MBox.Error(alert)));
            }
        }

        /// <summary>
        /// Dispatcher exceptions are shown with their stack trace and marked handled so WPF does
        /// not end the process itself; the app then shuts down.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            string message = String.Format("An unhandled exception occurred: {0}\n\nStack trace:\n\n{1}\n\nPlease contact someone who cares.",
                e.Exception.Message, e.Exception.StackTrace);
            MBox.Error(e.Exception, message);
            e.Handled = true;
            App.Current.Shutdown();
        }

        /// <summary>
        /// WinForms thread exceptions are shown the same way, then the app shuts down.
        /// </summary>
        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            string message = String.Format("An unhandled thread exception occurred: {0}\n\nStack trace:\n\n{1}\n\nPlease contact someone who cares.",
                e.Exception.Message, e.Exception.StackTrace);
            MBox.Error(e.Exception, message);
            App.Current.Shutdown();
        }

        /// <summary>
        /// Clipboard errors are swallowed, so a failed copy does nothing.
        /// </summary>
        public static void SafeCopyText(string text)
        {
            try
            {
                Clipboard.SetText(text);
            }
            catch
            {

            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The handlers are attached before the other startup steps so failures in those steps
            // reach them.
            this.Dispatcher.UnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);
            System.Windows.Forms.Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);

            HistoryMessage.CompileRegex();

            SetLocale();

            base.OnStartup(e);
            // With explicit shutdown mode, closing or hiding windows does not end the app; only
            // Shutdown calls do.
            this.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            //Тупа костыль, без которого программа у некоторых не может найти библиотеки  
            Environment.CurrentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            //Как-то заебали эти запуски 1000000 копий.
            //Что бы запускалась только одна копия...
            string userName = Environment.GetEnvironmentVariable("USERNAME");
            if (userName == null) userName = "Nemo";
            // The mutex name contains USERNAME (or "Nemo" when unset), so each user may run one
            // instance; instantiated is false when another process already owns the mutex.
            string name = "SJUniqueID" + userName;
            mutex = new Mutex(true, name, out instantiated);

            if (instantiated == false)
            {
                //Если уже запущена.. Отправляем сообщение, выключаем все и умираем.
                MBox.Error(String.Format(DORDETEC.Resources.ErrorAppAlreadyRunning, userName));
                // A second instance stops here, before any plugin is loaded.
                Shutdown();
                return;
            }
            LoadPlugins();

            // Until pgpConfigured is set, FirstWindow runs instead of RunRoster.
            if (!App.configuration.UserProfile.pgpConfigured)
            {
                RunFirstConfig();
            }
            else
            {
                RunRoster();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Plugin shutdown handlers run before the base exit processing.
            PluginsShutdown();
            base.OnExit(e);
        }

        #region Plugins
        /// <summary>
        /// Plugins are the DLLs of the "plugins" folder beside the exe.
        /// </summary>
        protected void LoadPlugins()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins");
            // A missing folder means no plugins are loaded and no error is raised.
            if (Directory.Exists(path))
                pluginManager.InitPath(path);
        }

        /// <summary>
        /// Each XMPP account has one plugin context (SJPluginContext works over the XMPP client),
        /// registered under its profile name and announced to the plugins; a context already there
        /// for that name goes first.
        /// </summary>
        public static void AddPluginContext(ISJIMClient client)
        {
            // Removal happens for every client type, so a non-XMPP client under that name ends up
            // with no context.
            RemovePluginContext(client.profile.profileName);
            if (client is SJXmppClient)
            {
                SJPluginContext context = new SJPluginContext((SJXmppClient)client);
                pluginManager.AddContext(client.profile.profileName, context);
                pluginManager.OnLoadPluginContext(context);
            }
        }

        public static void RemovePluginContext(string profileName)
        {
            ISJPluginContext context = pluginManager.GetContext(profileName);
            if (context != null)
            {
                pluginManager.OnUnloadPluginContext(context);
                pluginManager.RemoveContext(profileName);
            }
        }

        /// <summary>
        /// The text shown for an incoming message: what the account's plugin handler makes of it.
        /// </summary>
        public static string PluginMessage(string profileName, ISJContact from, bool encrypted, string message)
        {
            ISJPluginContext context = pluginManager.GetContext(profileName);
            // Without a context or handler the message is returned unchanged; otherwise the
            // handler's out value replaces it, and a sender that is not a RosterContact sets
            // _Contact to null.
            if (context != null && context.onMessageHandler != null)
            {
                // The handler's context names the contact it answers.
                ((SJPluginContext)context)._Contact = from as RosterContact;
                context.onMessageHandler(context, from, encrypted, message, out message);
            }
            return message;
        }

        private void PluginsStartup()
        {
            // Walks every configured profile and skips those without a context or startup handler.
            foreach (SJIMProfile profile in configuration.ImProfileList.Values)
            {
                ISJPluginContext context = pluginManager.GetContext(profile.profileName);
                if (context != null && context.onStartupHandler != null)
                    context.onStartupHandler(context);
            }
        }

        private void PluginsShutdown()
        {
            foreach (SJIMProfile profile in configuration.ImProfileList.Values)
            {
                ISJPluginContext context = pluginManager.GetContext(profile.profileName);
                if (context != null && context.onShutdownHandler != null)
                    context.onShutdownHandler(context);
            }
        }
        #endregion

        /// <summary>
        /// All three HandleError overloads follow one rule: the report dialog opens only when crash
        /// reports are enabled and a connection exists, otherwise a message box shows the message
        /// alone.
        /// </summary>
        public static void HandleError(string message)
        {
            if (configuration.UserProfile.sendCrashReports)
            {
                if (IsInternetConnected)
                {
                    LeaveComments lc = new LeaveComments(true);
                    lc.errorMsg = message;
                    lc.ShowDialog();
                }
                else
                {
                    MBox.Error(message);
                }
            }
            else
            {
                MBox.Error(message);
            }
        }
        /// <summary>
        /// Passes the exception's message and stack trace to the report dialog.
        /// </summary>
        public static void HandleError(Exception ex)
        {
            if (configuration.UserProfile.sendCrashReports)
            {
                if (IsInternetConnected)
                {
                    LeaveComments lc = new LeaveComments(true);
                    lc.errorMsg = ex.Message;
                    lc.errorCallStack = ex.StackTrace;
                    lc.ShowDialog();
                }
                else
                {
                    MBox.Error(ex.Message);
                }
            }
            else
            {
                MBox.Error(ex.Message);
            }
        }

        /// <summary>
        /// Passes the given message with the exception's stack trace.
        /// </summary>
        public static void HandleError(string message, Exception ex)
        {
            if (configuration.UserProfile.sendCrashReports)
            {
                if (IsInternetConnected)
                {
                    LeaveComments lc = new LeaveComments(true);
                    lc.errorMsg = message;
                    lc.errorCallStack = ex.StackTrace;
                    lc.ShowDialog();
                }
                else
                {
                    MBox.Error(message);
                }
            }
            else
            {
                MBox.Error(message);
            }
        }

        /// <summary>
        /// Posts only when crash reports are enabled and a connection exists; otherwise the error
        /// is dropped without any message box.
        /// </summary>
        public static void HandleErrorBackground(Exception ex)
        {
            if (configuration.UserProfile.sendCrashReports && IsInternetConnected)
            {
                WebRequestTools.PostErrorBackground(ex);
            }
        }

        /// <summary>
        /// Any failure calling the native function counts as offline.
        /// </summary>
        internal static bool IsInternetConnected
        {
            get
            {
                try
                {
                    int Description;
                    return InternetGetConnectedState(out Description, 0);
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
