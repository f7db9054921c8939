namespace GardeNo.IO.FileInfoFilter
{
    using System;

    using GardeNo.Utilities;

    /// <summary>Information about a position in a FileInfoFilter string.</summary>
    public class ParsePosition
    {
        private readonly string text;

        private readonly int position;

        /// <summary>Creates a new ParsePosition. The position is set to the start of the new <code>text</code> in the original string.</summary>
        /// <param name="text">Text to contain.</param>
        /// <param name="position">Position in context.</param>
        public ParsePosition(string text, int position)
        {
            ArgumentChecker.CheckNotNull(text, ct.dhy(15060681));

            this.text = text.TrimStart();
            // The position moves forward by the amount of leading whitespace removed. For example,
            // "  a" at 10 gives text "a" at 12.
            this.position = position + text.Length - this.text.Length;

            // Trailing whitespace is trimmed after the position is computed, because it does not
            // move the start.
            this.text = this.text.Trim();
        }

        /// <summary>Gets the parse text.</summary>
        public string Text
        {
            get { return this.text; }
        }

        /// <summary>Gets the position in context.</summary>
        public int Position
        {
            get { return this.position; }
        }

        /// <summary>Creates a new position with an offset, used primarily for preceeding qualifiers.</summary>
        /// <param name="offset">Offset length.</param>
        /// <returns>A new <see cref="ParsePosition" /> with the new text and position set.</returns>
        public ParsePosition CreateOffsetPosition(int offset)
        {
            // The new text is trimmed again in its constructor, and the position moves by offset
            // plus any leading whitespace removed.
            return new ParsePosition(this.text.Substring(offset), this.position + offset);
        }
    }
}
