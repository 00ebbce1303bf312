/*
 * Domain names of XMPP services, held as static strings on a struct that are not read-only, so any
 * code can reassign them.
 */
namespace DORDETEC.Main.Enums
{
    public struct XmppServers
    {
        public static string GTALK = "gmail.com";
        public static string FB = "chat.facebook.com";
        public static string VK = "vk.com";
        public static string YAONLINE = "ya.ru";
        public static string QIP = "webim.qip.ru";
        public static string DORDETEC = "im.example";
    }
}
