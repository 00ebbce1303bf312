/*
 * Tree view nodes for a history list: an account node shows its name as its header, and a contact
 * node also carries a profile id and uses a different style.
 */
namespace DORDETEC
{
    using System.Windows.Controls;

    public class HistoryAccount : TreeViewItem
    {
        // Imię i id konta
        public string id;
        public string name;
        public HistoryAccount(string id, string name)
        {
            this.id = id;
            this.name = name;

            this.Style = FindResource("AccountList") as System.Windows.Style;

            this.Header = name;
        }
    }
    public class HistoryContact : HistoryAccount
    {
        public string profileId;
        public HistoryContact(string id, string name, string profileId)
            : base(id, name)
        {
            this.profileId = profileId;

            // Replaces the style the base constructor already set, so a contact gets the history
            // item style instead of the account one.
            this.Style = FindResource("HistoryTreeViewItem") as System.Windows.Style;

        }
    }
}
