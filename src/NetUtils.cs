namespace monochrome
{
    public static class NetUtils
    {
        /// <summary>
        /// A range of ports written "first-last" (e.g. "1024-1030"), or one port alone.
        /// </summary>
        public class PortRange
        {
            public readonly ushort First, Last;

            PortRange(ushort first, ushort last)
            {
                First = first;
                Last = last;
            }

            /// <summary>
            /// Null when the text is not a range of ports from 1 to 65535 with first &lt;= last.
            /// </summary>
            public static PortRange? Parse(string s)
            {
                int dash = s.IndexOf('-');
                string first = dash < 0 ? s : s.Substring(0, dash);
                string last = dash < 0 ? s : s.Substring(dash + 1);
                if (ushort.TryParse(first, out ushort a) && ushort.TryParse(last, out ushort b)
                    && a > 0 && a <= b)
                    return new PortRange(a, b);
                return null;
            }

            public static bool IsValidString(string s)
            {
                return Parse(s) != null;
            }
        }
    }
}
