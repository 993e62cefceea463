/*
 * Holds one line of display text as a list of styled runs and builds such lines from saved log
 * lines, IRC and ANSI control codes, and nicks colored by a hash. The private Add drops empty text
 * and merges a run into the previous one when style and tag match. The operators, Substring, Retag
 * and the style filters all go through Add and build new lines. DetectHyperlinks restyles URL
 * words, and NextChar steps over surrogate pairs. For layout, SplitLines wraps measured words into
 * rows, and HeightFromWords sums the heights of those rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Security.Cryptography;
using System.Windows.Media.TextFormatting;

namespace monochrome
{
    public class TextLine
    {
        /// <summary>
        /// Runs in display order. Filter appends to this list directly; every other writer goes
        /// through Add.
        /// </summary>
        private LinkedList<TextLineElem> Elems = new();

        public IEnumerable<TextLineElem> Elements { get { return Elems; } }

        public TextLine()
        {
        }

        public static TextLine Simple(string text)
        {
            return Simple(text, TextStyle.Default);
        }

        /// <summary>
        /// A null context gives an empty line, so prepending it adds nothing. Otherwise the result
        /// is "[context] " in gray, trailing space included.
        /// </summary>
        public static TextLine ContextPrefix(string? context)
        {
            if (context == null)
            {
                return new TextLine();
            }
            return Simple('[' + context + "] ", TextStyle.Gray);
        }

        /// <summary>
        /// Splits off the leading run of chars found in prefixes and returns {prefix, rest}. For
        /// example, "@+nick" with prefixes "@+" gives "@+" and "nick". If every char is a prefix,
        /// the nick part is empty.
        /// </summary>
        public static string[] getNickPrefixes(string nick, string prefixes)
        {
            int end = 0;
            while ((end < nick.Length) && (prefixes.Contains(nick[end])))
            {
                end++;
            }
            return new string[] { nick[0..end], nick[end..] };
        }

        /// <summary>
        /// Rebuilds a styled line from a saved log line. The first N space-separated words are the
        /// timestamp, where N is the word count of timestampFormat, and the rest is the message.
        /// Join, part, quit and nick-change lines are colored whole. Action, notice and regular
        /// messages get a gray timestamp and a hash-colored nick, with me marking the user's own
        /// nick. Anything unrecognized becomes a plain gray line.
        /// </summary>
        public static TextLine FromLog(string text, string me, string prefixes, string timestampFormat)
        {
            int numWords = timestampFormat.Split(' ').Length;
            // Example: the format "HH:mm" has one word, so "10:15 <nick> hi" splits into "10:15"
            // and "<nick> hi". The count limit keeps the message's own spaces intact.
            string[] words = text.Split(' ', numWords + 1);
            if (words.Length < numWords + 1)
            {
                // whut. invalid line?
                return Simple(text, TextStyle.Gray);
            }
            // The space between timestamp and message is not kept here. Each branch below adds it
            // back at the front of its literal (" * ", " -", " <").
            var timestamp = string.Join(' ', words.SkipLast(1));
            var message = words.Last();
            if (message.StartsWith("* "))
            {
                // /me message or other info
                var info = message.Split(" ");
                // Matches "* nick (host) has joined|left|quit ...". "joined" gets UserJoin, and
                // "left" and "quit" get UserPart. Other "has" lines fall through to the checks
                // below.
                if ((info.Length >= 5) && 
                     info[2].StartsWith("(") && info[2].EndsWith(")") && 
                     (info[3] == "has"))
                {
                    if ((info[4] == "joined") || (info[4] == "left") || (info[4] == "quit"))
                    {
                        return Simple(text, (info[4] == "joined") ? TextStyle.UserJoin : TextStyle.UserPart);
                    }
                }
                // Needs exactly seven tokens, as in "* old is now known as new". info[2..6] covers
                // tokens 2 to 5.
                if ((info.Length == 7) &&
                    info[2..6].SequenceEqual(["is", "now", "known", "as"]))
                {
                    return Simple(text, TextStyle.NickChange);
                }
                // Re-split into three parts so the action text keeps its own spaces; a "* "
                // message with no further space stays a plain gray line.
                info = message.Split(" ", 3);
                if (info.Length < 3)
                {
                    return Simple(text, TextStyle.Gray);
                }
                var user = info[1];
                var actionText = info[2];
                return 
                    Simple(timestamp, TextStyle.Gray)+
                    Simple(" * ", TextStyle.Default)+
                    UserName(user, user == me)+
                    Simple(" "+actionText, TextStyle.Default);
            }
            else if (message.StartsWith("-"))
            {
                // notice
                var info = message.Split(" ", 2);
                // Needs at least one character between the dashes and a space after them, so "--",
                // "-x" or a bare "-bob-" stays a plain gray line.
                if ((info.Length == 2) && (info[0].Length > 2) && info[0].EndsWith("-"))
                {
                    // Strips the surrounding dashes and splits off mode prefixes. The prefix part
                    // is added as plain default text ahead of the colored nick.
                    var prefixedUser = getNickPrefixes(info[0][1..(info[0].Length-1)], prefixes);
                    return
                        Simple(timestamp, TextStyle.Gray) +
                        " -" +
                        prefixedUser[0] +
                        UserName(prefixedUser[1], prefixedUser[1] == me) +
                        "- " +
                        info[1];
                }
                return Simple(text, TextStyle.Gray);
            }
            else if (message.StartsWith("<"))
            {
                // regular message
                var info = message.Split(" ", 2);
                // Same shape as the notice case but with angle brackets, e.g. "<+alice> hi" gives
                // prefix "+" and nick "alice".
                if ((info.Length == 2) && (info[0].Length > 2) && info[0].EndsWith(">"))
                {
                    var prefixedUser = getNickPrefixes(info[0][1..(info[0].Length - 1)], prefixes);
                    return
                        Simple(timestamp, TextStyle.Gray) +
                        " <" +
                        prefixedUser[0] +
                        UserName(prefixedUser[1], prefixedUser[1] == me) +
                        "> " +
                        info[1];
                }
                return Simple(text, TextStyle.Gray);
            }
            else
            {
                return Simple(text, TextStyle.Gray);
            }
        }

        /// <summary>
        /// Creates a line with a single run. Empty text yields a line with no runs, because Add
        /// drops it.
        /// </summary>
        public static TextLine Simple(string text, TextStyle style)
        {
            var ret = new TextLine();
            ret.Add(text, style);
            return ret;
        }

        public static TextLine Highlight(string text, bool IsHighlight)
        {
            return Simple(text, IsHighlight ? TextStyle.DefaultHighlight : TextStyle.Default);
        }

        /// <summary>
        /// The digest depends only on the UTF-8 bytes of str, so equal nicks always give equal
        /// digests.
        /// </summary>
        private static byte[] HashString(string str)
        {
            using var md5 = MD5.Create();
            var inputBytes = Encoding.UTF8.GetBytes(str);
            return md5.ComputeHash(inputBytes);
        }

        /// <summary>
        /// Packs the first four digest bytes little-endian into an int, so bytes 01 02 03 04 give
        /// 0x04030201. The fourth byte lands in the top bits, so the result can be negative.
        /// </summary>
        private static int HashStringSimple(string str)
        {
            var data = HashString(str);
            int ret = 0;
            for (int i = 0; i < sizeof(int); ++i)
            {
                if (data.Length > i)
                {
                    ret |= data[i] << (i * 8);
                }
            }
            return ret;
        }

        /// <summary>
        /// The same nick always produces the same input to TextStyle.UserName. self is passed
        /// through unchanged.
        /// </summary>
        public static TextLine UserName(string text, bool self)
        {
            return Simple(text, TextStyle.UserName(HashStringSimple(text), self));
        }

        public static TextLine UserNameEx(string text, TextStyle baseStyle)
        {
            return Simple(text, TextStyle.NickEx(baseStyle));
        }

        public delegate string FilterFunc(string text);
        /// <summary>
        /// Unlike the other transforms, this appends runs without merging, so adjacent runs keep
        /// their boundaries even when their styles match. Runs whose filtered text is empty are
        /// dropped.
        /// </summary>
        public TextLine Filter(FilterFunc fn)
        {
            var ret = new TextLine();
            foreach (var elem in Elems)
            {
                var text = fn(elem.Text);
                if (text != "")
                {
                    var newElem = new TextLineElem { Text = text, Style = elem.Style };
                    ret.Elems.AddLast(newElem);
                }
            }
            return ret;
        }

        /// <summary>
        /// Counts UTF-16 chars, so a surrogate pair counts as 2. These are the same offsets that
        /// Substring and NextChar use.
        /// </summary>
        public int Length
        {
            get
            {
                int ret = 0;
                foreach (var elem in Elems)
                {
                    ret += elem.Text.Length;
                }
                return ret;
            }
        }

        public override string ToString()
        {
            string ret = "";
            foreach (var elem in Elems)
            {
                ret += elem.Text;
            }
            return ret;
        }

        private void Add(TextLineElem elem)
        {
            Add(elem.Text, elem.Style, elem.Tag);
        }

        private void Add(string text)
        {
            Add(text, TextStyle.Default);
        }

        /// <summary>
        /// Tags compare by reference (object ==), so two distinct tag objects never merge. The
        /// updated value is written back through last.Value so that the node keeps the change.
        /// </summary>
        private bool TryMergeWithLast(string text, TextStyle style, object? tag)
        {
            var last = Elems.Last;
            if (last != null)
            {
                var lastValue = last.Value;
                if ((style == lastValue.Style) && (tag == lastValue.Tag) && (!style.DoNotMerge))
                {
                    lastValue.Text += text;
                    last.Value = lastValue;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Empty text is dropped before any merge, so Add never stores an empty run.
        /// </summary>
        private void Add(string text, TextStyle style, object? tag = null)
        {
            if (text.Length == 0)
            {
                return;
            }
            if (TryMergeWithLast(text, style, tag))
            {
                return;
            }
            var newElem = new TextLineElem { Text = text, Style = style };
            newElem.Tag = tag;
            Elems.AddLast(newElem);
        }

        /// <summary>
        /// Maps a wanted window in line-wide positions onto one run that starts at sourceOffset,
        /// clipping both ends. Example: for the run "world" at offset 5, wanted offset 3 and length
        /// 4 become offset -2, then length 2 from 0, giving "wo" (line chars 5 and 6). A window
        /// that lies entirely past the run gives "".
        /// </summary>
        private static string SubstringHelper(string source, int wantedOffset, int wantedLength, int sourceOffset)
        {
            wantedOffset -= sourceOffset;
            if (wantedOffset < 0)
            {
                wantedLength += wantedOffset;
                wantedOffset = 0;
            }
            wantedLength = Math.Min(source.Length - wantedOffset, wantedLength);
            return wantedLength <= 0 ? "" : source.Substring(wantedOffset, wantedLength);
        }

        public TextLine Substring(int offset)
        {
            return Substring(offset, int.MaxValue);
        }

        /// <summary>
        /// offset and lengthLimit are line-wide UTF-16 positions. Each run contributes its overlap
        /// with the window, and runs clipped to nothing add no run because Add drops empty strings.
        /// </summary>
        public TextLine Substring(int offset, int lengthLimit)
        {
            var ret = new TextLine();
            int position = 0;
            foreach (var elem in Elems)
            {
                ret.Add(SubstringHelper(elem.Text, offset, lengthLimit, position), elem.Style, elem.Tag);
                position += elem.Text.Length;
            }
            return ret;
        }

        /// <summary>
        /// Giving every run the same tag lets neighbouring runs with equal styles merge in the
        /// result.
        /// </summary>
        public TextLine Retag(object tag)
        {
            var ret = new TextLine();
            foreach (var elem in Elems)
            {
                ret.Add(elem.Text, elem.Style, tag);
            }
            return ret;
        }

        /// <summary>
        /// Measured size of one char as supplied by the caller. SplitLines tests fit with WidthHT
        /// but advances by Width.
        /// </summary>
        public struct CharSpecs
        {
            public int Width;
            public int WidthHT;
            public int Height;

            public CharSpecs(int width, int widthHT, int height)
            {
                Width = width;
                WidthHT = widthHT;
                Height = height;
            }
        }

        /// <summary>
        /// One measured word. BaseChar is its first char index in the line, Width and WidthHT work
        /// as in CharSpecs, Spacing is the gap that follows, and CharSpecs holds the per-char sizes
        /// used when the word must be broken.
        /// </summary>
        public struct WordSpecs
        {
            public int BaseChar;
            public int Height;
            public int Width;
            public int Spacing;
            public int WidthHT;
            public CharSpecs[] CharSpecs;
        }

        private struct LineSplitEntry
        {
            public int CharBase;
            public int CharCount;
            public int YOffset;
            public int Height;

            public LineSplitEntry(int _CharBase, int _CharCount, int _YOffset, int _Height) { 
                CharBase = _CharBase; CharCount = _CharCount; YOffset = _YOffset; Height = _Height;
            }
        }

        /// <summary>
        /// Collects rows while SplitLines walks the words. OnHeight raises the current row's
        /// height, AddEntry closes the row at a char index, and Finalize closes the last row.
        /// </summary>
        private class LineSplitHelper
        {
            private LinkedList<LineSplitEntry> Data;
            private int YOffset = 0;
            private int Height = 0;
            private int CharBase = 0;

            public LineSplitHelper() 
            {
                Data = new LinkedList<LineSplitEntry>(); 
            }

            public void OnHeight(int newHeight)
            {
                Height = Math.Max(Height, newHeight);
            }

            /// <summary>
            /// A break at or before the current row's start is ignored, so no zero-length row
            /// appears. Otherwise the next row starts below this one and its height restarts at 0.
            /// </summary>
            public void AddEntry(int NewBase)
            {
                if (NewBase <= CharBase)
                {
                    return;
                }
                Data.AddLast(new LineSplitEntry(CharBase, NewBase - CharBase, YOffset, Height));
                CharBase = NewBase;
                YOffset += Height;
                Height = 0;
            }

            /// <summary>
            /// The last row gets CharCount int.MaxValue, meaning up to the end. It is added even
            /// when empty, so the returned list is never empty.
            /// </summary>
            public LinkedList<LineSplitEntry> Finalize()
            {
                Data.AddLast(new LineSplitEntry(CharBase, int.MaxValue, YOffset, Height));
                return Data;
            }
        }

        /// <summary>
        /// Greedy wrap: a word moves to a new row when it does not fit after content already on the
        /// row. Example: targetWidth 100 and two words of width 60 (no spacing) and 50 with heights
        /// 10 and 12. The second word breaks the row, giving rows at Y 0 (height 10) and Y 10
        /// (height 12).
        /// </summary>
        private static LinkedList<LineSplitEntry> SplitLines(LinkedList<WordSpecs> words, int targetWidth)
        {
            LineSplitHelper helper = new LineSplitHelper();

            int CurrentX = 0;

            foreach (var word in words)
            {
                if ((CurrentX > 0) && (CurrentX + word.WidthHT > targetWidth))
                {
                    helper.AddEntry(word.BaseChar);
                    CurrentX = 0;
                }
                // If the word is still too wide on a fresh row, it is broken between chars. A char
                // starts a new row only when it does not fit after earlier content, so every row
                // holds at least one char.
                if (CurrentX + word.WidthHT > targetWidth)
                {
                    for (int i = 0; i < word.CharSpecs.Length; i++)
                    {
                        var charDelta = word.CharSpecs[i];
                        if ((CurrentX > 0) && (CurrentX + charDelta.WidthHT > targetWidth))
                        {
                            helper.AddEntry(word.BaseChar + i);
                            CurrentX = 0;
                        }
                        helper.OnHeight(charDelta.Height);
                        CurrentX += charDelta.Width;
                    }
                    CurrentX += word.Spacing;
                }
                else
                {
                    // OnHeight runs after any break above, so the word's height counts for the row
                    // it lands on.
                    helper.OnHeight(word.Height);
                    CurrentX += word.Width + word.Spacing;
                }
            }

            return helper.Finalize();
        }

        /// <summary>
        /// Returns char 0 past the end, which no digit or code test below matches, so lookahead
        /// needs no separate bounds check.
        /// </summary>
        private static char readCharGuarded(string text, int index)
        {
            return (index >= text.Length) ? (char)0 : text[index];
        }

        /// <summary>
        /// Maps indexes 0 to 15 to fixed colors. Any other index gets the fallback color at the
        /// end.
        /// </summary>
        private static ColorDesc translateMircColor(int index)
        {
            switch (index)
            {
                case 0: return ColorDesc.FromString("FFFFFF");
                case 1: return ColorDesc.FromString("000000");
                case 2: return ColorDesc.FromString("0000FF");
                case 3: return ColorDesc.FromString("008000");
                case 4: return ColorDesc.FromString("FF0000");
                case 5: return ColorDesc.FromString("A52A2A");
                case 6: return ColorDesc.FromString("800080");
                case 7: return ColorDesc.FromString("FFA500");
                case 8: return ColorDesc.FromString("FFFF00");
                case 9: return ColorDesc.FromString("90EE90");
                case 10: return ColorDesc.FromString("00FFFF");
                case 11: return ColorDesc.FromString("E0FFFF");
                case 12: return ColorDesc.FromString("ADD8E6");
                case 13: return ColorDesc.FromString("FFC0CB");
                case 14: return ColorDesc.FromString("808080");
                case 15: return ColorDesc.FromString("D3D3D3");
            }
            return ColorDesc.FromString("000000");
        }

        /// <summary>
        /// Reads one or two ASCII digits at offset and reports in width how many were consumed, 0
        /// when there are none. For example, "07x" gives 7 with width 2, and "7x" gives 7 with
        /// width 1. Values run from 0 to 99.
        /// </summary>
        private static int readMircNonsense(string text, int offset, out int width)
        {
            var c1 = readCharGuarded(text, offset);
            var c2 = readCharGuarded(text, offset + 1);
            if (TextUtils.IsDigitSimple(c1))
            {
                if (TextUtils.IsDigitSimple(c2))
                {
                    width = 2;
                    return Convert.ToInt32($"{c1}{c2}");
                }
                width = 1;
                return Convert.ToInt32($"{c1}");
            }
            width = 0;
            return 0;
        }

        /// <summary>
        /// Turns a line containing IRC control codes and ANSI ESC[...m sequences into styled runs.
        /// Printable chars are skipped over. At each char below 32, the text since the last code is
        /// added with the style in effect before that code, the code updates style, and delta skips
        /// the code and its parameters. Example: "a\x02b" gives "a" in defaultStyle and "b" in
        /// bold. Control chars not handled below are removed with no style change.
        /// </summary>
        public static TextLine FromIRC(string text, TextStyle defaultStyle)
        {
            TextStyle style = defaultStyle;
            TextLine ret = new TextLine();
            int position = 0;
            int lastPosition = 0;

            while (position < text.Length)
            {
                var c = (int)text[position];
                if (c >= 32)
                {
                    // not a control char
                    position++;
                    continue; // afaik all commands we currently process are 1 byte
                }
                // The pending text run gets oldStyle, which is taken before the switch changes
                // style for the text that follows.
                var oldStyle = style;
                int delta = 1; // amount to increment the offset after processing text 
                string? toAdd = null; // add an extra entry to the LineElem after this
                switch (c)
                {
                    case 0x04: // USEC - set user color (RGB, hex, no prefix)
                        {
                            try
                            {
                                // Needs six hex digits after the code. With fewer, or on a
                                // FormatException, delta stays 1, so only the code char is removed
                                // and the digits stay as text.
                                if (position + 6 < text.Length)
                                {
                                    var r = Convert.ToInt32(text.Substring(position + 1, 2), 16);
                                    var g = Convert.ToInt32(text.Substring(position + 3, 2), 16);
                                    var b = Convert.ToInt32(text.Substring(position + 5, 2), 16);
                                    style.SetCustomColor(ColorDesc.FromARGB(r, g, b));
                                    delta = 1 + 3*2;
                                }
                            }
                            catch (FormatException)
                            {
                                // ignore it, just don't change the color
                            }
                            break;
                        }
                    case 0x03: // mIRC sendCharCode
                        {
                            delta = 1; // delete control char itself
                            int width;
                            // A missing number reverts the color.
                            int v = readMircNonsense(text, position + delta, out width);
                            delta += width;
                            if (width > 0)
                            {
                                style.SetCustomColor(translateMircColor(v));
                                // Example: "\x0304,02x" sets color 4. The comma and "02" are then
                                // skipped past, but that second value is not applied. A comma with
                                // no digits after it stays as text.
                                if (readCharGuarded(text, position + delta) == ',')
                                {
                                    v = readMircNonsense(text, position + delta + 1, out width);
                                    if (width > 0)
                                    {
                                        delta += width + 1;
                                    }
                                }
                            }
                            else
                            {
                                style.RevertColor(defaultStyle);
                            }
                            break;
                        }
                    case 0x0f: // mIRC sendRegularCharCode
                        // Resets all formatting to the caller's defaultStyle, not to
                        // TextStyle.Default.
                        style = defaultStyle;
                        break;
                    case 0x02: // mIRC boldCode
                        style.Bold = !style.Bold;
                        break;
                    case 0x12: // mIRC reverseColorsCode
                        style.Inverse = !style.Inverse;
                        break;
                    case 0x1d: // mIRC italicCode
                        style.Italic = !style.Italic;
                        break;
                    case 0x1f: // mIRC underlineCode
                        style.Underline = !style.Underline;
                        break;
                    case 0x1b:
                        {
                            // Only "ESC [" starts a sequence. A lone ESC is removed as a one-char
                            // code.
                            if (readCharGuarded(text, position + 1) == '[')
                            {
                                int end = position + 2;
                                int length;
                                char op;
                                // Each parameter is one or two digits ended by ';' or 'm'.
                                // Example: "\x1b[1;31mX" reads 1 then 31 and ends on 'm', so delta
                                // 7 covers the whole sequence. On a malformed parameter, such as
                                // three digits, the loop stops: only "ESC [" and the parameters
                                // already read are removed, and their style changes stay.
                                do
                                {
                                    length = 0;
                                    while ((length < 2) && TextUtils.IsDigitSimple(readCharGuarded(text, end + length)))
                                    {
                                        length++;
                                    }
                                    op = readCharGuarded(text, end + length);
                                    if ((length < 1) || ((op != ';') && (op != 'm')))
                                    {
                                        break;
                                    }

                                    var Value = Convert.ToInt32(text.Substring(end, length));
                                    switch (Value)
                                    {
                                        case 0: // reset
                                            style.RevertColor(defaultStyle);
                                            style.UserFlags = TextStyleFlags.Default;
                                            break;
                                        case 1: // boldCode
                                            style.Bold = true;
                                            break;
                                        case 2: // faint
                                            // ignore
                                            break;
                                        case 3: // italicCode
                                            style.Italic = true;
                                            break;
                                        case 4: // underlineCode
                                            style.Underline = true;
                                            break;
                                        case 5: // slow blink
                                        case 6: // fast blink
                                            // ignore - would be really annoying
                                            break;
                                        case 7: // inverse
                                            style.Inverse = true;
                                            break;
                                        case 8: // conceal
                                            // ignore
                                            break;
                                        case 9: // strike through
                                            style.StrikeThrough = true;
                                            break;
                                        case 22: // -bold
                                            style.Bold = false;
                                            break;
                                        case 23: // -italic 
                                            style.Italic = false;
                                            break;
                                        case 24: // -underlined 
                                            style.Underline = false;
                                            break;
                                        case 25: // -blink
                                        case 26: // -blink (proportional)
                                            break;
                                        case 27: // -inverse 
                                            style.Inverse = false;
                                            break;
                                        case 28: // reveal
                                            break;
                                        case 29: // -strikethrough 
                                            style.StrikeThrough = false;
                                            break;
                                        case 30: // <color> - Use #000000 instead of ansi colors (black)
                                            style.SetCustomColor(ColorDesc.FromString("000000"));
                                            break;
                                        case 31: // <color> - Use #ff0000 instead of ansi colors (red)
                                            style.SetCustomColor(ColorDesc.FromString("FF0000"));
                                            break;
                                        case 32: // <color> - Use #008000 instead of ansi colors (green)
                                            style.SetCustomColor(ColorDesc.FromString("008000"));
                                            break;
                                        case 33: // <color> - Use #ffff00 instead of ansi colors (yellow)
                                            style.SetCustomColor(ColorDesc.FromString("FFFF00"));
                                            break;
                                        case 34: // <color> - Use #0000ff instead of ansi colors (blue)
                                            style.SetCustomColor(ColorDesc.FromString("0000FF"));
                                            break;
                                        case 35: // <color> - Use #ff00ff instead of ansi colors (magenta)
                                            style.SetCustomColor(ColorDesc.FromString("FF00FF"));
                                            break;
                                        case 36: // <color> - Use #00ffff instead of ansi colors (cyan)
                                            style.SetCustomColor(ColorDesc.FromString("00FFFF"));
                                            break;
                                        case 37: // <color> - Use #ffffff instead of ansi colors (white)
                                            style.SetCustomColor(ColorDesc.FromString("FFFFFF"));
                                            break;
                                        case 38: // <color> - Change text color to <color>, using 256 color ansi syntax (ignored)
                                            break;
                                        case 39: // Set default text color
                                            style.RevertColor(defaultStyle);
                                            break;
                                        default:
                                            break;
                                    }
                                    // Moves past the digits and the ';' or 'm' that ended them.
                                    end += length + 1;
                                } while (op != 'm');
                                delta = end - position;
                            }
                            break;
                        }
                    default:
                        break;
                }

                // When the text starts with a code this run is empty, and Add drops it.
                ret.Add(text.Substring(lastPosition, position-lastPosition), oldStyle);
                if (toAdd != null)
                {
                    ret.Add(toAdd, style);
                }
                position += delta;
                lastPosition = position;
            }
            // The text after the last code gets the final style.
            if (lastPosition < text.Length)
            {
                ret.Add(text.Substring(lastPosition), style);
            }
            return ret;
        }

        public static TextLine FromIRC(string input)
        {
            // for legacy support (and lazyness :))
            return FromIRC(input, TextStyle.Default);
        }

        /// <summary>
        /// Counts chars from extractBase up to the next char.IsSeparator char, while ExtractSpacing
        /// counts the separator run instead. Both give 0 at the end of str.
        /// </summary>
        private static int ExtractWord(string str, int extractBase)
        {
            int end = extractBase;
            while ((end < str.Length) && (!char.IsSeparator(str[end])))
            {
                end++;
            }
            return end - extractBase;
        }

        private static int ExtractSpacing(string str, int extractBase)
        {
            int end = extractBase;
            while ((end < str.Length) && (char.IsSeparator(str[end])))
            {
                end++;
            }
            return end - extractBase;
        }

        /// <summary>
        /// The total height is the last row's YOffset plus its height. With no words this is 0,
        /// because the row from Finalize has height 0.
        /// </summary>
        public static int HeightFromWords(LinkedList<WordSpecs> words, int targetWidth)
        {
            LinkedList<LineSplitEntry> data = SplitLines(words, targetWidth);
            if (data.Last == null)
            {
                return 0;
            }
            var last = data.Last.Value;
            return last.YOffset + last.Height;
        }

        public delegate TextStyle FilterStyleFunc(TextStyle style);

        /// <summary>
        /// Builds the new line through Add, so runs whose styles become equal after func may merge.
        /// </summary>
        public TextLine FilterStyle(FilterStyleFunc func)
        {
            var ret = new TextLine();
            foreach (var elem in Elems)
            {
                ret.Add(elem.Text, func(elem.Style), elem.Tag);
            }
            return ret;
        }

        private static TextStyle FilterStyle_CustomFormatting(TextStyle style)
        {
            style.UserFlags = TextStyleFlags.Default;
            return style;
        }

        /// <summary>
        /// Only runs of type CustomColor change. Runs of other style types are left as they are.
        /// </summary>
        private static TextStyle FilterStyle_CustomColors(TextStyle style)
        {
            if (style.Type == TextStyleType.CustomColor)
            {
                style.Type = TextStyleType.Plain;
                style.CustomColor = ColorDesc.Empty;
            }
            return style;
        }

        private static TextStyle FilterStyle_AddHighlight(TextStyle style)
        {
            return style.AddHighlight();
        }

        public TextLine AddHighlight()
        {
            return FilterStyle(FilterStyle_AddHighlight);
        }

        public TextLine StripCustomFormatting()
        {
            return FilterStyle(FilterStyle_CustomFormatting);
        }

        public TextLine StripCustomColors()
        {
            return FilterStyle(FilterStyle_CustomColors);
        }

        /// <summary>
        /// Splits each run on char.IsSeparator and gives every URL word the hyperlink style. The
        /// text between URLs keeps the run's style, and every piece keeps the run's tag. Runs
        /// without a URL are copied whole. Each run is scanned on its own, so a URL split across
        /// two runs is not seen as one.
        /// </summary>
        public TextLine DetectHyperlinks()
        {
            var ret = new TextLine();
            foreach (var elem in Elems)
            {
                var words = WordInString.SplitEx(elem.Text, char.IsSeparator);
                bool anyLink = false;
                foreach (var word in words)
                {
                    if (URLUtils.IsURL(elem.Text.Substring(word.Base, word.Length)))
                    {
                        anyLink = true;
                        break;
                    }
                }
                if (!anyLink)
                {
                    ret.Add(elem);
                    continue;
                }

                int lastJoin = 0;
                int currPos;
                foreach (var word in words)
                {
                    if (URLUtils.IsURL(elem.Text.Substring(word.Base, word.Length)))
                    {
                        currPos = word.Base;
                        if (lastJoin < currPos)
                        {
                            // lastJoin marks the end of the previous URL, so this adds the plain
                            // text before the current URL, separators included.
                            ret.Add(elem.Text.Substring(lastJoin, currPos - lastJoin), elem.Style, elem.Tag);
                        }
                        ret.Add(elem.Text.Substring(word.Base, word.Length), elem.Style.TurnToHyperlink(), elem.Tag);
                        lastJoin = word.Base + word.Length;
                    }
                    currPos = word.Base + word.Length;
                }
                currPos = elem.Text.Length;
                if (lastJoin < currPos)
                {
                    ret.Add(elem.Text.Substring(lastJoin, currPos - lastJoin), elem.Style, elem.Tag);
                }
            }
            return ret;
        }

        /// <summary>
        /// Both sides go through Add, so the last run of line1 and the first run of line2 merge
        /// when their style and tag match.
        /// </summary>
        public static TextLine operator+(TextLine line1, TextLine line2)
        {
            TextLine retval = new ();
            foreach (var elem in line1.Elems)
            {
                retval.Add(elem);
            }
            foreach (var elem in line2.Elems)
            {
                retval.Add(elem);
            }
            return retval;
        }
        
        /// <summary>
        /// The string part gets TextStyle.Default and no tag.
        /// </summary>
        public static TextLine operator+(string line1, TextLine line2)
        {
            TextLine retval = new ();
            retval.Add(line1);
            foreach (var elem in line2.Elems)
            {
                retval.Add(elem);
            }
            return retval;
        }
        
        public static TextLine operator+(TextLine line1, string line2)
        {
            TextLine retval = new ();
            foreach (var elem in line1.Elems)
            {
                retval.Add(elem);
            }
            retval.Add(line2);
            return retval;
        }

        /// <summary>
        /// Returns the index just after the first whole character that ends past idxPrev, counting
        /// a surrogate pair as one character. Example: for a line "a", pair, "b", idxPrev 1 gives
        /// 3, skipping both halves of the pair. An idxPrev at or beyond Length is returned
        /// unchanged.
        /// </summary>
        public int NextChar(int idxPrev)
        {
            int idxCurr = 0;
            foreach (var elem in Elems)
            {
                var nextIdx = idxCurr + elem.Text.Length; 
                if (nextIdx > idxPrev)
                {
                    var chars = TextUtils.CharsInString(elem.Text);
                    foreach (var s in chars)
                    {
                        idxCurr += s.Length;
                        if (idxCurr > idxPrev)
                        {
                            return idxCurr;
                        }
                    }
                    return idxCurr;
                }
                idxCurr = nextIdx;
            }
            return idxPrev;
        }
    }
}
