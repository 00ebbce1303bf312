using System.Linq;
using System.Windows.Controls;
using DORDETEC.Config;
using DORDETEC.Main.Clients;
using DORDETEC.Main.Interfaces;

namespace DORDETEC.Main
{
    /// <summary>
    /// Creates the client of an account by its protocol and finds the client of a profile among
    /// the main roster's items.
    /// </summary>
    public class SJClientManager
    {
        /// <summary>
        /// Only creates the client; the caller sets its roster window and logs it in.
        /// </summary>
        public ISJIMClient CreateClient(SJIMProfile profile, string password)
        {
            if (profile.proto == Protocols.OSCAR)
                return new SJOscarClient(profile, password);
            return new SJXmppClient(profile, password);
        }

        public ISJIMClient GetClientByProfileName(string name, ItemCollection items)
        {
            return items.OfType<ISJIMClient>().FirstOrDefault(client => client.profile.profileName == name);
        }
    }
}
