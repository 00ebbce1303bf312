/*
 * Checks strings against two anchored patterns: Latin letters with underscore and hyphen, and a
 * wider set that adds digits, @ and dot. Both reject the empty string, since + needs at least one
 * character.
 */
using System.Text.RegularExpressions;

namespace DORDETEC.Helper
{
    public class RegExpHelper
    {
        private static readonly Regex JabberIdRegex = new Regex(@"^[A-Za-z0-9@._-]+$");
        private static readonly Regex OnlyLatinRegex = new Regex(@"^[A-Za-z_-]+$");

        public static bool IsLatinLetter(string data)
        {
            return OnlyLatinRegex.IsMatch(data);
        }

        public static bool IsValidJabberId(string data)
        {
            return JabberIdRegex.IsMatch(data);
        }

        public static bool IsValidJabberIdWithoutServer(string data)
        {
            // The wider character set with @ excluded, so only a name with no server part passes.
            return JabberIdRegex.IsMatch(data) && !data.Contains("@");
        }
    }
}
