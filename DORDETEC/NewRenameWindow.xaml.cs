/*
 * Modal text-entry dialog that shows a caller-supplied title, caption and starting text, and
 * reports through DialogResult whether a non-empty entry was confirmed.
 */
using System;
using System.Windows;
using System.Windows.Input;
namespace DORDETEC
{
    /// <summary>
    /// Interaction logic for NewRenameWindow.xaml
    /// </summary>
    public partial class NewRenameWindow : Window
    {
        public NewRenameWindow(string title = "", string caption = "", string initialText = "")
        {
            InitializeComponent();
            // Lets a press anywhere on the window drag it; DragMove exceptions are swallowed.
            MouseLeftButtonDown += delegate { try { DragMove(); } catch (Exception) {} };
            Title = title;
            WindowLabel.Text = caption;
            WindowInput.Text = initialText;
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Empty input keeps the dialog open and refocuses the box, while whitespace-only text
            // is accepted.
            if (WindowInput.Text != string.Empty) { DialogResult = true; }
            else { WindowInput.Focus(); }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Selecting all first means typing replaces the initial text.
            WindowInput.SelectAll();
            WindowInput.Focus();
        }
    }
}
