/*
 * Validates a change of the key passphrase and reports acceptance through DialogResult. The
 * current passphrase must equal App.RTPGPPassword. The new one must either be empty, after a
 * confirmation, or be at least six characters and typed the same twice. The savePassword property
 * separately guards opting in to storing the passphrase behind a warning prompt.
 */
using DORDETEC.Main;
using System;
using System.Windows.Input;

namespace DORDETEC
{
  public partial class ChangePGPKeyPassword
  {
    /// <summary>
    /// Backing field; it changes only through the setter's confirmation rules.
    /// </summary>
    private bool xSavePassword;
    public bool savePassword
    {
      get { return xSavePassword; }
      set
      {
        // Turning this on requires the user to accept the warning, and a declined prompt keeps the
        // previous value rather than forcing false.
        if (value == true)
        {
          var result = DORDETEC.Main.MBox.Confirm(DORDETEC.Resources.CommonConfirm, DORDETEC.Resources.PGPSavePasswordWarning, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo);
          if (result == true)
            xSavePassword = true;
        }
        else
        {
          xSavePassword = false;
        }
      }
    }
    
    public ChangePGPKeyPassword()
    {
      InitializeComponent();

      // DragMove throws when the left button is no longer pressed, so the exception is ignored and
      // a plain click does nothing.
      this.MouseLeftButtonDown += (sender, e) =>
      {
        try { DragMove(); }
        catch (Exception) { }
      };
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
      if (OldPasswordTextBox.Password != App.RTPGPPassword)
      {
        DORDETEC.Main.MBox.Error(DORDETEC.Resources.ErrorInvalidPGPPassword);
        OldPasswordTextBox.Focus();
        return;
      }

      // Both boxes empty means an empty passphrase, which needs confirmation. If only one box is
      // empty, the else branch runs and the length or match check rejects it.
      if (NewPasswordTextBox1.Password.Length == 0 && NewPasswordTextBox2.Password.Length == 0)
      {
        if (MBox.Confirm(DORDETEC.Resources.CommonConfirm, DORDETEC.Resources.CommonZeroPGPPassPhareRequest, DORDETEC.Resources.CommonYes, DORDETEC.Resources.CommonNo) == false)
          return;
      }
      else
      {
        // For example, "abc12" has 5 characters and is refused here before the match check.
        if (NewPasswordTextBox1.Password.Length < 6)
        {
          DORDETEC.Main.MBox.Error(DORDETEC.Resources.ErrorShortKeyPassword);
          NewPasswordTextBox1.Focus();
          return;
        }
        if (NewPasswordTextBox1.Password != NewPasswordTextBox2.Password)
        {
          DORDETEC.Main.MBox.Error(DORDETEC.Resources.ErrorPasswordMatch);
          NewPasswordTextBox1.Focus();
          return;
        }
      }
      // Setting DialogResult closes the modal dialog and returns true to the caller.
      this.DialogResult = true;
    }

    private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
      OldPasswordTextBox.Focus();
    }
  }
}
