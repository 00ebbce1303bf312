/*
 * Lets the user pick a messaging protocol and, for the preset buttons, an XMPP server as well.
 * Each button handler sets SelectedProto, and for presets also SuggestedServer, then sets
 * DialogResult to true. That closes the window, ShowDialog returns true, and the caller reads the
 * two properties afterwards. Cancel closes the window without a result, so ShowDialog returns
 * false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using DORDETEC.Main;

namespace DORDETEC
{
    public partial class ChooseProtocol : Window
    {

        public Protocols SelectedProto { get; set; }
        public string SuggestedServer { get; set; }

        public ChooseProtocol()
        {
            InitializeComponent();
            // Pressing the left button anywhere on the window starts a drag. DragMove throws when
            // the primary button is no longer down, and the catch swallows that exception.
            this.MouseLeftButtonDown += delegate { try { DragMove(); } catch (Exception ex) { } };
        }

        private void IcqButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedProto = Protocols.OSCAR; 
            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true; 
        }

        private void JabberButton_Click(object sender, RoutedEventArgs e)
        {
            // A plain XMPP choice leaves SuggestedServer unset (null on a fresh window), so the
            // caller gets no preset server.
            SelectedProto = Protocols.XMPP;
            DialogResult = true;
        }

        private void GtalkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedProto = Protocols.XMPP;
            // The preset buttons differ only in the XmppServers constant they store. The protocol
            // is XMPP in every case.
            SuggestedServer = Main.Enums.XmppServers.GTALK; 
            DialogResult = true;
        }

        private void FbButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedProto = Protocols.XMPP;
            SuggestedServer = Main.Enums.XmppServers.FB;
            DialogResult = true;
        }

        private void VkButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedProto = Protocols.XMPP;
            SuggestedServer = Main.Enums.XmppServers.VK;
            DialogResult = true;
        }

        private void YaOnlineButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedProto = Protocols.XMPP;
            SuggestedServer = Main.Enums.XmppServers.YAONLINE;
            DialogResult = true;
        }

        private void QipButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedProto = Protocols.XMPP;
            SuggestedServer = Main.Enums.XmppServers.QIP;
            DialogResult = true;
        }

        private void SjButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedProto = Protocols.XMPP;
            SuggestedServer = Main.Enums.XmppServers.DORDETEC;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing without setting DialogResult makes ShowDialog return false, and the caller
            // should then ignore the properties.
            this.Close();
        }

    }
}
