/*
 * Describes how a run of text is drawn: a style type with an optional parameter or custom color, a
 * highlight mark, and bold, italic and similar flags. Flags are read from Flags and UserFlags
 * together but written only to UserFlags. Static factories and properties build common styles for
 * nicks, joins, parts, gray text and hyperlinks. Value equality compares every field.
 */
using System;

namespace monochrome
{
	public struct TextStyle
	{
		public TextStyleType Type;
		public ColorDesc CustomColor;
		public int TypeParam;
		public bool Highlight;
		
		public TextStyleFlags Flags;
		public TextStyleFlags UserFlags;
		/// <summary>
		/// Every field is assigned before SetCustomColor runs, because a struct constructor must
		/// fully set the value before it calls an instance method.
		/// </summary>
		public TextStyle(ColorDesc _Color)
		{
			Type = TextStyleType.Plain;
			CustomColor = ColorDesc.Empty;
			TypeParam = 0;
			Flags = TextStyleFlags.Default;
			UserFlags = TextStyleFlags.Default;
			Highlight = false;
			SetCustomColor(_Color);
		}
		public TextStyle AddHighlight()
		{
			TextStyle ret = this;
			ret.Highlight = true;
			return ret;
		}
		/// <summary>
		/// TypeParam carries UserData with the UserName type, and the user's own name is bold.
		/// </summary>
		static public TextStyle UserName(int UserData, bool IsSelf)
		{
			TextStyle ret = new TextStyle();

			ret.Type = TextStyleType.UserName;
			ret.TypeParam = UserData;

			ret.Bold = IsSelf;

			return ret;
		}
		/// <summary>
		/// Starts from an empty style, so only Highlight carries over. This style's type, color and
		/// other flags are dropped, and underline is added.
		/// </summary>
		public TextStyle TurnToHyperlink()
		{
			TextStyle ret = new TextStyle();

			ret.Underline = true;

			ret.Type = TextStyleType.Hyperlink;
			ret.Highlight = Highlight;
			return ret;
		}

		static public TextStyle NickEx(TextStyle baseStyle)
		{
			return baseStyle.AddHighlight();
		}
		static public TextStyle Nick
		{
			get
			{
				return TextStyle.NickEx(new TextStyle());
			}
		}
		static public TextStyle OwnNick
		{
			get
			{
				TextStyle ret = TextStyle.Nick;
				ret.Bold = true;
				return ret;
			}
		}
		/// <summary>
		/// A flag reads as set if either Flags or UserFlags holds it, so clearing it through
		/// SetFlag still leaves it true when Flags holds it.
		/// </summary>
		private bool GetFlag(TextStyleFlags flag)
		{
			return ((UserFlags | Flags) & flag) == flag;
		}
		private void SetFlag(TextStyleFlags flag, bool state)
		{
			if (state)
				UserFlags |= flag;
			else
				UserFlags &= ~flag;
		}
		/// <summary>
		/// Resets only the color fields; flags and Highlight keep their values.
		/// </summary>
		private void RevertColor()
		{
			Type = TextStyleType.Plain;
			CustomColor = ColorDesc.Empty;
			TypeParam = 0;
		}
		/// <summary>
		/// Copies type, color and parameter from orig and leaves this style's flags and Highlight
		/// as they are.
		/// </summary>
		public void RevertColor(TextStyle orig)
		{
			Type = orig.Type;
			CustomColor = orig.CustomColor;
			TypeParam = orig.TypeParam;
		}
		/// <summary>
		/// Resetting first puts TypeParam back to 0, so a custom color never keeps the parameter of
		/// an earlier type.
		/// </summary>
		public void SetCustomColor(ColorDesc c)
		{
			RevertColor();
			Type = TextStyleType.CustomColor;
			CustomColor = c;
		}
		public bool Bold
		{
			get
			{
				return GetFlag(TextStyleFlags.Bold);
			}
			set
			{
				SetFlag(TextStyleFlags.Bold, value);
			}
		}
		public bool Italic
		{
			get
			{
				return GetFlag(TextStyleFlags.Italic);
			}
			set
			{
				SetFlag(TextStyleFlags.Italic, value);
			}
		}
		public bool Underline
		{
			get
			{
				return GetFlag(TextStyleFlags.Underline);
			}
			set
			{
				SetFlag(TextStyleFlags.Underline, value);
			}
		}
		public bool Inverse
		{
			get
			{
				return GetFlag(TextStyleFlags.Inverse);
			}
			set
			{
				SetFlag(TextStyleFlags.Inverse, value);
			}
		}
		public bool StrikeThrough
		{
			get
			{
				return GetFlag(TextStyleFlags.StrikeThrough);
			}
			set
			{
				SetFlag(TextStyleFlags.StrikeThrough, value);
			}
		}
		public bool DoNotMerge
		{
			get
			{
				return GetFlag(TextStyleFlags.DoNotMerge);
			}
			set
			{
				SetFlag(TextStyleFlags.DoNotMerge, value);
			}
		}
		/// <summary>
		/// Every style hashes to 0, so equal styles always share a hash.
		/// </summary>
		public override int GetHashCode()
		{
			return 0;
		}
		/// <summary>
		/// Flags and UserFlags are compared one by one, so two styles whose Bold reads the same can
		/// still be unequal.
		/// </summary>
		public static bool Equals(TextStyle elem1, TextStyle elem2)
		{
			return (
				elem1.Type == elem2.Type
				&& elem1.CustomColor == elem2.CustomColor
				&& elem1.TypeParam == elem2.TypeParam
				&& elem1.Flags == elem2.Flags
				&& elem1.UserFlags == elem2.UserFlags
				&& elem1.Highlight == elem2.Highlight
			);
		}
		public static bool operator==(TextStyle elem1, TextStyle elem2)
		{
			return TextStyle.Equals(elem1, elem2);
		}
		public static bool operator!=(TextStyle elem1, TextStyle elem2)
		{
			return !TextStyle.Equals(elem1, elem2);
		}
		public override bool Equals(Object obj)
		{
			return obj is TextStyle && TextStyle.Equals(this, (TextStyle)obj);
		}
		public static TextStyle FromType(TextStyleType type)
		{
			var res = new TextStyle();
			res.Type = type;
			return res;
		}
		public static TextStyle FromTypeHL(TextStyleType type)
		{
			var res = new TextStyle();
			res.Type = type;
			res.Highlight = true;
			return res;
		}

		public static TextStyle Gray { get { return FromType(TextStyleType.Gray); } }
		public static TextStyle GrayHighlight { get { return FromTypeHL(TextStyleType.Gray); } }
		public static TextStyle Default { get { return FromType(TextStyleType.Plain); } }
		public static TextStyle DefaultHighlight { get { return FromTypeHL(TextStyleType.Plain); } }
		public static TextStyle UserJoin { get { return FromType(TextStyleType.UserJoin); } }
		public static TextStyle UserJoinHighlight { get { return FromTypeHL(TextStyleType.UserJoin); } }
		public static TextStyle UserPart { get { return FromType(TextStyleType.UserPart); } }
		public static TextStyle UserPartHighlight { get { return FromTypeHL(TextStyleType.UserPart); } }
		public static TextStyle NickChange { get { return Gray; } }
	}
}
