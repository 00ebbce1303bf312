using System;
using System.Windows;

namespace DORDETEC.Main
{
    /// <summary>
    /// Modal message boxes: MessageWindow for Show/Error, ConfirmWindow for Confirm.
    /// </summary>
    public static class MBox
    {
        public static void Show(string caption, string message)
        {
            MessageWindow wnd = new MessageWindow();
            wnd.Title.Content = caption;
            wnd.MessageText.Text = message;
            wnd.ShowDialog();
        }

        public static void Error(string message)
        {
            Show(DORDETEC.Resources.CommonErrorTitle, message);
        }

        public static void Error(Exception ex, string message)
        {
            Error(message);
        }

        /// <summary>
        /// True when the yes button was pressed; empty button texts keep the window's own.
        /// </summary>
        public static bool? Confirm(string caption, string message, string yesText, string noText)
        {
            ConfirmWindow wnd = new ConfirmWindow();
            wnd.Title.Content = caption;
            wnd.MessageText.Text = message;
            if (!string.IsNullOrEmpty(yesText))
                wnd.OKButton.Content = yesText;
            if (!string.IsNullOrEmpty(noText))
                wnd.CancelButton.Content = noText;
            return wnd.ShowDialog();
        }
    }
}
