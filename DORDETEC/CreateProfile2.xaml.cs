/*
 * A WPF dialog that collects a Jabber ID, password, server, port and encryption choice, validates
 * them and fills an SJIMProfile. It then either registers a new account or test-logs in with it
 * through a fresh SJXmppClient session. NextButton_Click validates and fills the profile, then
 * calls RegisterProfile or CheckProfile depending on registerNew; both attach session handlers,
 * show the wait window and open the session. The handlers queue their UI work through Dispatch,
 * and each handler that settles the outcome sets expectClose before closing the session, so
 * reg_OnClose reports only a close nobody expected. Success sets DialogResult to true, which
 * closes the dialog.
 */
using System;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using agsXMPP;
using agsXMPP.protocol.iq.register;
using agsXMPP.protocol.client;
using DORDETEC.Main;
using DORDETEC.Config;
using DORDETEC.Main.Clients;
using agsXMPP.Xml.Dom;
using System.Windows.Threading;

namespace DORDETEC
{
    public partial class CreateProfile2 : Window
    {
        /// <summary>
        /// Replaced on every attempt by CheckProfile or RegisterProfile; the event handlers close
        /// its session once an outcome is known.
        /// </summary>
        private SJXmppClient client;
        /// <summary>
        /// Filled by NextButton_Click and read by the caller after the dialog returns true;
        /// AdvSettings_Click may swap in a different instance.
        /// </summary>
        public SJIMProfile profile;
        private WaitWindow wait;
        /// <summary>
        /// Set by the caller before showing the dialog. It picks RegisterProfile over CheckProfile,
        /// turns on the six-character password minimum, and picks the message reg_OnClose shows.
        /// </summary>
        public bool registerNew;
        /// <summary>
        /// Reset to false before each attempt. Any handler that reports the outcome itself sets it
        /// to true, which keeps reg_OnClose silent.
        /// </summary>
        private bool expectClose;
        /// <summary>
        /// When null, JabberID must hold a full user@server. When set, JabberID holds only the user
        /// part and this host is appended.
        /// </summary>
        private string SuggestedServer { get; set; }

        /// <summary>
        /// Once a server is suggested, JabberID_LostFocus stops deriving the server from the typed
        /// ID.
        /// </summary>
        public void SuggestServer(string hostname) {
            SuggestedServer = hostname;
            ServerTextBox.Text = hostname;
        }

        public bool ProfileSavePassword { get; set; }

        /// <summary>
        /// Written only through the ServerUseSSL and ServerUseStartTLS setters, which also rewrite
        /// PortTextBox, so those setters need the controls from InitializeComponent.
        /// </summary>
        private bool xServerUseStartTLS = false;
        private bool xServerUseSSL = false;

        /// <summary>
        /// Maps to the order of the ComboSSLType items: 0 is None, 1 is SSL, 2 is StartTLS. SSL
        /// wins if both flags are set, and any other value written clears both flags.
        /// </summary>
        public int EncryptChannel
        {
            // For example, both flags false gives 0, and SSL true gives 1 even if StartTLS is also
            // true.
            get
            {
                if (xServerUseSSL == false && xServerUseStartTLS == false)
                {
                    return 0; //None selected
                }
                else
                {
                    if (xServerUseSSL == true)
                    {
                        return 1; //SSL selected
                    }
                    else
                    {
                        if (xServerUseStartTLS == true)
                        {
                            return 2; //StartTLS selected
                        }
                    }
                }
                return 0;
            }
            set
            {
                // Order matters because each setter writes the port. For value 1, StartTLS is
                // cleared first (port 5222) and SSL is then set (port 5223). Reversing the two
                // lines would leave 5222.
                switch (value)
                {
                    case 1:
                        ServerUseStartTLS = false;
                        ServerUseSSL = true;
                        break;
                    case 2:
                        ServerUseSSL = false;
                        ServerUseStartTLS = true;
                        break;
                    default:
                        ServerUseSSL = false;
                        ServerUseStartTLS = false;
                        break;
                }
            }
        }

        public bool ServerUseStartTLS
        {
            get { return xServerUseStartTLS; }
            set
            {
                // Writing either flag overwrites any port the user typed with 5222: StartTLS
                // upgrades the plain connection on the standard port.
                xServerUseStartTLS = value;
                if (value == true)
                {
                    PortTextBox.Text = "5222";
                }
                if (value == false)
                {
                    PortTextBox.Text = "5222";
                }
            }
        }

        /// <summary>
        /// True writes 5223, the usual XMPP port for a direct SSL connection; false restores 5222.
        /// </summary>
        public bool ServerUseSSL
        {
            get { return xServerUseSSL; }
            set
            {
                xServerUseSSL = value;
                if (value == true)
                {
                    PortTextBox.Text = "5223";
                }
                if (value == false)
                {
                    PortTextBox.Text = "5222";
                }
            }
        }

        public CreateProfile2()
        {
            // Each dialog starts with an empty profile, so nothing from an earlier dialog carries
            // over.
            this.profile = new SJIMProfile();
            this.wait = new WaitWindow();

            InitializeComponent();

            // A press anywhere on the window drags it. Any exception from DragMove is swallowed so
            // that a press that cannot start a drag does not end the dialog.
            this.MouseLeftButtonDown += delegate
            {
                try
                {
                    this.DragMove();
                }
                catch (Exception)
                {
                };
            };
            

        }


        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        public static string GetServerFromJID(string jid)
        {
            string[] parts = jid.Split('@');
            if (parts.Length == 2)
                return parts[1];
            return "";
        }

        public static string GetUserFromJID(string jid)
        {
            string[] parts = jid.Split('@');
            if (parts.Length == 2)
                return parts[0];
            return "";
        }

        /// <summary>
        /// Copies the ID's domain into the server box only while no server is suggested. An ID
        /// without a valid domain leaves every field as it was.
        /// </summary>
        private void JabberID_LostFocus(object sender, RoutedEventArgs e)
        {
            if (SuggestedServer == null)
            {
                String server = GetServerFromJID(this.JabberID.Text);
                if (server.Length != 0)
                {
                    this.ServerTextBox.Text = server;
                    // The comparison ignores case. This host locks server, port and encryption to
                    // StartTLS on 5222; any other host unlocks them again.
                    if (server.ToLower() == "gmail.com")
                    {
                        this.PortTextBox.IsReadOnly = true;
                        this.ServerTextBox.IsReadOnly = true;
                        // Index 2 is the StartTLS entry in the mapping EncryptChannel uses.
                        this.ComboSSLType.SelectedIndex = 2;
                        this.ComboSSLType.IsReadOnly = true;
                        this.PortTextBox.Text = "5222";
                    }
                    else
                    {
                        this.PortTextBox.IsReadOnly = false;
                        this.ServerTextBox.IsReadOnly = false;
                        this.ComboSSLType.IsReadOnly = false;
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order. The first failure shows an error, usually focuses the field
        /// and returns before the profile is touched.
        /// </summary>
        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            string JID;
            int port;
            
            //validate fields
            if (SuggestedServer == null)
            {
                // GetServerFromJID must find a non-empty part after a single '@', so "alice@" and
                // "alice" are both rejected.
                if (this.JabberID.Text.Length == 0 || GetServerFromJID(this.JabberID.Text).Length == 0)
                {
                    MBox.Error(DORDETEC.Resources.ErrorInvalidJID);
                    this.JabberID.Focus();
                    return;
                }

                JID = this.JabberID.Text;
            }
            else
            {
                if (JabberID.Text.Length == 0)
                {
                    MBox.Error(DORDETEC.Resources.ErrorInvalidJID);
                    return;
                }

                JID = String.Format("{0}@{1}", JabberID.Text, SuggestedServer);
            }

            // The length minimum applies only to registration. Checking an existing account
            // accepts a password of any length, including an empty one.
            if (registerNew && this.PasswordTextBox.Password.Length < 6)
            {
                MBox.Error(DORDETEC.Resources.ErrorShortKeyPassword);
                this.PasswordTextBox.Focus();
                return;
            }

            // The repeated password must match in both modes.
            if (this.PasswordTextBox.Password != this.PasswordRepeatTextBox.Password)
            {
                MBox.Error(DORDETEC.Resources.ErrorPasswordMatch);
                this.PasswordTextBox.Focus();
                return;
            }

            if (this.ServerTextBox.Text.Length == 0)
            {
                MBox.Error(DORDETEC.Resources.ErrorInvalidServerName);
                this.ServerTextBox.Focus();
                return;
            }

            if (this.PortTextBox.Text.Length == 0 || !Int32.TryParse(this.PortTextBox.Text, out port))
            {
                MBox.Error(DORDETEC.Resources.ErrorPortValue);
                this.PortTextBox.Focus();
                return;
            }

            // The host comes from the server box and may differ from the JID's domain. These
            // assignments overwrite the same fields of a profile returned by AdvSettings_Click.
            this.profile.imId = JID;
            this.profile.host = this.ServerTextBox.Text;
            this.profile.port = port;
            this.profile.encryptedPassword = this.PasswordTextBox.Password;
            // Without a suggested server this is the part before '@'; with one, it is the text as
            // typed.
            this.profile.userName = ((SuggestedServer == null) ? GetUserFromJID(JabberID.Text) : JabberID.Text);
            // The encryption choice is read from the two flags, not from the combo box.
            this.profile.useSSL = this.ServerUseSSL;
            this.profile.useStartTLS = this.ServerUseStartTLS;

            // Reset before every attempt so a flag left over from a failed attempt cannot hide an
            // unexpected close on this one.
            expectClose = false;
            if (registerNew)
                RegisterProfile(); 
            else
                CheckProfile();
            
        }

        

        /// <summary>
        /// Copies raw incoming XML into the roster's XML console, tagged with the session's profile
        /// name. Nothing is copied when the app instance or roster is absent.
        /// </summary>
        void xmpp_OnReadXml(object sender, string xml)
        {
            if (App.Instance() != null && App.Instance().roster != null)
            {
                App.Instance().roster.Dispatch(new Action(() =>
                {
                    SJXmppSession session = sender as SJXmppSession;
                    App.Instance().roster.xmlConsole.AddIncomingText(session.profileName, xml);
                }), true);
            }
        }

        /// <summary>
        /// The outgoing counterpart of xmpp_OnReadXml.
        /// </summary>
        void xmpp_OnWriteXml(object sender, string xml)
        {
            if (App.Instance() != null && App.Instance().roster != null)
            {
                App.Instance().roster.Dispatch(new Action(() =>
                {
                    SJXmppSession session = sender as SJXmppSession;
                    App.Instance().roster.xmlConsole.AddOutgoingText(session.profileName, xml);
                }), true);
            }
        }

        /// <summary>
        /// Opens a login-only session (RegisterAccount false). The outcome arrives through
        /// check_OnLogin, check_OnAuthError, reg_OnError, reg_OnStreamError or reg_OnClose.
        /// </summary>
        private void CheckProfile()
        {
            try
            {
                this.client = new SJXmppClient(this.profile, this.profile.encryptedPassword);
                this.client.session.RegisterAccount = false;
                this.client.session.OnError += new agsXMPP.ErrorHandler(this.reg_OnError);
                this.client.session.OnSocketError += new agsXMPP.ErrorHandler(this.reg_OnError);
                this.client.session.OnStreamError += new agsXMPP.XmppElementHandler(this.reg_OnStreamError);
                this.client.session.OnLogin += new agsXMPP.ObjectHandler(this.check_OnLogin);
                this.client.session.OnAuthError += new agsXMPP.XmppElementHandler(this.check_OnAuthError);
                this.client.session.OnReadXml += new XmlHandler(xmpp_OnReadXml);
                this.client.session.OnWriteXml += new XmlHandler(xmpp_OnWriteXml);
                this.client.session.OnClose += new agsXMPP.ObjectHandler(this.reg_OnClose);
                // The buttons are disabled before Open so a second click cannot start a parallel
                // attempt.
                Wait(DORDETEC.Resources.CheckAccountDataWait);
                this.client.session.Open();
            }
            catch (Exception ex)
            {
                // Open or setup failed synchronously, so no handler will stop the wait window or
                // re-enable the buttons.
                this.StopWait();
                App.HandleError(DORDETEC.Resources.ErrorAccountCheck + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Registers a new account. Unlike CheckProfile, it does not attach the XML console
        /// handlers.
        /// </summary>
        private void RegisterProfile()
        {
            try
            {
                this.client = new SJXmppClient(this.profile, this.profile.encryptedPassword);
                this.client.session.RegisterAccount = true;
                this.client.session.OnError += new agsXMPP.ErrorHandler(this.reg_OnError);
                this.client.session.OnSocketError += new agsXMPP.ErrorHandler(this.reg_OnError);
                this.client.session.OnStreamError += new agsXMPP.XmppElementHandler(this.reg_OnStreamError);
                this.client.session.OnRegistered += new agsXMPP.ObjectHandler(this.reg_Registered);
                this.client.session.OnRegisterError += new agsXMPP.XmppElementHandler(this.reg_OnRegisterError);
                this.client.session.OnRegisterInformation += new RegisterEventHandler(this.reg_OnRegisterInformation);
                this.client.session.OnClose += new agsXMPP.ObjectHandler(this.reg_OnClose);
                Wait(DORDETEC.Resources.ConnectingWait);
                this.client.session.Open(); 
            }
            catch (Exception ex)
            {
                this.StopWait();
                App.HandleError(DORDETEC.Resources.ErrorRegistration + ": " + ex.Message, ex);
            }
        }
        

        /// <summary>
        /// Queues the action on this window's dispatcher at Normal priority and returns without
        /// waiting. Every session handler uses it for UI work.
        /// </summary>
        private void Dispatch(Action act)
        {
            this.Dispatcher.BeginInvoke(DispatcherPriority.Normal, act);
        }

        /// <summary>
        /// The flag is set at once on the calling thread, not in the queued action, so reg_OnClose
        /// sees it when the session closes. Setting DialogResult then closes the dialog.
        /// </summary>
        private void check_OnLogin(object sender)
        {
            this.expectClose = true;
            this.Dispatch(() =>
            {
                this.StopWait();
                MBox.Show(DORDETEC.Resources.CommonMessage, DORDETEC.Resources.CommonAccountCheckComplete);
                this.client.session.Close();
                this.DialogResult = true;
            });
        }

        /// <summary>
        /// Leaves the dialog open with the buttons re-enabled so the user can correct the
        /// credentials and retry.
        /// </summary>
        private void check_OnAuthError(object sender, Element e)
        {
            this.expectClose = true;
            this.Dispatch(() =>
            {
                this.StopWait();
                MBox.Error(DORDETEC.Resources.ErrorAuthorization);
                this.client.session.Close();
            });
        }

        /// <summary>
        /// Maps five error codes to resource messages. Any other code falls back to the
        /// unknown-error text followed by " - " and the enum name.
        /// </summary>
        public static string GetRegErrorMsg(agsXMPP.protocol.client.ErrorCode code)
        {
            switch (code)
            {
                case agsXMPP.protocol.client.ErrorCode.NotAcceptable:
                    return DORDETEC.Resources.XEPErrorNotAcceptable;

                case agsXMPP.protocol.client.ErrorCode.BadRequest:
                    return DORDETEC.Resources.XEPErrorBadRequest;

                case agsXMPP.protocol.client.ErrorCode.Unauthorized:
                    return DORDETEC.Resources.XEPErrorUnauthorized;

                case agsXMPP.protocol.client.ErrorCode.NotAllowed:
                    return DORDETEC.Resources.XEPErrorNotAllowed;

                case agsXMPP.protocol.client.ErrorCode.Conflict:
                    return DORDETEC.Resources.XEPErrorConflict;
                    
            }
            return DORDETEC.Resources.XEPErrorUnknown + " - " + code.ToString();
        }

        /// <summary>
        /// Fires for every close and reports an error only when no other handler claimed the
        /// outcome. For example, a connection dropped before login shows the registration or check
        /// error and re-enables the buttons.
        /// </summary>
        private void reg_OnClose(object sender)
        {
            this.Dispatch(() =>
            {
                
                if (!expectClose)
                {
                    this.StopWait();
                    MBox.Error(registerNew ? DORDETEC.Resources.ErrorRegistration : DORDETEC.Resources.ErrorAccountCheck);
                }
            });
        }

        /// <summary>
        /// Shared by OnError and OnSocketError. It shows the exception's message, then closes the
        /// session.
        /// </summary>
        private void reg_OnError(object sender, Exception ex)
        {
            this.expectClose = true;
            this.Dispatch(() =>
            {
                this.StopWait();
                MBox.Error(ex, ex.Message);
                this.client.session.Close();
            });
        }

        private void reg_OnStreamError(object sender, Element e)
        {
            this.expectClose = true;
            this.Dispatch(() =>
            {
                this.StopWait();
                
                // When the last child is a client Error, its code is mapped; otherwise the text of
                // that last child element is shown.
                if (e.LastNode is agsXMPP.protocol.client.Error)
                {
                    agsXMPP.protocol.client.Error err = e.SelectSingleElement("error") as agsXMPP.protocol.client.Error;
                    if (err != null)
                        MBox.Error(DORDETEC.Resources.CommonStreamError + ": " + GetRegErrorMsg(err.Code));
                    else
                        MBox.Error(DORDETEC.Resources.CommonUnexpectedError + ": " + e.ToString());
                }
                else
                    MBox.Error(DORDETEC.Resources.CommonStreamError + ": " + (e.LastNode as Element).Value);
                
                this.client.session.Close();
            });
        }

        /// <summary>
        /// Shows the mapped error code when the element carries an "error" child, and the raw
        /// element otherwise.
        /// </summary>
        private void reg_OnRegisterError(object sender, Element e)
        {
            this.expectClose = true;
            this.Dispatch(() =>
            {
                this.StopWait();
                agsXMPP.protocol.client.Error err = e.SelectSingleElement("error") as agsXMPP.protocol.client.Error;
                if (err != null)
                    MBox.Error(DORDETEC.Resources.CommonRegistrationError + ": " + GetRegErrorMsg(err.Code));
                else
                    MBox.Error(DORDETEC.Resources.CommonUnexpectedError + ": " + e.ToString());
                 
                this.client.session.Close();
            });
        }

        /// <summary>
        /// Registration succeeded: after the message the session is closed and DialogResult true
        /// closes the dialog.
        /// </summary>
        private void reg_Registered(object sender)
        {
            this.expectClose = true;
            this.Dispatch(() =>
            {
                this.StopWait();
                MBox.Show(DORDETEC.Resources.CommonMessage, DORDETEC.Resources.CommonRegistrationSuccessful);
                this.client.session.Close();
                this.DialogResult = true;
            });
        }

        /// <summary>
        /// The server has offered registration. The wait caption swap is only queued, but the
        /// username, password and name fields are filled from the profile before this handler
        /// returns.
        /// </summary>
        private void reg_OnRegisterInformation(object sender, RegisterEventArgs args)
        {
            this.Dispatch(() =>
            {
                this.StopWait();
                Wait(DORDETEC.Resources.RegisteringWait);
            });
            args.Register.Username = this.profile.userName;
            args.Register.Password = this.profile.encryptedPassword;
            args.Register.Name = this.profile.userName;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal dialog with false.
            this.DialogResult = false;
        }

        /// <summary>
        /// Paired with StopWait. Every failure path and every success path calls StopWait, so the
        /// buttons come back enabled.
        /// </summary>
        private void Wait(string caption)
        {
            this.CancelButton.IsEnabled = false;
            this.NextButton.IsEnabled = false;
            WaitWindow.Wait(caption);
        }

        private void StopWait()
        {
            WaitWindow.StopWait();
            this.CancelButton.IsEnabled = true;
            this.NextButton.IsEnabled = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            JabberID.Focus();
        }

        /// <summary>
        /// On OK the profile is replaced by the settings window's result. NextButton_Click later
        /// overwrites its ID, host, port, password, user name and encryption flags and keeps its
        /// other fields.
        /// </summary>
        private void AdvSettings_Click(object sender, RoutedEventArgs e)
        {
            NetworkSettings nsWindow = new NetworkSettings(profile);
            if (nsWindow.ShowDialog() == true)
            {
                profile = nsWindow.reflect;
            }
        }
    }
}
