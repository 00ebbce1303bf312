using System;
using System.Windows;

namespace DORDETEC
{
    /// <summary>
    /// The one "please wait" window: Wait shows it with a caption, StopWait closes it; both may be
    /// called from any thread.
    /// </summary>
    public partial class WaitWindow : Window
    {
        private static WaitWindow current;

        public WaitWindow()
        {
            InitializeComponent();
        }

        public static void Wait(string caption)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (current == null)
                {
                    current = new WaitWindow();
                    current.Show();
                }
                current.Caption.Text = caption;
            }));
        }

        public static void StopWait()
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if (current != null)
                {
                    current.Close();
                    current = null;
                }
            }));
        }
    }
}
