/*
 * Contract for an instant-messaging client. It covers profile and password properties, reconnect
 * and reset flags, and opening and closing the session. It also covers messages, typing notices
 * and subscriptions, plus roster contacts and groups. Presence updates arrive as agsXMPP Presence
 * objects through CheckState, and the roster binds to a MainWindow through SetRosterWindow.
 */
namespace DORDETEC.Main.Interfaces
{
    using agsXMPP.protocol.client;
    using System.Collections.Generic;
    using System.Windows;
    using DORDETEC.Config;
    using DORDETEC.Main.Clients;

    public interface ISJIMClient
    {
        SJIMProfile profile { get; set; }

        string RTPassword { get; set; }

        string ShowName { get; set; }

        Style Style { get; set; }

        MyState LastState { get; set; } 

        bool IsReconnect { get; set; }

        bool IsReset { get; set; }

        /// <summary>
        /// Getter only, so callers can read the online status through this contract but cannot set
        /// it.
        /// </summary>
        bool IsOnline { get; }

        SJXmppSession session { get; set; }

        void InitProtocol();

        void InitStateIcon();

        void AddContact(string imId, string nickname, string group);

        void UpdateContact(string imId, string nickname, string group);

        void RemoveRosterItem(string imId);

        string GetFullFrom();

        void SendMessage(string screenName, string msg);

        void Subscribe(string imId);

        void Unsubscribe(string imId);

        void ApproveSubscriptionRequest(string imId);

        void SetRosterWindow(MainWindow mainWindow);

        void CheckReconnect();

        void CheckState(Presence pres);

        void BackgroundImSessionOpen();

        void CloseSession();

        /// <summary>
        /// A bare GoOffline() call passes saveRoster as true.
        /// </summary>
        void GoOffline(bool saveRoster = true);

        void SendTypingNotification(string imId);

        void SendStopTypingNotification(string imId);

        void GetUinInfo(string imId);

        List<RosterContact> GetAllContacts();

        List<string> GetAllGroups();

        RosterGroup FindGroup(string name);

        RosterContact FindContact(string imId);

        void CreateGroup(string groupName);

        void RefreshRoster();

        void SaveRosterContact(RosterContact contact);

        void RebuildRoster();

        /// <summary>
        /// Takes an explicit profile name instead of reading the profile property.
        /// </summary>
        void LoadRoster(string profileName);
    }
}
