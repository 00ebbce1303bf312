/*
 * Code-behind for a WPF balloon that shows an incoming message text. Double-clicking it opens the
 * stored contact's chat through the application roster and hides the balloon.
 */
using System;
using System.Windows.Input;
using DORDETEC.Main;

namespace DORDETEC
{
  // Message baloon for an incoming contact message
  public partial class MessageBaloon
  {
    /// <summary>
    /// When left null, double-clicking the balloon does nothing.
    /// </summary>
    private RosterContact contact;

    public MessageBaloon( RosterContact contact = null )
    {
      try { this.InitializeComponent(); }
      catch( Exception e ) { Console.WriteLine( e.Message ); }

      this.contact = contact;
    }

    public void SetText( string text )
    {
      // Cut the same way as alert texts: over 512 characters keeps 512 plus " ... ".
      if( text.Length > 512 )
      {
        text = text.Substring( 0, 512 );
        text += " ... ";
      }
      this.BaloonContactText.Text = text;
    }

    private void UserControl_MouseDoubleClick( object sender, MouseButtonEventArgs e )
    {
      if( contact != null )
      {
        App.Instance().roster.ActivateChat(contact);
        // Hidden only after the chat is activated.
        Visibility = System.Windows.Visibility.Hidden;
      }
    }
  }
}
