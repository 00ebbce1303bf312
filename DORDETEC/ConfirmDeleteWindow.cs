/*
 * Asks the user to confirm removing a contact, with the contact's jid shown in the prompt. OK
 * yields DialogResult true, while Cancel and the close handler yield false.
 */
using DORDETEC.Main;
using System;
using System.Windows.Input;

namespace DORDETEC
{
  public partial class ConfirmDeleteWindow
  {
    public ConfirmDeleteWindow(string jid="")
    {
      InitializeComponent();
      this.MouseLeftButtonDown += (sender, e) =>
      {
        try { DragMove(); }
        catch (Exception) { }
      };
      // The jid fills the placeholder of the DeleteContactRequest format string; with the default
      // empty jid, that spot stays blank.
      DeleteContactLabel.Text = string.Format(DORDETEC.Resources.DeleteContactRequest, jid);
    }
    private void CloseWindowButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      this.DialogResult = false;
    }
    private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      this.DialogResult = false;
    }
    private void OKButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
      this.DialogResult = true;
    }
  }
}
