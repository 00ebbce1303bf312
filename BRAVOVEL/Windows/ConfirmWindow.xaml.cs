using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BRAVOVEL.Windows
{
	/// <summary>
	/// Interaction logic for ConfirmWindow.xaml
	/// </summary>
	public partial class ConfirmWindow : Window
	{
		/// <summary>
		/// Get and set the displayed message of the window
		/// </summary>
		public string MessageText
		{
			get
			{
				return MessageTextRun.Text;
			}
			set
			{
				MessageTextRun.Text = value;
			}
		}

		/// <summary>
		/// Get or set the message of the OK button
		/// </summary>
		public string OKButtonText
		{
			get
			{
				return OKButton.Content as string;
			}
			set
			{
				OKButton.Content = value;
			}
		}

		/// <summary>
		/// Get or set the message of the Cancel button
		/// </summary>
		public string CancelButtonText
		{
			get
			{
				return CancelButton.Content as string;
			}
			set
			{
				CancelButton.Content = value;
			}
		}

		/// <summary>
		/// Constructor
		/// </summary>
		public ConfirmWindow()
		{
			InitializeComponent();
			this.MouseLeftButtonDown += (sender, e) =>
			{
				try
				{
					this.DragMove();
				}
				catch (System.Exception)
				{
				}
			};
		}

		/// <summary>
		/// Handler for mouse left button down
		/// </summary>
		/// <param name="sender">Sender of the event</param>
		/// <param name="e">Data with event</param>
		private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DialogResult = false;
		}

		/// <summary>
		/// Handler for clickin cancel button
		/// </summary>
		/// <param name="sender">Sender of the event</param>
		/// <param name="e">Data with the event</param>
		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}

		/// <summary>
		/// Handler for clicking the next button
		/// </summary>
		/// <param name="sender">Sender of the event</param>
		/// <param name="e">Data with the event</param>
		private void NextButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}
	}
}
