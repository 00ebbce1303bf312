using System.Collections.Specialized;
using System.Windows;
using DORDETEC.Config;
using DORDETEC.Main.Helpers;

namespace DORDETEC
{
    /// <summary>
    /// The comment form: a crash report (the error message and call stack the caller sets, with
    /// the user's comments) posted as a bug report, or an opinion posted as a user comment.
    /// </summary>
    public partial class LeaveComments : Window
    {
        public string errorMsg;
        public string errorCallStack;

        private bool isErrorReport;

        public LeaveComments(bool isErrorReport)
        {
            this.isErrorReport = isErrorReport;
            InitializeComponent();
            Title = isErrorReport ? DORDETEC.Resources.CommonSendCrashReport : DORDETEC.Resources.TitleComments;
            CommentsLabel.Content = isErrorReport ? DORDETEC.Resources.CommonErrorComments : DORDETEC.Resources.CommonOpinion;
            if (!isErrorReport)
                ErrorText.Visibility = Visibility.Collapsed;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // errorMsg is set after the constructor, before ShowDialog.
            ErrorText.Text = errorMsg;
            CommentsText.Focus();
        }

        private void SendButton_Click(object sender, RoutedEventArgs e)
        {
            var message = new NameValueCollection
            {
                {"build", SJGlobals.Build},
                {"comments", CommentsText.Text}
            };
            if (isErrorReport)
            {
                message.Add("callstack", errorCallStack);
                message.Add("ex_msg", errorMsg);
                WebRequestTools.PostError(message, (s, args) =>
                {
                    if (args.Error == null)
                        MainWindow.ShowErrorSent();
                });
            }
            else
            {
                WebRequestTools.PostMessage(message);
            }
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
