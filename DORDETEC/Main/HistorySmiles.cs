/*
 * The smiley codes of the 80 images Images/Smiles/001.png ... 080.png (code i-1 belongs to image i)
 * and the pattern that finds smiley codes and links in a message. HistoryMessage uses it to build
 * the chat pane's blocks; plain class without WPF.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DORDETEC.Main
{
    public static class HistorySmiles
    {
        public enum PartKind { Text, Smile, Link }

        private static readonly string[] Codes = new string[]
        {
            ":)", ":(", ";)", ":D", ":P", ":O", ":*", ":'(", ":|", ":-/",
            "B)", ">:(", ":[", "O:)", ":$", ":X", "^_^", "-_-", "o_O", "<3",
            "</3", "*ok*", "*no*", "*yes*", "*hi*", "*bye*", "*lol*", "*rofl*", "*cool*", "*kiss*",
            "*hug*", "*angry*", "*cry*", "*sleep*", "*sick*", "*think*", "*shy*", "*music*", "*beer*", "*coffee*",
            "*cake*", "*flower*", "*sun*", "*rain*", "*star*", "*heart*", "*gift*", "*party*", "*phone*", "*mail*",
            "*money*", "*clap*", "*pray*", "*devil*", "*angel*", "*ghost*", "*skull*", "*cat*", "*dog*", "*fish*",
            "*pig*", "*bomb*", "*fire*", "*idea*", "*stop*", "*wait*", "*help*", "*shock*", "*boring*", "*crazy*",
            "*nerd*", "*ninja*", "*pirate*", "*robot*", "*alien*", "*scream*", "*wave*", "*dance*", "*tired*", "*bravo*"
        };

        private static Regex pattern;

        /// <summary>Run once at start (App.OnStartup, through HistoryMessage.CompileRegex), before any Split.</summary>
        public static void Compile()
        {
            string smiles = String.Join("|", Codes.OrderByDescending(c => c.Length).Select(c => Regex.Escape(c)).ToArray());
            pattern = new Regex(@"(?<link>(https?|ftp)://\S+|www\.\S+)|(?<smile>" + smiles + ")", RegexOptions.Compiled);
        }

        /// <summary>The code of a smiley image file such as "001.png", or null.</summary>
        public static string FindSmileByImage(string file)
        {
            int n;
            if (file != null && file.EndsWith(".png") && Int32.TryParse(file.Substring(0, file.Length - 4), out n) &&
                n >= 1 && n <= Codes.Length)
                return Codes[n - 1];
            return null;
        }

        /// <summary>Splits a message into text, smiley (value: image file name) and link parts.</summary>
        public static List<KeyValuePair<PartKind, string>> Split(string text)
        {
            List<KeyValuePair<PartKind, string>> parts = new List<KeyValuePair<PartKind, string>>();
            int pos = 0;
            foreach (Match m in pattern.Matches(text))
            {
                if (m.Index > pos)
                    parts.Add(new KeyValuePair<PartKind, string>(PartKind.Text, text.Substring(pos, m.Index - pos)));
                if (m.Groups["link"].Success)
                    parts.Add(new KeyValuePair<PartKind, string>(PartKind.Link, m.Value));
                else
                    parts.Add(new KeyValuePair<PartKind, string>(PartKind.Smile,
                        String.Format("{0:000}.png", Array.IndexOf(Codes, m.Value) + 1)));
                pos = m.Index + m.Length;
            }
            if (pos < text.Length)
                parts.Add(new KeyValuePair<PartKind, string>(PartKind.Text, text.Substring(pos)));
            return parts;
        }
    }
}
