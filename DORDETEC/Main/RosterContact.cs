/*
 * Builds a roster tree item whose header holds six status dots, an unread marker, a name label and
 * a hidden rename box. InitVisualState picks one dot from the ICQ status, the subscription or the
 * XMPP presence, then refreshes the marker, name, opacity, visibility and tooltip from data.
 * Callers set the public state fields and then call InitVisualState to show them. Save and Delete
 * reach the contact's database row through App.ContactManager, finding it by address and profile
 * name. Copy builds a second item with the same data and state.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using agsXMPP.protocol.client;
using DORDETEC.Main.Enums;
using DORDETEC.Main.Interfaces;

namespace DORDETEC.Main
{
    /// <summary>
    /// One contact of an account in the roster tree, under its account or under a RosterGroup.
    /// Its data row is kept in contacts.db3 through App.ContactManager.
    /// </summary>
    public class RosterContact : TreeViewItem, BRAVOVEL.Base.ISJContact
    {
        /// <summary>
        /// Order must match SJChatTab.StatusIconNames.
        /// </summary>
        public enum StatusIcon
        {
            /// <summary>
            /// Each value's number is the index of its dot in statusIcons and of its brush in
            /// StatusBrushes.
            /// </summary>
            I_OFFLINE, I_ONLINE, I_AWAY, I_NA, I_DND, I_NOT_SIGNED
        }

        /// <summary>
        /// One brush per StatusIcon, in enum order, from grey for offline to light grey for not
        /// signed.
        /// </summary>
        private static readonly Brush[] StatusBrushes = { Brushes.Gray, Brushes.LimeGreen, Brushes.Gold, Brushes.DarkOrange, Brushes.Red, Brushes.LightGray };

        public ISJIMClient client;
        public RosterContactData data;
        public RosterGroup group;
        /// <summary>
        /// The XMPP show state; InitVisualState reads it only while presence counts as available.
        /// </summary>
        public StateTypes state = StateTypes.NONE;
        public PresenceType presence = PresenceType.unavailable;
        public StatusCodes icqState = StatusCodes.Offline;
        /// <summary>
        /// When set, icqState decides the icon, and presence, state and subscription are ignored.
        /// </summary>
        public bool isIcq;

        /// <summary>
        /// Set when the contact really is in the server roster, not only met through a message.
        /// </summary>
        public bool IsReal { get; set; }

        /// <summary>
        /// One dot per StatusIcon; InitVisualState leaves only the current one visible.
        /// </summary>
        private readonly Image[] statusIcons = new Image[6];
        /// <summary>
        /// A royal-blue dot shown while data.hasMessages is set. GetRosterBlinker hands out this
        /// same instance.
        /// </summary>
        private readonly Image blinker = CreateIcon(Brushes.RoyalBlue);
        private readonly TextBlock nameText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0) };
        private readonly TextBox nameEdit = new TextBox { MinWidth = 100, Visibility = Visibility.Collapsed };
        private StatusIcon currentIcon = StatusIcon.I_OFFLINE;
        private bool editable;

        /// <summary>
        /// All dots start collapsed and no name is shown, since this constructor does not call
        /// InitVisualState. Callers must follow it with Load or InitVisualState.
        /// </summary>
        public RosterContact(ISJIMClient client)
        {
            this.client = client;
            data = new RosterContactData { groupName = "", profileName = client.profile.profileName };
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            for (int i = 0; i < statusIcons.Length; i++)
            {
                statusIcons[i] = CreateIcon(StatusBrushes[i]);
                panel.Children.Add(statusIcons[i]);
            }
            panel.Children.Add(blinker);
            panel.Children.Add(nameText);
            panel.Children.Add(nameEdit);
            Header = panel;
        }

        /// <summary>
        /// The resource may be null or empty; the full JID then leaves it off.
        /// </summary>
        public RosterContact(ISJIMClient client, string name, string imId, string resource) : this(client)
        {
            data.name = name;
            data.imId = imId;
            data.resource = resource;
            InitVisualState();
        }

        /// <summary>
        /// A 12x12 image of a circle of radius 5 centred at (6,6), collapsed until InitVisualState
        /// shows it.
        /// </summary>
        private static Image CreateIcon(Brush brush)
        {
            return new Image
            {
                Width = 12, Height = 12, Margin = new Thickness(1),
                Source = new DrawingImage(new GeometryDrawing(brush, null, new EllipseGeometry(new Point(6, 6), 5, 5))),
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>
        /// The name given to the contact, or its address when it has none.
        /// </summary>
        public string ShowName
        {
            get { return string.IsNullOrEmpty(data.name) ? data.imId : data.name; }
        }

        /// <summary>
        /// The text shown in the tree; setting it renames the contact locally.
        /// </summary>
        public string ShowText
        {
            get { return ShowName; }
            // Changes only the in-memory name and redraws it; Save must run for the row to change.
            set
            {
                data.name = value;
                InitVisualState();
            }
        }

        /// <summary>
        /// Online contacts sort first, then by name.
        /// </summary>
        public string SortOrder
        {
            // For example, the name "abc" gives "0abc" when online, "1abc" when away, n/a or dnd,
            // and "2abc" when offline or not signed.
            get { return (currentIcon == StatusIcon.I_ONLINE ? "0" : currentIcon == StatusIcon.I_OFFLINE || currentIcon == StatusIcon.I_NOT_SIGNED ? "2" : "1") + ShowName; }
        }

        /// <summary>
        /// Shows an edit box in place of the name; RenameAsCurrent takes its text.
        /// </summary>
        public bool Editable
        {
            get { return editable; }
            set
            {
                editable = value;
                // The box is refilled from the current name on every set, including false, so an
                // edit is dropped unless RenameAsCurrent ran first.
                nameEdit.Text = ShowText;
                nameEdit.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                nameText.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                if (value)
                {
                    // Focuses and selects the whole name so typing replaces it.
                    nameEdit.Focus();
                    nameEdit.SelectAll();
                }
            }
        }

        public bool IsClientOnline
        {
            get { return client.IsOnline; }
        }

        public string FullJID
        {
            get { return GetFullJid(); }
        }

        public bool PGPKeyAssigned
        {
            get { return data.hasPGP; }
        }

        public string PGPPublicKey
        {
            get { return data.pKeyData; }
        }

        public void RenameAsCurrent()
        {
            // Empty or whitespace-only input leaves the name as it is; otherwise the trimmed text
            // becomes the name.
            if (nameEdit.Text.Trim().Length > 0)
                ShowText = nameEdit.Text.Trim();
        }

        public string GetFullJid()
        {
            // For example, imId "user@host" with resource "home" gives "user@host/home".
            return string.IsNullOrEmpty(data.resource) ? data.imId : data.imId + "/" + data.resource;
        }

        public Image GetRosterBlinker()
        {
            return blinker;
        }

        /// <summary>
        /// Shows the status icon, the name and the unread marker from the current state and data.
        /// </summary>
        public void InitVisualState()
        {
            // Any ICQ status other than the three listed counts as online, so ICQ contacts never
            // show the dnd or not-signed dot.
            if (isIcq)
            {
                switch (icqState)
                {
                    case StatusCodes.Offline: currentIcon = StatusIcon.I_OFFLINE; break;
                    case StatusCodes.SeemsAway: currentIcon = StatusIcon.I_AWAY; break;
                    case StatusCodes.NotAvailable: currentIcon = StatusIcon.I_NA; break;
                    default: currentIcon = StatusIcon.I_ONLINE; break;
                }
            }
            else if (data.subscr != agsXMPP.protocol.iq.roster.SubscriptionType.both)
            {
                // Any subscription other than both shows the not-signed dot, whatever the
                // presence.
                currentIcon = StatusIcon.I_NOT_SIGNED;
            }
            else if (presence == PresenceType.available || presence == PresenceType.subscribed)
            {
                switch (state)
                {
                    case StateTypes.away: currentIcon = StatusIcon.I_AWAY; break;
                    case StateTypes.xa: currentIcon = StatusIcon.I_NA; break;
                    case StateTypes.dnd: currentIcon = StatusIcon.I_DND; break;
                    default: currentIcon = StatusIcon.I_ONLINE; break;
                }
            }
            else
            {
                currentIcon = StatusIcon.I_OFFLINE;
            }
            // Relies on each StatusIcon number being its dot's index.
            for (int i = 0; i < statusIcons.Length; i++)
                statusIcons[i].Visibility = i == (int)currentIcon ? Visibility.Visible : Visibility.Collapsed;
            blinker.Visibility = data.hasMessages ? Visibility.Visible : Visibility.Collapsed;
            nameText.Text = ShowText;
            // Ignored contacts are drawn at half opacity.
            Opacity = data.ignore ? 0.5 : 1.0;
            // Only the offline dot hides a contact when showOffline is off; not-signed contacts
            // stay visible.
            Visibility = currentIcon == StatusIcon.I_OFFLINE && !App.configuration.UserProfile.showOffline ? Visibility.Collapsed : Visibility.Visible;
            ToolTip = GetFullJid();
        }

        public void Load(RosterContactData contactData)
        {
            // Replaces the whole data record, including its row id, and then redraws.
            data = contactData;
            InitVisualState();
        }

        /// <summary>
        /// Inserts a new row or queues an update of the changed fields; the caller commits the
        /// update with App.ContactManager.RunContactTransactions().
        /// </summary>
        public void Save()
        {
            // Fills in the profile name first so the row lookup has both parts of its key.
            if (string.IsNullOrEmpty(data.profileName))
                data.profileName = client.profile.profileName;
            // A null id means the contact has no row yet, so it is inserted rather than updated.
            string id = App.ContactManager.GetContactRowId(data.imId, data.profileName);
            if (id == null)
            {
                App.ContactManager.AddContact(GetRow());
            }
            else
            {
                // Keeps the found id so that Delete can skip the lookup.
                data.id = id;
                System.Collections.ArrayList changed = App.ContactManager.IsNeedUpdate(data);
                // An empty list of changed fields queues nothing.
                if (changed.Count > 0)
                    App.ContactManager.UpdateContact(GetRow(), changed, id);
            }
        }

        public void Delete()
        {
            // Uses the cached id or looks the row up. When no row exists, nothing is removed.
            string id = data.id ?? App.ContactManager.GetContactRowId(data.imId, data.profileName ?? client.profile.profileName);
            if (id != null)
                App.ContactManager.RemoveContact(id);
        }

        /// <summary>
        /// Every field as a string: booleans become "1" or "0", nulls become "", and subscr becomes
        /// its enum name.
        /// </summary>
        private Dictionary<string, string> GetRow()
        {
            return new Dictionary<string, string>
            {
                { "imId", data.imId }, { "profileName", data.profileName }, { "resource", data.resource ?? "" },
                { "name", data.name ?? "" }, { "groupName", data.groupName ?? "" }, { "hasPGP", data.hasPGP ? "1" : "0" },
                { "awaitingPgpExchange", data.awaitingPgpExchange ? "1" : "0" }, { "pKeyFingerprint", data.pKeyFingerprint ?? "" },
                { "pKeyData", data.pKeyData ?? "" }, { "subscr", data.subscr.ToString() }, { "hasMessages", data.hasMessages ? "1" : "0" },
                { "comments", data.comments ?? "" }, { "ignore", data.ignore ? "1" : "0" }
            };
        }

        /// <summary>
        /// A second tree item for the same contact (the search list), sharing its data.
        /// </summary>
        public RosterContact Copy()
        {
            // The copy has its own header controls and starts with Editable false.
            RosterContact copy = new RosterContact(client) { data = data, group = group, state = state, presence = presence, icqState = icqState, isIcq = isIcq, IsReal = IsReal };
            copy.InitVisualState();
            return copy;
        }

        public void RemoveParent()
        {
            // Finds the owner both for a container that an ItemsControl generated and for a
            // logical child. A detached item is left alone.
            ItemsControl parent = ItemsControl.ItemsControlFromItemContainer(this) ?? Parent as ItemsControl;
            if (parent != null)
                parent.Items.Remove(this);
        }
    }
}
