/*
 * Drives one chat tab for a single contact owned by the parent SJChatTab. It builds the smiley
 * picker and turns key presses in the input box into send, new-line, hide or close actions. It
 * also reports typing to the parent on every key. The PGP toggle, the encrypted/not-encrypted
 * indicators and the parent's firstMessage flag are kept in step by the EncryptionState setter and
 * the Checked/Unchecked handlers. Online-only buttons are switched by DisableOnlineControls and
 * EnableOnlineControls, and copy and paste go through custom command bindings that use the
 * clipboard by hand.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.vcard;

using DORDETEC.Main;

namespace DORDETEC
{
    /// <summary>
    /// Interaction logic for ChatTabContent.xaml
    /// </summary>
    public partial class ChatTabContent : UserControl
    {
        /// <summary>
        /// The setter also drives the four indicators, so they follow the value written even when
        /// the toggle itself is left alone. With no parent, the toggle is only disabled and its
        /// checked state is not touched. Writing the value the toggle already has raises no Checked
        /// or Unchecked event, which keeps the handlers below from looping when they write this
        /// property.
        /// </summary>
        public bool EncryptionState
        {
            get
            {
                return (CryptButton.IsChecked.Value);
            }

            set
            {
                if (parent != null)
                {
                    // Enabling follows hasPGP, so a contact without PGP gets a disabled toggle.
                    CryptButton.IsEnabled = parent.contact.data.hasPGP;
                    CryptButton.IsChecked = value;
                }
                else
                {
                    CryptButton.IsEnabled = false;
                }

                // global state
                if (!value)
                {
                    EncryptedIcon.Visibility = Visibility.Hidden;
                    EncryptedLabel.Visibility = Visibility.Hidden;
                    NotEncryptedIcon.Visibility = Visibility.Visible;
                    NotEncryptedLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    EncryptedIcon.Visibility = Visibility.Visible;
                    EncryptedLabel.Visibility = Visibility.Visible;
                    NotEncryptedIcon.Visibility = Visibility.Hidden;
                    NotEncryptedLabel.Visibility = Visibility.Hidden;
                }
            }
        }

        /// <summary>
        /// Null only after the parameterless constructor. SendMessage, TextBox_KeyDown and most
        /// button handlers dereference it without a check.
        /// </summary>
        private SJChatTab parent = null;

        public ChatTabContent()
        {
            InitializeComponent();

            EncryptionState = false;

            InitEvents();
            InitSmiles();
        }

        public ChatTabContent(SJChatTab parent)
        {
            InitializeComponent();

            // Set before EncryptionState because, for a PGP contact, checking the toggle raises
            // CryptButton_Checked, which uses parent.
            this.parent = parent;

            // clear history
            MessageHistory.Document.Blocks.Clear();

            EncryptionState = parent.contact.data.hasPGP;

            InitEvents();
            DisableOnlineControls();
            InitSmiles();
        }

        /// <summary>
        /// Runs whenever WPF asks whether Copy may execute on the history box, not only on Ctrl+C,
        /// so it only reports whether there is a selection. Marking it Handled keeps the
        /// RichTextBox's built-in copy from running; CommandBinding_ExecutedCopy copies instead.
        /// </summary>
        private void CommandBinding_CanExecuteCopy(
            object sender,
            CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !MessageHistory.Selection.IsEmpty;
            e.Handled = true;
        }

        private void CommandBinding_ExecutedCopy(
            object sender,
            ExecutedRoutedEventArgs e)
        {
            HandleHistoryClipboard();

            e.Handled = true;
        }

        private void SmileButtonClick(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            String text = button.ToolTip as String;

            // global
            InsertTextContent(text);

            // single
            SmileMenu.IsSubmenuOpen = false;
            FocusInput();
        }

        private void InitSmiles()
        {
            SmileStack.Children.Clear();

            WrapPanel stackLine = new WrapPanel();

            // Builds 80 buttons, from 001.png to 080.png, in rows of ten. A row is added after
            // every tenth button, giving eight rows; the ninth WrapPanel stays empty and is never
            // added. A bound that is not a multiple of ten would drop the last partial row.
            for (Int32 i = 1; i < 81; i++)
            {
                // file name
                String file = String.Format ("{0:000}", i) + ".png";

                Image smile = new Image();
                smile.Source = HistoryMessage.GetSmileSource
                    ("pack://application:,,,/SJ;component/Images/Smiles/" + file);

                smile.Width = ((BitmapFrame)smile.Source).PixelWidth;
                smile.Height = ((BitmapFrame)smile.Source).PixelHeight;

                Button button = new Button();
                button.Style = FindResource("SmilesButton") as Style;
                button.Template = FindResource("ChatButtonTemplate") as ControlTemplate;

                // The tooltip carries the smiley's text code, which SmileButtonClick reads back
                // and types into the input.
                button.ToolTip = HistoryMessage.FindSmileByImage(file);
                button.Click += new RoutedEventHandler(SmileButtonClick);
                button.Content = smile;

                stackLine.Children.Add(button);

                if (i % 10 == 0)
                {
                    SmileStack.Children.Add(stackLine);

                    stackLine = new WrapPanel();
                }
            }
        }

        private void InitEvents()
        {
            MessageText.Loaded += new RoutedEventHandler(MessageText_Loaded);

            // Registered on the RichTextBox class, so it applies to every RichTextBox in the
            // application, not just this history box. A class binding is never removed, so it is
            // registered once, with static handlers that hold no tab.
            if (!copyClassBindingRegistered)
            {
                copyClassBindingRegistered = true;
                CommandManager.RegisterClassCommandBinding(
                    typeof(RichTextBox),
                    new CommandBinding(ApplicationCommands.Copy,
                        OnCopy, OnCanExecuteCopy));
            }
        }

        private static bool copyClassBindingRegistered = false;

        private static void OnCanExecuteCopy(object sender, CanExecuteRoutedEventArgs e)
        {
            System.Console.WriteLine("OnCanExecuteCopy");
        }

        private static void OnCopy(object sender, ExecutedRoutedEventArgs e)
        {
            System.Console.WriteLine("OnCopy");
        }

        public void ScrollTextDown()
        {
            MessageHistory.ScrollToEnd();
        }

        private void SendMessage()
        {
            // For an offline contact this does nothing and the typed text stays. The box is
            // cleared only after the chat window's SendMessage returns.
            if (parent.contact.IsClientOnline)
            {
                parent.chatWindow.SendMessage();

                MessageText.Text = "";
            }
        }

        private void MessageText_Loaded(object sender, RoutedEventArgs e)
        {
            TextBox textbox = (sender as TextBox);
            textbox.Focus();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        private void InsertTextContent(String text)
        {
            // The new caret position is computed before Text is replaced. For example, "abc" with
            // the caret at 1 plus ":)" gives "a:)bc" with the caret at 3.
            Int32 caret = MessageText.CaretIndex + text.Length;

            MessageText.Text = MessageText.Text.Insert(MessageText.CaretIndex, text);
            MessageText.CaretIndex = caret;
        }

        private void InsertCRLF()
        {
            InsertTextContent (System.Environment.NewLine);
        }

        private void TextBox_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Every key, Return and Escape included, first reports typing, using the ICQ path for
            // ICQ contacts.
            if (parent.contact.isIcq)
            {
                parent.NotifyIcqTyping();
            }
            else
            {
                parent.NotifyTyping();
            }

            // Shift+Enter always adds a line, and Ctrl+Enter does the opposite of plain Enter.
            // Modifiers are compared exactly, so Ctrl+Shift+Enter falls to the plain-Enter branch.
            if (e.Key == Key.Return)
            {
                // Insert CRLF instead of sending message
                //
                if (Keyboard.Modifiers == ModifierKeys.Control)
                {
                    if (!App.configuration.UserProfile.sendByEnter)
                    {
                        SendMessage();
                    }
                    else
                    {
                        InsertCRLF();
                    }
                }
                else if (Keyboard.Modifiers == ModifierKeys.Shift)
                {
                    InsertCRLF();
                }
                else
                {
                    if (App.configuration.UserProfile.sendByEnter)
                    {
                        SendMessage();
                    }
                    else
                    {
                        InsertCRLF();
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Only hides the chat window; the tab is not closed.
                parent.chatWindow.Hide();
            }
            else if (e.Key == Key.W &&
                     (Keyboard.Modifiers == ModifierKeys.Control))
            {
                parent.chatWindow.CloseContactTab (parent.contact);
            }
        }

        public void FocusInput()
        {
            if (parent != null &&
                parent.contact != null)
            {
                // Focusing the input counts as reading the tab, so the unread flag is cleared even
                // when focus is already there.
                parent.contact.data.hasMessages = false;
            }

            if (!MessageText.IsFocused)
            {
                FocusManager.SetFocusedElement(this, MessageText);
                Keyboard.Focus(MessageText);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            FocusInput();
        }

        private void CryptButton_Checked(object sender, RoutedEventArgs e)
        {
            EncryptionState = true;

            if (parent != null)
            {
                // Set to true on every switch, in either direction, before the parent shows the
                // new state.
                parent.firstMessage = true;

                parent.ShowEncryptionState();
            }

            FocusInput();
        }

        private void CryptButton_Unchecked(object sender, RoutedEventArgs e)
        {
            EncryptionState = false;

            if (parent != null)
            {
                parent.firstMessage = true;

                parent.ShowEncryptionState();
            }

            FocusInput();
        }

        private void HistoryButton_Click(object sender, RoutedEventArgs e)
        {
            // to make sure window exsists
            App.Instance().OpenHistoryWindow();

            if (parent != null)
            {
                String userid = "";

                // History keys ICQ contacts by data.name and all others by data.imId, under the
                // client's profile name.
                if (parent.contact.isIcq)
                {
                    userid = parent.contact.data.name;
                }
                else
                {
                    userid = parent.contact.data.imId;
                }

                App.Instance().historyWindow.SelectContact(parent.client.profile.profileName, userid);
            }
        }

        public void SetMessageText(String text)
        {
            MessageText.Text = text;
            MessageText.CaretIndex = MessageText.Text.Length;
        }

        /// <summary>
        /// Acts only when the contact is offline, and EnableOnlineControls acts only when it is
        /// online. Calling the one that does not match the state changes nothing. Comments and
        /// History are left out of both.
        /// </summary>
        public void DisableOnlineControls()
        {
            if (!parent.contact.IsClientOnline)
            {
                SendButton.IsEnabled = false;
                CryptButton.IsEnabled = false;

                SJSendFileButton.IsEnabled = false;
                SSSendFileButton.IsEnabled = false;

                VCardButton.IsEnabled = false;
            }
        }

        public void EnableOnlineControls()
        {
            if (parent.contact.IsClientOnline)
            {
                SendButton.IsEnabled = true;
                CryptButton.IsEnabled = parent.contact.data.hasPGP;

                SJSendFileButton.IsEnabled = true;
                SSSendFileButton.IsEnabled = true;

                VCardButton.IsEnabled = true;
            }
        }

        private void VCardButton_Click(object sender, RoutedEventArgs e)
        {
            // ICQ contacts use GetUinInfo and skip the vCard IQ.
            if (parent.contact.isIcq)
            {
                parent.contact.client.GetUinInfo(parent.contact.data.imId);
                return;
            }

            Jid jid = new Jid(parent.contact.data.imId);

            VcardIq viq = new VcardIq(IqType.get, jid);

            WaitWindow.Wait(DORDETEC.Resources.CommonFetchingvCardWait);

            // The reply goes to MainWindow.VcardShowResult, not back to this tab.
            parent.contact.client.session.IqGrabber.SendIq(
                viq, new IqCB(MainWindow.VcardShowResult), null);
        }

        private void NoticeButton_Click(object sender, RoutedEventArgs e)
        {
			ContactComments window = new ContactComments();
			window.contactData = parent.contact.data;
			window.client = parent.contact.client;
			window.Show ();
        }

        private void CommandBinding_CanExecute(
            object sender,
            CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        private void DeleteSelectedText ()
        {
            // For example, "hello" with a selection at 1 of length 3 becomes "ho" with the caret
            // at 1, where InsertTextContent then puts the pasted text.
            Int32 selection = MessageText.SelectionStart;

            MessageText.Text = MessageText.Text.Remove(selection, MessageText.SelectionLength);
            MessageText.CaretIndex = selection;
        }

        private void CommandBinding_Executed(
            object sender,
            ExecutedRoutedEventArgs e)
        {
            try
            {
                // Only the Unicode text form is read, so pasted rich content arrives as plain
                // text.
                String text = Clipboard.GetText(TextDataFormat.UnicodeText);

                DeleteSelectedText ();
                InsertTextContent(text);

                e.Handled = true;
            }
            catch { }
        }

        private void SJSendFileBtn_Click(object sender, RoutedEventArgs e)
        {
            SendFile srv = new SendFile(SendFile.Service.SAFETY_JABBER, parent.contact);
            srv.Run();
        }

        private void SSSendFileBtn_Click(object sender, RoutedEventArgs e)
        {
            SendFile srv = new SendFile(SendFile.Service.SEND_SPACE, parent.contact);
            srv.Run();
        }

        private void ContextCopy_Click(object sender, RoutedEventArgs e)
        {
            HandleHistoryClipboard();
        }

        private void ContextInputCopy_Click(object sender, RoutedEventArgs e)
        {
            HandleMessageClipboard();
        }

        private void HandleHistoryClipboard()
        {
            try
            {
                // The selection is copied as it is, so every Unicode character survives.
                Clipboard.SetText(MessageHistory.Selection.Text);
            }
            catch (Exception ex)
            {
                MBox.Error(DORDETEC.Resources.CommonError + ": " + ex.Message);
            }
        }

        private void HandleMessageClipboard()
        {
            try
            {
                Clipboard.SetText(MessageText.SelectedText);
            }
            catch (Exception ex)
            {
                MBox.Error(DORDETEC.Resources.CommonError + ": " + ex.Message);
            }
        }
    }
}
