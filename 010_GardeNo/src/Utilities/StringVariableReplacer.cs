using System;
using System.Linq;
using System.Text;

using GardeNo.Utilities.Extensions;

namespace GardeNo.Utilities {
    /// <summary>
    /// Replaces strings inside a StringBuilder.
    /// </summary>
    public class StringVariableReplacer {

        /// <summary>
        /// [array {{}}] Start and end patterns for variables contained inside other variables in order to process them
        /// first.
        /// </summary>
        public static readonly string[] BRACES_IN = new string[] { "{{" };
        /// <summary>
        /// [array {{}}] Start and end patterns for variables containing other variables in order to process the
        /// contained variables first.
        /// </summary>
        public static readonly string[] BRACES_OUT = new string[] { "}}" };
        /// <summary>
        /// ["] The pattern that starts and ends a quoted section.
        /// </summary>
        public static readonly string QUOTES = "\"";
        /// <summary>
        /// [\] The escape pattern.
        /// </summary>
        public static readonly string ESC = "\\";

        private readonly string sourceString;
        private readonly string varStart, varEnd;
        private readonly string argsStart, argSeparator;

        private readonly ReplaceStringVariableDelegate replaceStringVariableDelegate;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringVariableReplacer"/> class with the specified source string
        /// containing the replacable variables, the start and end patterns of a single replacable variable,
        /// and the delegate that takes a replacable variable and determines the string how to replace it.
        /// </summary>
        /// <param name="sourceString">The string containing the variables to be replaced.</param>
        /// <param name="varStart">The start pattern of a single replacable variable.</param>
        /// <param name="varEnd">The end pattern of a single replacable variable.</param>
        /// <param name="replaceStringDelegate">The delegate that takes a replacable variable and determines the string
        /// how to replace it.</param>
        public StringVariableReplacer(string sourceString, string varStart, string varEnd,
            ReplaceStringVariableDelegate replaceStringDelegate)
            : this(sourceString, varStart, varEnd, "(", ",", replaceStringDelegate) {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="StringVariableReplacer"/> class with the specified source string
        /// containing the replacable variables, the start and end patterns of a single replacable variable,
        /// the start string of the variable arguments, the variable argument separator,
        /// and the delegate that takes a replacable variable and determines the string how to replace it.
        /// </summary>
        /// <param name="sourceString">The string containing the variables to be replaced.</param>
        /// <param name="varStart">The start pattern of a single replacable variable.</param>
        /// <param name="varEnd">The end pattern of a single replacable variable.</param>
        /// <param name="argsStart">The start string of the variable arguments.</param>
        /// <param name="argSeparator">The variable argument separator.</param>
        /// <param name="replaceStringDelegate">The delegate that takes a replacable variable and determines the string
        /// how to replace it.</param>
        public StringVariableReplacer(string sourceString, string varStart, string varEnd,
            string argsStart, string argSeparator, ReplaceStringVariableDelegate replaceStringDelegate) {
            sourceString.CheckNotNull("sourceString");
            varStart.CheckNotNull("varStart");
            varEnd.CheckNotNull("varEnd");
            argsStart.CheckNotNull("argsStart");
            argSeparator.CheckNotNull("argSeparator");
            replaceStringDelegate.CheckNotNull("replaceStringDelegate");

            this.sourceString = sourceString;
            this.varStart = varStart;
            this.varEnd = varEnd;
            this.argsStart = argsStart;
            this.argSeparator = argSeparator;
            this.replaceStringVariableDelegate = replaceStringDelegate;
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="StringVariableReplacer"/> class with the specified source string
        /// containing the replacable variables and a <see cref="StringVariableReplacer"/> containing all other settings.
        /// </summary>
        /// <param name="sourceString">The string containing the variables to be replaced.</param>
        /// <param name="replacer">A <see cref="StringVariableReplacer"/> containing all other settings.</param>
        public StringVariableReplacer(string sourceString, StringVariableReplacer replacer) {
            sourceString.CheckNotNull("sourceString");
            replacer.CheckNotNull("replacer");

            this.sourceString = sourceString;
            this.varStart = replacer.VarStart;
            this.varEnd = replacer.VarEnd;
            this.argsStart = replacer.ArgsStart;
            this.argSeparator = replacer.ArgSeparator;
            this.replaceStringVariableDelegate = replacer.ReplaceStringVariableDelegate;
        }

        /// <summary>
        /// Gets a copy of the string in which variables will be replaced by the replacement string.
        /// </summary>
        public string SourceString { get { return sourceString; } }
        /// <summary>
        /// Gets the string that marks the beginning of a variable.
        /// </summary>
        public string VarStart { get { return varStart; } }
        /// <summary>
        /// Gets the string that marks the end of a variable.
        /// </summary>
        public string VarEnd { get { return varEnd; } }
        /// <summary>
        /// Gets the string that marks the beginning of all variable arguments.
        /// </summary>
        public string ArgsStart { get { return argsStart; } }
        /// <summary>
        /// Gets the string that marks the separation of individual variable arguments.
        /// </summary>
        public string ArgSeparator { get { return argSeparator; } }
        /// <summary>
        /// Gets the delegate that takes a <see cref="StringVariable"/> object and determines the string how to replace
        /// it.
        /// </summary>
        public ReplaceStringVariableDelegate ReplaceStringVariableDelegate {
            get { return replaceStringVariableDelegate; }
        }

        /// <summary>
        /// Replaces all variables in <see cref="SourceString"/> and returns the result.
        /// </summary>
        /// <param name="context">Any object that provides additional context data.</param>
        /// <returns>The result of the replacement.</returns>
        public string Replace(object context = null) {
            return Replace(0, SourceString.Length, context);
        }
        /// <summary>
        /// Replaces all variables in <see cref="SourceString"/> at index <paramref name="startPosition"/> or greater
        /// and less or equal to <paramref name="endPosition"/> and returns the result.
        /// </summary>
        /// <param name="startPosition">The index at which replacements should start.</param>
        /// <param name="endPosition">The index at which replacements should end.</param>
        /// <param name="context">Any object that provides additional context data.</param>
        /// <returns>The result of the replacement.</returns>
        public string Replace(int startPosition, int endPosition, object context = null) {
            // An empty range returns before the range checks, so equal positions pass even when
            // they lie outside the source string.
            if (startPosition == endPosition) return string.Empty;
            ArgumentChecker.CheckRange(startPosition, 0, SourceString.Length, "startPosition");
            // The upper bound is Length + 1 so that endPosition may equal SourceString.Length,
            // which is what the parameterless overload passes.
            ArgumentChecker.CheckRange(endPosition, startPosition, SourceString.Length + 1, "endPosition");

            // Each call builds its own controller and buffer, so nested calls from the delegate
            // never share output or the IsAddingText flag with the outer call.
            ReplacementController controller = new ReplacementController(this);
            controller.Context = context;

            int i = startPosition;
            StringVariable v = FindNextVariable(i);

            // A variable that starts before endPosition is processed even if it ends past it, and
            // then i moves beyond endPosition.
            while (v != null && v.Position < endPosition) {
                // While the delegate has set IsAddingText to false, literal text between variables
                // is dropped, but replacements the delegate returns are still appended.
                if (controller.IsAddingText && v.Position > i) {
                    controller.StringBuilder.Append(SourceString, i, v.Position - i);
                }

                // This is set before the delegate runs, so CurrentSourceIndex points just past the
                // variable being replaced.
                controller.currentIndex = v.Position + v.Length;

                string replacement = replaceStringVariableDelegate(v, controller);
                // A null replacement removes the variable from the output without an error.
                if (replacement != null) {
                    controller.StringBuilder.Append(replacement);
                }

                // The search always resumes after the whole variable, so a replacement is never
                // scanned again for variables.
                i = v.Position + v.Length;
                v = FindNextVariable(i);
            }

            // The tail is taken up to endPosition, not to the end of the source. For example, with
            // source "ab{x}cd", a range of 0 to 7 and "{x}" replaced by "Z", this appends "cd" and
            // the result is "abZcd".
            if (controller.IsAddingText && i < endPosition) {
                controller.StringBuilder.Append(SourceString, i, endPosition - i);
            }
            return controller.StringBuilder.ToString();
        }

        /// <summary>
        /// Searches for the next variable in <see cref="SourceString"/> at or after the specified index.
        /// </summary>
        /// <param name="index">the index to search for variables from.</param>
        /// <returns>A <see cref="StringVariable"/> object containing the dimensions of the variable found or
        /// <c>null</c> if no variable was found.</returns>
        public StringVariable FindNextVariable(int index) {
            // SourceString is set only through constructors that reject null, so this check
            // repeats that guarantee.
            SourceString.CheckNotNull("SourceString");
            return SourceString.FindNextVariable(index, VarStart, VarEnd, ArgsStart, ArgSeparator,
                BRACES_IN, BRACES_OUT, QUOTES, QUOTES, ESC);
        }

        #region private classes
        /// <summary>
        /// This is the callback's view of one Replace run. It exposes the partly built output and
        /// lets the delegate stop copying literal text or start nested replacements.
        /// </summary>
        sealed class ReplacementController : IStringReplacementController {

            private StringVariableReplacer replacer;
            private StringBuilder stringBuilder = new StringBuilder();
            internal int currentIndex;
            private object context;
            private bool isAddingText;

            internal ReplacementController(StringVariableReplacer replacer) {
                replacer.CheckNotNull("replacer");
                this.replacer = replacer;
                // Literal text is copied by default, and only the delegate can switch this off.
                this.IsAddingText = true;
            }
            internal StringBuilder StringBuilder {
                get { return stringBuilder; }
            }
            public string SourceString { get { return replacer.SourceString; } }
            public object Context {
                get { return context; }
                set { context = value; }
            }
            public int CurrentSourceIndex { get { return currentIndex; } }
            public int CurrentTargetIndex { get { return stringBuilder.Length; } }
            public bool IsAddingText {
                get { return isAddingText; }
                set { isAddingText = value; }
            }
            public string CurrentTargetString { get { return stringBuilder.ToString(); } }
            /// <summary>
            /// The nested range is replaced in the same source with a fresh controller, and its
            /// result is returned to the caller instead of being appended here.
            /// </summary>
            public string Replace(int index, int endIndex, object context) {
                return replacer.Replace(index, endIndex, context);
            }
            public string Replace(string sourceString, object context) {
                sourceString.CheckNotNull("sourceString");
                // This copies the delimiters and delegate so that any text, such as a variable's
                // argument, is parsed by the same rules.
                StringVariableReplacer replacerCopy = new StringVariableReplacer(sourceString, replacer);
                return replacerCopy.Replace(context);
            }
        }
        #endregion private classes
    }
}
