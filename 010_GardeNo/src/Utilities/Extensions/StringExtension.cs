namespace GardeNo.Utilities.Extensions
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.IO;
	using System.Security.Cryptography;
	using System.Text;

	public static class StringExtension
	{
		/// <summary>
		/// Special characters: X for char, 9 for digit, A for alpha, # for letter or digit
		/// </summary>
		public const string FORMAT_PATTERN_SPECIAL_CHARS = "X9A#";

		/// <summary>
		/// Formats the text using the given pattern.
		/// </summary>
		/// <param name="text">Text to format. If empty or null the original text will be returned.</param>
		/// <param name="pattern">Pattern to use for formatting. Special characters in the pattern are: 
		/// X for chars, 9 for digits, A for alpha and # for letters or digits respectively.</param>
		/// <returns>Formatted text.</returns>
		public static string FormatPattern(this string text, string pattern)
		{
			// check params
			ArgumentChecker.CheckNotNull(pattern, nameof(pattern));
			// check text
			if (string.IsNullOrEmpty(text))
				return text;

			// prepare
			StringBuilder sb = new StringBuilder();

			// Pattern and text advance independently: j steps through every pattern char, i only
			// when a text char is consumed. Output stops at whichever ends first, so "12345" with
			// "999-99" gives "123-45", and "123" gives "123-" because the literal is emitted
			// before the text runs out.
			for (int i = 0, j = 0; j < pattern.Length && i < text.Length; ++j)
			{
				// The index into "X9A#" selects the check: 0 accepts any char, 1 a digit, 2 a
				// letter and 3 a letter or digit. Any other pattern char is a literal.
				int p = FORMAT_PATTERN_SPECIAL_CHARS.IndexOf(pattern[j]);
				if (p < 0)
				{
					// no special char
					sb.Append(pattern[j]);
					// A literal is always emitted, and it consumes the input char only when that
					// char already equals it. So input may include or omit separators: "123-45"
					// and "12345" both format to "123-45".
					if (text[i].Equals(pattern[j]))
						i++;
				}
				else
				{
					// check type of input
					switch (p)
					{
						// The thrown FormatException carries the failing input index in
						// Data["InputPosition"] so callers can point at the bad char.
						case 1: // 9 for digits
							if (!char.IsDigit(text[i]))
								throw new FormatException($"Char '{text[i]}' in position {i} is no digit, but digit was expected.")
								{ Data = { { "InputPosition", i } } };
							break;
						case 2: // A for alpha
							if (!char.IsLetter(text[i]))
								throw new FormatException($"Char '{text[i]}' in position {i} is no alphabetical char, but letter was expected.")
								{ Data = { { "InputPosition", i } } };
							break;
						case 3: // # for isletterordigit
							if (!char.IsLetterOrDigit(text[i]))
								throw new FormatException($"Char '{text[i]}' in position {i} is no letter or digit, but letter or digit was expected.")
								{ Data = { { "InputPosition", i } } };
							break;
						default: // case 0 for x for any
									//always ok
							break;
					}
					// append char anyway since no separator char
					sb.Append(text[i]);
					// Placeholders always consume exactly one input char, so the text needs one
					// char per placeholder, plus any literals it chooses to include.
					i++;
				}
			}

			// fini
			return sb.ToString();
		}

		/// <summary>
		/// Filters the given string out everything that is contained in the given invalidChars.
		/// </summary>
		/// <param name="str">Original string.</param>
		/// <param name="invalidChars">All these chars will be ignored (filtered out) in the given string.</param>
		/// <returns>Given string with all invalid chars filtered out.</returns>
		public static string FilterOut(this string str, string invalidChars)
		{
			// check params
			ArgumentChecker.CheckNotNull(invalidChars, nameof(invalidChars));
			// do it
			return Filter(str, e => invalidChars.IndexOf(e) < 0);
		}

		/// <summary>
		/// Filters the given string out not valid chars.
		/// </summary>
		/// <param name="str">Original string.</param>
		/// <param name="validChars">Valid string.</param>
		/// <returns>Given string with all not valid chars filtered out.</returns>
		public static string Filter(this string str, string validChars)
		{
			// check params
			ArgumentChecker.CheckNotNull(validChars, nameof(validChars));
			// do it
			return Filter(str, e => validChars.IndexOf(e) >= 0);
		}

		/// <summary>
		/// Filters out all white space chars ("\t\n\x0B\f\r ").
		/// </summary>
		/// <param name="str">Original string.</param>
		/// <returns>Given string with all not valid chars filtered out.</returns>
		public static string FilterOutWhiteSpaces(this string str)
		{
			// char.IsWhiteSpace is Unicode aware, so besides the chars listed in the summary it
			// also drops others such as the no-break space.
			return Filter(str, e => !char.IsWhiteSpace(e));
		}

		/// <summary>
		/// Filters the string using the given filter for each char.
		/// </summary>
		/// <param name="str">Original string.</param>
		/// <param name="filter">The filter that will be called for every char. Every char that matches the filter will be kept, every 
		/// other char will be filtered out.</param>
		/// <returns>Filtered string.</returns>
		public static string Filter(this string str, Predicate<char> filter)
		{
			// The filter is checked before the null test, so a null filter throws even when str is
			// null. A null str returns null and an empty str returns empty.
			ArgumentChecker.CheckNotNull(filter, nameof(filter));
			// check string
			if (str == null)
				return null;
			// do it
			StringBuilder sb = new StringBuilder();
			foreach (char c in str)
			{
				if (filter(c))
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Makes sure, the string has the given length by adding as much filler chars as needed to the left side of the string.
		/// </summary>
		/// <param name="source">Original string.</param>
		/// <param name="length">Requested length.</param>
		/// <param name="filler">Char to use for filling.</param>
		/// <param name="separator">Optional separator to split the content into blocks. When separator is defined the filling 
		/// will happen left from the first separator.</param>
		/// <returns>Equal or wider string.</returns>
		public static string FillUpLeft(this string source, int length, char filler = ' ', char separator = '\0')
		{
			// find length of string without separators
			int fillLength = source.Length;
			// '\0' means no separator. With a separator, only the part before its first occurrence
			// counts toward length, so "5.25" padded to 3 with '.' gives "  5.25" and the decimal
			// points of several values line up.
			if (separator != '\0')
			{
				// cut block if necessary
				fillLength = source.IndexOf(separator);
				fillLength = fillLength < 0 ? source.Length : fillLength;
			}
			// do it
			StringBuilder sb = new StringBuilder();
			// A negative difference skips the loop, so a source that is already long enough is
			// returned unchanged and never truncated.
			fillLength = length - fillLength;
			for (; fillLength > 0; fillLength--)
			{
				//append to the left side
				sb.Append(filler);
			}
			sb.Append(source);
			return sb.ToString();
		}

		/// <summary>
		/// Makes sure, the string has the given length by adding as much filler chars as needed to the right side of the string.
		/// </summary>
		/// <param name="source">Original string.</param>
		/// <param name="length">Requested length.</param>
		/// <param name="filler">Char to use for filling.</param>
		/// <param name="separator">Optional separator to split the content into blocks. When separator is defined the filling 
		/// will happen right from the last separator.</param>
		/// <returns>Equal or wider string.</returns>
		public static string FillUpRight(this string source, int length, char filler = ' ', char separator = '\0')
		{
			// find length of string without separators
			int fillLength = source.Length;
			// Only the text up to the last separator is measured against length, yet the filler is
			// still appended after the whole source. The padding added is length minus that prefix
			// length.
			if (separator != '\0')
			{
				// cut block if necessary
				fillLength = source.LastIndexOf(separator);
				fillLength = fillLength < 0 ? source.Length : fillLength;
			}
			// do it
			StringBuilder sb = new StringBuilder();
			sb.Append(source);
			fillLength = length - fillLength;
			for (; fillLength > 0; fillLength--)
			{
				//append to the right side
				sb.Append(filler);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Indents the given text block by the given indent with.
		/// </summary>
		/// <param name="source">Source lines to indent.</param>
		/// <param name="indent">Indentation string to use.</param>
		/// <param name="indentFirst">True to indent first line, false to skip first line.</param>
		/// <returns>Indented source.</returns>
		public static string Indent(this string source, string indent = " ", bool indentFirst = true)
		{
			StringBuilder sb = new StringBuilder();
			bool doIndent = indentFirst;
			// Only Environment.NewLine separates lines, so on Windows a bare "\n" stays inside a
			// line and is not followed by an indent.
			string[] lines = source.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
			for (int i = 0; i < lines.Length; ++i)
			{
				string line = lines[i];
				// Empty lines get no indent and are emitted as a bare newline. A non-empty last
				// line gets no trailing newline, but an empty last line still emits one.
				if (string.IsNullOrEmpty(line))
					sb.Append(Environment.NewLine);
				else
				{
					// Once i > 0 every line is indented, so indentFirst only affects the first
					// line.
					if (doIndent || i > 0)
						sb.Append(indent);
					sb.Append(line);
					if (i < lines.Length - 1)
						sb.Append(Environment.NewLine);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Wraps the given string within the given char count (that may be exceeded).
		/// </summary>
		/// <param name="inputString">Original string.</param>
		/// <param name="maxCharCount">Longest string length.</param>
		/// <param name="wrapStyleWord">Setting true wraps the string at word end (space char),
		/// setting it false will wrap text char-by-char that might disturb words.</param>
		/// <param name="keepOriginalLineWraps">Keep existing line wraps in string.</param>
		/// <returns>Wrapped string.</returns>
		public static string WrapString(this string inputString, int maxCharCount, bool wrapStyleWord = true, bool keepOriginalLineWraps = true)
		{
			StringBuilder result = new StringBuilder();
			// split lines
			if (keepOriginalLineWraps)
			{
				// Splits on '\n' alone, so with "\r\n" input each piece keeps its trailing '\r'
				// when passed to the wrapper.
				string[] inputLines = inputString.Split(new[] { '\n' });
				for (int i = 0; i < inputLines.Length; ++i)
				{
					result.Append(WrapSingleLineString(inputLines[i], maxCharCount, wrapStyleWord));
					if (i < inputLines.Length - 1)
						result.Append(Environment.NewLine);
				}
			}
			else
			{
				// process string
				result.Append(WrapSingleLineString(inputString, maxCharCount, wrapStyleWord));
			}
			return result.ToString();
		}

		private static string WrapSingleLineString(string input, int maxCharCount, bool wrapStyleWord)
		{
			// Both wrappers throw for a null input, and the char wrapper also fails on a zero
			// maxCharCount because it takes i % 0.
			return wrapStyleWord ? WrapWords(input, maxCharCount) : WrapChars(input, maxCharCount);
		}

		private static string WrapChars(string input, int maxCharCount)
		{
			ArgumentChecker.CheckNotNull(input, nameof(input));
			StringBuilder result = new StringBuilder();
			// remove original line wraps
			input = input.Replace(Environment.NewLine, "");
			// wrap string on fix positions
			for (int i = 1; i <= input.Length; ++i)
			{
				result.Append(input[i - 1]);
				// A break is inserted after every maxCharCount chars, but not after the final
				// char. Ten chars at width 4 give "abcd", "efgh", "ij".
				if (i % maxCharCount == 0 && i != input.Length)
					result.Append(Environment.NewLine);
			}
			return result.ToString();
		}

		private static string WrapWords(string input, int maxCharCount)
		{
			/*
			 * Text = TEXT CONSISTING LINES OF THE MAXIMUM LENGTH
			 *
			 * While there are words in Text Do
			 *   Get a word singled out by space chars
			 *   If ""Text Length" + "Word Length">= "Maximum Length""
			 *     Append new line char to Text
			 *   End If
			 *   Append word and a space char to Text
			 * End While
			 */
			ArgumentChecker.CheckNotNull(input, nameof(input));
			StringBuilder result = new StringBuilder();
			int currentLength = 0;
			// Words are split on any whitespace, so runs of spaces, tabs and existing newlines
			// collapse to single spaces here. Every word, including the last, is followed by one
			// space.
			foreach (string word in input.SplitWords())
			{
				// currentLength counts the word before the fit test and the trailing space after
				// it, so a line may reach maxCharCount characters excluding its final space.
				currentLength += word.Length;
				if (currentLength <= maxCharCount)
				{
					result.Append(word);
					result.Append(' ');
					++currentLength;
				}
				else if (word.Length > maxCharCount)
				{
					// A word longer than a line is char-wrapped and continues the current line
					// rather than starting a new one.
					string wrap = WrapChars(word, maxCharCount);
					result.Append(wrap);
					result.Append(' ');
					// Only the length of the last wrapped piece remains on the current line. For
					// "abcdefghij" at width 4 that is "ij", giving a length of 2.
					currentLength = wrap.Length - wrap.LastIndexOf('\n') - 1;
				}
				else
				{
					result.Append(Environment.NewLine);
					result.Append(word);
					result.Append(' ');
					// The trailing space is not counted here, unlike in the fitting branch, so the
					// next line's length is one lower than the true column.
					currentLength = word.Length;
				}
			}
			return result.ToString();
		}

		/// <summary>
		/// Splits the string at spaces.
		/// </summary>
		/// <param name="str">String to split.</param>
		/// <returns>Splitted string.</returns>
		public static string[] SplitWords(this string str)
		{
			ArgumentChecker.CheckNotNull(str, nameof(str));
			// check length
			if (str.Length < 1)
				return new string[0];
			// do it
			List<string> workerList = new List<string>();
			int previousStart = 0;
			// previousSpace starts as the first char's own state, so leading whitespace never
			// produces an empty first word.
			bool previousSpace = char.IsWhiteSpace(str[0]);
			for (int charIndex = 0; charIndex < str.Length; ++charIndex)
			{
				bool previousWasSpace = previousSpace;
				previousSpace = char.IsWhiteSpace(str[charIndex]);
				if (previousSpace)
				{
					if (!previousWasSpace)
						workerList.Add(str.Substring(previousStart, charIndex - previousStart));
					// A word is emitted only at the space that ends it, so consecutive spaces
					// produce no empty entries. " a  b " gives ["a","b"].
					previousStart = charIndex + 1;
				}
			}
			// add last word when string does not end with white space
			if (!previousSpace)
				workerList.Add(str.Substring(previousStart));
			return workerList.ToArray();
		}

		/// <summary>
		/// Splits the string at word positions (using \t\n\x0B\f\r ).
		/// </summary>
		/// <param name="str">String to split.</param>
		/// <param name="index">Text Index where next word search should start or -1 to begin searching at character before last one.</param>
		/// <param name="ignoreWhiteSpaceAtIndex">Setting true will ignore all white space chars at the given index in the string (just like they are not existing).
		/// Setting false will return the given index if it is not -1 and it addresses a white space char within the string. If index is -1 last character will always be added to ending sequence.
		/// If given index is >= string.Length the last possible index in the string will be returned.</param>
		/// <param name="additionalIncludedSeparators">Additional white space chars to include during the wrap (separated by no other char).</param>
		/// <param name="additionalExcludedSeparators">Additional white space chars to exclude from the wrap (separated by no other char).</param>
		/// <returns>The start index of the word.</returns>
		public static int FindWordStartIndex(this string str, int index = -1, bool ignoreWhiteSpaceAtIndex = true,
			string additionalIncludedSeparators = null, string additionalExcludedSeparators = null)
		{
			ArgumentChecker.CheckNotNull(str, nameof(str));
			// check length
			if (str.Length < 1)
				return 0;
			// check index bounds (searching next char first)
			var workerIndex = index < 0 || index >= str.Length ? str.Length - 1 : index;
			int baseIndex = workerIndex;
			// The loop scans backward and stops at index 0, so str[0] itself is never tested as a
			// separator.
			while (workerIndex > 0)
			{
				bool isSpace = char.IsWhiteSpace(str[workerIndex]),
					isSepChar = additionalIncludedSeparators != null && additionalIncludedSeparators.IndexOf(str[workerIndex]) >= 0,
					isExcChar = additionalExcludedSeparators != null && additionalExcludedSeparators.IndexOf(str[workerIndex]) >= 0;
				if (isSpace || isSepChar || isExcChar)
				{
					if (workerIndex != baseIndex)
					{
						// Included separators become part of the word (the index of the separator
						// is returned), while whitespace and excluded separators are skipped (the
						// index after them is returned).
						return workerIndex + (isSepChar ? 0 : 1);
					}
					// A separator at the starting position is stepped over and becomes the new
					// base, so a run of trailing separators is skipped before the word is
					// searched.
					if (ignoreWhiteSpaceAtIndex)
					{
						workerIndex--;
						baseIndex = workerIndex;
					}
					else
					{
						// With an index of -1 or one out of range this returns str.Length rather
						// than the last index.
						return index >= 0 && index < str.Length ? index : str.Length;
					}
				}
				else
				{
					workerIndex--;
				}
			}
			// Reached when no separator is found before position 0, so the word starts at 0.
			return workerIndex;
		}

		/// <summary>
		/// Behaves like <see cref="string.Split(string[], StringSplitOptions)"/> but allows to configure if the separator
		/// shall be appended to result or skipped. Also you can define a string that shall be used as separator and not 
		/// only chars like the original does.
		/// </summary>
		/// <param name="str">String to split.</param>
		/// <param name="separators">String that defines the possible separators. Separator equality will be checked by using 
		/// <see cref="string.IndexOf(char)"/>.</param>
		/// <param name="appendSeparator">Setting this flag appends the used separator to the end of the items in the returned list.</param>
		/// <param name="skipEmpty">Setting this flag removes empty items from the result.</param>
		public static string[] Split(this string str, string separators, bool appendSeparator = false, bool skipEmpty = true)
		{
			ArgumentChecker.CheckNotNull(str, nameof(str));
			ArgumentChecker.CheckNotNull(separators, nameof(separators));
			// prepare result list
			List<string> result = new List<string>();
			// wrap characters
			StringBuilder worker = new StringBuilder();
			bool hadSeparatorChar = false;
			for (int i = 0; i < str.Length; ++i)
			{
				// check if separator char is hit
				if (separators.IndexOf(str[i]) >= 0)
				{
					// hit a separator char
					if (worker.Length <= 0)
					{
						// The non-short-circuit & has the same result here as && because both
						// operands are bools.
						if (skipEmpty & appendSeparator)
						{
							// append and leave hadSeparator set on, however worker is not as long as 0 
							worker.Append(str[i]);
							// With skipEmpty and appendSeparator, a leading or repeated separator
							// is kept as the start of the next piece. ",a" split on "," gives
							// [","], then ["a"].
							hadSeparatorChar = true;
						}
						else if (!skipEmpty)
						{
							// add empty string for each separator char
							result.Add(worker.ToString());
							// With skipEmpty false, each separator hit on an empty worker adds
							// both an empty entry and an entry holding the separator (empty when
							// appendSeparator is false).
							worker.Length = 0;
							// add separator itself
							if (appendSeparator)
								worker.Append(str[i]);
							result.Add(worker.ToString());
							worker.Length = 0;
							// don't repeat same empty thing
							hadSeparatorChar = false;
						}
					}
					else
					{
						if (appendSeparator)
						{
							worker.Append(str[i]);
						}
						// The current piece is closed only when the next non-separator char
						// arrives, so consecutive separators stay attached to the piece before
						// them.
						hadSeparatorChar = true;
					}
				}
				else
				{
					// hit normal char
					if (hadSeparatorChar)
					{
						// append worker string
						result.Add(worker.ToString());
						worker.Length = 0;
						// reset status
						hadSeparatorChar = false;
					}
					// append the char anyway
					worker.Append(str[i]);
				}
			}
			// spit out what has been added since last worker removal
			if (worker.Length > 0)
				result.Add(worker.ToString());
			// fini
			return result.ToArray();
		}

		/// <summary>
		/// Gets this string as memory stream. It is the caller's responsibility to close the memory stream when it isn't used anymore 
		/// especially considering that your operating system will not appreciate it having all its memory used up.
		/// </summary>
		/// <param name="text">Text to return as stream.</param>
		/// <param name="encoding">Optional encoding for converting the text, default is UTF8.</param>
		/// <returns><see cref="MemoryStream"/> with converted text data.</returns>
		public static Stream GetAsStream(this string text, Encoding encoding = null)
		{
			if (encoding == null)
				encoding = Encoding.UTF8;
			// The stream wraps a fresh byte array. Its Position is 0, so it can be read
			// immediately. A null text throws from GetBytes.
			return new MemoryStream(encoding.GetBytes(text));
		}

		/// <summary>
		/// Converts given string collection into an array.
		/// </summary>
		/// <param name="stringCollection">Collection to convert.</param>
		/// <returns>Converted array.</returns>
		public static string[] ToArray(this StringCollection stringCollection)
		{
			string[] result = new string[stringCollection.Count];
			for (int i = 0; i < stringCollection.Count; ++i)
			{
				result[i] = stringCollection[i];
			}
			return result;
		}

		/// <summary>
		/// Calculates the SHA256 hash for the given Password and returns it as a string representation.
		/// </summary>
		/// <param name="text">Text to calculate hash for.</param>
		/// <returns>Textual representation of the password hash.</returns>
		public static string ToChecksumString(this string text)
		{
			ArgumentChecker.CheckNotNull(text, nameof(text));
			//Get hash
			System.Security.Cryptography.SHA256Managed hashProvider = new SHA256Managed();
			// The text is always hashed as UTF-8, so identical text yields the same checksum on
			// any platform.
			byte[] gross_user_data = Encoding.UTF8.GetBytes(text);
			hashProvider.TransformFinalBlock(gross_user_data, 0, gross_user_data.Length);
			gross_user_data = hashProvider.Hash;
			//Convert to readable textual representation
			StringBuilder hashBuilder = new StringBuilder();
			foreach (Byte b in gross_user_data)
			{
				// Each byte becomes two lowercase hex digits, so the result is always 64 chars
				// long.
				hashBuilder.Append(b.ToString("x2"));
			}
			return hashBuilder.ToString();
		}

		/// <summary>
		/// Quotes the string with double quote and escaping.
		/// </summary>
		/// <param name="str">String to quote.</param>
		/// <returns>Quoted string.</returns>
		public static string QuoteString(this string str)
		{
			// Uses a double quote and a backslash, while the parameterless UnquoteString uses a
			// single quote, so these two defaults do not undo each other.
			return QuoteString(str, '"', '\\');
		}

		/// <summary>
		/// Quotes the string with given quote character and given escape character. The quote- and the escape character are escaped always.
		/// </summary>
		/// <param name="str">String to quote.</param>
		/// <param name="qchar">Quote character that surrounds the string.</param>
		/// <param name="escchar">Escape character that prepends all other characters used in the string (see parameter description).</param>
		/// <returns>Quoted string.</returns>
		public static string QuoteString(this string str, char qchar, char escchar)
		{
			return QuoteString(str, qchar, escchar, true, true);
		}

		/// <summary>
		/// Quotes the string with given quote character and given escape character. The quote- and the escape character are escaped always.
		/// </summary>
		/// <param name="str">String to quote.</param>
		/// <param name="qchar">Quote character that surrounds the string and possibly escaped in string quote characters.</param>
		/// <param name="escchar">Escape character that prepends the quote character in string when escaping is applied.</param>
		/// <param name="startEndWithQchar">Setting true adds quote characters to start and end of the string.</param>
		/// <param name="escapeEscChar">Setting true escapes escape chars too.</param>
		/// <returns>Quoted string.</returns>
		public static string QuoteString(this string str, char qchar, char escchar, bool startEndWithQchar, bool escapeEscChar)
		{
			StringBuilder sb = new StringBuilder();
			// quote beginning when needed
			if (startEndWithQchar)
				sb.Append(qchar);
			// process string
			int previousPos = 0;
			for (int i = 0; i < str.Length; ++i)
			{
				char c = str[i];
				// only handle these two special chars
				if (c == qchar || (escapeEscChar && c == escchar))
				{
					// append existing part, if there
					sb.Append(str, previousPos, i - previousPos);
					// escape character
					sb.Append(escchar);
					// The quote char and, when enabled, the escape char are prefixed with escchar.
					// With the defaults, a"b\ becomes "a\"b\\".
					sb.Append(c);
					// increment position
					previousPos = i + 1;
				}
			}
			// appending flat string when there are no special chars to be handled
			if (previousPos == 0)
				sb.Append(str);
			else
				// append rest, if any
				sb.Append(str, previousPos, str.Length - previousPos);
			// quote ending when needed
			if (startEndWithQchar)
				sb.Append(qchar);
			//fini
			return sb.ToString();
		}

		/// <summary>
		/// Removes surrounding quote characters and escaping.
		/// </summary>
		/// <param name="str">Quoted string.</param>
		/// <returns>Unquoted string.</returns>
		public static string UnquoteString(this string str)
		{
			// Uses a single quote, which differs from the double-quote default of QuoteString.
			return UnquoteString(str, '\'', '\\');
		}

		/// <summary>
		/// Removes surrounding quote characters and given escape character.
		/// </summary>
		/// <param name="str">Quoted string.</param>
		/// <param name="qchar">Quote character to use for unquoting string.</param>
		/// <param name="escchar">Escape character to use for unquoting string.</param>
		/// <returns>Unquoted string.</returns>
		public static string UnquoteString(this string str, char qchar, char escchar)
		{
			// set the return string
			StringBuilder sb = new StringBuilder();

			bool bInside = false;
			bool bEsc = false;

			int previousPos = 0, i;
			char c;

			// the crunch
			for (i = 0; i < str.Length; ++i)
			{
				c = str[i];
				// Chars outside quotes are dropped unless they follow the last closing quote.
				// After the loop, the tail from previousPos is appended as is.
				if (bInside)
				{
					if (!bEsc)
					{
						if (c == qchar)
						{
							bInside = false;
							sb.Append(str, previousPos, i - previousPos);
							previousPos = i + 1;
						}
						// The escape state is set only inside quotes, so escape chars outside
						// quotes are kept literally.
						bEsc = c == escchar;
					}
					else
					{
						// append everything without the escape sign in it
						if (i > previousPos + 1)
							sb.Append(str, previousPos, i - previousPos - 1);
						// append quoted sign
						sb.Append(c);
						previousPos = i + 1;
						bEsc = false;
					}
				}
				else
				{
					if (c == qchar)
					{
						bInside = true;
						// previousPos moves past the opening quote, so the text before it is
						// dropped along with the quote.
						previousPos = i + 1;
					}
				}
			}
			// append rest
			if (previousPos < str.Length)
				sb.Append(str, previousPos, str.Length - previousPos);
			// done
			return sb.ToString();
		}

		/// <summary>
		/// Test the test string to be an substring of the given txt beginning at the given offset.
		/// </summary>
		/// <param name="txt">Text in which the test string will be searched at the given offset.</param>
		/// <param name="test">Test string that will be searched.</param>
		/// <param name="offset">Offset position where the test string will be expected to exists in the txt.</param>
		/// <param name="comparison">Comparison to use.</param>
		/// <returns>True if the test string is an substring of txt beginning at the given offset, otherwise false.</returns>
		public static bool StartsWith(this string txt, string test, int offset, StringComparison comparison = StringComparison.Ordinal)
		{
			ArgumentChecker.CheckNotNull(txt, nameof(txt));
			ArgumentChecker.CheckNotNull(test, nameof(test));
			// The length test comes first, so a test that would run past the end returns false
			// instead of letting string.Compare compare a shorter substring.
			return offset + test.Length <= txt.Length && string.Compare(txt, offset, test, 0, test.Length, comparison) == 0;
		}
	}
}
