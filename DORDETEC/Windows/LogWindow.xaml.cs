/*
 * A log window keeps a static reference that is cleared on close. It can queue actions onto its
 * own UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DORDETEC.Windows
{
    public partial class LogWindow : CustomCloseWindow
    {
        static LogWindow instance;

        public LogWindow()
        {
            InitializeComponent();
        }

        void Dispatch(Action act)
        {
            // BeginInvoke returns at once, and act runs later on this window's dispatcher thread.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, act);
        }
        
        public static void Log(string msg) { }

        private void Window_Closed(object sender, EventArgs e)
        {
            instance = null;
        }
    }
}
