namespace GardeNo.Utilities.Extensions
{
	using System;
	using System.Collections.Generic;

	public static class StringVariableReplacerExtension
	{
		/// <summary>
		/// Replaces the variables set by the given start and end string in string where variables can consist
		/// of name and extension separated by the given arguments separator.
		/// </summary>
		/// <param name="text">Original string with variables encapsulated by the given start and end sequence where the content may contain
		/// the arguments separator as extension separator in it.</param>
		/// <param name="varStart">Variable start sequence.</param>
		/// <param name="varEnd">Variable end sequence.</param>
		/// <param name="replaceStringDelegate">Delegate that will be used to get the replace string
		/// used as result for the variable.</param>
		/// <param name="context">User context object that will be passed as is to the given delegate when it is called.</param>
		/// <returns>Original string where all variables have been replaced with found mapping results.</returns>
		public static string ReplaceVariables(this string text, string varStart, string varEnd,
			ReplaceStringVariableDelegate replaceStringDelegate, object context = null)
		{
			// This overload fixes ":" as the argument start and "." as the argument separator.
			return new StringVariableReplacer(text, varStart, varEnd, ":", ".", replaceStringDelegate).Replace(context);
		}

		public static string ReplaceEnvironmentVariables(this string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return text;
			// An unset or empty environment variable leaves the whole "%NAME%" text in place
			// rather than removing it.
			return new StringVariableReplacer(text, "%", "%", ":", ".", (variable, controller) =>
			{
				// get variable
				string result = Environment.GetEnvironmentVariable(variable.Name);
				// return found string or flat string back when nothing
				return !string.IsNullOrEmpty(result) ? result :
					variable.ReplaceString;
			}).Replace(null);
		}

		/// <summary>
		/// Replaces the variables set by the given start and end string in string where variables can consist
		/// of name and extension separated by the given arguments separator.
		/// </summary>
		/// <param name="text">Original string with variables encapsulated by the given start and end sequence where the content may contain
		/// the arguments separator as extension separator in it.</param>
		/// <param name="varStart">Variable start sequence.</param>
		/// <param name="varEnd">Variable end sequence.</param>
		/// <param name="argsStart">Arguments start sequence found in the variable content.</param>
		/// <param name="argSeparator">Argument separator in variable content.</param>
		/// <param name="replaceStringDelegate">Delegate that will be used to get the replace string
		/// used as result for the variable. This delegate will be called if the variable extension matches his name.</param>
		/// <param name="context">User context object that will be passed as is to the given delegate when it is called.</param>
		/// <returns>Original string where all variables have been replaced with found mapping results.</returns>
		public static string ReplaceVariables(this string text, string varStart, string varEnd, string argsStart, string argSeparator,
			ReplaceStringVariableDelegate replaceStringDelegate, object context = null)
		{
			return new StringVariableReplacer(text, varStart, varEnd, argsStart, argSeparator, replaceStringDelegate).Replace(context);
		}

		/// <summary>
		/// Find variable, outside given braces and quoting in string.
		/// </summary>
		/// <param name="text">Original text.</param>
		/// <param name="index">Index to start search.</param>
		/// <param name="varStart">Variable start sequence.</param>
		/// <param name="varEnd">Variable end sequence.</param>
		/// <param name="argsStart">Arguments start sequence to search within variable content.</param>
		/// <param name="argSeparator">Argument separator to present arguments within variable content.</param>
		/// <param name="bracesIn">Strings that are starting sequences for opening braces found in the content or null if there are no braces that need to be considered during find.
		/// If bracesOut or bracesIn is not null then both will be considered in find loop.</param>
		/// <param name="bracesOut">Strings that are closing sequences for closing braces found in the content or null if there are no braces that need to be considered during find.
		/// If bracesOut or bracesIn is not null then both will be considered in find loop.</param>
		/// <param name="quoteIn">Quote start sequence or null if there are no quotes that need to be considered during find.</param>
		/// <param name="quoteOut">Quote end sequence or null if there are no quotes that need to be considered during find.</param>
		/// <param name="esc">Escape character which makes the valid search string no more valid because of escaping.</param>
		/// <returns><see cref="StringVariable"/> that has the variable data for the match <see cref="StringVariable.ReplaceString"/> easiest to remember. 
		/// If there are no further variables in the given string null is returned.</returns>
		public static StringVariable FindNextVariable(this string text, int index, string varStart, string varEnd,
			string argsStart = ":", string argSeparator = ".",
			string[] bracesIn = null, string[] bracesOut = null, string quoteIn = null, string quoteOut = null, string esc = null)
		{
			ArgumentChecker.CheckNotNull(text, nameof(text));
			ArgumentChecker.CheckNotNull(varStart, nameof(varStart));
			ArgumentChecker.CheckNotNull(varEnd, nameof(varEnd));
			ArgumentChecker.CheckNotNull(argsStart, nameof(argsStart));
			ArgumentChecker.CheckNotNull(argSeparator, nameof(argSeparator));
			if (index < 0)
				index = 0;
			// find end of variable
			StringVariable variable;
			for (int i = index; i < text.Length; ++i)
			{
				// find start
				if (string.Compare(text, i, varStart, 0, varStart.Length, StringComparison.Ordinal) == 0)
				{
					// find end
					int varEndPos = text.FindOutsideBraces(i + varStart.Length, varEnd, bracesIn, bracesOut, quoteIn, quoteOut, esc);
					// If the end sequence is not found, scanning continues at the next char, so an
					// unmatched start sequence stays as literal text.
					if (varEndPos >= 0)
					{
						variable = new StringVariable();
						variable.Position = i;
						// ReplaceString includes both delimiters. Name is the raw text between
						// them, trimmed only when it is split from arguments.
						variable.ReplaceString = text.Substring(i, varEndPos - i + varEnd.Length);
						variable.Name = text.Substring(i + varStart.Length, varEndPos - i - varStart.Length);
						variable.Arguments = new string[0];
						// find args start
						int argsStartIndex = variable.Name.FindOutsideBraces(0, argsStart, bracesIn, bracesOut, quoteIn, quoteOut, esc);
						// if args are present then cut out args
						if (argsStartIndex > 0 && argsStartIndex < variable.Name.Length - argsStart.Length)
						{
							// isolate extenstion and strip name
							variable.Extension = variable.Name.Substring(argsStartIndex + argsStart.Length);
							// Arguments are split only at plain argSeparator occurrences, ignoring
							// braces and quotes, unlike the argsStart search.
							variable.Arguments = variable.Extension.Split(new string[] { argSeparator }, StringSplitOptions.None);
							variable.Name = variable.Name.Substring(0, argsStartIndex).Trim();
							// trim all args
							for (int n = 0; n < variable.Arguments.Length; ++n)
								variable.Arguments[n] = variable.Arguments[n].Trim();
						}
						else if (argsStartIndex > 0)
						{
							// strip name
							variable.Name = variable.Name.Substring(0, argsStartIndex).Trim();
						}
						// Only the first match at or after index is returned, so callers continue
						// from Position plus the ReplaceString length.
						return variable;
					}
				}
			}
			// no more variables
			return null;
		}

		/// <summary>
		/// Searches the given string outside of given brace and quote constructs for the given search string.
		/// </summary>
		/// <param name="text">Text to search inside of. If it is within a brace or quote construct, the search string
		/// will not be found.</param>
		/// <param name="index">Index to start searching in the original string.</param>
		/// <param name="searchString">Search string to search in the given string outside of given constructs for. If it is located inside
		/// of a brace or quote construct it will not be found.</param>
		/// <param name="bracesIn">Strings that are starting sequences for opening braces found in the content or null if there are no braces that need to be considered during find.
		/// If bracesOut or bracesIn is not null then both will be considered in find loop.</param>
		/// <param name="bracesOut">Strings that are closing sequences for closing braces found in the content or null if there are no braces that need to be considered during find.
		/// If bracesOut or bracesIn is not null then both will be considered in find loop.</param>
		/// <param name="quoteIn">Quote start sequence or null if there are no quotes that need to be considered during find.</param>
		/// <param name="quoteOut">Quote end sequence or null if there are no quotes that need to be considered during find.</param>
		/// <param name="esc">Escape character which makes the valid search string no more valid because of escaping.</param>
		/// <returns>The position of the search string is returned. If there is no match -1 is returned.</returns>
		public static int FindOutsideBraces(this string text, int index, string searchString,
			string[] bracesIn = null, string[] bracesOut = null, string quoteIn = null, string quoteOut = null, string esc = null)
		{
			ArgumentChecker.CheckNotNull(text, nameof(text));
			// A negative index is rejected here, while FindNextVariable clamps it to 0 instead.
			ArgumentChecker.CheckTrue(index >= 0, nameof(index));
			int i;
			int deepness = 0;
			int b;
			int newindex;
			bool bInside = false;
			bool found;
			bool bEsc = false;
			for (i = index; i < text.Length; ++i)
			{
				// check if variable end sequence is found
				if (deepness <= 0 && !bInside && !bEsc && text.StartsWith(searchString, i, StringComparison.Ordinal))
					// return variable end position
					return i;
				// skip escaped all
				if (bEsc)
					bEsc = false;
				else if (esc != null && text.StartsWith(esc, i, StringComparison.Ordinal))
					bEsc = true;
				else if (bInside)
				{
					// handle quote end
					if (quoteOut != null && text.StartsWith(quoteOut, i, StringComparison.Ordinal))
					{
						// reset version
						newindex = i + quoteOut.Length - 1;
						// The for loop adds one more, so i lands on the char just after the quote
						// sequence.
						i = newindex;
						bInside = false;
					}
				}
				else
				{
					// handle quote start
					if (quoteIn != null && text.StartsWith(quoteIn, i, StringComparison.Ordinal))
					{
						newindex = i + quoteIn.Length - 1;
						i = newindex;
						bInside = true;
					}
					else if (bracesOut != null && bracesIn != null)
					{
						// no quoting, brace check
						found = true;
						// handle brace end
						for (b = 0; b < bracesOut.Length && found; ++b)
						{
							// Closing braces are tested before opening ones, so when a sequence is
							// both it only decreases the depth. The depth never goes below zero.
							if (text.StartsWith(bracesOut[b], i, StringComparison.Ordinal))
							{
								// decrease deepness
								deepness = deepness == 0 ? 0 : deepness - 1;
								// jump position
								i = i + bracesOut[b].Length - 1;
								found = false;
							}
						}
						// handle brace start
						if (found)
						{
							for (b = 0; b < bracesIn.Length && found; ++b)
							{
								if (text.StartsWith(bracesIn[b], i, StringComparison.Ordinal))
								{
									// increase deepness
									deepness++;
									// jump position
									i = i + bracesIn[b].Length - 1;
									found = false;
								}
							}
						}
					}
				}
			}
			// string end sequence not found
			return -1;
		}

		/// <summary>
		/// Splits the string at occurrence of the string separator sequence outside of any brace or quote constructs.
		/// </summary>
		/// <param name="text">String to split into segments.</param>
		/// <param name="separatorString">String to use as split separator.</param>
		/// <param name="bracesIn">Strings that are starting sequences for opening braces found in the content or null if there are no braces that need to be considered during find.
		/// If bracesOut or bracesIn is not null then both will be considered in find loop.</param>
		/// <param name="bracesOut">Strings that are closing sequences for closing braces found in the content or null if there are no braces that need to be considered during find.
		/// If bracesOut or bracesIn is not null then both will be considered in find loop.</param>
		/// <param name="quoteIn">Quote start sequence or null if there are no quotes that need to be considered during find.</param>
		/// <param name="quoteOut">Quote end sequence or null if there are no quotes that need to be considered during find.</param>
		/// <param name="esc">Escape character which makes the valid search string no more valid because of escaping.</param>
		/// <returns>String splitted at all possible constructs.</returns>
		public static string[] SplitSegmentsOutsideBraces(this string text, string separatorString,
			string[] bracesIn = null, string[] bracesOut = null, string quoteIn = null, string quoteOut = null, string esc = null)
		{
			ArgumentChecker.CheckNotNull(separatorString, nameof(separatorString));
			// check the string
			if (text == null)
				return new string[0];
			// run
			List<string> result = new List<string>();
			// This algorithm uses SplitSegmentsOutsideBraces semantics. A trailing separator does
			// not produce an empty final segment, but empty segments between separators are kept.
			int separatorPos = 0, pos = 0; // semantics: pos = pos of next segment start, separatorPos = pos of next separatorPos string start (or -1 for end reached)
			while (separatorPos >= 0)
			{
				// find next separatorPos
				separatorPos = text.FindOutsideBraces(pos, separatorString, bracesIn, bracesOut, quoteIn, quoteOut, esc);
				// check result
				if (separatorPos >= 0)
				{
					// cut away
					result.Add(text.Substring(pos, separatorPos - pos));
					// jump behind separator
					pos = separatorPos + separatorString.Length;
				}
			}
			// add remaining segment
			if (pos < text.Length)
				result.Add(text.Substring(pos));
			// return result as string array
			return result.ToArray();
		}
	}
}
