/*
 * A line and character position in a text view, with ordering. Compare sorts by line and then by
 * character, and == and all the comparison operators are defined through it. (-1, -1) marks the
 * absence of a position.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;

namespace monochrome
{
    public struct TextViewCoords
    {
        public int Line;
        public int Character;

        public TextViewCoords(int line, int character)
        {
            Line = line;
            Character = character;
        }

        public static TextViewCoords Invalid 
        { get { return new TextViewCoords(-1, -1); } }

        /// <summary>
        /// Both fields must be non-negative, so (-1, 5) is invalid too.
        /// </summary>
        public bool Valid
        {
            get
            {
                return (Line >= 0) && (Character >= 0);
            }
        }

        /// <summary>
        /// Equal coords always give equal hashes. Distinct coords can share a hash, for example (0,
        /// 10000) and (1, 0).
        /// </summary>
        public override int GetHashCode()
        {
            return Line * 10000 + Character;
        }
        public override bool Equals(object? obj)
        {
            if (obj is not TextViewCoords o)
            {
                return false;
            }
            return (Line == o.Line) && (Character == o.Character);
        }

        /// <summary>
        /// Example: (2, 0) &gt; (1, 99), because lines are compared first and the character only
        /// decides within the same line.
        /// </summary>
        public static int Compare(TextViewCoords item1, TextViewCoords item2)
        {
            if (item1.Line > item2.Line)
                return +1;
            if (item1.Line < item2.Line)
                return -1;
            if (item1.Character > item2.Character)
                return +1;
            if (item1.Character < item2.Character)
                return -1;
            return 0; // equal
        }
        public static bool operator >(TextViewCoords item1, TextViewCoords item2)
        {
            return Compare(item1, item2) > 0;
        }
        public static bool operator <(TextViewCoords item1, TextViewCoords item2)
        {
            return Compare(item1, item2) < 0;
        }
        /// <summary>
        /// Agrees with Equals, since both compare Line and Character.
        /// </summary>
        public static bool operator ==(TextViewCoords item1, TextViewCoords item2)
        {
            return Compare(item1, item2) == 0;
        }
        public static bool operator !=(TextViewCoords item1, TextViewCoords item2)
        {
            return Compare(item1, item2) != 0;
        }
        public static bool operator >=(TextViewCoords item1, TextViewCoords item2)
        {
            return Compare(item1, item2) >= 0;
        }
        public static bool operator <=(TextViewCoords item1, TextViewCoords item2)
        {
            return Compare(item1, item2) <= 0;
        }

        public override string ToString()
        {
            return $"({Line},{Character})";
        }
    }
}
