using System;

namespace monochrome
{
	/// <summary>
	/// What a piece of text is; TextStyle picks its colour from this. Plain is the default.
	/// </summary>
	public enum TextStyleType
	{
		Plain = 0,
		UserName,
		CustomColor,
		Hyperlink,
		Gray,
		UserJoin,
		UserPart,
	}

	[Flags]
	public enum TextStyleFlags
	{
		Default = 0,
		Bold = 1,
		Italic = 2,
		Underline = 4,
		Inverse = 8,
		StrikeThrough = 16,
		DoNotMerge = 32,
	}
}
