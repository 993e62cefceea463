/*
 * Rejects a set of strings when any of them wholly matches a configured wildcard token; with no
 * tokens everything passes.
 */
using System;
using System.Text.RegularExpressions;

namespace monochrome {
class BSFilter {
	public static bool Test(string[] input)
	{
		var matches = PreferencesManager.Current.bsFilterTokens;
		if (matches.Length == 0) {
			return true;
		}
		for (int i = 0; i < input.Length; i++) {
			for (int j = 0; j < matches.Length; j++) {
				var filterre = BSFilter.WildcardToRegex(matches[j]);
				if (Regex.IsMatch(input[i], filterre)) {
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Escaping first makes other characters literal, so "a*b?" becomes "^a.*b.$", anchored to the
	/// whole string.
	/// </summary>
	public static string WildcardToRegex(string pattern) {
		return "^" + Regex.Escape(pattern).
			Replace("\\*", ".*").
			Replace("\\?", ".") + "$";
	}
} // class BSFilter
} // namespace monochrome
