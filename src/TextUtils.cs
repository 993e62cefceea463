/*
 * String helpers for chat text: IRC rainbow coloring, string reversal with mirrored brackets,
 * byte-budget truncation points, ASCII digit and IPv4 tests, and splitting a string into whole
 * characters. The methods are independent of one another, except that the numeric and IPv4 tests
 * build on IsDigitSimple.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace monochrome
{
    public class TextUtils
    {
        /// <summary>
        /// Gives each char an IRC color code cycling 2 to 13, always two digits so a digit in str
        /// stays text.
        /// </summary>
        public static string Rainbow(string str)
        {
            string ret = "";
            for (int i = 0; i < str.Length; ++i)
            {
                ret += "\x03"; // IRC color code
                // Example: i = 0 gives "02", i = 11 gives "13", and i = 12 wraps back to "02".
                ret += (i % 12 + 2).ToString("00"); // color ID
                ret += str[i];
            }
            return ret;
        }

        // data for reverse string
        private static char[] CharSwapTable = 
            ['(', ')', '[', ']', '{', '}', '<', '>'];
        private static void swapItems<T>(ref T item1, ref T item2) 
        {
            T tmp = item1;
            item1 = item2;
            item2 = tmp;
        }
        /// <summary>
        /// Searches CharSwapTable linearly. Chars not in the table come back unchanged.
        /// </summary>
        private static char ReverseChar(char c)
        {
            for (int i = 0; i < CharSwapTable.Length; ++i)
            {
                if (CharSwapTable[i] == c)
                {
                    // note:
                    // even indexes: opening chars ("(", "[", "{", "<")
                    // odd indexes: matching closing chars (")", "]", "}", ">")
                    return CharSwapTable[i ^ 1];
                }
            }
            // nothing found 
            return c;
        }

        /// <summary>
        /// Reverses in three passes over UTF-16 chars. First the chars are reversed, then each
        /// backwards "\n\r" is turned back into "\r\n", and finally brackets are mirrored so they
        /// still open and close. Example: "f(x)\r\n" becomes "\n\r)x(f", then "\r\n)x(f", then
        /// "\r\n(x)f".
        /// </summary>
        public static string Reverse(string s)
        {
            char[] arr = s.ToCharArray();
            int i;
            for (i = 0; i < arr.Length / 2; ++i)
            {
                var j = arr.Length - i - 1;
                swapItems(ref arr[i], ref arr[j]);
            }

            i = 0;
            while (i + 1 < arr.Length)
            {
                if ((arr[i] == '\n') && (arr[i+1] == '\r'))
                {
                    swapItems(ref arr[i], ref arr[i + 1]);
                    // Steps by 2 after a swap so the restored pair is not examined again.
                    i += 2;
                }
                else
                {
                    i++;
                }
            }

            for (i = 0; i < arr.Length; ++i)
            {
                arr[i] = ReverseChar(arr[i]);
            }
            return new string(arr);
        }

        public static bool FindTruncationPoint(Encoding encoding, string text, int truncationBytes, out int truncatLenChars)
        {
            return FindTruncationPoint(encoding, text, truncationBytes, 0, out truncatLenChars);
        }

        /// <summary>
        /// Counts bytes one char at a time from baseOffset and returns how many UTF-16 chars fit
        /// within truncationBytes; false means the rest fits whole. A surrogate pair counts as one
        /// char, so it is never split.
        /// </summary>
        public static bool FindTruncationPoint(Encoding encoding, string text, int truncationBytes, int baseOffset, out int truncatLenChars)
        {
            int currBytes = 0;
            for (int i = baseOffset; i < text.Length; ++i)
            {
                // char.IsSurrogatePair(text, i) is false at the last index, so n never reaches
                // past the end. Example with UTF-8, "aé" and a 2-byte budget: 'a' brings the total
                // to 1 and 'é' to 3, so the method returns true with 1 char.
                int n = char.IsSurrogatePair(text, i) ? 2 : 1;
                currBytes += encoding.GetByteCount(text.ToCharArray(i, n));
                if (currBytes > truncationBytes)
                {
                    truncatLenChars = i - baseOffset;
                    return true;
                }
                // Together with the loop's ++i, this moves past the low half of a pair.
                i += n - 1;
            }
            truncatLenChars = 0;
            return false;
        }

        /// <summary>
        /// Only ASCII 0-9 count. An empty string gives false.
        /// </summary>
        public static bool IsStringNumeric(string s)
        {
            bool foundSomething = false;
            foreach (char c in s)
            {
                if (!IsDigitSimple(c))
                {
                    return false;
                }
                foundSomething = true;
            }
            return foundSomething;
        }
        /// <summary>
        /// Requires exactly four dot-separated parts, each nonempty ASCII digits with a value of at
        /// most 255. Leading zeros such as "010" pass. A digit run too long for ulong makes Parse
        /// throw, which is caught and gives false.
        /// </summary>
        public static bool IsStringIPv4(string hostname)
        {
            var hostSplit = hostname.Split('.');
            if (hostSplit.Length != 4)
            {
                return false;
            }
            foreach (string s in hostSplit)
            {
                if (!IsStringNumeric(s))
                {
                    return false;
                }
            }
            foreach (string s in hostSplit)
            {
                try
                {
                    var num = ulong.Parse(s);
                    if (num > 255)
                    {
                        return false;
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Accepts only ASCII 0-9, whereas char.IsDigit also accepts other Unicode decimal digits.
        /// </summary>
        public static bool IsDigitSimple(char c)
        {
            switch (c)
            {
                case '0':
                case '1':
                case '2':
                case '3':
                case '4':
                case '5':
                case '6':
                case '7':
                case '8':
                case '9':
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns one string per character: a single UTF-16 char, or a high and low surrogate
        /// joined. A low surrogate without a high one before it, and a high surrogate not followed
        /// by a low one, are left out.
        /// </summary>
        public static LinkedList<string> CharsInString(string s)
        {
            LinkedList<string> ret = new();
            char prev = (char)0;
            foreach (char c in s)
            {
                if (char.IsLowSurrogate(c)) // lower segment (second synchronization character)
                {
                    if (prev != (char)0)
                    {
                        ret.AddLast(prev + "" + c);
                    }
                    prev = (char)0;
                }
                else if (char.IsHighSurrogate(c)) // upper segment (first synchronization character)
                {
                    prev = c;
                }
                else 
                {
                    // no surrogate character
                    ret.AddLast(c + "");
                    prev = (char)0;
                }
            }
            return ret;
        }
    }
}
