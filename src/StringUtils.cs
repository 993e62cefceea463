/*
 * Finds word boundaries in text. DetectWordEx grows a span outward from a caret index until a
 * separator test stops it, and DetectWord and DetectLink choose that test. WordInString.SplitEx
 * cuts a whole string into runs of non-separator chars. All positions and lengths count UTF-16
 * chars.
 */
using System.Collections.Generic;

namespace monochrome
{
    internal class StringUtils
    {
        public delegate bool CharFilter(char c);
        public static bool IsWordSeparator(char c)
        {
            return char.IsSeparator(c) || char.IsPunctuation(c);
        }
        public static bool DetectWord(string text, int baseChar, out int wordBase, out int wordLen)
        {
            return DetectWordEx(text, baseChar, out wordBase, out wordLen, IsWordSeparator);
        }
        /// <summary>
        /// Tests only char.IsSeparator, so dots, slashes and colons stay inside the candidate
        /// before IsURL checks it.
        /// </summary>
        public static bool DetectLink(string text, int baseChar, out int wordBase, out int wordLen)
        {
            if (!DetectWordEx(text, baseChar, out wordBase, out wordLen, char.IsSeparator))
            {
                return false;
            }
            return URLUtils.IsURL(text.Substring(wordBase, wordLen));
        }
        /// <summary>
        /// baseChar must lie between 0 and text.Length. The caret may sit just after a word: in "ab
        /// cd" with baseChar 2 (the space), the backward scan reaches 0 and the forward scan stops
        /// at once, giving base 0 and length 2. It returns false only when the chars on both sides
        /// of baseChar are separators or missing.
        /// </summary>
        public static bool DetectWordEx(string text, int baseChar, out int wordBase, out int wordLen, CharFilter separatorCheck)
        {
            // first locate before the word
            int i = baseChar;
            while (i > 0)
            {
                if (separatorCheck(text[i-1]))
                {
                    break;
                }
                i--;
            }
            wordBase = i;
            // locate the word length
            i = baseChar;
            while (i < text.Length)
            {
                if (separatorCheck(text[i]))
                {
                    break;
                }
                i++;
            }
            wordLen = i - wordBase;
            return wordLen > 0;
        }
    }

    internal struct WordInString
    {
        public int Base;
        public int Length;

        public static LinkedList<WordInString> Split(string s)
        {
            return SplitEx(s, StringUtils.IsWordSeparator);
        }

        /// <summary>
        /// Emits each maximal run of chars that the filter rejects. For example, "hi, you" with
        /// IsWordSeparator yields (0,2) and (4,3). An empty or all-separator string gives an empty
        /// list.
        /// </summary>
        public static LinkedList<WordInString> SplitEx(string s, StringUtils.CharFilter filter)
        {
            LinkedList<WordInString> ret = new();
            int wordBase = 0;
            bool isInWord = false;

            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (filter(c))
                {
                    if (isInWord)
                    {
                        isInWord = false;
                        ret.AddLast(new WordInString { Base = wordBase, Length = i - wordBase });
                    }
                }
                else
                {
                    if (!isInWord)
                    {
                        isInWord = true;
                        wordBase = i;
                    }
                }
            }
            if (isInWord)
            {
                int finalPos = s.Length;
                ret.AddLast(new WordInString { Base = wordBase, Length = finalPos - wordBase });
            }
            return ret;
        }
    }
}
