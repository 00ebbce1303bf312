/*
 * A WPF window whose close requests are cancelled and turned into hiding, so the same instance
 * stays alive and can be shown again.
 */
using System.Windows;
using System.ComponentModel;

namespace DORDETEC
{
    /// <summary>
    /// Window that hides instead of closing
    /// </summary>
    public class CustomCloseWindow : System.Windows.Window
    {
        public CustomCloseWindow()
        {
            this.Closing += new CancelEventHandler(ClosingWindow);
        }
        protected virtual void ClosingWindow(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this.Hide();
        }
    }

}
