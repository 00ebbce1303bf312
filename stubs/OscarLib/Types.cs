// Stands in for the csammisrun.OscarLib OSCAR (ICQ) client library, which no package registry serves:
// the enums, delegates, event arguments and data classes the program's ICQ client uses.
using System;
using System.Collections.ObjectModel;

namespace csammisrun.OscarLib
{
    /// <summary>ICQ status words (low 16 bits of the status TLV 0x06).</summary>
    public enum ICQStatus : ushort
    {
        Online = 0x0000,
        Away = 0x0001,
        NA = 0x0005,
        DND = 0x0013,
        Invisible = 0x0100
    }

    /// <summary>ICQ status flags (high 16 bits of the status TLV 0x06).</summary>
    public enum ICQFlags : ushort
    {
        Nothing = 0
    }

    /// <summary>Capabilities announced with ReportClientCapabilities; each flag stands for one capability GUID.</summary>
    [Flags]
    public enum Capabilities
    {
        UseIcq2001 = 0x00000004,
        UseIcqServerRelay = 0x00000008
    }

    /// <summary>Typing notification codes of SNAC(04,14).</summary>
    public enum TypingNotification : ushort
    {
        NotTyping = 0x0000,
        Typing = 0x0002
    }

    public enum LoginErrorCode
    {
        InvalidScreenname,
        InvalidUsernameOrPassword,
        CantReachAuthServer,
        CantReachBOSServer
    }

    /// <summary>OSCAR SNAC error codes the stand-in sends, plus the loss of the connection.</summary>
    public enum ServerErrorCode : ushort
    {
        LostBOSConnection = 0x0000,
        RecipientNotLoggedIn = 0x0004,
        NoMatch = 0x0014
    }

    public class ClientIdentification
    {
        public string ClientName { get; set; }
        public ushort ClientId { get; set; }
    }

    public class NotLoggedInException : Exception
    {
    }

    public class SSIGroup
    {
        public string Name { get; internal set; }
        public ushort ID { get; internal set; }
    }

    public class SSIBuddy
    {
        public string Name { get; internal set; }
        public ushort GroupID { get; set; }
        public ushort ItemID { get; internal set; }
        public ushort ID { get { return ItemID; } }
        public string DisplayName { get; set; }
        public string Email { get; internal set; }
        public bool AwaitingAuthorization { get; internal set; }
        internal string Comment, Sms, SoundFile;
        // the group the item is stored under on the server (GroupID may be changed before ModifyBuddy)
        internal ushort ServerGroupID;
    }

    public class UserInfo
    {
        public string ScreenName { get; internal set; }
        public ushort ICQUserStatus { get; internal set; }
        public uint OnlineTime { get; internal set; }
        public string AvailableMessage { get; internal set; }
    }

    public class UserInfoResponse
    {
    }

    public class FullUserInfo
    {
        public string ScreenName { get; internal set; }
        public string Nickname { get; internal set; }
    }

    public class IM
    {
        public string ScreenName { get; internal set; }
        public string Message { get; internal set; }
    }

    public class OfflineIM
    {
        public string ScreenName { get; internal set; }
        public string Message { get; internal set; }
    }

    public class MessageReceivedEventArgs : EventArgs
    {
        public IM Message { get; internal set; }
    }

    public class OfflineMessagesReceivedEventArgs : EventArgs
    {
        public Collection<OfflineIM> ReceivedMessages { get; internal set; }
    }

    public class MessageStatusEventArgs : EventArgs
    {
    }

    public class TypingNotificationEventArgs : EventArgs
    {
        public string ScreenName { get; internal set; }
        public TypingNotification Notification { get; internal set; }
    }

    public delegate void LoginCompletedHandler(Session sess);
    public delegate void LoginFailedHandler(Session sess, LoginErrorCode errorcode);
    public delegate void ErrorMessageHandler(Session sess, ServerErrorCode errorcode);
    public delegate void WarningMessageHandler(Session sess, ServerErrorCode errorcode);
    public delegate void InformationMessageHandler(Session sess, string message);
    public delegate void ContactListFinishedHandler(Session sess, DateTime lastModificationDate);
    public delegate void MasterGroupItemReceivedHandler(Session sess, int numgroups);
    public delegate void GroupItemReceivedHandler(Session sess, SSIGroup group);
    public delegate void BuddyItemReceivedHandler(Session sess, SSIBuddy buddy);
    public delegate void BuddyItemRemovedHandler(Session sess, SSIBuddy buddy);
    public delegate void AuthorizationRequestReceivedHandler(Session sess, string screenname, string reason);
    public delegate void AuthorizationResponseReceivedHandler(Session sess, string screenname, bool authorizationGranted, string reason);
    public delegate void FutureAuthorizationReceivedHandler(Session sess, string screenname, string reason);
    public delegate void MessageReceivedHandler(object sender, MessageReceivedEventArgs e);
    public delegate void OfflineMessagesReceivedEventHandler(object sender, OfflineMessagesReceivedEventArgs e);
    public delegate void MessageDeliveryUpdateEventHandler(object sender, MessageStatusEventArgs e);
    public delegate void TypingNotificationEventHandler(object sender, TypingNotificationEventArgs e);
    public delegate void FullUserInfoReceivedHandler(object sender, FullUserInfo info);
    public delegate void UserInfoReceivedHandler(object sender, UserInfoResponse info);
    public delegate void UserStatusReceivedHandler(object sender, UserInfo userinfo);
    public delegate void UserOfflineHandler(object sender, UserInfo userinfo);
}
