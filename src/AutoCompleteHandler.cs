using System;		// For: StringSplitOptions
using IRCUtils;
using Nicks = IRCUtils.Nicks;

namespace monochrome {
/** That which provides autocompletion of things. */
public class AutoCompleteHandler {
	IAutoCompleteSource Source;

	/* Autocompletion for nicks */
	AutoCompleteContext autoComplete;

	/* Nick autocomplete position in the input where autocompletion should
	 * happen. Set to -1 to skip. */
	int autoCompleteOffset;
	/* Where the autocompletion offset ends. That means, if the text from
	 * this position onwards did not change, we are still completing the
	 * same nick. Set to -1 to skip. */
	int autoCompleteOffsetEnd;

	public
	AutoCompleteHandler(
		IAutoCompleteSource source, IAutoCompleteEditBox editBox)
	{
		this.EditBox = editBox;
		this.Source = source;
	}

	IAutoCompleteEditBox EditBox;

	public void
	OnTriggerAutoComplete(bool bShift)
	{
		if (this.Source != null) {
			this.Run(bShift);
		}
	}

	bool m_ownUpdate;
	public void
	OnTextChanging()
	{
		if (!m_ownUpdate) {
			Reset();
		}
	}

	public void OnEnterLeave() { Reset(); }

	/// <summary>
	/// Return 'true' if 'c' is a spacing character: a space, a comma,
	/// or something similar that separates words.
	/// </summary>
	/// <param name="c">The char.</param>
	static bool isSpacing(char c)
	{
		switch (c) {
		case ' ': case ',': case '.': case ':': case ';':
		return true;
		}
		return false;
	}

	/// <summary>
	/// Runs the autocomplete core routine. The input is processed and
	/// autocomplete is done.
	/// </summary>
	void
	Run(bool reverse)
	{
		if (this.autoComplete == null) {
			if (this.Source == null) {
				return;
			}
			var values = this.Source.GetACStrings();
			if (values == null) {
				return;
			}
			this.autoComplete = new AutoCompleteContext(values);
		}
		int end = EditBox.GetSelectionEnd();
		if (autoCompleteOffset < 0) {
			this.autoCompleteOffset = end;
		}
		if (this.autoCompleteOffset < 0) {
			return;
		}
		int pos = this.autoCompleteOffset;
		var data = EditBox.GetText();
		// Any input starting with "/top" is replaced by "/topic " plus the current topic, with the
		// cursor after the command, when a topic exists.
		if (data.ToLowerInvariant().StartsWith("/top")) {
			string t = this.EditBox.GetTopic();
			if (t != null) {
				const string cmd = "/topic ";
				var csr = cmd.Length;
				string newData = cmd + t;
				EditBox.SetText(newData, csr);
				return;
			}
		}

		if (pos > data.Length) {
			pos = data.Length;
		}
		// Moves pos back to the start of the word being completed; for "hi jo" with offset 5, pos
		// becomes 3.
		while (pos != 0 && !isSpacing(data[pos-1])) {
			pos -= 1;
		}

		int len = 0;
		// The word is capped at the original offset, so completing again uses what the user typed,
		// not the nick that was inserted last time.
		while ((pos+len) < data.Length &&
			(pos+len) < this.autoCompleteOffset &&
		       	!isSpacing(data[pos+len]))
		{
			len += 1;
		}

		string end2;
		// On the first completion the text after the word is kept, at the start of the line minus
		// its leading separators (": " follows the nick there); later completions keep what
		// followed the previously inserted nick.
		if (this.autoCompleteOffsetEnd < this.autoCompleteOffset) {
			int end2Pos = pos+len;
			while (pos == 0 && end2Pos < data.Length &&
			       isSpacing(data[end2Pos]))
			{
				end2Pos += 1;
			}
			end2 = data.Substring(end2Pos);
		} else if (autoCompleteOffsetEnd < data.Length) {
			end2 = data.Substring(autoCompleteOffsetEnd);
		} else {
			end2 = "";
		}

		string orig = data.Substring(pos, len);
		string completion = autoComplete.Next(orig, reverse);
		if (completion != null) {
			// Add a ': ' after the nick if we are at the start of
			// the line, user nicks ending in a colon are often
			// used.

			string suffix = (pos == 0 &&
			         !Nicks.IsChannel(completion, Source.GetACChanTypes()))
				? ": " : "";
			string middle = data.Substring(0, pos) + completion + suffix;
			// Recorded so the next completion knows where the inserted text ends and what trails
			// it.
			autoCompleteOffsetEnd = middle.Length;
			string newText = middle + end2;
			try {
				// Set while writing the text so OnTextChanging does not reset the cycle this
				// change belongs to.
				this.m_ownUpdate = true;
				EditBox.SetText(
					newText, autoCompleteOffsetEnd);
			} finally {
				this.m_ownUpdate = false;
			}
		}
	}

	/// <summary>
	/// Both offsets at -1 and a null context mean the next trigger starts over from the cursor and
	/// fetches the candidates again.
	/// </summary>
	public void Reset()
	{
		this.autoCompleteOffset =
			this.autoCompleteOffsetEnd = -1;
		this.autoComplete = null;
	}

	public void Reset(IAutoCompleteSource source)
	{
		this.Source = source;
		this.Reset();
	}
} // class AutoCompleteHandler
} // namespace monochrome
