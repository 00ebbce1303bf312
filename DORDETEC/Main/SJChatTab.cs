/*
 * Runs one conversation with one contact as a WPF tab: it builds the tab's content, shows presence
 * icons, and appends notes and messages to a rich-text history. XMPP messages arrive through
 * ReceiveMessage and OSCAR messages through ReceiveIcqMessage. Both branch into plain or
 * PGP-decrypted handling, which share firstMessage and the content's EncryptionState to decide
 * when an encryption notice is posted. Outgoing text goes through SendMessage, which encrypts with
 * the contact's stored public key while encryption is on. Keys are negotiated through IQ requests
 * for XMPP, whose replies are handled on the UI thread, and through specially built chat messages
 * for OSCAR. A timer runs while the tab has focus and ends typing notifications after more than
 * two seconds without input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Threading;
using agsXMPP;
using agsXMPP.Xml;
using agsXMPP.Xml.Dom;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.protocol.extensions.chatstates;
using Org.BouncyCastle.Bcpg.OpenPgp;
using DORDETEC.Main.Interfaces;
using DORDETEC.Main.Enums;
using DORDETEC.Config;
using PGP;
namespace DORDETEC.Main
{
    /// <summary>
    /// The header's visual parts (title, close button, status icons, blink border) come from the
    /// TabItemStyle template, so every template lookup here needs that template to be applied
    /// first.
    /// </summary>
    public class SJChatTab : TabItem
    {
        /// <summary>
        /// Key used by the contact property on every access to find the roster contact, so the tab
        /// always reflects the current contact object.
        /// </summary>
        public string imId = "";
        public string resource = "";
        /// <summary>
        /// While true, the next ShowEncryptionState call posts an encrypted or not-encrypted notice
        /// and clears the flag. Code sets it back to true whenever the encryption state flips, so
        /// each switch is announced once.
        /// </summary>
        public bool firstMessage = true;

        /// <summary>
        /// Supplies roster lookups, the XMPP session's IQ grabber and the local full JID.
        /// UpdateTabClient can replace it.
        /// </summary>
        public ISJIMClient client;

        public ChatWindow chatWindow;

        /// <summary>
        /// True after a composing or typing notification has been sent and until the matching stop
        /// notification, so each start and each stop goes out once.
        /// </summary>
        private bool typingSent = false;
        /// <summary>
        /// Set when the contact reports the active chat state. Cleared on none, inactive or gone,
        /// or when typing display is off. Outgoing XMPP typing notifications are only sent while it
        /// is true.
        /// </summary>
        private bool typingActive = false;

        /// <summary>
        /// Set once CheckIcqPGP has sent our own check message. ProcessIcqCheck only sends a check
        /// first when this is false, so an incoming check triggers our check at most once.
        /// </summary>
        private bool icqPgpCheckAwaits = false;

        /// <summary>
        /// Time of the last typing notification call, compared by CheckTimer to detect an idle
        /// pause.
        /// </summary>
        private DateTime lastInput;
        /// <summary>
        /// Exists only while the tab has focus: GotFocus creates it, and LostFocus or the finalizer
        /// disposes it.
        /// </summary>
        System.Threading.Timer inputTimer;

        /// <summary>
        /// Indexed by casting RosterContact.StatusIcon to int in both directions, so the order must
        /// match that enum's values and each name must exist in the template.
        /// </summary>
        private string[] StatusIconNames = new string[]
        {
            "IconStatusOffline",
            "IconStatusOnline",
            "IconStatusAway",
            "IconStatusNa",
            "IconStatusDnd",
            "IconStatusNotsign"
        };

        /// <summary>
        /// UpdateContactState picks entries by fixed index: 0 offline, 1 online, 2 away, 3 not
        /// available, 4 do not disturb, 5 not signed.
        /// </summary>
        private string[] StatusMessageText = new string[]
        {
            DORDETEC.Resources.StatusOfflineMessage,
            DORDETEC.Resources.StatusOnlineMessage,
            DORDETEC.Resources.StatusAwayMessage,
            DORDETEC.Resources.StatusNAMessage,
            DORDETEC.Resources.StatusDNDMessage,
            DORDETEC.Resources.StatusNotSignedMessage
        };

        /// <summary>
        /// Last OSCAR status that was announced, so a presence note is posted only when that status
        /// changes.
        /// </summary>
        private StatusCodes prevContactStatus;

        /// <summary>
        /// Looked up on every access, first in the client's roster and then among runtime contacts
        /// kept by App.ContactManager.
        /// </summary>
        public RosterContact contact
        {
            get
            {
                RosterContact c = client.FindContact(imId);
                if (c == null)
                    c = App.ContactManager.GetRuntimeContact(imId);
                return c;
            }
        }

        public ChatTabContent tabContent;

        /// <summary>
        /// Reads and writes the TabTitle text block of the applied template. A null value is
        /// ignored, so the title keeps its old text.
        /// </summary>
        private string ShowText
        {
            get
            {
                TextBlock t = this.Template.FindName("TabTitle", this) as TextBlock;
                return t.Text;
            }
            set
            {
                if (value != null)
                {
                    TextBlock t = this.Template.FindName("TabTitle", this) as TextBlock;
                    t.Text = value;
                }
            }
        }

        /// <summary>
        /// Ids of the latest outstanding PGP check and exchange IQs. Their callbacks drop any reply
        /// with another Id, and the finalizer unregisters both.
        /// </summary>
        private string pgpCheckPacketId;
        private string pgpNegPacketId;

        #region Create Delete
        /// <summary>
        /// The order matters: tabContent must exist before InitVisualState, and the Style must be
        /// set, which applies the template, before the title, close button and icons can be found.
        /// </summary>
        public SJChatTab(string imId, string res, ISJIMClient client, ChatWindow parent)
            :
            base()
        {
            this.imId = imId;
            this.client = client;
            this.resource = res;
            this.chatWindow = parent;

            tabContent = new ChatTabContent(this);

            this.AddChild(tabContent);

            // Goes through the hiding Style property below, which calls ApplyTemplate, so the
            // FindName calls that follow find their elements.
            this.Style = this.FindResource("TabItemStyle") as Style;

            ShowText = contact.ShowName;


            Button b = this.Template.FindName("ButtonClose", this) as Button;
            b.Click += new RoutedEventHandler(closeBtn_Click);
            // Shows the status icon. Because firstMessage starts true, it also posts the first
            // encryption notice into the history.
            InitVisualState();

            this.GotFocus += new RoutedEventHandler(SJChatTab_GotFocus);
            this.LostFocus += new RoutedEventHandler(SJChatTab_LostFocus);

            // Replaces the history box's Copy handling with CopyTextCommand, which also turns
            // embedded images into their Tag text.
            CommandBinding cbCopy = new CommandBinding(ApplicationCommands.Copy, CopyTextCommand);
            tabContent.MessageHistory.CommandBindings.Add(cbCopy);

        }

        /// <summary>
        /// Hides TabItem.Style with new, so the template is applied at once only when the property
        /// is set through an SJChatTab-typed reference.
        /// </summary>
        public new Style Style
        {
            get
            {
                return base.Style;
            }
            set
            {
                base.Style = value;
                this.ApplyTemplate();
            }
        }

        /// <summary>
        /// Only swaps the reference. Contact lookups, IQ sending and GetFullFrom use the new client
        /// from then on.
        /// </summary>
        public void UpdateTabClient(ISJIMClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// Walks the selection from start to end one context position at a time. It appends text
        /// runs clipped to the remaining distance, appends the Tag of embedded images, and adds a
        /// newline after two element ends in a row. For example, "Hi" in a Run inside a Paragraph
        /// yields Text "Hi", then the Run's end (flag set), then the Paragraph's end, which appends
        /// "\n".
        /// </summary>
        private void CopyTextCommand(object sender, ExecutedRoutedEventArgs e)
        {
            TextSelection currSelection = tabContent.MessageHistory.Selection;
            TextPointer start = currSelection.Start.GetPositionAtOffset(0, LogicalDirection.Forward);
            TextPointer stop = currSelection.End;
            StringBuilder sb = new StringBuilder();

            int run;
            bool visitedElementEnd = false;


            while (start != null)
            {
                // Symbols left until the selection end. It limits the last text run and ends the
                // loop once it reaches zero or below.
                run = start.GetOffsetToPosition(stop);
                TextPointerContext currentContext = start.GetPointerContext(LogicalDirection.Forward);
                if (currentContext == TextPointerContext.ElementEnd)
                {
                    // Make this as first visited element end context.
                    if (!visitedElementEnd)
                    {
                        visitedElementEnd = true;
                    }
                    else
                    {
                        visitedElementEnd = false;
                        sb.Append("\n");
                    }
                }
                else if (currentContext == TextPointerContext.Text)
                {
                    visitedElementEnd = false;
                    // For example, with run = 3 and a text run "Hello", only "Hel" is appended.
                    sb.Append(start.GetTextInRun(LogicalDirection.Forward),
                        0, Math.Min(run, start.GetTextRunLength(LogicalDirection.Forward)));
                }
                else if (currentContext == TextPointerContext.EmbeddedElement)
                {
                    visitedElementEnd = false;
                    // Only images wrapped in an InlineUIContainer contribute. Other embedded
                    // elements add nothing.
                    InlineUIContainer uie = start.Parent as InlineUIContainer;
                    if (uie != null)
                    {
                        Image img = uie.Child as Image;
                        if (img != null)
                        {
                            sb.Append(img.Tag);
                        }
                    }
                }
                else
                {
                    visitedElementEnd = false;
                }
                start = start.GetNextContextPosition(LogicalDirection.Forward);
                // Checked after processing, so the context that starts exactly at the selection
                // end is still inspected. A text run there adds zero characters, but an element
                // end can still add a newline.
                if (run <= 0)
                    break;
            }

            App.SafeCopyText(sb.ToString());
            // Marks the command handled, so the default copy does not run after this one.
            e.Handled = true;
        }

        /// <summary>
        /// For XMPP profiles it unregisters any pending PGP IQ ids from the session's grabber, so
        /// their callbacks are no longer kept. For all profiles it disposes the typing timer.
        /// </summary>
        ~SJChatTab()
        {
            // remove PGP check packet
            if (client.profile.proto == Protocols.XMPP)
            {
                if (client.session.IqGrabber != null)
                {
                    if (pgpCheckPacketId != null)
                        client.session.IqGrabber.Remove(pgpCheckPacketId);
                    if (pgpNegPacketId != null)
                        client.session.IqGrabber.Remove(pgpNegPacketId);
                }
            }
            if (inputTimer != null)
            {
                inputTimer.Dispose();
                inputTimer = null;
            }
        }
        #endregion
        #region Status icon
        /// <summary>
        /// Makes exactly the icon that matches show visible and collapses all the others. The loop
        /// count comes from StatusIconNames, so every enum value up to its length needs a template
        /// image.
        /// </summary>
        public void ShowStatusIcon(RosterContact.StatusIcon show)
        {
            // Hide all icons
            for (int i = 0; i < StatusIconNames.Count(); i++)
            {
                Image icon = GetStatusIcon((RosterContact.StatusIcon)i);
                if (i == (int)show)
                {
                    icon.Visibility = Visibility.Visible;
                }
                else
                {
                    icon.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Maps the enum value to its template element name by index, then looks the element up in
        /// the applied template.
        /// </summary>
        private Image GetStatusIcon(RosterContact.StatusIcon name)
        {
            string s = StatusIconNames[(int)name];
            return this.Template.FindName(s, this) as Image;
        }
        #endregion

        #region Visual States
        /// <summary>
        /// Does nothing when the tab has no context menu.
        /// </summary>
        public void DisableOnlineControls()
        {
            if (this.ContextMenu != null)
                this.ContextMenu.IsEnabled = false;
        }

        public void EnableOnlineControls()
        {
            if (this.ContextMenu != null)
                this.ContextMenu.IsEnabled = true;
        }
        #endregion
        #region Accessing interface
        /// <summary>
        /// Chooses the header icon. With subscription both and presence available or subscribed, or
        /// for an OSCAR contact, the icon follows the chat state. Other presences show offline, and
        /// any other subscription shows not signed. Then the pending encryption notice is posted.
        /// Example: subscription both, presence unavailable, not OSCAR → offline icon.
        /// </summary>
        public void InitVisualState()
        {
            if (tabContent != null)
            {
                if (contact.data.subscr == SubscriptionType.both)
                {
                    if ((contact.presence == PresenceType.available) || (contact.presence == PresenceType.subscribed) || (contact.isIcq))
                    {
                        // There is no default case, so a state outside these four leaves the icons
                        // as they were.
                        switch (contact.state)
                        {
                            case StateTypes.NONE:
                            case StateTypes.chat:
                                ShowStatusIcon(RosterContact.StatusIcon.I_ONLINE);
                                break;
                            case StateTypes.away:
                                ShowStatusIcon(RosterContact.StatusIcon.I_AWAY);
                                break;
                            case StateTypes.xa:
                                ShowStatusIcon(RosterContact.StatusIcon.I_NA);
                                break;
                            case StateTypes.dnd:
                                ShowStatusIcon(RosterContact.StatusIcon.I_DND);
                                break;
                        }
                    }
                    else
                    {
                        ShowStatusIcon(RosterContact.StatusIcon.I_OFFLINE);
                    }
                }
                else
                {
                    ShowStatusIcon(RosterContact.StatusIcon.I_NOT_SIGNED);
                }

                ShowEncryptionState();
            }
        }

        /// <summary>
        /// Refreshes the icon, then writes a presence note to the history. OSCAR contacts get a
        /// note only when icqState differs from the last announced value. XMPP contacts get one on
        /// every call. A non-empty status is appended in brackets, e.g. away with "lunch" gives the
        /// away text followed by " (lunch)".
        /// </summary>
        public void UpdateContactState(String status)
        {
            InitVisualState();
            String text = "";

            if (contact.isIcq)
            {
                // With an unchanged OSCAR status, or with Invisible, text stays empty. A non-empty
                // status still produces a note such as " (busy)".
                if (prevContactStatus != contact.icqState)
                {
                    switch (contact.icqState)
                    {
                        case StatusCodes.Online:
                            text = StatusMessageText[1];
                            break;
                        case StatusCodes.SeemsAway:
                            text = StatusMessageText[2];
                            break;
                        case StatusCodes.NotAvailable:
                            text = StatusMessageText[3];
                            break;
                        case StatusCodes.Phantom:
                            text = StatusMessageText[4];
                            break;
                        case StatusCodes.Offline:
                            text = StatusMessageText[0];
                            break;
                        case StatusCodes.Invisible:
                            break;
                    }
                    // Remembered even for Invisible, so returning to a previous status is
                    // announced again.
                    prevContactStatus = contact.icqState;
                }
            }
            else if (contact.data.subscr == SubscriptionType.both)
            {
                if ((contact.presence == PresenceType.available) || (contact.presence == PresenceType.subscribed))
                {
                    switch (contact.state)
                    {
                        case StateTypes.NONE:
                        case StateTypes.chat:
                            text = StatusMessageText[1];
                            break;
                        case StateTypes.away:
                            text = StatusMessageText[2];
                            break;
                        case StateTypes.xa:
                            text = StatusMessageText[3];
                            break;
                        case StateTypes.dnd:
                            text = StatusMessageText[4];
                            break;
                    }
                }
                else
                {
                    text = StatusMessageText[0];
                }
            }
            else
            {
                text = StatusMessageText[5];
            }

            if ((status != null) && (status.Length > 0))
            {
                text = text + " (" + status + ")";
            }

            // Empty text means neither a status change nor a status string, so nothing is posted.
            if (text != String.Empty)
            {
                HistoryMessage msg = new HistoryMessage(contact.data.imId, text, HistoryMessage.MessageType.M_NOTE);
                AddHistoryMessage(msg);
            }
        }
        #endregion
        #region UI Events
        private void closeBtn_Click(Object sender, RoutedEventArgs e)
        {
            // The window closes the tab by contact, not by tab instance.
            chatWindow.CloseContactTab(contact);
        }
        #endregion

        #region Dispatchers
        /// <summary>
        /// Queues the action at normal priority on this tab's dispatcher. The timer callback runs
        /// on a thread-pool thread, and the IQ callbacks run outside WPF, while the UI elements
        /// belong to the dispatcher thread.
        /// </summary>
        private void Dispatch(Action act)
        {
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, act);
        }

        #endregion

        #region Blink
        public void StartBlink()
        {
            // Expects a BlinkElement border in the template. StopBlink hides the same element.
            Border blink = this.Template.FindName("BlinkElement", this) as Border;
            blink.Visibility = Visibility.Visible;
        }

        public void StopBlink()
        {
            Border blink = this.Template.FindName("BlinkElement", this) as Border;
            blink.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Event handlers
        #region Events
        /// <summary>
        /// Clicking the header hands keyboard focus to the message input.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            tabContent.FocusInput();
        }

        /// <summary>
        /// Selecting the tab clears the blink and scrolls down when unread messages were flagged.
        /// It focuses the input and lets the window recompute its taskbar flashing.
        /// </summary>
        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);

            StopBlink();
            if (contact.data.hasMessages)
            {
                tabContent.ScrollTextDown();
            }

            tabContent.FocusInput();

            chatWindow.UpdateTaskBarBlink();
        }
        #endregion
        #endregion
        #region Message functions
        /// <summary>
        /// Posts a notice at most once per setting of firstMessage. The wording depends on
        /// tabContent.EncryptionState at the moment of the call.
        /// </summary>
        public void ShowEncryptionState()
        {
            if (firstMessage)
            {
                firstMessage = false;
                if (tabContent != null)
                {
                    String notice = DORDETEC.Resources.ChatSessionEncrypted;
                    if (!tabContent.EncryptionState)
                        notice = DORDETEC.Resources.ChatSessionNotEncrypted;

                    HistoryMessage msg = new HistoryMessage(contact.ShowName,
                        notice, HistoryMessage.MessageType.M_NOTE);

                    AddHistoryMessage(msg);
                }
            }
        }

        /// <summary>
        /// Mirrors the contact's chat state. Composing and paused only toggle the typing icon,
        /// while active, inactive, none and gone also set typingActive. With typing display off,
        /// the icon stays hidden and typingActive is cleared, which also stops outgoing XMPP typing
        /// notifications.
        /// </summary>
        public void ChangeChatState(Chatstate state)
        {
            if (App.configuration.UserProfile.showTyping)
            {

                switch (state)
                {
                    case Chatstate.None:
                    case Chatstate.inactive:
                    case Chatstate.gone:
                        tabContent.TypingIcon.Visibility = Visibility.Collapsed;
                        typingActive = false;
                        break;
                    case Chatstate.active:
                        tabContent.TypingIcon.Visibility = Visibility.Collapsed;
                        typingActive = true;
                        break;
                    case Chatstate.composing:
                        tabContent.TypingIcon.Visibility = Visibility.Visible;
                        break;
                    case Chatstate.paused:
                        tabContent.TypingIcon.Visibility = Visibility.Collapsed;
                        break;
                }
            }
            else
            {
                tabContent.TypingIcon.Visibility = Visibility.Collapsed;
                typingActive = false;
            }

        }

        /// <summary>
        /// Posts the message into the tab, optionally shows a tray balloon, and logs it to the
        /// history window. It flags unread messages and flashes the window when the tab is not
        /// selected, the window is inactive or the window is hidden.
        /// </summary>
        public void ShowTextMessage(string from, string message)
        {
            HistoryMessage msg = new HistoryMessage(from, message,
                HistoryMessage.MessageType.M_FROM_OTHER);

            AddHistoryMessage(msg);

            if (App.configuration.UserProfile.showBalloon)
            {
                MessageBaloon baloon = new MessageBaloon(contact);
                baloon.BaloonContactName.Content = contact.ShowName;
                baloon.SetText(message);
                // baloonTime is in seconds and is converted to milliseconds, e.g. 5 becomes 5000.
                App.Instance().roster.trayIcon.
                    ShowCustomBalloon(baloon, System.Windows.Controls.Primitives.PopupAnimation.Slide,
                        App.configuration.UserProfile.baloonTime * 1000);
            }


            String name = "";
            // OSCAR contacts are logged under the sender name passed in, and others under their IM
            // id.
            if (contact.isIcq)
                name = from;
            else
                name = contact.data.imId;

            App.Instance().historyWindow.AddHistoryMessage(contact.client.profile.profileName,
                name, message, HistoryMessage.MessageType.M_FROM_OTHER);

            if (!this.IsSelected || !this.chatWindow.IsActive ||
                (this.chatWindow.Visibility == Visibility.Hidden))
            {
                contact.data.hasMessages = true;
                FlashWindow.Flash(chatWindow, UInt32.MaxValue);
            }
        }
        /// <summary>
        /// Plain text arriving while encryption is on switches it off and reposts the notice. The
        /// plugin hook gets false here and true from OnEncryptedMessage.
        /// </summary>
        public void OnTextMessage(string text)
        {
            if (tabContent.EncryptionState)
            {
                firstMessage = true;
                tabContent.EncryptionState = false;
                ShowEncryptionState();
            }

            ChatWindow.PlaySound(App.configuration.UserProfile.messageSound, false);
            text = App.PluginMessage(client.profile.profileName, contact, false, text);
            ShowTextMessage(contact.ShowName, text);
        }

        /// <summary>
        /// Decrypts with the local private key file and the runtime PGP password. On any failure it
        /// reports an error and drops the message, so nothing reaches the history, the sound or the
        /// plugins.
        /// </summary>
        public void OnEncryptedMessage(string text)
        {
            try
            {
                text = PGP.PGPTools.Decrypt(text, SJConfig.GetPrivateKeyFileName(), App.RTPGPPassword);
                // Embedded NUL characters become spaces before the text is shown or logged.
                text = text.Replace("\0", " ");
            }
            catch (Exception e)
            {
                App.HandleError(String.Format(DORDETEC.Resources.ErrorDecryptingMessage, contact.data.imId) + ": " + e.Message, e);
                return;
            }

            // Encryption is switched on only for contacts that already hold a PGP key. Otherwise
            // the message is shown but the state is unchanged.
            if (!tabContent.EncryptionState)
            {
                if (contact.data.hasPGP)
                {
                    firstMessage = true;
                    tabContent.EncryptionState = true;
                }
            }

            ChatWindow.PlaySound(App.configuration.UserProfile.encryptedSound, false);

            // Posts a notice only if the state just flipped, or if a notice was still pending.
            ShowEncryptionState();
            text = App.PluginMessage(client.profile.profileName, contact, true, text);
            ShowTextMessage(contact.ShowName, text);
        }

        /// <summary>
        /// The chat state is applied before the body check, so body-less typing notifications still
        /// update the typing icon.
        /// </summary>
        public void ReceiveMessage(Message msg)
        {
            ChangeChatState(msg.Chatstate);
            if ((msg.Body != null) && (msg.Body.Length > 0))
            {
                // process message
                Element encrypted = msg.SelectSingleElement("x");
                bool isEncrypted = false;
                if (encrypted != null && encrypted.Namespace == "jabber:x:encrypted")
                    isEncrypted = true;

                // Blinks only a tab that is not currently selected.
                if (!IsSelected)
                {
                    StartBlink();

                }

                if (!isEncrypted)
                {
                    OnTextMessage(msg.Body);
                }
                else
                {
                    OnEncryptedMessage(encrypted.Value);
                }
            }
        }

        /// <summary>
        /// Classifies OSCAR text in this order: PGP check, key exchange, then encrypted or plain
        /// chat. Check and exchange messages drive key negotiation and never reach the history.
        /// </summary>
        public void ReceiveIcqMessage(string msg)
        {
            if ((msg != null) && (msg.Length > 0))
            {

                if (CipherTools.IsIcqPgpCheck(msg))
                {
                    // process PGP check message from ICQ
                    string fingerprint = CipherTools.ExtractIcqPgpFingerprint(msg);
                    ProcessIcqCheck(fingerprint);
                }
                else if (CipherTools.IsIcqPgpNegotiation(msg))
                {
                    // process pgp exchange message from icq
                    AssignIcqPgpKey(msg);
                }
                else
                {

                    bool isEncrypted = CipherTools.IsIcqEncryptedMsg(msg);

                    // process message
                    if (!IsSelected)
                    {
                        StartBlink();
                    }

                    if (!isEncrypted)
                    {
                        OnTextMessage(msg);
                    }
                    else
                    {
                        char[] trim = new char[] { '\n', '\r', '\t', ' ' };
                        // The raw encrypted text is logged to the console before its envelope is
                        // removed.
                        App.Instance().roster.xmlConsole.AddIncomingText(this.client.profile.profileName, msg);
                        msg = CipherTools.ExtractIcqPgpMsg(msg);
                        OnEncryptedMessage(msg.Trim(trim));
                    }
                }
            }
        }

        // Send message to inform contact about pgp
        public void SendPGPCheck()
        {
            // Sends our fingerprint only, as an IQ get to the contact's full JID. PGPCheckResult
            // handles the reply.
            SJPGPCheckIQ check = new SJPGPCheckIQ(IqType.get, new Jid(contact.GetFullJid()));

            PgpPublicKey publicKey = PGP.PGPTools.ReadPublicKey(DORDETEC.Config.SJConfig.GetPublicKeyFileName());
            check.Query.Fingerprint = PGP.PGPTools.BytesToHex(publicKey.GetFingerprint());
            // Stored so PGPCheckResult ignores replies to any earlier check.
            pgpCheckPacketId = check.Id;

            client.session.IqGrabber.SendIq(check, new IqCB(PGPCheckResult), null);
        }

        /// <summary>
        /// Like SendPGPCheck, but it also carries our armored public key. The reply goes to
        /// PGPNegotiationResult.
        /// </summary>
        public void SendPGPExchange()
        {
            SJPGPCheckIQ check = new SJPGPCheckIQ(IqType.get, new Jid(contact.GetFullJid()));

            PgpPublicKey publicKey = PGP.PGPTools.ReadPublicKey(DORDETEC.Config.SJConfig.GetPublicKeyFileName());

            check.Query.Fingerprint = PGP.PGPTools.BytesToHex(publicKey.GetFingerprint());
            check.Query.PublicKey = PGP.PGPTools.PublicKeyToString(publicKey);

            // Overwrites any earlier id, so only the reply to the latest exchange is processed.
            pgpNegPacketId = check.Id;

            client.session.IqGrabber.SendIq(check, new IqCB(PGPNegotiationResult), null);
        }
        #region PGP callbacks
        // Callback that analyzes respond on public key exchange
        private void PGPNegotiationResult(object sender, IQ iq, object data)
        {
            // Runs on the UI thread because it shows dialogs and changes tab state. It handles
            // only the reply to the latest exchange and marks the next notice as due.
            Dispatch(() =>
            {
                if (iq.Id == pgpNegPacketId)
                {
                    ChatWindow.PlaySound(App.configuration.UserProfile.systemSound, false);
                    firstMessage = true;
                    switch (iq.Type)
                    {
                        case IqType.result:
                            // exchange public keys/fingerprints with remote contact
                            SJPGPCheck result = new SJPGPCheck();
                            // A missing tag leaves the field null, and IsPublicKey below then
                            // decides between the accept and clear branches.
                            result.Fingerprint = iq.Query.HasTag("fingerprint") ? iq.Query.GetTag("fingerprint") : null;
                            result.PublicKey = iq.Query.HasTag("pkey") ? iq.Query.GetTag("pkey") : null;

                            // find remote contact
                            RosterContact remoteContact = client.FindContact(iq.From.Bare);
                            if (remoteContact != null)
                            {
                                try
                                {
                                    // analyze public key
                                    string pKeyData;
                                    // Validates the received key and outputs the key data that is
                                    // stored and later used by SendMessage for encryption.
                                    if (PGP.PGPTools.IsPublicKey(result.PublicKey, out pKeyData))
                                    {
                                        // calculate fingerprint of remote public key
                                        string fingerprint = PGP.PGPTools.BytesToHex(PGP.PGPTools.PublicKeyFromString(pKeyData).GetFingerprint());

                                        // process remote key and fingerprint
                                        if (!remoteContact.data.hasPGP)
                                        {
                                            // we don't have keys. assign keys to contact
                                            remoteContact.data.hasPGP = true;
                                            // On first contact the key and the peer's stated
                                            // fingerprint are stored, and awaiting is cleared.
                                            remoteContact.data.pKeyData = pKeyData;
                                            remoteContact.data.pKeyFingerprint = result.Fingerprint;
                                            remoteContact.data.awaitingPgpExchange = false;
                                            MBox.Show(DORDETEC.Resources.CommonPGPEncryption,
                                                String.Format(DORDETEC.Resources.PGPNegotiationComplete, iq.From.Bare) + "\n" +
                                                DORDETEC.Resources.PGPWillBeEncrypted);

                                            // Sends our key back. The peer's reply comes back here
                                            // with hasPGP already set, so it reaches the
                                            // fingerprint comparison instead of this branch.
                                            SendPGPExchange();
                                        }
                                        else if (fingerprint != remoteContact.data.pKeyFingerprint)
                                        {
                                            // key was changed by someone! very bad... 
                                            bool? accept = MBox.Confirm(DORDETEC.Resources.PGPPublicKey,
                                                string.Format(DORDETEC.Resources.PGPPublicKeyChanged, remoteContact.data.imId) + "\n" +
                                                DORDETEC.Resources.PGPKeyExchangeRequest, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);

                                            // Only an explicit Yes replaces the stored key. No, or
                                            // a closed dialog (null), keeps the old one.
                                            if (accept == true)
                                            {
                                                remoteContact.data.hasPGP = true;
                                                remoteContact.data.pKeyData = pKeyData;
                                                remoteContact.data.pKeyFingerprint = fingerprint;

                                                MBox.Show(DORDETEC.Resources.CommonPGPEncryption,
                                                    String.Format(DORDETEC.Resources.PGPNegotiationComplete, remoteContact.data.imId) + "\n" +
                                                    DORDETEC.Resources.PGPWillBeEncrypted);
                                            }

                                        }
                                        // Reached for every key that parses, whichever branch ran
                                        // above.
                                        tabContent.EncryptionState = true;
                                    }
                                    else
                                    {
                                        // A key that does not parse clears all PGP data for the
                                        // contact and turns encryption off.
                                        remoteContact.data.hasPGP = false;
                                        remoteContact.data.pKeyData = String.Empty;
                                        remoteContact.data.pKeyFingerprint = String.Empty;
                                        remoteContact.data.awaitingPgpExchange = false;
                                        remoteContact.data.pKeyData = "";
                                        tabContent.EncryptionState = false;
                                        MBox.Error(DORDETEC.Resources.PGPNegotiationFail + " " + remoteContact.data.imId);
                                    }

                                    // Persists the contact data and then refreshes its roster
                                    // display.
                                    client.SaveRosterContact(remoteContact);
                                    remoteContact.InitVisualState();
                                }
                                catch (Exception e)
                                {
                                    // Key parsing or storage failures are reported, and nothing is
                                    // saved.
                                    MBox.Error(e, DORDETEC.Resources.PGPNegotiationFail + " '" +
                                        e.Message + "'");
                                }
                            }
                            else
                            {
                                MBox.Error(DORDETEC.Resources.ErrorUnknownIQ + " '" + iq.From.Bare + "'");
                            }
                            break;
                        // An error IQ means the peer did not accept the negotiation request.
                        case IqType.error:
                            // remote client is not compatible with this program
                            MBox.Error(DORDETEC.Resources.PGPNegotiationFail + " '" + iq.From.Bare + "'.\n" +
                                DORDETEC.Resources.PGPWillBeEncrypted);
                            break;
                        default:
                            break;
                    }
                }
            }
            );
        }

        // Callback that analyzes respond on pgp check
        private void PGPCheckResult(object sender, IQ iq, object data)
        {
            Dispatch(() =>
            {
                // Handles only the reply to the latest check. Error and other IQ types are
                // ignored.
                if (iq.Id == pgpCheckPacketId)
                {
                    switch (iq.Type)
                    {
                        case IqType.result:
                            // exchange public keys/fingerprints with remote contact
                            SJPGPCheck result = new SJPGPCheck();
                            result.Fingerprint = iq.Query.HasTag("fingerprint") ? iq.Query.GetTag("fingerprint") : null;
                            result.PublicKey = iq.Query.HasTag("pkey") ? iq.Query.GetTag("pkey") : null;

                            // find remote contact
                            RosterContact remoteContact = client.FindContact(iq.From.Bare);
                            if (remoteContact != null)
                            {
                                // With a stored key, a different fingerprint asks the user before
                                // exchanging, while a matching one exchanges at once. Without a
                                // key the exchange is always started. The fingerprints are
                                // compared as exact strings.
                                if (remoteContact.data.hasPGP)
                                {
                                    // we already have key. ask user about fingerprint
                                    if (remoteContact.data.pKeyFingerprint != result.Fingerprint)
                                    {
                                        bool? res = MBox.Confirm(DORDETEC.Resources.PGPPublicKey,
                                            string.Format(DORDETEC.Resources.PGPPublicKeyChanged, iq.From.Bare) + "\n" +
                                            DORDETEC.Resources.PGPKeyExchangeRequest, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);

                                        if (res == true)
                                        {
                                            remoteContact.data.awaitingPgpExchange = true;
                                            SendPGPExchange();
                                        }
                                    }
                                    else
                                    {
                                        remoteContact.data.awaitingPgpExchange = false;
                                        SendPGPExchange();
                                    }
                                }
                                else
                                {
                                    remoteContact.data.awaitingPgpExchange = true;
                                    SendPGPExchange();
                                }
                                // Refreshes the roster entry so the awaiting flag set above shows
                                // up.
                                remoteContact.InitVisualState();
                            }
                            else
                            {
                                MBox.Error(DORDETEC.Resources.ErrorUnknownIQ + " '" + iq.From.Bare + "'");
                            }
                            break;
                    }
                }
            }
           );
        }
        #endregion
        #endregion
        #region OSCAR Encryption
        /// <summary>
        /// Clears the sent-check flag and refreshes the contact's roster display.
        /// </summary>
        public void ResetIcqPgpState()
        {
            icqPgpCheckAwaits = false;
            contact.InitVisualState();
        }

        /// Send message to inform contact about pgp
        public void CheckIcqPGP()
        {
            // Resetting first and setting the flag only after sending means a failed key read
            // leaves the flag false.
            ResetIcqPgpState();

            PgpPublicKey publicKey = PGP.PGPTools.ReadPublicKey(DORDETEC.Config.SJConfig.GetPublicKeyFileName());

            string imId = contact.data.imId;
            // Builds the OSCAR check message carrying our fingerprint as hex and sends it as
            // ordinary chat text.
            string msg = CipherTools.BuildIcqPgpCheckMsg(PGP.PGPTools.BytesToHex(publicKey.GetFingerprint()));

            contact.client.SendMessage(imId, msg);
            icqPgpCheckAwaits = true;
            contact.data.awaitingPgpExchange = true;
        }

        /// <summary>
        /// Answers an incoming OSCAR check. It sends our own check first if none is outstanding,
        /// then compares the peer's fingerprint with the stored one. A match turns encryption on
        /// and sends our key. A mismatch sends our key only after the user confirms. An unknown
        /// contact has its fingerprint stored and gets our key.
        /// </summary>
        public void ProcessIcqCheck(string fingerprint)
        {
            if ((contact != null) && (!String.IsNullOrEmpty(fingerprint)))
            {
                // When both sides start checks, each check is answered with our own check only
                // once, because CheckIcqPGP sets icqPgpCheckAwaits.
                if (!icqPgpCheckAwaits)
                {
                    CheckIcqPGP();
                }

                // Leading CR and LF left over from extraction would make equal fingerprints
                // compare as different.
                fingerprint = fingerprint.TrimStart("\r\n".ToCharArray());

                if (contact.data.hasPGP)
                {
                    // we already have key. ask user about fingerprint
                    if (contact.data.pKeyFingerprint != fingerprint)
                    {
                        bool? res = MBox.Confirm(DORDETEC.Resources.PGPPublicKey,
                            string.Format(DORDETEC.Resources.PGPPublicKeyChanged, contact.data.imId) + "\n" +
                            DORDETEC.Resources.PGPKeyExchangeRequest, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);

                        if (res == true)
                        {
                            SendIcqPkey();
                        }
                    }
                    else
                    {
                        tabContent.EncryptionState = true;
                        SendIcqPkey();
                        contact.data.awaitingPgpExchange = false;
                    }
                }
                else
                {
                    // Only the fingerprint is stored here. hasPGP is set when the peer's key
                    // arrives in AssignIcqPgpKey.
                    contact.data.pKeyFingerprint = fingerprint;
                    SendIcqPkey();
                }

                contact.InitVisualState();
            }
            else
            {
                // A null contact or an empty fingerprint is reported as an unknown request.
                MBox.Error(DORDETEC.Resources.ErrorUnknownIQ);
            }
        }

        /// Send public key to icq contact
        public void SendIcqPkey()
        {
            string pKeyData;
            if (PGP.PGPTools.IsPublicKeyFile(DORDETEC.Config.SJConfig.GetPublicKeyFileName(), out pKeyData))
            {
                string msg = CipherTools.BuildIcqPgpExchangeMsg(PGP.PGPTools.RemoveLineFeeds(pKeyData));
                string imId = contact.data.imId;
                if (msg.Length > 0)
                {

                    contact.client.SendMessage(imId, msg);
                    contact.data.awaitingPgpExchange = false;
                }
            }
        }

        /// <summary>
        /// OSCAR counterpart of PGPNegotiationResult. It validates the received key and stores the
        /// fingerprint computed from it. On a first key it sends ours back, and on a changed key it
        /// asks the user. A key that does not parse clears the data and turns encryption off.
        /// </summary>
        private void AssignIcqPgpKey(string msg)
        {
            try
            {
                string pKeyData = CipherTools.ExtractIcqPgpKey(msg);

                string keyData;
                if (PGP.PGPTools.IsPublicKey(pKeyData, out keyData))
                {
                    string fingerprint = PGP.PGPTools.BytesToHex(
                        PGP.PGPTools.PublicKeyFromString(keyData).GetFingerprint());

                    // process remote key and fingerprint
                    if (!contact.data.hasPGP)
                    {
                        contact.data.hasPGP = true;
                        contact.data.pKeyData = keyData;
                        contact.data.pKeyFingerprint = fingerprint;
                        MBox.Show(DORDETEC.Resources.CommonPGPEncryption,
                            String.Format(DORDETEC.Resources.PGPNegotiationComplete, contact.data.imId) + "\n" +
                            DORDETEC.Resources.PGPWillBeEncrypted);
                        // Sends our key in reply. A later exchange with the same key reaches
                        // neither this branch nor the confirmation, only EncryptionState.
                        SendIcqPkey();
                    }
                    else if (fingerprint != contact.data.pKeyFingerprint)
                    {
                        // key was changed by someone! very bad... 
                        bool? accept = MBox.Confirm(DORDETEC.Resources.PGPPublicKey,
                            string.Format(DORDETEC.Resources.PGPPublicKeyChanged, contact.data.imId) + "\n" +
                            DORDETEC.Resources.PGPKeyExchangeRequest, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);

                        if (accept == true)
                        {
                            contact.data.hasPGP = true;
                            contact.data.pKeyData = keyData;
                            contact.data.pKeyFingerprint = fingerprint;
                        }
                    }
                    tabContent.EncryptionState = true;
                }
                else
                {
                    contact.data.hasPGP = false;
                    contact.data.pKeyData = String.Empty;
                    contact.data.pKeyFingerprint = String.Empty;
                    tabContent.EncryptionState = false;
                }
                // Saves and refreshes in both outcomes. A thrown exception skips both and is
                // reported instead.
                client.SaveRosterContact(contact);
                contact.InitVisualState();
            }
            catch (Exception e)
            {
                MBox.Error(e, DORDETEC.Resources.PGPNegotiationFail + " '" +
                    e.Message + "'");
            }
        }
        #endregion

        public void ReinitEncryption()
        {

        }

        /// <summary>
        /// Sends optional when it is non-empty, otherwise the input box text with trailing
        /// whitespace removed. optional itself is not trimmed. Encryption is used only while
        /// EncryptionState is on and the stored key parses. Otherwise the text goes out plain and
        /// encryption is switched off.
        /// </summary>
        public void SendMessage(string optional = null)
        {
            char[] trim = new char[] { '\n', '\r', '\t', ' ' };


            String currentMsg = optional;
            if (String.IsNullOrEmpty(optional))
                currentMsg = tabContent.MessageText.Text.TrimEnd(trim);
            

            if (contact.client.profile.proto == Protocols.OSCAR)
            {

                string imId = contact.data.imId;

                // Whitespace-only input trims to empty, e.g. "  \n" becomes "", and nothing is
                // sent.
                if (currentMsg.Length > 0)
                {

                    string keyData;
                    if (tabContent.EncryptionState &&
                        PGP.PGPTools.IsPublicKey(contact.data.pKeyData, out keyData))
                    {
                        // send encrypted message
                        try
                        {

                            // The armor header and footer are stripped and the rest is wrapped in
                            // the OSCAR envelope. ReceiveIcqMessage undoes this with
                            // ExtractIcqPgpMsg.
                            string serverMsg = PGP.PGPTools.EncryptWithTextKey(currentMsg, keyData);

                            serverMsg = CipherTools.BuildIcqCryptedMsg(PGP.PGPTools.RemoveHeaderAndFooter(serverMsg));


                            App.Instance().roster.xmlConsole.AddOutgoingText(this.client.profile.profileName, serverMsg);

                            contact.client.SendMessage(imId, serverMsg);
                            
                        }
                        catch (Exception e)
                        {
                            // Returns before any history entry, so a message that failed to
                            // encrypt does not appear as sent.
                            App.HandleError(DORDETEC.Resources.ErrorEncryptingMessage + ": " + e.Message, e);
                            return;
                        }

                    }
                    else
                    {
                        // send usual message
                        tabContent.EncryptionState = false;
                        contact.client.SendMessage(imId, currentMsg);

                    }

                    // Switching to plain above does not set firstMessage, so a notice appears here
                    // only if one was already pending.
                    ShowEncryptionState();

                    String from = "";
                    // The sender label is the profile's user name if set, otherwise its IM id, or
                    // the profile name for contacts not flagged as OSCAR.
                    if (contact.isIcq)
                    {
                        if (contact.client.profile.userName.Length != 0)
                        {
                            from = contact.client.profile.userName;
                        }
                        else
                        {
                            from = contact.client.profile.imId;
                        }
                    }
                    else
                    {
                        from = contact.client.profile.profileName;
                    }
                    HistoryMessage msg = new HistoryMessage(from, currentMsg
                        , HistoryMessage.MessageType.M_FROM_ME);
                    AddHistoryMessage(msg);
                    // Logged under the contact's name, while the XMPP path logs under the IM id.
                    App.Instance().historyWindow.AddHistoryMessage(contact.client.profile.profileName,
                        contact.data.name, currentMsg, HistoryMessage.MessageType.M_FROM_ME);
                }
            }
            else if (contact.client.profile.proto == Protocols.XMPP)
            {
                if (currentMsg.Length > 0)
                {
                    String notice = currentMsg;
                    Message msg = null;
                    String keyData;
                    // keyData holds the validated key text that IsPublicKey outputs and
                    // EncryptWithTextKey uses.
                    if (tabContent.EncryptionState &&
                        PGP.PGPTools.IsPublicKey(contact.data.pKeyData, out keyData))
                    {
                        // send encrypted message
                        try
                        {
                            notice = PGP.PGPTools.EncryptWithTextKey(currentMsg, keyData);

                            notice = PGP.PGPTools.RemoveHeaderAndFooter(notice);
                            // Ciphertext without armor goes in an x element in the
                            // jabber:x:encrypted namespace, matching what ReceiveMessage detects.
                            Element encrypted = new Element("x", notice,
                                "jabber:x:encrypted");

                            // The body is only a fixed placeholder, and the readable text travels
                            // encrypted in the child element.
                            msg = new Message(new Jid(contact.GetFullJid()), new Jid(client.GetFullFrom()),
                                                  MessageType.chat, "encrypted message");
                            msg.AddChild(encrypted);

                        }
                        catch (Exception e)
                        {
                            App.HandleError(DORDETEC.Resources.ErrorEncryptingMessage + ": " + e.Message, e);
                            return;
                        }
                    }
                    else
                    {
                        // send usual message
                        tabContent.EncryptionState = false;
                        msg = new Message(new Jid(contact.GetFullJid()), new Jid(client.GetFullFrom()),
                            MessageType.chat, notice);

                    }

                    ShowEncryptionState();

                    // Every outgoing message carries a chat state, active with typing display on
                    // and inactive with it off.
                    if (App.configuration.UserProfile.showTyping)
                    {
                        msg.Chatstate = Chatstate.active;
                    }
                    else
                    {
                        msg.Chatstate = Chatstate.inactive;
                    }
                    contact.client.session.Send(msg);

                    HistoryMessage hm = new HistoryMessage(contact.client.profile.profileName, currentMsg
                        , HistoryMessage.MessageType.M_FROM_ME);
                    AddHistoryMessage(hm);

                    App.Instance().historyWindow.AddHistoryMessage(contact.client.profile.profileName,
                        contact.data.imId, currentMsg, HistoryMessage.MessageType.M_FROM_ME);
                }
            }
        }
        #region History messages
        /// <summary>
        /// HistoryMessage is added directly as a document block. The insert and the caret move are
        /// grouped in one change, then the caret moves to the document end and the view scrolls
        /// down.
        /// </summary>
        private void AddHistoryMessage(HistoryMessage msg)
        {
            tabContent.MessageHistory.BeginChange();
            tabContent.MessageHistory.Document.Blocks.Add(msg);

            TextPointer caret = tabContent.MessageHistory.CaretPosition.DocumentEnd;

            if (caret != null)
                tabContent.MessageHistory.CaretPosition = caret;

            tabContent.MessageHistory.EndChange();
            tabContent.ScrollTextDown();
        }

        
        #endregion
        #region UI Events
        /// <summary>
        /// Starts the one-second typing timer only if none is running. It fires once immediately,
        /// with this tab as its state.
        /// </summary>
        void SJChatTab_GotFocus(object sender, RoutedEventArgs e)
        {
            if (contact != null)
                chatWindow.UpdateTaskBarBlink();

            if (inputTimer == null)
                inputTimer = new System.Threading.Timer(CheckTimer, this, 0, 1000);
        }

        /// <summary>
        /// The stop notification is sent only when a timer was running, so repeated LostFocus
        /// events send nothing extra.
        /// </summary>
        void SJChatTab_LostFocus(object sender, RoutedEventArgs e)
        {
            if (inputTimer != null)
            {
                inputTimer.Dispose();
                inputTimer = null;
                if (contact != null)
                {
                    if (contact.isIcq)
                        NotifyIcqStopTyping();
                    else
                        NotifyStopTyping();
                }
            }

        }

        /// <summary>
        /// Runs on a thread-pool thread every second and defers its work to the UI thread. XMPP
        /// needs typingActive, while OSCAR only needs a sent typing notice. Example: lastInput at
        /// 5.0 s and a tick at 7.5 s give 2.5 &gt; 2.0, so the stop notification goes out.
        /// </summary>
        public void CheckTimer(object state)
        {
            Dispatch(() =>
                {
                    if (typingSent && (typingActive || contact.isIcq))
                    {

                        // state is the tab passed when the timer was created, which is this tab.
                        SJChatTab tab = state as SJChatTab;
                        DateTime dt = DateTime.Now;
                        if ((dt - tab.lastInput).TotalSeconds > 2.0)
                        {
                            if (contact.isIcq)
                                NotifyIcqStopTyping();
                            else
                                NotifyStopTyping();
                        }
                    }
                }
              );
        }

        public void NotifyStopTyping()
        {
            // Only a pause that follows a sent composing notice goes out, as a body-less message
            // with the paused chat state.
            if (App.configuration.UserProfile.showTyping && typingSent && typingActive)
            {
                typingSent = false;
                Message msg = new Message(new Jid(contact.GetFullJid()), new Jid(client.GetFullFrom()));
                msg.Type = MessageType.chat;
                msg.Body = null;
                msg.Chatstate = Chatstate.paused;
                contact.client.session.Send(msg);
            }
        }

        /// <summary>
        /// Each call refreshes lastInput, but only the first call after a stop sends the composing
        /// state, and only once the contact has reported active.
        /// </summary>
        public void NotifyTyping()
        {
            if (App.configuration.UserProfile.showTyping)
            {


                lastInput = DateTime.Now;
                if (!typingSent && typingActive)
                {
                    typingSent = true;
                    Message msg = new Message(new Jid(contact.GetFullJid()), new Jid(client.GetFullFrom()));
                    msg.Type = MessageType.chat;
                    msg.Body = null;
                    msg.Chatstate = Chatstate.composing;
                    contact.client.session.Send(msg);
                }
            }
        }

        /// <summary>
        /// Unlike the XMPP version it does not need typingActive. It only needs a sent typing
        /// notice.
        /// </summary>
        public void NotifyIcqStopTyping()
        {
            if (App.configuration.UserProfile.showTyping)
            {
                if (typingSent)
                {
                    typingSent = false;
                    contact.client.SendStopTypingNotification(contact.data.imId);
                }
            }
        }

        /// <summary>
        /// Each call refreshes lastInput, but only the first call after a stop sends the typing
        /// notification through the client.
        /// </summary>
        public void NotifyIcqTyping()
        {
            if (App.configuration.UserProfile.showTyping)
            {
                lastInput = DateTime.Now;
                if (!typingSent)
                {
                    typingSent = true;
                    contact.client.SendTypingNotification(contact.data.imId);
                }
            }
        }

        #endregion
    }
}
