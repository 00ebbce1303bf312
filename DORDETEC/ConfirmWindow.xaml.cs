/*
 * Confirmation dialog whose answer is read from DialogResult after ShowDialog returns: OK gives
 * true, while Cancel and the close control give false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace DORDETEC
{
    public partial class ConfirmWindow : Window
    {
        public ConfirmWindow()
        {
            // Required to initialize variables
            InitializeComponent();
            // A left press anywhere on the window drags it; DragMove throws if the button is no
            // longer down, so that exception is discarded.
            this.MouseLeftButtonDown += delegate { try { DragMove(); } catch (Exception) { } };
        }

        private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Setting DialogResult also closes a window opened with ShowDialog.
            DialogResult = false;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

    }
}
