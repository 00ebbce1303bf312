/*
 * Lets the message window be dragged by the left mouse button anywhere on it, and closes it from
 * the close element or the OK button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DORDETEC
{
    /// <summary>
    /// Interaction logic for MessageWindow.xaml
    /// </summary>
    public partial class MessageWindow : Window
    {

        public MessageWindow()
        {
            InitializeComponent();
            this.MouseLeftButtonDown += delegate(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // DragMove throws if the left button is no longer pressed, so the error is
                // swallowed rather than raised from the click.
                try
                {
                    DragMove();
                }
                catch (Exception)
                {
                }
            };

		}

		private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Close();
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
