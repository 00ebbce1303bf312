/*
 * Code-behind for a WPF alert balloon that shows a client profile's name, or a common error
 * resource when no client is given, plus an error text.
 */
using System;
using DORDETEC.Main.Interfaces;

namespace DORDETEC
{
  // Alert baloon showing a profile error
  public partial class AlertBaloon
  {
    private ISJIMClient client;

    public AlertBaloon(ISJIMClient client = null)
    {
      try { InitializeComponent(); }
      catch (Exception e) { System.Console.WriteLine(e.Message); }
      
      this.client = client;
      if (client != null)
      {
        BaloonProfileName.Content = client.profile.profileName;
      }
      else
      {
        BaloonProfileName.Content = DORDETEC.Resources.CommonError;
      }
    }

    public void SetText(string text)
    {
      // Long texts are cut: a 600-character message keeps its first 512 characters and gains " ...
      // ", giving 517.
      if (text.Length > 512)
      {
        text = text.Substring(0, 512); text += " ... ";
      }
      BaloonProfileError.Text = text;
    }
  }
}
