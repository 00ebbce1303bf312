/*
 * The raw protocol traffic of every account: lines read from ("<<") and written to (">>") the
 * server, each headed by the account. Closing only hides it (CustomCloseWindow), so the roster's
 * single instance keeps collecting and can be shown again. Lines may come from any thread.
 */
using System;

namespace DORDETEC
{
    public partial class XMLConsole : CustomCloseWindow
    {
        public XMLConsole()
        {
            InitializeComponent();
        }

        public void AddIncomingText(string profileName, string text)
        {
            AddText(profileName + " << ", text);
        }

        public void AddOutgoingText(string profileName, string text)
        {
            AddText(profileName + " >> ", text);
        }

        private void AddText(string head, string text)
        {
            string line = DateTime.Now.ToLongTimeString() + " " + head + text + Environment.NewLine;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ConsoleText.AppendText(line);
                ConsoleText.ScrollToEnd();
            }));
        }
    }
}
