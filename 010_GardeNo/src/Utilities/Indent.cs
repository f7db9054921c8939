namespace GardeNo.Utilities
{
    using System;
    using System.Text;

    /// <summary>
    /// Helper class to represent an indentation.
    /// </summary>
    public class Indent
    {
        // Fields
        private readonly String baseIndentation;
        /// <summary>
        /// The string repeated once per level; it is never null, as the constructor checks.
        /// </summary>
        private readonly String indent;
        /// <summary>
        /// The level is not range-checked; zero or a negative value produces no repeated steps.
        /// </summary>
        private readonly Int32 indentCount;
        /// <summary>
        /// Only stored and exposed through StartWithIndent; BuildIndent never reads it.
        /// </summary>
        private readonly Boolean lineBreak;

        /// <summary>
        /// Initializes a new instance of the <c>Indent</c> class with the specified
        /// delimiters.
        /// </summary>
        /// <param name="indent">indentation string</param>
        /// <param name="level">indentation level</param>
        /// <param name="startWithIndent">Indicates if resulting string should start with indentation string</param>
        public Indent(String indent, Int32 level = 0, Boolean startWithIndent = false)
            : this(null, indent, level, startWithIndent)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <c>Indent</c> class with the specified
        /// delimiters.
        /// </summary>
        /// <param name="baseIndent">base indentation string</param>
        /// <param name="indent">indentation string</param>
        /// <param name="level">indentation level</param>
        /// <param name="startWithIndent">Indicates if resulting string should start with indentation string</param>
        public Indent(String baseIndent, String indent, Int32 level = 0, Boolean startWithIndent = false)
        {
            // The base indentation may be null and is then left out of the output.
            ArgumentChecker.CheckNotNull(indent, "indent");

            this.baseIndentation = baseIndent;
            this.indent = indent;
            this.indentCount = level;
            this.lineBreak = startWithIndent;
        }

        /// <summary>
        /// Increment the indentationlevel of this indentation.
        /// </summary>
        /// <param name="increment">The step for incrementing the level.</param>
        /// <returns>Returns a new instance of the <see cref="Indent"/> class.</returns>
        public Indent IncrementLevel(Int32 increment = 1)
        {
            // Instances are immutable; every change returns a new Indent. A negative increment
            // lowers the level.
            return new Indent(this.baseIndentation, this.indent, this.indentCount + increment, this.lineBreak);
        }

        /// <summary>
        /// Gets an indent for the current instance that won't break a line, so the next string
        /// is not starting with an indentation.
        /// </summary>
        /// <returns>Instance of type <see cref="Indent"/></returns>
        public Indent DontStartWithIndent()
        {
            return new Indent(this.baseIndentation, this.indent, this.indentCount, false);
        }

        /// <summary>
        /// Gets an indent for the current instance that will break lines, so the next string
        /// starts with an indentation.
        /// </summary>
        /// <returns>Instance of type <see cref="Indent"/></returns>
        public Indent DoStartWithIndent()
        {
            return new Indent(this.baseIndentation, this.indent, this.indentCount, true);
        }

        /// <summary>
        /// Constructs the indentation string.
        /// </summary>
        /// <param name="text">Text that should follow indentation.</param>
        /// <returns>The indentation string</returns>
        public String BuildIndent(String text = null)
        {
            // This overload never prepends a line break, whatever StartWithIndent is set to.
            return this.BuildIndent(false, text);
        }

        /// <summary>
        /// Constructs the indentation string.
        /// </summary>
        /// <param name="prependLineBreak">Prepend a linebreak first.</param>
        /// <param name="text">Text that should follow indentation.</param>
        /// <returns>The indentation string</returns>
        public String BuildIndent(Boolean prependLineBreak, String text = null)
        {
            // Output order is line break, base, steps, text; for example base "//", step "  ",
            // level 2 and text "x" give "//    x".
            StringBuilder result = new StringBuilder();
            if (prependLineBreak)
            {
                result.AppendLine();
            }
            if (this.baseIndentation != null)
            {
                result.Append(this.baseIndentation);
            }
            for (Int32 i = 0; i < this.indentCount; i++)
            {
                result.Append(this.indent);
            }
            if (text != null)
            {
                result.Append(text);
            }

            return result.ToString();
        }

        /// <summary>
        /// Gets the base indentation string.
        /// </summary>
        /// <value>The base indentation.</value>
        public String BaseIndent
        {
            get { return this.baseIndentation; }
        }

        /// <summary>
        /// Gets the string that represents a single indentation step.
        /// </summary>
        /// <value>The indentation step.</value>
        public String IndentString
        {
            get { return this.indent; }
        }

        /// <summary>
        /// Gets the indentation level of the current instance.
        /// </summary>
        /// <value>The indentation level.</value>
        public Int32 Level
        {
            get { return this.indentCount; }
        }

        /// <summary>
        /// Indicates if the indentation should start on a new line.
        /// </summary>
        /// <value>false, when the indentation string should start on a new line.</value>
        public Boolean StartWithIndent
        {
            get { return this.lineBreak; }
        }
    }
}
