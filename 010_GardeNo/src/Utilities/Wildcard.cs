/*
 * Matches strings against a file-style wildcard pattern by translating it once into an anchored
 * regular expression, kept for later IsMatch calls. A star matches any run of characters and a
 * question mark matches exactly one character. Every other character, including regex
 * metacharacters, matches itself literally. The original pattern text is kept for ToString and
 * equality.
 */
using System;
using System.Text.RegularExpressions;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Implements a wildcard / extendable regex matching class.
    /// </summary>
    [Serializable]
    public class Wildcard
    {
        readonly String originalString;
        readonly Regex regex;

        /// <summary>
        /// Creates a new instance of a wildcard type.
        /// </summary>
        /// <param name="pattern">The pattern for this wildcard.</param>
        public Wildcard(String pattern)
        {
            // The pattern is converted and compiled once here; a null pattern makes Regex.Escape
            // throw ArgumentNullException.
            regex = new Regex(WildcardToRegex(pattern));
            originalString = pattern;
        }

        /// <summary>
        /// Creates a new instance of a wildcard type.
        /// </summary>
        /// <param name="pattern">The pattern for this wildcard.</param>
        /// <param name="options">The regex options to use.</param>
        public Wildcard(String pattern, RegexOptions options)
        {
            regex = new Regex(WildcardToRegex(pattern), options);
            originalString = pattern;
        }

        /// <summary>
        /// Converts a wildcard or regex pattern to a final regex pattern.
        /// </summary>
        /// <param name="pattern">The pattern to convert.</param>
        /// <returns>The regex pattern.</returns>
        public static String WildcardToRegex(String pattern)
        {
            // Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and a
            // single dot, and the anchors force a whole-string match: *.txt becomes ^.*\.txt$ and
            // a?c becomes ^a.c$.
            return "^" + Regex.Escape(pattern).
                Replace(@"\*", @".*").
                Replace(@"\?", ".") +
                "$";
        }

        /// <summary>
        /// Converts a regex pattern to a wildcard pattern.
        /// </summary>
        /// <param name="pattern">The Regex pattern to convert.</param>
        /// <returns>the wildcard pattern</returns>
        public static String RegexToWildCard(String pattern)
        {
            // Only patterns anchored at both ends are converted, and anything else comes back as
            // given. For ^a.c$ the inner a.c becomes a\?c, stripping backslashes gives a?c, and
            // Unescape leaves that unchanged; ^a.*$ likewise gives a*.
            if (pattern.StartsWith("^") && pattern.EndsWith("$"))
            {
                return Regex.Unescape(
                    pattern.Substring(1, pattern.Length - 2)
                    .Replace(@".*", @"\*")
                    .Replace(@".", @"\?")
                    .Replace(@"\", @""));
            }
            return pattern;
        }

        /// <summary>
        /// Gets the originaly appliled wildcard pattern, i.e. not the final regex pattern.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override String ToString()
        {
            return originalString;
        }

        /// <summary>
        /// Tests if the specified input matches the precomputed wildcard pattern.
        /// </summary>
        /// <param name="input">The input string to match.</param>
        /// <returns>True if there is a match.</returns>
        public Boolean IsMatch(String input)
        {
            return regex.IsMatch(input);
        }

        /// <summary>
        /// Compares this wildcard pattern to another object.
        /// </summary>
        /// <param name="obj">The object to compare with the wildcard.</param>
        /// <returns>True if equal.</returns>
        public override Boolean Equals(Object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            if (obj.GetType() != GetType())
                return false;
            return Equals((Wildcard)obj);
        }

        /// <summary>
        /// Compares this wildcard pattern to another wildcard.
        /// </summary>
        /// <param name="other">The wildcard to compare with.</param>
        /// <returns>True if equal.</returns>
        public Boolean Equals(Wildcard other)
        {
            // Compares only the original pattern text, ordinally and case-sensitively; the
            // RegexOptions are not part of equality, so one pattern built with and without
            // IgnoreCase compares equal.
            return originalString.Equals(other.originalString);
        }
    }
}
