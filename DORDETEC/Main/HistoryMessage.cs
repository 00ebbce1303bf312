/*
 * One block of the chat pane (and of the History window): a note, or a message from me or from
 * the contact, with its time and sender; smiley codes become images (tagged with their code, which
 * SJChatTab's copy command reads back) when graphic smileys are on, and links become hyperlinks.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DORDETEC.Main
{
    /// <summary>
    /// A Paragraph, so each message is one block that the chat pane or History window adds to its
    /// flow document.
    /// </summary>
    public class HistoryMessage : Paragraph
    {
        public enum MessageType
        {
            M_NOTE,
            M_FROM_ME,
            M_FROM_OTHER
        }

        /// <summary>
        /// Pack URI of the smiley images inside the SJ assembly. Split supplies file names such as
        /// "001.png", which are appended to it.
        /// </summary>
        private const string SmilesUri = "pack://application:,,,/SJ;component/Images/Smiles/";

        /// <summary>
        /// A cache shared by all messages and keyed by the full URI, so each smiley image is
        /// decoded once and then reused.
        /// </summary>
        private static Dictionary<string, ImageSource> smileSources = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Uses the current local time, in long time format, as the time stamp.
        /// </summary>
        public HistoryMessage(string from, string text, MessageType type)
            : this(from, text, type, DateTime.Now.ToLongTimeString())
        {
        }

        public HistoryMessage(string from, string text, MessageType type, string time)
        {
            Margin = new Thickness(0, 2, 0, 2);

            // A note is one grey italic run, "[time] text". The sender is ignored and no smileys
            // or links are looked for.
            if (type == MessageType.M_NOTE)
            {
                Foreground = Brushes.Gray;
                FontStyle = FontStyles.Italic;
                Inlines.Add(new Run("[" + time + "] " + text));
                return;
            }

            Run header = new Run(from + " (" + time + "):");
            header.FontWeight = FontWeights.Bold;
            header.Foreground = type == MessageType.M_FROM_ME ? Brushes.SteelBlue : Brushes.Firebrick;
            Inlines.Add(header);
            Inlines.Add(new LineBreak());

            // Split uses the pattern built by CompileRegex, so that must have run before any
            // message with text is built.
            foreach (KeyValuePair<HistorySmiles.PartKind, string> part in HistorySmiles.Split(text))
            {
                if (part.Key == HistorySmiles.PartKind.Smile && App.configuration.UserProfile.showSmiles)
                {
                    Image smile = new Image();
                    smile.Source = GetSmileSource(SmilesUri + part.Value);
                    // Sets the size to the bitmap's own pixel size, so the smiley is not stretched
                    // to the line. The cast holds because GetSmileSource always creates a
                    // BitmapFrame.
                    smile.Width = ((BitmapFrame)smile.Source).PixelWidth;
                    smile.Height = ((BitmapFrame)smile.Source).PixelHeight;
                    // Holds the smiley's code. For example, "001.png" gives ":)".
                    smile.Tag = FindSmileByImage(part.Value);
                    Inlines.Add(new InlineUIContainer(smile) { BaselineAlignment = BaselineAlignment.Center });
                }
                else if (part.Key == HistorySmiles.PartKind.Link)
                {
                    Uri uri;
                    if (Uri.TryCreate(part.Value.StartsWith("www.") ? "http://" + part.Value : part.Value, UriKind.Absolute, out uri))
                    {
                        Hyperlink link = new Hyperlink(new Run(part.Value));
                        link.NavigateUri = uri;
                        // Clicking opens the address with the system's default handler.
                        link.RequestNavigate += (s, e) => System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
                        Inlines.Add(link);
                    }
                    else
                    {
                        // A link that does not form a valid absolute URI is shown as plain text.
                        Inlines.Add(new Run(part.Value));
                    }
                }
                else if (part.Key == HistorySmiles.PartKind.Smile)
                {
                    // With graphic smileys off, the file name is turned back into its code, so the
                    // text reads as it was typed.
                    Inlines.Add(new Run(FindSmileByImage(part.Value)));
                }
                else
                {
                    Inlines.Add(new Run(part.Value));
                }
            }
        }

        public static void CompileRegex()
        {
            HistorySmiles.Compile();
        }

        public static ImageSource GetSmileSource(string uri)
        {
            ImageSource source;
            if (!smileSources.TryGetValue(uri, out source))
            {
                source = BitmapFrame.Create(new Uri(uri, UriKind.Absolute));
                smileSources[uri] = source;
            }
            return source;
        }

        /// <summary>
        /// Returns null for any name that is not one of the 80 smiley files.
        /// </summary>
        public static string FindSmileByImage(string file)
        {
            return HistorySmiles.FindSmileByImage(file);
        }
    }
}
