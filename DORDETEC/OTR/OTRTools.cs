/*
 * Connects one chat tab to an OTR session manager for one contact. Outgoing text enters through
 * EncryptAndSend and received protocol text through ProcessOtrMessage or Decrypt. The manager
 * answers through OnOtrEvent, whose Send, SendData, heartbeat and SMP cases pass wire text to
 * SendMessage, which uses an XMPP stanza or the client's own send call. In Wim mode, text typed
 * after the first decrypted message is queued, and later Message and GetHeartBeat events drain
 * that queue one item per event on a background task under _locker. IsReady and _firstMessage are
 * set by the SetUp, Close and ConnectionClosed events, and they gate heartbeats, history notes and
 * the authentication dialog.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using agsXMPP.Xml.Dom;
using OTRLib.OTR.OTRInterface;
using DORDETEC.Main;
using DORDETEC.Main.Enums;
using DORDETEC.Utilities;
using DORDETEC.Windows;
using System.Windows;
using System.Windows.Threading;
using agsXMPP.protocol.client;
using OTRLib.OTR.OTRExceptions;
using MessageType = agsXMPP.protocol.client.MessageType;
using System.Threading.Tasks;
using Message = agsXMPP.protocol.client.Message;

namespace DORDETEC.OTR
{
    /// <summary>
    /// Each instance serves a single tab, and ContactName is the session key for every call it
    /// makes to the manager.
    /// </summary>
    public class OTRTools
    {
        /// <summary>
        /// Chosen once in the constructor. Wim turns on queuing and the delayed drain tasks, while
        /// Other encrypts each message at once and answers events with plain heartbeats.
        /// </summary>
        private readonly ExchangeMode _exchangeMode = ExchangeMode.Other;

        /// <summary>
        /// Plain text waiting to be encrypted in Wim mode. It is a concurrent queue because callers
        /// fill it while tasks started in OnOtrManagerEventHandler empty it.
        /// </summary>
        private readonly ConcurrentQueue<string> _queueMessageOriginal = new ConcurrentQueue<string>();

        /// <summary>
        /// Stays true until the first Message event arrives and is set back to true by Close and
        /// ConnectionClosed. While it is true, EncryptAndSend encrypts immediately even in Wim
        /// mode.
        /// </summary>
        private bool _firstMessage = true;

        private readonly OtrSessionManager _otrSessionManager;
        /// <summary>
        /// Serializes the background drain tasks, so two tasks never dequeue and sleep at the same
        /// time.
        /// </summary>
        private readonly object _locker = new object();
        private readonly SjChatTab _tab;

        /// <summary>
        /// Dequeues at most one message and encrypts it for the contact. It returns true only when
        /// a message was actually taken, which lets callers fall back to a heartbeat or a blank
        /// message when the queue is empty. TryDequeue alone decides the result; the IsEmpty test
        /// only skips it early.
        /// </summary>
        private readonly Func<ConcurrentQueue<string>, OtrSessionManager, string, bool> _checkQueueMessage =
            (queueMessage, otrSessionManager, contactName) =>
                {
                    string message;
                    if (!queueMessage.IsEmpty && queueMessage.TryDequeue(out message))
                    {
                        otrSessionManager.EncryptMessage(contactName, message);
                        LogWindow.Log("OtrEvent.Message: SendMessage");
                        return true;
                    }
                    return false;
                };

        public OTRTools(SjChatTab tab)
        {
            _tab = tab;
            ProfileName = tab.Client.Profile.ProfileName;
            ContactName = tab.Contact.Data.ImId;


            // Wim needs the contact's resource to equal "DORDETEC" exactly. The next line then
            // forces ICQ contacts to Other, so an ICQ contact with that resource still ends up in
            // Other mode.
            _exchangeMode = tab.Contact.Data.Resource == "DORDETEC" ? ExchangeMode.Wim : ExchangeMode.Other;
            _exchangeMode = tab.Contact.IsIcq ? ExchangeMode.Other : _exchangeMode;

            _otrSessionManager = new OtrSessionManager(ProfileName);
            // The handler is attached before any session call, so events raised by the calls below
            // already have a listener.
            _otrSessionManager.OnOtrEvent += OnOtrManagerEventHandler;

            LogWindow.Log(
                string.Format(
                    "OTR creating session with {0}, Resource={1}, Protocol={2}, ExchangeMode={3} ",
                    _tab.Contact.Data.ImId,
                    tab.Contact.Data.Resource,
                    tab.Contact.IsIcq ? Protocols.Icq : Protocols.XMPP,
                    _exchangeMode));

            _otrSessionManager.CreateOtrSession(ContactName);
        }

        public string ContactName { get; set; }

        public string ProfileName { get; set; }

        public bool IsReady { get; set; }

        /// <summary>
        /// Recreates the session when the manager no longer reports it as valid, then requests OTR
        /// using the entry at index 2 of the supported version list.
        /// </summary>
        public void RequestOtrSession()
        {
            if (!_otrSessionManager.IsSessionValid(ContactName))
            {
                _otrSessionManager.CreateOtrSession(ContactName);
            }
            _otrSessionManager.RequestOtrSession(_tab.Contact.Data.ImId,
                                                 OtrSessionManager.GetSupportedOtrVersionList()[2]);
        }

        /// <summary>
        /// Only an encrypted session is closed; in any other state this call does nothing.
        /// </summary>
        public void CloseSession()
        {
            if (_otrSessionManager.GetSessionMessageState(ContactName) == OTRLib.OTR.OTRUtilities.OtrMessageState.ENCRYPTED &&
                _otrSessionManager != null)
            {
                _otrSessionManager.CloseSession(ContactName);
            }
        }

        /// <summary>
        /// Closes an encrypted session like the overload above. When nothing is encrypted and
        /// showMessage is set, it instead writes the ended and not-encrypted notes to the history.
        /// </summary>
        public void CloseSession(bool showMessage)
        {
            if (_otrSessionManager.GetSessionMessageState(ContactName) == OTRLib.OTR.OTRUtilities.OtrMessageState.ENCRYPTED &&
                _otrSessionManager != null)
            {
                _otrSessionManager.CloseSession(ContactName);
            }
            else
            {
                if (showMessage)
                {
                    HistoryNote(String.Format(Resources.XmppOtrEnded, ContactName));
                    HistoryNote(Resources.ChatSessionNotEncrypted);
                }
            }
        }

        public void StartOtrSessionHistoryNote()
        {
            HistoryNote(String.Format(Resources.XmppTryBeginOtrSession, ContactName));
        }

        /// <summary>
        /// Hands received OTR text to the manager and ignores null or empty input. If the session
        /// is not registered, it is recreated when invalid and the message is processed once more;
        /// an exception from that retry is not caught here. Argument and null-reference exceptions
        /// are only logged, through Dispatcher.Invoke on the application's UI dispatcher.
        /// </summary>
        public void ProcessOtrMessage(string message)
        {
            try
            {
                if (!String.IsNullOrEmpty(message))
                {
                    _otrSessionManager.ProcessOtrMessage(ContactName, message);
                }
            }
            catch (SessionNotRegistered)
            {
                if (!_otrSessionManager.IsSessionValid(ContactName))
                {
                    _otrSessionManager.CreateOtrSession(ContactName);
                }
                _otrSessionManager.ProcessOtrMessage(ContactName, message);
            }
            catch (ArgumentException ex)
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(
                        () =>
                        LogWindow.Log(String.Format(
                            "OtrTools.ProcessOtrMessage: Exception {0}, Message={1}, StackTrace={2}",
                            ex, ex.Message, ex.StackTrace))), DispatcherPriority.Normal);
            }
            catch (NullReferenceException ex)
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(
                        () =>
                        LogWindow.Log(String.Format(
                            "OtrTools.ProcessOtrMessage: NullReferenceException {0}, Message={1}, StackTrace={2}",
                            ex, ex.Message, ex.StackTrace))), DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// Follows the same steps and retry as ProcessOtrMessage and differs only in its log text.
        /// </summary>
        public void Decrypt(string message)
        {
            try
            {
                if (!String.IsNullOrEmpty(message))
                {
                    _otrSessionManager.ProcessOtrMessage(ContactName, message);
                }
            }
            catch (SessionNotRegistered)
            {
                if (!_otrSessionManager.IsSessionValid(ContactName))
                {
                    _otrSessionManager.CreateOtrSession(ContactName);
                }
                _otrSessionManager.ProcessOtrMessage(ContactName, message);
            }
            catch (ArgumentException ex)
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(
                        () =>
                        LogWindow.Log(String.Format("OtrTools.Decrypt: Exception {0}, Message={1}, StackTrace={2}",
                                                     ex, ex.Message, ex.StackTrace))), DispatcherPriority.Normal);
            }
            catch (NullReferenceException ex)
            {
                Application.Current.Dispatcher.Invoke(
                    new Action(
                        () =>
                        LogWindow.Log(String.Format(
                            "OtrTools.Decrypt: NullReferenceException {0}, Message={1}, StackTrace={2}", ex,
                            ex.Message, ex.StackTrace))), DispatcherPriority.Normal);
            }
        }


        /// <summary>
        /// Empty text is dropped. For the first message, or outside Wim mode, the text is encrypted
        /// at once, with its length passed as the third argument. Otherwise it waits in the queue
        /// until a later Message or GetHeartBeat event drains it.
        /// </summary>
        public void EncryptAndSend(string message)
        {
            if (!String.IsNullOrEmpty(message))
            {
                if (_firstMessage || _exchangeMode != ExchangeMode.Wim)
                {
                    _otrSessionManager.EncryptMessage(ContactName, message, message.Length);
                }
                else
                {
                    _queueMessageOriginal.Enqueue(message);
                }
            }
        }

        /// <summary>
        /// Single exit point for wire text produced by OTR events.
        /// </summary>
        private void SendData(string message)
        {
            SendMessage(message);
        }

        /// <summary>
        /// XMPP profiles send a chat stanza from the client's full JID to the contact's full JID.
        /// Other protocols echo the text to the XML console and send it through the client, both on
        /// the UI dispatcher.
        /// </summary>
        private void SendMessage(string message)
        {
            if (_tab.Contact.Client.Profile.Proto == Protocol.XMPP)
            {
                var msg = new Message(new agsXMPP.Jid(_tab.Contact.GetFullJid()),
                                      new agsXMPP.Jid(_tab.Client.GetFullFrom()),
                                      MessageType.chat, message);
                _tab.Contact.Client.Session.Send(msg);
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        App.Instance().Roster.XmlConsole.AddOutgoingText(ProfileName, message);
                        _tab.Contact.Client.SendMessage(ContactName, message);
                    }), DispatcherPriority.Normal);
            }
        }

        private void SendHeartBeat()
        {
            // A heartbeat is requested only for an encrypted session.
            if (_otrSessionManager.GetSessionMessageState(ContactName) == OTRLib.OTR.OTRUtilities.OtrMessageState.ENCRYPTED)
            {
                _otrSessionManager.SendHeartBeat(ContactName);
            }
        }

        /// <summary>
        /// Обработчик событий OTR.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="e"></param>
        private void OnOtrManagerEventHandler(object source, OtrEventArgs e)
        {
            // Every result of the manager arrives here. Send, SendData, SendHeartBeat while ready,
            // and SMP InProgress carry text that must go out through SendData.
            switch (e.GetOtrEvent())
            {
                case OtrEvent.Message:
                    // Blank or whitespace-only decrypted text is not shown. NUL characters are
                    // stripped before the tab displays the text.
                    if (!String.IsNullOrEmpty(e.GetMessage().Trim()))
                    {
                        _tab.OnOtrTextMessage(e.GetMessage().Replace("\0", ""));
                        LogWindow.Log("OTR Receive encripted");
                    }
                    // Every Message event ends the first-message phase, even a blank one, so later
                    // EncryptAndSend calls in Wim mode go to the queue.
                    _firstMessage = false;
                    LogWindow.Log("OtrEvent.Message: _ Task.Factory.StartNew");
                    if (_exchangeMode == ExchangeMode.Wim)
                    {
                        // Tries the queue up to three times with 10 ms pauses and sends a
                        // heartbeat only if all three tries find nothing. Example: the queue is
                        // empty on the first try and a message is enqueued 5 ms later; the second
                        // try sends it and no heartbeat goes out.
                        Task.Factory.StartNew(() =>
                            {
                                lock (_locker)
                                {
                                    if (_checkQueueMessage(_queueMessageOriginal, _otrSessionManager, ContactName))
                                        return;
                                    Thread.Sleep(10);
                                    if (!_checkQueueMessage(_queueMessageOriginal, _otrSessionManager, ContactName))
                                    {
                                        Thread.Sleep(10);
                                        if (!_checkQueueMessage(_queueMessageOriginal, _otrSessionManager, ContactName))
                                        {
                                            _otrSessionManager.SendHeartBeat(ContactName);
                                        }
                                    }
                                }
                            });
                    }
                    else
                    {
                        // Outside Wim mode, each received message is answered directly with a
                        // heartbeat.
                        _otrSessionManager.SendHeartBeat(ContactName);
                    }
                    break;
                case OtrEvent.Send:
                    SendData(e.GetMessage());

                    LogWindow.Log(string.Format("OTR Send: {0}", e.GetMessage()));
                    break;

                case OtrEvent.SendData:
                    SendData(e.GetMessage());

                    LogWindow.Log(string.Format("OTR SendData: {0}", e.GetMessage()));
                    break;

                case OtrEvent.Close:
                    // History notes are written only if the session had been set up, so a close
                    // before SetUp adds nothing. The state reset below then makes the next session
                    // start in the first-message phase again.
                    if (IsReady)
                    {
                        HistoryNote(String.Format(Resources.XmppOtrEnded, ContactName));
                        HistoryNote(Resources.ChatSessionNotEncrypted);
                    }
                    IsReady = false;
                    _tab.TabContent.OtrEncryptionState = false;
                    _firstMessage = true;
                    LogWindow.Log(string.Format("Encrypted OTR session with {0} closed. Message {1}", e.GetSessionId(),
                                                 e.GetMessage()));
                    LogWindow.Log(string.Format("OTR Error: {0} \n", e.GetErrorMessage()));
                    LogWindow.Log(string.Format("OTR Error Verbose: {0}", e.GetErrorVerbose()));
                    break;

                case OtrEvent.SendHeartBeat:
                    // Heartbeat text is transmitted only while IsReady is true; before that it is
                    // only logged.
                    if (IsReady)
                    {
                        SendData(e.GetMessage());
                    }
                    LogWindow.Log(string.Format("OTR SendHeartBeat: {0}", e.GetMessage()));
                    break;

                case OtrEvent.GetHeartBeat:
                    LogWindow.Log(string.Format("OTR GetHeartBeat: {0}", e.GetMessage()));
                    // In Wim mode with a ready session, the task waits 10 ms, tries the queue,
                    // waits again and tries once more. If both tries find nothing, it encrypts a
                    // single space instead. Every other case replies with a heartbeat.
                    if (_exchangeMode == ExchangeMode.Wim && IsReady)
                    {
                        Task.Factory.StartNew(() =>
                            {
                                lock (_locker)
                                {
                                    Thread.Sleep(10);
                                    if (_checkQueueMessage(_queueMessageOriginal, _otrSessionManager, ContactName))
                                        return;
                                    Thread.Sleep(10);
                                    if (!_checkQueueMessage(_queueMessageOriginal, _otrSessionManager, ContactName))
                                    {
                                        _otrSessionManager.EncryptMessage(ContactName, " ");
                                    }
                                }
                            });
                    }
                    else
                    {
                        _otrSessionManager.SendHeartBeat(ContactName);
                    }
                    break;

                // Switches the tab from its other encryption state to the OTR state and adds a
                // history note. IsReady is taken from the manager's validity check rather than set
                // to true directly.
                case OtrEvent.SetUp:
                    LogWindow.Log(
                        string.Format("Encrypted OTR session with {0} established", e.GetSessionId()));
                    // ReSharper disable ConditionIsAlwaysTrueOrFalse
                    _tab.TabContent.EncryptionState = false;
                    _tab.TabContent.OtrEncryptionState = true;
                    HistoryNote(Resources.ChatSessionEncryptedOTR);
                    // ReSharper restore ConditionIsAlwaysTrueOrFalse
                    IsReady = _otrSessionManager.IsSessionValid(ContactName);
                    // Both branches leave the handler, since nothing follows the switch.
                    if (_exchangeMode == ExchangeMode.Other) return;
                    break;

                case OtrEvent.ExtraKeyRequest:
                    LogWindow.Log("OTR EXTRA_KEY_REQUEST");
                    break;

                case OtrEvent.SmpMessage:
                    // Question and Secret first ask the user through the modal AuthenticateUser
                    // dialog. They call SendNextPackage afterwards whether or not the user
                    // confirmed the dialog.
                    switch (e.GetSmpEvent())
                    {
                        case OtrSmpEvent.Question:
                            HistoryNote(String.Format(Resources.ContactTryAuthOtrSession, ContactName));
                            AuthenticateUser(AuthViewMode.QuestionAndAnswer, e.GetMessage());
                            LogWindow.Log(String.Format("Info: OtrTools OtrEvent.SmpMessage QuestionAndAnswer SmpMessage2"));
                            _otrSessionManager.SendNextPackage(ContactName);
                            LogWindow.Log(String.Format("Info: OtrTools OtrEvent.SmpMessage QuestionAndAnswer SmpMessage2 succesful."));
                            LogWindow.Log(String.Format("Info: OtrTools Waiting for OtrTlvType.SmpMessage3 [OtrSmpState.Expect3]."));
                            break;
                        case OtrSmpEvent.Secret:
                            HistoryNote(String.Format(Resources.ContactTryAuthOtrSession, ContactName));
                            AuthenticateUser(AuthViewMode.SharedSecret);
                            LogWindow.Log(String.Format("Info: OtrTools OtrEvent.SmpMessage Secret SmpMessage2"));
                            _otrSessionManager.SendNextPackage(ContactName);
                            LogWindow.Log(String.Format("Info: OtrTools OtrEvent.SmpMessage Secret SmpMessage2 succesful."));
                            LogWindow.Log(String.Format("Info: OtrTools Waiting for OtrTlvType.SmpMessage3 [OtrSmpState.Expect3]."));
                            break;
                        case OtrSmpEvent.Error:
                            HistoryNote(Resources.OTRAuthenticationInvalid);

                            _otrSessionManager.SendHeartBeat(ContactName);
                            break;
                        case OtrSmpEvent.Success:
                            HistoryNote(Resources.OTRAuthenticationSuccess);
                            // After a successful SMP run, a heartbeat is sent only in Other mode;
                            // any other mode leaves the handler here.
                            if (_exchangeMode != ExchangeMode.Other) return;
                            _otrSessionManager.SendHeartBeat(ContactName);
                            break;
                        case OtrSmpEvent.Fail:
                            HistoryNote(Resources.OTRAuthenticationFailed);
                            break;
                        case OtrSmpEvent.InProgress:
                            SendData(e.GetMessage());
                            break;
                        case OtrSmpEvent.Abort:
                            HistoryNote(Resources.OTRAuthenticationAbort);
                            break;
                    }
                    break;
                // Clears the OTR flag on the tab before the IsReady check. It resets the same
                // state as Close but writes no error details to the log.
                case OtrEvent.ConnectionClosed:
                    // ReSharper disable ConditionIsAlwaysTrueOrFalse
                    _tab.TabContent.OtrEncryptionState = false;
                    // ReSharper restore ConditionIsAlwaysTrueOrFalse
                    if (IsReady)
                    {
                        HistoryNote(String.Format(Resources.XmppOtrEnded, ContactName));
                        HistoryNote(Resources.ChatSessionNotEncrypted);
                    }
                    IsReady = false;
                    _firstMessage = true;

                    LogWindow.Log(string.Format("Encrypted OTR session with {0} closed. Message {1}", e.GetSessionId(),
                                                 e.GetMessage()));
                    break;
            }
        }

        /// <summary>
        /// Пишет сообщения в _tab.
        /// </summary>
        /// <param name="text"></param>
        private void HistoryNote(string text)
        {
            // Notes are stored as MNote history entries under the contact's display name.
            var sm = new HistoryMessage(_tab.Contact.ShowName, text,
                                        HistoryMessage.MessageType.MNote);
            _tab.AddHistoryMessage(sm);
        }

        /// <summary>
        /// Начало аутентификации.
        /// </summary>
        /// <param name="viewMode"></param>
        /// <param name="question"></param>
        private void AuthenticateUser(AuthViewMode viewMode, string question = "")
        {
            // The dialog is modal. The secret reaches the manager only when the dialog returns
            // true, so cancelling or closing it sets no secret.
            var auth = new OTRAuthenticationWindow(viewMode, question);
            auth.ShowDialog();
            if (auth.DialogResult.HasValue && auth.DialogResult.Value)
            {
                _otrSessionManager.SetSmpUserSecret(ContactName, auth.TextBoxSecret.Text);
            }
        }

        public string GetFingerPrint()
        {
            return _otrSessionManager.GetSessionDsaFingerPrint(ContactName);
        }


        /// <summary>
        /// Открывает окно авторизации.
        /// </summary>
        public void ShowOtrAuthenticateContactDialog()
        {
            // The dialog opens only once SetUp has marked the session ready; otherwise a warning
            // is shown.
            if (IsReady)
            {
                var auth = new OTRAuthenticationWindow(App.configuration.UserProfile.DefaultAuthMode,
                                                       String.Empty,
                                                       _otrSessionManager.GetSessionDsaFingerPrint(ContactName),
                                                       _otrSessionManager.GetMyBuddyFingerPrint(ContactName));

                auth.ShowDialog();

                if (!auth.DialogResult.HasValue || !auth.DialogResult.Value)
                    return;
                // An empty secret is not passed on, but SMP below is still started.
                if (!String.IsNullOrEmpty(auth.TextBoxSecret.Text))
                    _otrSessionManager.SetSmpUserSecret(ContactName, auth.TextBoxSecret.Text);
                // QuestionAndAnswer starts SMP with the typed question and SharedSecret starts it
                // without one. ManualFingerprintVerification asks the user to confirm and only
                // adds a history note, with no call to the manager.
                switch (auth.ViewMode)
                {
                    case AuthViewMode.QuestionAndAnswer:
                        _otrSessionManager.StartSmp(ContactName, auth.TextBoxQuestion.Text);
                        break;
                    case AuthViewMode.SharedSecret:
                        _otrSessionManager.StartSmp(ContactName);
                        break;
                    case AuthViewMode.ManualFingerprintVerification:
                        var result = MBox.Confirm(Resources.CommonConfirm, Resources.OtrDoYouCheckFingerPrint,
                                                  Resources.CommonYes,
                                                  Resources.CommonNo);
                        if (result.HasValue && result.Value)
                        {
                            HistoryNote(Resources.MsgHistoryContactAuthenticated);
                        }
                        break;
                }
            }
            else
            {
                MBox.Show(Resources.CaptionWarning, Resources.OTRCantStartMsp);
            }
        }
    }
}
