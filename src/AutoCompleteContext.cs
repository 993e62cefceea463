using System;
using System.Collections.Generic;
using IRCUtils;
using Nicks = IRCUtils.Nicks;

namespace monochrome {

/// <summary>
/// Walks a fixed list of candidates in a circle, remembering the last match so repeated calls cycle
/// through every value that starts with the same input.
/// </summary>
public class AutoCompleteContext {
	LinkedList<string> values;
	LinkedListNode<string> walk;

	public
	AutoCompleteContext(LinkedList<string> _values)
	{
		this.values = _values;
	}

	static bool
	Compare(string input, string test)
	{
		int l = input.Length;
		// Empty input never matches, and neither does a candidate shorter than the input, which
		// would make Substring throw.
		if (l < 1 || l > test.Length) {
			return false;
		}
		// Only the prefix of the candidate is compared, with nick equality rather than ordinal
		// equality, so "ab" matches "ABc".
		return Nicks.Equals(input, test.Substring(0, l));
	}

	LinkedListNode<string>
	CircularNext(LinkedListNode<string> walk, bool reverse)
	{
		if (reverse) {
			return walk.Previous ?? this.values.Last;
		}

		return walk.Next ?? this.values.First;
	}

	/** Return the next autocomplete candidate for the user input. The input is
	 * the current channel user input where the input we are trying to
	 * autocomplete is at the end of the string. */
	public string
	Next(string input, bool reverse)
	{
		if (this.walk == null) {
			// first call
			if (reverse) {
				this.walk = this.values.Last;
				while (this.walk != null) {
					if (Compare(input, this.walk.Value)) {
						return this.walk.Value;
					}
					this.walk = this.walk.Previous;
				}
			} else {
				this.walk = this.values.First;
				while (this.walk != null) {
					if (Compare(input, this.walk.Value)) {
						return this.walk.Value;
					}
					this.walk = this.walk.Next;
				}
			}
			return null;
		}

		// second or subsequent calls
		var orig = this.walk;
		// Starts after the previous match and stops once it is back there, so a single match is
		// returned again and no matches gives null.
		this.walk = CircularNext(this.walk, reverse);
		do {
			if (Compare(input, this.walk.Value)) {
				return this.walk.Value;
			}
			this.walk = CircularNext(this.walk, reverse);
		} while (this.walk != orig);
		return null;
	}
} // class AutoCompleteContext
} // namespace monochrome
