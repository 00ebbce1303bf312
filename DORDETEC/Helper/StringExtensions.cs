namespace SJ.Extensions
{
    /// <summary>
    /// Member names turned into serialization keys and back.
    /// </summary>
    public static class StringExtensions
    {
        public static string FirstCharToLower(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        public static string FirstCharToUpper(this string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
