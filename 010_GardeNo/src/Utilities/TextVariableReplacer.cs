/*
 * Expands a template text in which delimited variables (by default ${name:args}) are resolved
 * through a table of named functions, a chain of key/value sources and an optional base object.
 * GetReplacedText hands the source to the ReplaceVariables extension with ReplaceTexVariables as
 * callback; each variable goes to DoFunctions, which picks a delegate by upper-cased name and
 * argument count, injects the replacer, variable and controller, and evaluates each argument
 * through EvaluateExpression, which calls DoFunctions again for nested calls. Block functions such
 * as -VAR, -WITHDATA and -FOREACH share state through a Stack<object> held in the controller's
 * Context and switch IsAddingText to hide text. Each replacement starts with an empty stack, while
 * values stored through the indexer or -VALUE stay in the instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

using GardeNo.Utilities.Extensions;

namespace GardeNo.Utilities
{
    /// <summary>
    /// Manages replacements of variables and functions within a text document.
    /// </summary>
    public class TextVariableReplacer : IKeyValueAccessor
    {
        #region *** Constants and Readonly Fields ***
        /// <summary>
        /// Syntax used inside a variable's argument text: double quotes mark a string literal,
        /// backslash escapes, comma separates arguments and parentheses enclose a nested call's
        /// arguments. These are separate from the outer delimiters held in varStart, varEnd,
        /// argsStart and argsSep.
        /// </summary>
        public const string FUNCTION_QUOTES_IN = "\"";
        public const string FUNCTION_QUOTES_OUT = "\"";
        public const string FUNCTION_ESCAPE = "\\";
        public const string FUNCTION_PARAMETER_SEPARATOR = ",";
        /// <summary>
        /// Kept as arrays because the brace-aware split and search helpers take sets of opening and
        /// closing markers; EvaluateExpression uses only the first entry of each.
        /// </summary>
        public static readonly string[] FUNCTION_BRACES_IN = new[] { "(" };
        public static readonly string[] FUNCTION_BRACES_OUT = new[] { ")" };
        /// <summary>
        /// Shared empty argument list used by DoFunctions when a variable carries no argument text.
        /// </summary>
        private static readonly string[] noParameters = new string[0];
        /// <summary>
        /// One entry per built-in function name that the constructor registers.
        /// </summary>
        public static readonly string[] FUNCTIONS = new[] {
                "-VAR",
                "-ENDVAR",
                "-REPLVAR",
                "-FOREACH",
                "-ENDFOREACH",
                "-WITHDATA",
                "-EQUALS",
                "-ENDDATA",
                "-MESSAGE",
                "-VALUE",
                "-INT",
                "-COUNT",
                "-INDEX",
                "-HASNEXT",
                "-RANGE",
                "-TRUE",
                "-INCLUDE",
                "-TYPE",
                "-ISEMPTY",
                "-TERNARY",
                "-STARTSWITH",
                "-DECAMEL",
                "-RENAME",
                "-REPLACE",
                "-INDENT",
                "-PARENTPATH",
                "-FILENAME",
                "-RELATIVEPATH",
                "-AND"
            };
        #endregion

        #region *** Static Methods ***
        /// <summary>
        /// Wraps an in-memory template; the delimiter arguments decide how variables are found,
        /// e.g. with the defaults "${-INDEX}" is a variable named -INDEX with no arguments.
        /// </summary>
        public static TextVariableReplacer FromText(string sourceText, object baseObject = null, string varStart = "${", string varEnd = "}", string argsStart = ":", string argsSep = ",")
        {
            ArgumentChecker.CheckNotNull(sourceText, "sourceText");
            return new TextVariableReplacer(sourceText, baseObject, varStart, varEnd, argsStart, argsSep);
        }

        /// <summary>
        /// Reads the whole stream into a string up front, so later replacements never touch the
        /// stream again.
        /// </summary>
        public static TextVariableReplacer FromStream(Stream stream, Encoding encoding = null, object baseObject = null, string varStart = "${", string varEnd = "}", string argsStart = ":", string argsSep = ",")
        {
            ArgumentChecker.CheckNotNull(stream, "stream");
            // A null encoding means UTF-8.
            return new TextVariableReplacer((new StreamReader(stream, encoding == null ? Encoding.UTF8 : encoding)).ReadToEnd(), baseObject, varStart, varEnd, argsStart, argsSep);
        }

        /// <summary>
        /// Opens the file read-only and closes it once its text has been read into the new
        /// instance.
        /// </summary>
        public static TextVariableReplacer FromFile(string fileName, Encoding encoding = null, object baseObject = null, string varStart = "${", string varEnd = "}", string argsStart = ":", string argsSep = ",")
        {
            ArgumentChecker.CheckNotNull(fileName, "fileName");
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                return FromStream(stream, encoding, baseObject, varStart, varEnd, argsStart, argsSep);
            }
        }

        /// <summary>
        /// Loads an embedded resource by its manifest name; without an explicit assembly the
        /// process's entry assembly is searched.
        /// </summary>
        public static TextVariableReplacer FromResource(string resourceName, Assembly assembly = null, Encoding encoding = null, object baseObject = null, string varStart = "${", string varEnd = "}", string argsStart = ":", string argsSep = ",")
        {
            ArgumentChecker.CheckNotNull(resourceName, "resourceName");
            if (assembly == null)
            {
                assembly = Assembly.GetEntryAssembly();
            }

            // GetManifestResourceStream returns null when no resource has that name, and that null
            // is handed on to FromStream.
            return FromStream(assembly.GetManifestResourceStream(resourceName), encoding, baseObject, varStart, varEnd, argsStart, argsSep);
        }
        #endregion

        #region *** Constructors ***
        /// <summary>
        /// Private so instances are made through the From* factories; it stores the delimiters and
        /// registers every built-in function before any text is processed.
        /// </summary>
        private TextVariableReplacer(string sourceText, object baseObject = null, string varStart = "${", string varEnd = "}", string argsStart = ":", string argsSep = ",")
        {
            ArgumentChecker.CheckNotNull(sourceText, "sourceText");

            this.sourceText = sourceText;
            this.baseObject = baseObject;
            this.varStart = varStart;
            this.varEnd = varEnd;
            this.argsStart = argsStart;
            this.argsSep = argsSep;

            // Registered first on purpose: the indexer setter writes only when
            // keyValueAccessors[0] is this dictionary, and GetValue asks accessors in registration
            // order, so values set through the indexer win over later accessors.
            this.RegisterKeyValueAccessor(new DictionaryKeyValueAccessor());

            // Standardfunktionen
            this.RegisterFunction("-VAR", new Action<StringVariable, IStringReplacementController, ParameterResolver>(DoVarStart), true);
            // The trailing true on the block functions (-VAR through -ENDDATA) makes DoFunctions
            // run them even while IsAddingText is false, so a hidden section still pushes and pops
            // its stack entries and the stack stays balanced.
            this.RegisterFunction("-ENDVAR", new Action<StringVariable, IStringReplacementController>(DoVarEnd), true);
            this.RegisterFunction("-REPLVAR", new Action<StringVariable, IStringReplacementController>(DoReplVarStart), true);
            this.RegisterFunction("-FOREACH", new Action<StringVariable, IStringReplacementController, ParameterResolver>(DoForEachStart), true);
            this.RegisterFunction("-ENDFOREACH", new Func<StringVariable, IStringReplacementController, string>(DoForEachEnd), true);
            // Opens a -WITHDATA block: the value is evaluated only if text is currently being
            // added, then a WithDataInfo is pushed; IsAddingText is left unchanged, so text before
            // the first -EQUALS follows the enclosing state.
            this.RegisterFunction("-WITHDATA", new Action<StringVariable, IStringReplacementController, ParameterResolver>((svar, ctrl, args) =>
            {
                var ctx = (Stack<object>)ctrl.Context;
                object value = null;
                if (ctrl.IsAddingText)
                {
                    value = args.ResolveParmeter();
                    if (value != null)
                    {
                        // Adds the namespace and assembly of the value's type to typeForName, so
                        // -TYPE inside the block can resolve type names from that namespace.
                        this.typeForName.AddUsing(value.GetType().Namespace, value.GetType().Assembly);
                    }
                }

                var data = new WithDataInfo()
                {
                    CondValue = value,
                    OldIsAddingText = ctrl.IsAddingText,
                    LastCondResult = false,
                    StartReplaceTextIndex = -1
                };

                // The pushed entry is later read by -EQUALS and removed by -ENDDATA; an -EQUALS
                // whose top entry is not a WithDataInfo throws.
                ctx.Push(data);
            }), true);
            this.RegisterFunction("-EQUALS", new Action<StringVariable, IStringReplacementController, ParameterResolver>(DoWithDataCase), true);
            this.RegisterFunction("-ENDDATA", new Action<StringVariable, IStringReplacementController>(DoWithDataEnd), true);
            this.RegisterFunction("-MESSAGE", new Func<StringVariable, IStringReplacementController, string, object>(DoMessage));
            this.RegisterFunction("-VALUE", new Func<StringVariable, IStringReplacementController, string, object>(DoValue));
            this.RegisterFunction("-INT", new Func<StringVariable, IStringReplacementController, IConvertible, int>(DoInt));
            // Two registrations under one name are allowed because the key includes the argument
            // count: -COUNT with no argument yields the current loop item, with one argument a
            // property of it.
            this.RegisterFunction("-COUNT", new Func<StringVariable, IStringReplacementController, object>(DoCurrentValue));
            this.RegisterFunction("-COUNT", new Func<StringVariable, IStringReplacementController, string, object>(DoCurrentValue));
            this.RegisterFunction("-INDEX", new Func<StringVariable, IStringReplacementController, int>(DoIndex));
            this.RegisterFunction("-HASNEXT", new Func<StringVariable, IStringReplacementController, bool>(DoHasNext));
            this.RegisterFunction("-RANGE", new Func<StringVariable, IStringReplacementController, ForRange>(DoForRange));
            this.RegisterFunction("-TRUE", new Func<StringVariable, IStringReplacementController, object>(DoNothing));
            // Adds a namespace given as text to TypeForName for later -TYPE lookups and returns
            // null, so the variable produces no text.
            this.RegisterFunction("-INCLUDE", new Func<StringVariable, IStringReplacementController, string, object>((svar, ctrl, val) =>
            {
                ArgumentChecker.CheckNotNull(val, "-INCLUDE");
                TypeForName.AddUsing(val);
                return null;
            }));
            this.RegisterFunction("-TYPE", new Func<StringVariable, IStringReplacementController, string, string, object>(DoType));
            this.RegisterFunction("-ISEMPTY", new Func<StringVariable, IStringReplacementController, object, bool>(DoIsEmpty));
            this.RegisterFunction("-TERNARY", new Func<StringVariable, IStringReplacementController, ParameterResolver, ParameterResolver, ParameterResolver, object>(DoTernary));
            this.RegisterFunction("-STARTSWITH", new Func<StringVariable, IStringReplacementController, string, string, bool>(DoStartsWith));
            this.RegisterFunction("-DECAMEL", new Func<StringVariable, IStringReplacementController, string, string>(DoDeCamel));
            this.RegisterFunction("-RENAME", new Func<StringVariable, IStringReplacementController, IEnumerable<object>, string, string, string, string>(DoRename));
            this.RegisterFunction("-REPLACE", new Func<StringVariable, IStringReplacementController, string, string, string, string>(DoReplace));
            this.RegisterFunction("-INDENT", new Func<StringVariable, IStringReplacementController, string, string, string>(DoIndent));
            this.RegisterFunction("-PARENTPATH", new Func<StringVariable, IStringReplacementController, string, string>(DoParentPath));
            this.RegisterFunction("-FILENAME", new Func<StringVariable, IStringReplacementController, string, bool, string>(DoFileName));
            this.RegisterFunction("-RELATIVEPATH", new Func<StringVariable, IStringReplacementController, string, string, string>(DoRelativePath));
            // Same name, different argument counts: the second form passes an extra format key to
            // GetEnumText.
            this.RegisterFunction("-AND", new Func<StringVariable, IStringReplacementController, object, string>(DoAnd));
            this.RegisterFunction("-AND", new Func<StringVariable, IStringReplacementController, object, string, string>(DoAnd));
            // Makes types from this class's own namespace resolvable by -TYPE without an -INCLUDE.
            this.TypeForName.AddUsing(GetType().Namespace, GetType().Assembly);
        }
        #endregion

        #region *** Fields ***
        private readonly string sourceText;
        private readonly string varStart;
        private readonly string varEnd;
        private readonly string argsStart;
        private readonly string argsSep;
        /// <summary>
        /// Last resort in GetProperty when a name's root is not found in any key/value accessor;
        /// may be null, in which case such lookups throw.
        /// </summary>
        private readonly object baseObject;
        /// <summary>
        /// When set, any function name without a matching registration is routed to this function
        /// with the unknown name prepended as its first argument.
        /// </summary>
        private string fallBackFunctionName = null;
        /// <summary>
        /// When true, ReplaceTexVariables swallows a failing variable and emits svar.ReplaceString
        /// instead of throwing.
        /// </summary>
        private bool ignoreErrors = false;
        /// <summary>
        /// Keyed by upper-cased name, "#", and the count of arguments left after the injected
        /// replacer, variable and controller parameters, e.g. "-INT#1".
        /// </summary>
        private readonly Dictionary<string, FunctionInfo> functions = new Dictionary<string, FunctionInfo>();
        private readonly TypeForName typeForName = new TypeForName();
        /// <summary>
        /// Searched in order by ContainsKey and GetValue; replaced by a new array on every register
        /// or unregister.
        /// </summary>
        private IKeyValueAccessor[] keyValueAccessors = new IKeyValueAccessor[0];
        #endregion

        #region *** Properties ***

        public string SourceText
        {
            get
            {
                return this.sourceText;
            }
        }

        /// <summary>
        /// Not cached: each read runs the full replacement again with a fresh context stack, and
        /// functions such as -VALUE may store more values in the instance on every run.
        /// </summary>
        public string ReplacedText
        {
            get
            {
                return this.GetReplacedText();
            }
        }

        public string VariableStart
        {
            get
            {
                return this.varStart;
            }
        }

        public string VariableEnd
        {
            get
            {
                return this.varEnd;
            }
        }

        public string ArgsStart
        {
            get
            {
                return this.argsStart;
            }
        }

        public string ArgsSeparator
        {
            get
            {
                return this.argsSep;
            }
        }

        /// <summary>
        /// Only affects errors raised while processing a top-level variable in ReplaceTexVariables.
        /// </summary>
        public bool IgnoreErrors
        {
            get
            {
                return this.ignoreErrors;
            }
            set
            {
                this.ignoreErrors = value;
            }
        }

        /// <summary>
        /// The function named here is looked up with one more argument than the unknown call had,
        /// because DoFunctions prepends the unknown name.
        /// </summary>
        public string FallBackFunctionName
        {
            get
            {
                return this.fallBackFunctionName;
            }
            set
            {
                this.fallBackFunctionName = value;
            }
        }

        /// <summary>
        /// Resolves type names for -TYPE; it is extended by -INCLUDE, by -WITHDATA values and by
        /// the constructor.
        /// </summary>
        public TypeForName TypeForName
        {
            get
            {
                return this.typeForName;
            }
        }

        /// <summary>
        /// Setzt oder liest einen Wert aus dem Index.
        /// </summary>
        /// <param name="key">Name des Werts</param>
        /// <returns>Der gesuchte Wert, null wenn er nicht existiert.</returns>
        public object this[string key]
        {
            get
            {
                return this.GetValue(key);
            }

            // Writes go only to the dictionary accessor that the constructor put first; if that
            // accessor was unregistered or something else sits at index 0, the assignment is
            // ignored.
            set
            {
                ArgumentChecker.CheckNotNull(key, "key");

                if (keyValueAccessors.Length > 0 && keyValueAccessors[0] is DictionaryKeyValueAccessor)
                {
                    ((DictionaryKeyValueAccessor)keyValueAccessors[0]).SetValue(key, value);
                }
            }
        }
        #endregion

        #region *** Methods ***
        /// <summary>
        /// True when any registered accessor knows the key, in registration order.
        /// </summary>
        public bool ContainsKey(string key)
        {
            ArgumentChecker.CheckNotNull(key, "key");

            foreach (IKeyValueAccessor accessor in this.keyValueAccessors)
            {
                if (accessor.ContainsKey(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first accessor that contains the key supplies the value, even if that value is null;
        /// a key that no accessor knows gives null, which callers cannot tell apart from a stored
        /// null.
        /// </summary>
        public object GetValue(string key)
        {
            ArgumentChecker.CheckNotNull(key, "key");

            foreach (IKeyValueAccessor accessor in this.keyValueAccessors)
            {
                if (accessor.ContainsKey(key))
                {
                    return accessor.GetValue(key);
                }
            }

            return null;
        }

        /// <summary>
        /// Runs a full replacement and returns its bytes in a new MemoryStream positioned at the
        /// start; UTF-8 unless another encoding is given.
        /// </summary>
        public System.IO.Stream GetReplacedTextAsStream(Encoding encoding = null)
        {
            if (encoding == null)
            {
                encoding = Encoding.UTF8;
            }

            return new MemoryStream(encoding.GetBytes(this.GetReplacedText()));
        }

        /// <summary>
        /// Adding the same accessor twice has no effect; a new accessor is appended, so it is asked
        /// only after the ones registered earlier.
        /// </summary>
        public void RegisterKeyValueAccessor(IKeyValueAccessor keyValueAccessor)
        {
            ArgumentChecker.CheckNotNull(keyValueAccessor, "keyValueAccessor");

            if (!this.keyValueAccessors.Contains(keyValueAccessor))
            {
                this.keyValueAccessors = this.keyValueAccessors.Add(keyValueAccessor);
            }
        }

        /// <summary>
        /// Removing the built-in dictionary accessor makes the indexer setter stop storing values.
        /// </summary>
        public void UnregisterKeyValueAccessor(IKeyValueAccessor keyValueAccessor)
        {
            ArgumentChecker.CheckNotNull(keyValueAccessor, "keyValueAccessor");

            this.keyValueAccessors = this.keyValueAccessors.Remove(keyValueAccessor);
        }
        #endregion

        #region *** Registered Functions ***
        /// <summary>
        /// These typed overloads only fix the delegate shape at the call site; all of them register
        /// with executeFunctionWhileHidden false, so the function is skipped inside hidden
        /// sections.
        /// </summary>
        public void RegisterFunction<T1>(string functionName, Action<T1> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2>(string functionName, Action<T1, T2> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2, T3>(string functionName, Action<T1, T2, T3> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2, T3, T4>(string functionName, Action<T1, T2, T3, T4> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2, T3, T4, T5>(string functionName, Action<T1, T2, T3, T4, T5> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, TResult>(string functionName, Func<T1, TResult> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2, TResult>(string functionName, Func<T1, T2, TResult> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2, T3, TResult>(string functionName, Func<T1, T2, T3, TResult> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2, T3, T4, TResult>(string functionName, Func<T1, T2, T3, T4, TResult> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2, T3, T4, T5, TResult>(string functionName, Func<T1, T2, T3, T4, T5, TResult> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        public void RegisterFunction<T1, T2, T3, T4, T5, T6, TResult>(string functionName, Func<T1, T2, T3, T4, T5, T6, TResult> functionDelegate)
        {
            RegisterFunction(functionName, functionDelegate, false);
        }

        /// <summary>
        /// The delegate is stored with its hidden-execution flag under the key from
        /// CalcFunctionKey; the same name may be registered once per argument count.
        /// </summary>
        public void RegisterFunction(string functionName, Delegate functionDelegate, bool executeFunctionWhileHidden = false)
        {
            int numOfParameters;
            string fnKey = this.CalcFunctionKey(functionName, functionDelegate, out numOfParameters);

            var fnInfo = new FunctionInfo()
            {
                FunctionDelegate = functionDelegate,
                ExecuteFunctionWhileHidden = executeFunctionWhileHidden
            };

            // A second registration for the same name and argument count throws instead of
            // replacing the first.
            if (this.functions.ContainsKey(fnKey))
            {
                throw new ArgumentException(string.Format("The function '{0}' with {1} parameters is already registered", functionName, numOfParameters));
            }

            this.functions.Add(fnKey, fnInfo);
        }

        /// <summary>
        /// Builds the lookup key from the delegate's own signature: up to three leading parameters
        /// of type TextVariableReplacer, StringVariable and IStringReplacementController, in that
        /// order, are skipped because DoFunctions fills them in. E.g. DoType(StringVariable,
        /// IStringReplacementController, string, string) gives "-TYPE#2".
        /// </summary>
        private string CalcFunctionKey(string functionName, Delegate functionDelegate, out int numOfParameters)
        {
            ArgumentChecker.CheckNotNull(functionName, "functionName");
            ArgumentChecker.CheckNotNull(functionDelegate, "functionDelegate");

            MethodInfo methodInfo = functionDelegate.Method;
            var parameters = methodInfo.GetParameters();
            var curParameterIndex = 0;
            // The checks run strictly in this order, so an injected parameter that appears out of
            // order is counted as a normal argument instead.
            if (parameters.Length > curParameterIndex && typeof(TextVariableReplacer).IsAssignableFrom(parameters[curParameterIndex].ParameterType))
            {
                curParameterIndex++;
            }
            if (parameters.Length > curParameterIndex && typeof(StringVariable).IsAssignableFrom(parameters[curParameterIndex].ParameterType))
            {
                curParameterIndex++;
            }
            if (parameters.Length > curParameterIndex && typeof(IStringReplacementController).IsAssignableFrom(parameters[curParameterIndex].ParameterType))
            {
                curParameterIndex++;
            }

            numOfParameters = parameters.Length - curParameterIndex;

            // Upper-casing makes function names case-insensitive, e.g. "-int" and "-INT" share one
            // key.
            return string.Concat(functionName.ToUpperInvariant(), "#", numOfParameters);
        }

        /// <summary>
        /// Only the delegate's signature is used to build the key, so any delegate with the same
        /// name and argument count removes the registration.
        /// </summary>
        public void UnregisterFunction(string functionName, Delegate functionDelegate)
        {
            ArgumentChecker.CheckNotNull(functionName, "functionName");
            ArgumentChecker.CheckNotNull(functionDelegate, "functionDelegate");

            int numOfParameters;
            string fnKey = this.CalcFunctionKey(functionName, functionDelegate, out numOfParameters);
            this.functions.Remove(fnKey);
        }

        /// <summary>
        /// Returns null when nothing is registered for this name and count; DoFunctions then tries
        /// the fallback function.
        /// </summary>
        private Delegate FindFunctionForName(string functionName, int numofParameters)
        {
            functionName = string.Concat(functionName.ToUpperInvariant(), "#", numofParameters);
            if (this.functions.TryGetValue(functionName, out FunctionInfo fnInfo))
            {
                return fnInfo.FunctionDelegate;
            }

            return null;
        }

        /// <summary>
        /// Unregistered names count as not runnable while hidden.
        /// </summary>
        private bool CanFunctionBeExecutedWhileHidden(string functionName, int numofParameters)
        {
            functionName = string.Concat(functionName.ToUpperInvariant(), "#", numofParameters);
            return this.functions.TryGetValue(functionName, out FunctionInfo fnInfo)
                ? fnInfo.ExecuteFunctionWhileHidden
                : false;
        }
        #endregion

        /// <summary>
        /// A fresh stack per run means block state never leaks between runs; an unclosed block just
        /// ends with this run.
        /// </summary>
        private string GetReplacedText()
        {
            var context = new Stack<object>();
            return this.sourceText.ReplaceVariables(this.varStart, this.varEnd, this.argsStart, this.argsSep, ReplaceTexVariables, context);
        }

        private string ReplaceTexVariables(StringVariable svar, IStringReplacementController ctrl)
        {
            object value = null;
            try
            {
                // Top-level variables run with executeAlways false, so ordinary functions are
                // skipped while text is hidden, and with the fallback enabled.
                value = this.DoFunctions(svar.Name, svar.Extension, svar, ctrl, false, true, out Exception ex);
                if (ex != null)
                {
                    throw ex;
                }
            }
            catch
            {
                // With IgnoreErrors set, both returned errors and thrown exceptions leave the
                // variable's ReplaceString in the output.
                if (this.ignoreErrors)
                {
                    value = svar.ReplaceString;
                }
                else
                {
                    throw;
                }
            }

            // A variable inside a hidden section yields null even if its function ran, such as a
            // block marker.
            return (value != null) && ctrl.IsAddingText ? value.ToString() : null;
        }

        #region -* Expressions *-
        /// <summary>
        /// Evaluates one argument expression: an optional leading "!", then a call name with
        /// optional parenthesised arguments or a quoted literal, then optionally an operator and
        /// the rest. The rest is evaluated recursively as a whole, so operators group to the right
        /// with no precedence; e.g. with values 5, 3 and 1, "a-b-c" yields 5-(3-1)=3.
        /// </summary>
        internal object EvaluateExpression(string expression, StringVariable svar, IStringReplacementController ctrl, bool useFallBack)
        {
            bool negate = false;
            // Negation binds only to the first operand: "!x()==y()" compares the negated x with y.
            if (expression.StartsWith("!"))
            {
                negate = true;
                expression = expression.Substring(1);
            }

            // The function name is everything before the first "(" of the whole expression.
            int start = expression.IndexOf(FUNCTION_BRACES_IN[0]);
            int end;
            string functionName;
            string functionArgs = string.Empty;
            // Without any "(" the whole expression becomes the function name and end is its
            // length, so operators are only recognised after a parenthesised call or a quoted
            // literal.
            if (start < 0)
            {
                functionName = expression;
                end = expression.Length;
            }
            else
            {
                // Finds the ")" that closes the first "(" while skipping nested pairs and escaped
                // characters; e.g. for "-INT(x(1))==2" the arguments are "x(1)" and the rest
                // starts at "==2".
                end = StringVariableReplacerExtension.FindOutsideBraces(expression, start + FUNCTION_BRACES_IN[0].Length, FUNCTION_BRACES_OUT[0], FUNCTION_BRACES_IN, FUNCTION_BRACES_OUT, null, null, FUNCTION_ESCAPE);
                functionName = expression.Substring(0, start);
                start += FUNCTION_BRACES_IN[0].Length;
                functionArgs = expression.Substring(start, end - start);
                end += FUNCTION_BRACES_OUT[0].Length;
            }

            object value;
            // A leading quote with a matching closing quote makes the expression a string literal;
            // the value is the unquoted text and parsing continues after the closing quote.
            if (expression.StartsWith(FUNCTION_QUOTES_IN) && StringVariableReplacerExtension.FindOutsideBraces(expression, 1, FUNCTION_QUOTES_IN, null, null, null, null, FUNCTION_ESCAPE) > 0)
            {
                end = expression.IndexOf('"', 1) + 1;
                value = StringExtension.UnquoteString(expression, '"', '\\');
            }
            else
            {
                Exception error;
                // Nested calls pass executeAlways true: the enclosing function has already been
                // allowed to run, so its arguments must be evaluated even in hidden text.
                value = this.DoFunctions(functionName, functionArgs, svar, ctrl, true, useFallBack, out error);
                if (error != null)
                {
                    // A bare word that names no function, such as a plain number or identifier,
                    // comes back as the expression text itself, which makes such words act as
                    // literals; with parentheses the error is thrown instead.
                    if (start < 0)
                    {
                        return expression;
                    }

                    throw error;
                }
            }

            // Only booleans can be negated; anything else, including null, throws.
            if (negate)
            {
                if (value is bool)
                {
                    value = !(bool)value;
                }
                else
                {
                    throw new ArgumentException(string.Format("The value '{0}' cannot be negated", value));
                }
            }

            // Nothing follows the operand, so the value is the result.
            if (end >= expression.Length)
            {
                return value;
            }

            // Two-character operators are tested before their one-character prefixes ("<=" before
            // "<", ">=" before ">"), otherwise "<=" would parse as "<" followed by "=...".
            string rest = expression.Substring(end);
            if (rest.StartsWith("=="))
            {
                // Equality goes through ObjectEquals, so values of different convertible types
                // compare after conversion, e.g. int 0 and the text "0" can be equal.
                return ObjectEquals(value, this.EvaluateExpression(rest.Substring(2), svar, ctrl, useFallBack));
            }

            if (rest.StartsWith("!="))
            {
                return !ObjectEquals(value, this.EvaluateExpression(rest.Substring(2), svar, ctrl, useFallBack));
            }

            // Both sides are always evaluated before combining, so a failing right side throws
            // even when the left side is false.
            if (rest.StartsWith("&&"))
            {
                object other = this.EvaluateExpression(rest.Substring(2), svar, ctrl, useFallBack);
                if (value is IConvertible && other is IConvertible)
                {
                    try
                    {
                        // Convert.ChangeType to bool accepts booleans, numbers (non-zero is true)
                        // and the texts "true"/"false"; any conversion failure ends in the
                        // ArgumentException below.
                        return (bool)Convert.ChangeType(value, typeof(bool)) & (bool)Convert.ChangeType(other, typeof(bool));
                    }
                    catch
                    {
                    }
                }

                throw new ArgumentException(string.Format("The values '{0}' and '{1}' cannot be combined with &&", value, other));
            }

            if (rest.StartsWith("||"))
            {
                object other = this.EvaluateExpression(rest.Substring(2), svar, ctrl, useFallBack);
                if (value is IConvertible && other is IConvertible)
                {
                    try
                    {
                        return (bool)Convert.ChangeType(value, typeof(bool)) | (bool)Convert.ChangeType(other, typeof(bool));
                    }
                    catch
                    {
                    }
                }

                throw new ArgumentException(string.Format("The values '{0}' and '{1}' cannot be combined with ||", value, other));
            }

            // "+" adds numbers or joins strings depending on the common type chosen in AddValues.
            if (rest.StartsWith("+"))
            {
                return AddValues(value, this.EvaluateExpression(rest.Substring(1), svar, ctrl, useFallBack));
            }

            // A "-" directly after an operand is read as subtraction, not as the start of a name
            // like "-INDEX".
            if (rest.StartsWith("-"))
            {
                return SubtractValues(value, this.EvaluateExpression(rest.Substring(1), svar, ctrl, useFallBack));
            }

            if (rest.StartsWith("<="))
            {
                return this.CompareValues(value, this.EvaluateExpression(rest.Substring(2), svar, ctrl, useFallBack)) <= 0;
            }

            if (rest.StartsWith("<"))
            {
                return this.CompareValues(value, this.EvaluateExpression(rest.Substring(1), svar, ctrl, useFallBack)) < 0;
            }

            if (rest.StartsWith(">="))
            {
                return this.CompareValues(value, this.EvaluateExpression(rest.Substring(2), svar, ctrl, useFallBack)) >= 0;
            }

            if (rest.StartsWith(">"))
            {
                return this.CompareValues(value, this.EvaluateExpression(rest.Substring(1), svar, ctrl, useFallBack)) > 0;
            }

            // Any other trailing text is an error rather than being ignored.
            throw new ArgumentException(string.Format("Unknown operator after '{0}': {1}", value, rest));
        }

        /// <summary>
        /// Picks the type both operands are converted to for arithmetic and comparison; when the
        /// common type comes out as string but one side is numeric, that numeric side's type is
        /// used, so e.g. int 4 and text "3" are handled as ints.
        /// </summary>
        private static Type FindCompatibleType(IConvertible value1, IConvertible value2)
        {
            Type resultType = value1.FindCommonType(value2);
            if (resultType == typeof(string))
            {
                if (value1.IsNumeric() || value2.IsNumeric())
                {
                    resultType = value1.IsNumeric() ? value1.GetType() : value2.GetType();
                }
            }

            return resultType;
        }

        /// <summary>
        /// Converts both values to the compatible type and adds them with that type's operator; any
        /// conversion or cast failure, and any type not listed (such as bool), ends in an
        /// ArgumentException.
        /// </summary>
        private static object AddValues(object left, object right)
        {
            if (left is IConvertible && right is IConvertible)
            {
                try
                {
                    Type type = FindCompatibleType((IConvertible)left, (IConvertible)right);
                    IConvertible value1 = ((IConvertible)left).ConvertTo(type);
                    IConvertible value2 = ((IConvertible)right).ConvertTo(type);
                    // Byte, sbyte and char operands are promoted by C# arithmetic, so these
                    // branches return int, e.g. byte 200 + byte 100 gives int 300.
                    if (type == typeof(byte))
                    {
                        return (byte)value1 + (byte)value2;
                    }
                    if (type == typeof(sbyte))
                    {
                        return (sbyte)value1 + (sbyte)value2;
                    }
                    if (type == typeof(int))
                    {
                        return (int)value1 + (int)value2;
                    }
                    if (type == typeof(uint))
                    {
                        return (uint)value1 + (uint)value2;
                    }
                    if (type == typeof(long))
                    {
                        return (long)value1 + (long)value2;
                    }
                    if (type == typeof(ulong))
                    {
                        return (ulong)value1 + (ulong)value2;
                    }
                    if (type == typeof(float))
                    {
                        return (float)value1 + (float)value2;
                    }
                    if (type == typeof(double))
                    {
                        return (double)value1 + (double)value2;
                    }
                    if (type == typeof(decimal))
                    {
                        return (decimal)value1 + (decimal)value2;
                    }
                    if (type == typeof(char))
                    {
                        return (char)value1 + (char)value2;
                    }
                    // Only this branch concatenates; two strings yield their joined text.
                    if (type == typeof(string))
                    {
                        return (string)value1 + (string)value2;
                    }
                }
                catch
                {
                }
            }

            throw new ArgumentException(string.Format("The values '{0}' and '{1}' cannot be added", left, right));
        }

        /// <summary>
        /// Same conversion rules as AddValues but there is no string branch, so two strings cannot
        /// be subtracted.
        /// </summary>
        private static object SubtractValues(object left, object right)
        {
            if (left is IConvertible && right is IConvertible)
            {
                try
                {
                    Type type = FindCompatibleType((IConvertible)left, (IConvertible)right);
                    IConvertible value1 = ((IConvertible)left).ConvertTo(type);
                    IConvertible value2 = ((IConvertible)right).ConvertTo(type);
                    if (type == typeof(byte))
                    {
                        return (byte)value1 - (byte)value2;
                    }
                    if (type == typeof(sbyte))
                    {
                        return (sbyte)value1 - (sbyte)value2;
                    }
                    if (type == typeof(int))
                    {
                        return (int)value1 - (int)value2;
                    }
                    if (type == typeof(uint))
                    {
                        return (uint)value1 - (uint)value2;
                    }
                    if (type == typeof(long))
                    {
                        return (long)value1 - (long)value2;
                    }
                    if (type == typeof(ulong))
                    {
                        return (ulong)value1 - (ulong)value2;
                    }
                    if (type == typeof(float))
                    {
                        return (float)value1 - (float)value2;
                    }
                    if (type == typeof(double))
                    {
                        return (double)value1 - (double)value2;
                    }
                    if (type == typeof(decimal))
                    {
                        return (decimal)value1 - (decimal)value2;
                    }
                    if (type == typeof(char))
                    {
                        return (char)value1 - (char)value2;
                    }
                }
                catch
                {
                }
            }

            throw new ArgumentException(string.Format("The values '{0}' and '{1}' cannot be subtracted", left, right));
        }

        /// <summary>
        /// Orders two values for &lt;, &lt;=, &gt; and &gt;=: identical references are equal, null
        /// sorts before any value, same-type values use IComparable, and mixed convertible values
        /// are first converted to a common type.
        /// </summary>
        private int CompareValues(object left, object right)
        {
            try
            {
                // Also covers both values being null.
                if (left == right)
                {
                    return 0;
                }
                if (right == null)
                {
                    return 1;
                }
                if (left == null)
                {
                    return -1;
                }

                // Same runtime type but not IComparable falls through to the check below, which
                // also fails and throws.
                if (left.GetType() == right.GetType())
                {
                    if (left is IComparable)
                    {
                        return ((IComparable)left).CompareTo(right);
                    }
                }
                else if (left is IConvertible && right is IConvertible)
                {
                    // E.g. long 5 and int 7 are both converted to the common type before
                    // CompareTo, since CompareTo of one numeric type rejects another.
                    Type type = FindCompatibleType((IConvertible)left, (IConvertible)right);
                    left = Convert.ChangeType(left, type);
                    right = Convert.ChangeType(right, type);
                }

                // Any exception from conversion or CompareTo is turned into the ArgumentException
                // below.
                if (left is IComparable && right is IComparable)
                {
                    return ((IComparable)left).CompareTo(right);
                }
            }
            catch
            {
            }

            throw new ArgumentException(string.Format("The values '{0}' and '{1}' cannot be compared", left, right));
        }

        /// <summary>
        /// Adapts an evaluated argument to the delegate's declared parameter type: null stays null,
        /// a matching instance is passed unchanged, and convertible values go through
        /// Convert.ChangeType, e.g. the text "5" for an int parameter becomes 5.
        /// </summary>
        private object ConvertParameter(object value, Type type)
        {
            if (value == null)
            {
                return null;
            }

            if (type.IsInstanceOfType(value))
            {
                return value;
            }

            if (value is IConvertible)
            {
                return Convert.ChangeType(value, type);
            }

            throw new ArgumentException(string.Format("The value '{0}' cannot be converted to {1}", value, type.FullName));
        }

        /// <summary>
        /// Central dispatcher: splits the argument text, decides whether to run at all, finds the
        /// delegate by name and argument count (or the fallback), builds the argument list and
        /// invokes it. Lookup failures are reported through error instead of being thrown, so
        /// EvaluateExpression can treat unknown bare words as literals.
        /// </summary>
        private object DoFunctions(string functionName, string functionArgs, StringVariable svar, IStringReplacementController ctrl, bool executeAlways, bool useFallBack, out Exception error)
        {
            ArgumentChecker.CheckNotNull(functionName, "functionName");

            string[] parameters = noParameters;
            if (functionArgs != null)
            {
                // The split respects parentheses and escapes, so "a(1,2),b" gives the two
                // arguments "a(1,2)" and "b".
                parameters = StringVariableReplacerExtension.SplitSegmentsOutsideBraces(functionArgs, FUNCTION_PARAMETER_SEPARATOR, FUNCTION_BRACES_IN, FUNCTION_BRACES_OUT, null, null, FUNCTION_ESCAPE);
            }

            // Inside hidden text, only functions registered to run while hidden are executed; the
            // rest return null without error.
            if (!executeAlways && !ctrl.IsAddingText && !this.CanFunctionBeExecutedWhileHidden(functionName, parameters.Length))
            {
                error = null;
                return null;
            }

            // The argument count is part of the lookup, so calling a function with the wrong count
            // is treated like an unknown name.
            Delegate function = this.FindFunctionForName(functionName, parameters.Length);
            bool isFallBack = false;
            if (function == null)
            {
                if (this.fallBackFunctionName != null & useFallBack)
                {
                    // The fallback is looked up with one extra argument because the unknown name
                    // is prepended, e.g. an unknown "-FOO" with two arguments needs a fallback
                    // registered with three.
                    function = this.FindFunctionForName(this.fallBackFunctionName, parameters.Length + 1);
                    if (function != null)
                    {
                        parameters = ArrayExtension.Add(parameters, functionName, 0);
                        isFallBack = true;
                    }
                }

                if (function == null)
                {
                    error = new ArgumentException(string.Format("Unknown function '{0}'", functionName));
                    return null;
                }
            }

            // Injected values are added in the same order and under the same type tests as
            // CalcFunctionKey skips them, which keeps the argument positions aligned with the
            // lookup key.
            var values = new List<object>();
            int firstParameterIndex = 0;
            var parameterInfos = function.Method.GetParameters();
            if (parameterInfos.Length > firstParameterIndex && typeof(TextVariableReplacer).IsAssignableFrom(parameterInfos[firstParameterIndex].ParameterType))
            {
                values.Add(this);
                firstParameterIndex++;
            }
            if (parameterInfos.Length > firstParameterIndex && typeof(StringVariable).IsAssignableFrom(parameterInfos[firstParameterIndex].ParameterType))
            {
                values.Add(svar);
                firstParameterIndex++;
            }
            if (parameterInfos.Length > firstParameterIndex && typeof(IStringReplacementController).IsAssignableFrom(parameterInfos[firstParameterIndex].ParameterType))
            {
                values.Add(ctrl);
                firstParameterIndex++;
            }

            // Each text argument becomes either a lazy resolver, a converted raw string or an
            // evaluated and converted value, depending on the parameter type and the fallback
            // case.
            for (int i = 0; i < parameters.Length; i++)
            {
                // A ParameterResolver parameter receives the unevaluated text, letting the
                // function decide whether to evaluate it at all; -TERNARY relies on this to
                // evaluate only one branch.
                if (i + firstParameterIndex < parameterInfos.Length && parameterInfos[i + firstParameterIndex].ParameterType == typeof(ParameterResolver))
                {
                    values.Add(new ParameterResolver(this, parameters[i], svar, ctrl));
                }
                else if (isFallBack)
                {
                    // For the fallback, arguments are not evaluated: the prepended name and the
                    // raw argument texts are only converted to the declared parameter types.
                    values.Add(this.ConvertParameter(parameters[i], parameterInfos[i + firstParameterIndex].ParameterType));
                }
                else
                {
                    // When the called function is itself the fallback, its arguments are evaluated
                    // with the fallback disabled, so an unknown name inside them is not routed
                    // back to the fallback.
                    bool isFallBackFunction = string.Equals(this.fallBackFunctionName, functionName);
                    object value = this.EvaluateExpression(parameters[i], svar, ctrl, !isFallBackFunction);
                    values.Add(this.ConvertParameter(value, parameterInfos[i + firstParameterIndex].ParameterType));
                }
            }

            error = null;
            try
            {
                // DynamicInvoke wraps exceptions thrown by the function in a
                // TargetInvocationException, which is what the catch below rethrows.
                object result = function.DynamicInvoke(values.ToArray());
                // A fallback that returns null signals that it did not handle the name, and this
                // is reported like an unknown function.
                if (result == null & isFallBack)
                {
                    error = new ArgumentException(string.Format("Unknown function '{0}'", parameters[0]));
                    return null;
                }

                return result;
            }
            catch
            {
                // A failing fallback call yields the unknown name as its result instead of an
                // exception.
                if (isFallBack)
                {
                    return functionName;
                }

                throw;
            }
        }

        /// <summary>
        /// Resolves a dotted name: first the whole name as a key, then the part before the first
        /// dot as a key with the rest as a property path, and finally the base object with the
        /// whole name as path. E.g. "user.Name" tries key "user.Name", then key "user" with path
        /// "Name", then baseObject with path "user.Name".
        /// </summary>
        private object GetProperty(string name)
        {
            ArgumentChecker.CheckNotNull(name, "name");

            object value = this[name];
            if (value != null)
            {
                return value;
            }

            // Only the first dot splits, so "a.b.c" gives root "a" and path "b.c".
            int index = name.IndexOf('.');
            string rootName;
            string propertyPath;
            if (index < 0)
            {
                rootName = name;
                propertyPath = null;
            }
            else
            {
                rootName = name.Substring(0, index);
                propertyPath = name.Substring(index + 1);
            }

            // A name starting with "." has an empty root and goes straight to the base object.
            value = string.IsNullOrWhiteSpace(rootName) ? null : this[rootName];
            if (value == null)
            {
                value = this.baseObject;
                // The leading dot is stripped so ".Name" reads property "Name" of the base object.
                propertyPath = name.StartsWith(".") ? name.Substring(1) : name;
                if (value == null)
                {
                    throw new ArgumentException(string.Format("Unknown variable '{0}'", rootName));
                }
            }

            // propertyPath is null when the name had no dot and was found as a root key whose
            // stored value is the result.
            return PropertyHelper.GetProperty(value, propertyPath, true);
        }
        #endregion

        #region -* Textfunctions *-
        /// <summary>
        /// Opens a conditional section: the condition is evaluated only while text is added, since
        /// in hidden text test stays false; the VarInfo pushed here keeps the outer state for
        /// -ENDVAR and -REPLVAR.
        /// </summary>
        private static void DoVarStart(StringVariable var, IStringReplacementController ctrl, ParameterResolver args)
        {
            var ctx = (Stack<object>)ctrl.Context;
            bool test = false;
            if (ctrl.IsAddingText)
            {
                object arg = args.ResolveParmeter();
                // Booleans are used as-is; other convertible values go through ToBoolean, so
                // numbers are true when non-zero and text must be "true" or "false";
                // non-convertible values are true when not null.
                if (arg is bool)
                {
                    test = (bool)arg;
                }
                else if (arg is IConvertible)
                {
                    test = ((IConvertible)arg).ToBoolean(null);
                }
                else
                {
                    test = arg != null;
                }
            }

            var data = new VarInfo()
            {
                Value = test,
                OldIsAddingText = ctrl.IsAddingText
            };

            ctx.Push(data);
            // ANDed with the current state, so a nested section can only hide text, never show
            // text that an outer section hides.
            ctrl.IsAddingText &= test;
        }

        /// <summary>
        /// Acts as the switch to the other branch: the section's flag is inverted and left on the
        /// stack, so text after it is shown only if the outer state was shown and the condition was
        /// false. A second call would switch back again.
        /// </summary>
        private static void DoVarEnd(StringVariable var, IStringReplacementController ctrl)
        {
            var ctx = (Stack<object>)ctrl.Context;

            if ((ctx.Count > 0) && (ctx.Peek() is VarInfo))
            {
                var data = (VarInfo)ctx.Pop();
                data.Value = !data.Value;
                ctx.Push(data);
                // E.g. outer shown and condition true: before this marker text is shown, after it
                // Value becomes false and text is hidden.
                ctrl.IsAddingText = data.OldIsAddingText && data.Value;
            }
            else
            {
                throw new IllegalStateException("-ENDVAR without -VAR");
            }
        }

        /// <summary>
        /// Closes the section opened by -VAR: the VarInfo is removed and the state from before -VAR
        /// is restored, whichever branch was active.
        /// </summary>
        private static void DoReplVarStart(StringVariable var, IStringReplacementController ctrl)
        {
            var ctx = (Stack<object>)ctrl.Context;

            if ((ctx.Count > 0) && (ctx.Peek() is VarInfo))
            {
                var data = (VarInfo)ctx.Pop();
                ctrl.IsAddingText = data.OldIsAddingText;
            }
            else
            {
                throw new IllegalStateException("-ENDREPLVAR without -VAR");
            }
        }

        /// <summary>
        /// Equality used by "==", "!=" and -EQUALS: plain Equals first, then, for different types,
        /// conversion to a common type for convertible values, or comparison with the string form
        /// when one side is a string.
        /// </summary>
        private static bool ObjectEquals(object obj1, object obj2)
        {
            if (Object.Equals(obj1, obj2))
            {
                return true;
            }
            else if ((obj1 != null) && (obj2 != null))
            {
                // Values of the same type that are not Equals are unequal; no conversion is tried.
                if (obj1.GetType() == obj2.GetType())
                {
                    return false;
                }
                else if (((obj1 is IConvertible)) && (obj2 is IConvertible))
                {
                    // Same common-type rule as FindCompatibleType, so int 5 and the text "5" are
                    // compared as ints when the common type comes out as string; a conversion
                    // failure throws here instead of returning false.
                    Type resultType = ((IConvertible)obj1).FindCommonType((IConvertible)obj2);
                    if (resultType == typeof(string))
                    {
                        if (((IConvertible)obj1).IsNumeric() || ((IConvertible)obj2).IsNumeric())
                        {
                            resultType = ((IConvertible)obj1).IsNumeric() ? obj1.GetType() : obj2.GetType();
                        }
                    }
                    IConvertible rValue1 = ((IConvertible)obj1).ConvertTo(resultType);
                    IConvertible rValue2 = ((IConvertible)obj2).ConvertTo(resultType);
                    return Object.Equals(rValue1, rValue2);
                }
                else if (((obj1 is string)))
                {
                    // A non-convertible object matches a string when its ToString equals that
                    // string.
                    return obj1.Equals(obj2.ToString());
                }
                else if (((obj2 is string)))
                {
                    return obj2.Equals(obj1.ToString());
                }
            }

            return false;
        }

        /// <summary>
        /// One case of a -WITHDATA block: shows the following text when its value equals the
        /// block's value. If it starts exactly where the previous case ended, the results are ORed,
        /// so adjacent cases act as alternatives; e.g. for value 2, "-EQUALS(1)" directly followed
        /// by "-EQUALS(2)" shows the text after the second.
        /// </summary>
        private static void DoWithDataCase(StringVariable var, IStringReplacementController ctrl, ParameterResolver args)
        {
            var ctx = (Stack<object>)ctrl.Context;
            if ((ctx.Count > 0) && ((ctx.Peek() is WithDataInfo)))
            {
                var data = (WithDataInfo)ctx.Peek();
                // When the block itself sits in hidden text, the case is not evaluated and text
                // stays hidden.
                if (data.OldIsAddingText)
                {
                    object value = args.ResolveParmeter();
                    bool result = ObjectEquals(data.CondValue, value);
                    if (ctrl.CurrentSourceIndex == data.StartReplaceTextIndex)
                    {
                        result |= data.LastCondResult;
                    }

                    ctrl.IsAddingText = result;
                    data.LastCondResult = result;
                    // Records where this marker ends so the next case can detect that it follows
                    // immediately.
                    data.StartReplaceTextIndex = ctrl.CurrentSourceIndex + var.Length;
                }
            }
            else
            {
                throw new IllegalStateException("-WITHDATA/ could not be initialized");
            }
        }

        /// <summary>
        /// Removes the -WITHDATA entry and restores the state from before the block, whichever case
        /// was active.
        /// </summary>
        private static void DoWithDataEnd(StringVariable var, IStringReplacementController ctrl)
        {
            var ctx = (Stack<object>)ctrl.Context;
            if ((ctx.Count > 0) && ((ctx.Peek() is WithDataInfo)))
            {
                var data = (WithDataInfo)ctx.Pop();
                ctrl.IsAddingText = data.OldIsAddingText;
            }
            else
            {
                throw new IllegalStateException("-ENDDATA without -WITHDATA");
            }
        }

        /// <summary>
        /// Opens a loop: the index of this marker is saved so -ENDFOREACH can replay the body, the
        /// items are counted and the first item is made current. An empty collection or hidden text
        /// hides the body; then Index stays -1, and Count stays -1 if text was hidden.
        /// </summary>
        private static void DoForEachStart(StringVariable var, IStringReplacementController ctrl, ParameterResolver args)
        {
            var ctx = (Stack<object>)ctrl.Context;

            var data = new ForEachInfo()
            {
                Iterator = null,
                StartReplaceTextValue = -1,
                StartReplaceTextIndex = ctrl.CurrentSourceIndex,
                Index = -1,
                Count = -1,
                OldIsAddingText = ctrl.IsAddingText,
            };

            bool haveText = false;
            if (ctrl.IsAddingText)
            {
                // The resolved value must be enumerable; it is evaluated only while text is added,
                // so a loop in hidden text never evaluates its collection.
                data.Iterator = ((IEnumerable)args.ResolveParmeter()).GetEnumerator();
                data.Count = 0;
                // Counts by walking the enumerator once, then Reset rewinds it, so the enumerator
                // must support Reset for the loop to work.
                while (data.Iterator.MoveNext())
                {
                    data.Count++;
                }
                data.Iterator.Reset();
                if (data.Iterator.MoveNext())
                {
                    haveText = true;
                    data.Index = 0;
                }
            }

            ctx.Push(data);
            // Hides the body for an empty collection while the ForEachInfo stays pushed, so
            // -ENDFOREACH still pops it.
            ctrl.IsAddingText = haveText && ctrl.IsAddingText;
        }

        private static object DoCurrentValue(StringVariable var, IStringReplacementController ctrl)
        {
            return DoCurrentValue(var, ctrl, null);
        }

        /// <summary>
        /// Returns the innermost loop's current item, or a property of it when key is given; before
        /// the first item (Index -1) it returns null.
        /// </summary>
        private static object DoCurrentValue(StringVariable var, IStringReplacementController ctrl, string key)
        {
            var ctx = (Stack<object>)ctrl.Context;
            // The stack enumerates from the top, so FirstOrDefault returns the innermost
            // ForEachInfo.
            var data = (ForEachInfo)ctx.FirstOrDefault(ctx1 => ctx1 is ForEachInfo);

            if (data != null)
            {
                if (data.Index >= 0)
                {
                    return key == null ? data.Iterator.Current : PropertyHelper.GetProperty(data.Iterator.Current, key, false);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                throw new IllegalStateException("-VALUE/ without -FOREACH/");
            }
        }

        /// <summary>
        /// Zero-based position of the innermost loop's current item; -1 when the loop has no items
        /// or sits in hidden text.
        /// </summary>
        private static int DoIndex(StringVariable var, IStringReplacementController ctrl)
        {
            var ctx = (Stack<object>)ctrl.Context;
            var data = (ForEachInfo)ctx.FirstOrDefault(ctx1 => ctx1 is ForEachInfo);

            if (data != null)
            {
                return data.Index;
            }
            else
            {
                throw new IllegalStateException("-INDEX without -FOREACH");
            }
        }

        /// <summary>
        /// True while the current item is not the last, e.g. with Count 3 it is true for Index 0
        /// and 1 and false for 2.
        /// </summary>
        private static bool DoHasNext(StringVariable var, IStringReplacementController ctrl)
        {
            var ctx = (Stack<object>)ctrl.Context;
            var data = (ForEachInfo)ctx.FirstOrDefault(ctx1 => ctx1 is ForEachInfo);

            if (data != null)
            {
                return data.Index < data.Count - 1;
            }
            else
            {
                throw new IllegalStateException("-HASNEXT without -FOREACH");
            }
        }

        /// <summary>
        /// Classifies the current item: Index 0 is First, also for a one-item loop, items before
        /// the last are Mid and the rest Last; an empty or hidden loop (Index -1) yields Last.
        /// </summary>
        private static ForRange DoForRange(StringVariable var, IStringReplacementController ctrl)
        {
            var ctx = (Stack<object>)ctrl.Context;
            var data = (ForEachInfo)ctx.FirstOrDefault(ctx1 => ctx1 is ForEachInfo);

            if (data != null)
            {
                if (data.Index == 0)
                {
                    return ForRange.First;
                }
                else if (data.Index < data.Count - 1)
                {
                    return ForRange.Mid;
                }
                else
                {
                    return ForRange.Last;
                }
            }

            throw new IllegalStateException("-RANGE without -FOREACH");
        }

        /// <summary>
        /// Closes one pass of the innermost loop. If another item exists, the body between the
        /// saved start index and this marker is processed again through ctrl.Replace with the same
        /// stack, and that replay reaches this marker again for the next item; e.g. three items
        /// give two nested replays before the loop ends.
        /// </summary>
        private static string DoForEachEnd(StringVariable var, IStringReplacementController ctrl)
        {
            var ctx = (Stack<object>)ctrl.Context;

            if ((ctx.Count > 0) && ((ctx.Peek() is ForEachInfo)))
            {
                var data = (ForEachInfo)ctx.Peek();
                // The end index is refreshed on every pass before it is used for the replay.
                data.StartReplaceTextValue = ctrl.CurrentSourceIndex;
                // Runs also in hidden text, because -ENDFOREACH is registered to run while hidden;
                // then only the else branch applies and the entry is popped.
                if (ctrl.IsAddingText && (data.Iterator != null) && data.Iterator.MoveNext())
                {
                    data.Index++;
                    // The returned replay text becomes the output of this marker, so the later
                    // items appear right after the first item's body.
                    return ctrl.Replace(data.StartReplaceTextIndex, data.StartReplaceTextValue, ctrl.Context);
                }
                else
                {
                    // After the last item the loop's entry is removed and the state from before
                    // -FOREACH is restored.
                    ctrl.IsAddingText = data.OldIsAddingText;
                    ctx.Pop();
                }
            }
            else
            {
                throw new IllegalStateException("-ENDFOREACH without -FOREACH");
            }

            return null;
        }

        /// <summary>
        /// Returns the raw value found for the dotted name through GetProperty.
        /// </summary>
        private object DoMessage(StringVariable var, IStringReplacementController ctrl, string name)
        {
            ArgumentChecker.CheckNotNull(name, "");
            return GetProperty(name);
        }

        /// <summary>
        /// Looks up the named value and passes its text through DoWith, which may store key/value
        /// pairs from it before returning the display text.
        /// </summary>
        private object DoValue(StringVariable var, IStringReplacementController ctrl, string name)
        {
            ArgumentChecker.CheckNotNull(name, "");
            object value = GetProperty(name);
            return value != null ? this.DoWith(value.ToString()) : null;
        }

        /// <summary>
        /// Interprets a value's text: a parameter string is registered as a further key/value
        /// accessor and its message returned; otherwise comma-separated "name=value" parts are
        /// stored through the indexer and the first part without "=" is the result.
        /// </summary>
        private string DoWith(string valueStmt)
        {
            // Each such call registers another accessor, so its values stay visible to all later
            // lookups on this instance.
            if (StringParameters.IsParameterString(valueStmt))
            {
                var param = StringParameters.FromParameterString(valueStmt);
                this.RegisterKeyValueAccessor(param);
                return param.Message;
            }
            // E.g. "Hello,name=Bob" stores name="Bob" and returns "Hello"; "a=1" stores a="1" and,
            // having no plain part, returns the whole text "a=1".
            string[] args = valueStmt.Split(',');
            string result = null;
            foreach (string arg in args)
            {
                int inx = arg.IndexOf('=');
                // A part starting with "=" has no name and counts as a plain part.
                if (inx > 0)
                {
                    string name = arg.Substring(0, inx).Trim();
                    string val = arg.Substring(inx + 1).Trim();
                    this[name] = val;
                }
                else
                {
                    // Only the first plain part is kept; later ones are ignored.
                    result = result == null ? arg : result;
                }
            }

            return result ?? valueStmt;
        }

        /// <summary>
        /// Used for -TRUE: runs without output, so the variable disappears from the text.
        /// </summary>
        private static object DoNothing(StringVariable var, IStringReplacementController ctrl)
        {
            return null;
        }

        /// <summary>
        /// Converts the argument to int with a freshly constructed NumberFormatInfo, so the result
        /// does not depend on the current culture's number format.
        /// </summary>
        private static int DoInt(StringVariable var, IStringReplacementController ctrl, IConvertible arg)
        {
            ArgumentChecker.CheckNotNull(arg, "arg");
            return arg.ToInt32(new NumberFormatInfo());
        }

        /// <summary>
        /// Resolves refType through TypeForName and reads a static value from it: an enum member
        /// for enum types, otherwise a static member through PropertyHelper; further dot segments
        /// of valueStr are read as a property path on that value. An unknown type name yields null.
        /// </summary>
        private object DoType(StringVariable var, IStringReplacementController ctrl, string refType, string valueStr)
        {
            ArgumentChecker.CheckNotNull(refType, "refType");
            ArgumentChecker.CheckNotNull(valueStr, "valueStr");

            if (TypeForName.TryGetTypeForName(refType, out Type type))
            {
                var valueList = valueStr.Split('.');
                object result;
                // Only the first dot segment names the enum member; the others are read as
                // properties of the parsed value.
                if (type.IsEnum)
                {
                    result = Enum.Parse(type, valueList[0]);
                }
                else
                {
                    // The null instance means the member is read from the type itself.
                    result = PropertyHelper.GetPropertyValue(null, type, valueList[0], false);
                }
                if (valueList.Length > 1)
                {
                    result = PropertyHelper.GetProperty(result, string.Join(".", valueList, 1, valueList.Length - 1), false);
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// True for null, for an enumerable with no first element, and for other values whose text
        /// is blank. A string is enumerable, so only the empty string counts as empty; a string of
        /// spaces does not.
        /// </summary>
        private static bool DoIsEmpty(StringVariable var, IStringReplacementController ctrl, object inputCollection)
        {
            if (inputCollection == null)
            {
                return true;
            }

            if (inputCollection is IEnumerable)
            {
                return !((IEnumerable)inputCollection).GetEnumerator().MoveNext();
            }

            return String.IsNullOrWhiteSpace(inputCollection.ToString());
        }

        /// <summary>
        /// Only the chosen branch's text is evaluated, because both branches arrive as lazy
        /// resolvers; a null condition converts to false.
        /// </summary>
        private static object DoTernary(StringVariable var, IStringReplacementController ctrl, ParameterResolver condition, ParameterResolver trueValue, ParameterResolver falseValue)
        {
            if (Convert.ToBoolean(condition.ResolveParmeter()))
            {
                return trueValue.ResolveParmeter();
            }

            return falseValue.ResolveParmeter();
        }

        /// <summary>
        /// Lower-cases only the first character using the current culture, e.g. "FooBar" becomes
        /// "fooBar"; null or empty text is returned unchanged.
        /// </summary>
        private static string DoDeCamel(StringVariable var, IStringReplacementController ctrl, string str)
        {
            if (String.IsNullOrEmpty(str))
            {
                return str;
            }
            else
            {
                return Char.ToLower(str[0]).ToString() + str.Substring(1);
            }
        }

        /// <summary>
        /// Formats each item through itemFormat with string.Format and joins the results through
        /// ArrayExtension.ToString with startText and endText; a null list gives an empty string.
        /// </summary>
        private static string DoRename(StringVariable var, IStringReplacementController ctrl, IEnumerable<object> items, string itemFormat, string startText, string endText)
        {
            if (items == null)
            {
                return string.Empty;
            }

            if (String.IsNullOrEmpty(itemFormat))
            {
                itemFormat = ":";
            }

            return ArrayExtension.ToString(items, item => string.Format(itemFormat, item), startText, endText);
        }

        /// <summary>
        /// Replaces every occurrence of oldName with newName in str; null or empty str is returned
        /// unchanged.
        /// </summary>
        private static string DoReplace(StringVariable var, IStringReplacementController ctrl, string oldName, string newName, string str)
        {
            if (String.IsNullOrEmpty(str))
            {
                return str;
            }
            else
            {
                return str.Replace(oldName, newName);
            }
        }

        /// <summary>
        /// Applies newIndent to str through the Indent extension; null or empty str is returned
        /// unchanged.
        /// </summary>
        private static string DoIndent(StringVariable var, IStringReplacementController ctrl, string newIndent, string str)
        {
            if (String.IsNullOrEmpty(str))
            {
                return str;
            }
            else
            {
                return str.Indent(newIndent, true);
            }
        }

        /// <summary>
        /// A null text never matches, and a null prefix matches any non-null text.
        /// </summary>
        private static bool DoStartsWith(StringVariable var, IStringReplacementController ctrl, string str, string start)
        {
            if (str == null)
            {
                return false;
            }
            else if (start == null)
            {
                return true;
            }
            else
            {
                // string.StartsWith(string) compares using the current culture.
                return str.StartsWith(start);
            }
        }

        /// <summary>
        /// Null path yields null so the function can be chained on missing values without throwing.
        /// </summary>
        private static string DoParentPath(StringVariable var, IStringReplacementController ctrl, string path)
        {
            if (path == null)
            {
                return null;
            }

            return PathUtilities.GetParentPath(path, false);
        }

        /// <summary>
        /// withExtension decides whether the extension stays on the returned file name; null path
        /// yields null.
        /// </summary>
        private static string DoFileName(StringVariable var, IStringReplacementController ctrl, string path, bool withExtension)
        {
            if (path == null)
            {
                return null;
            }

            return PathUtilities.GetFileName(path, withExtension);
        }

        /// <summary>
        /// Only path is checked for null; basePath is passed on as given.
        /// </summary>
        private static string DoRelativePath(StringVariable var, IStringReplacementController ctrl, string basePath, string path)
        {
            if (path == null)
            {
                return null;
            }

            return PathUtilities.GetRelativePath(basePath, path, true);
        }

        /// <summary>
        /// One-argument form; the null key makes GetEnumText use its default key format.
        /// </summary>
        private string DoAnd(StringVariable var, IStringReplacementController ctrl, object condition)
        {
            return DoAnd(var, ctrl, condition, null);
        }

        /// <summary>
        /// Looks up the text stored for the condition's value, lets DoWith apply any "name=value"
        /// parts in it, and expands the variables in that text with the current stack through
        /// ctrl.Replace; a null condition yields no output.
        /// </summary>
        private string DoAnd(StringVariable var, IStringReplacementController ctrl, object condition, string argKey)
        {
            string newValue = this.GetEnumText(condition, argKey);
            if (newValue != null)
            {
                return ctrl.Replace(this.DoWith(newValue), ctrl.Context);
            }

            return null;
        }

        /// <summary>
        /// Finds a stored text for a value: the value key is an enum's "TypeName_MemberName", a
        /// coded exception's Id, or else the value's text, and it is inserted into argKey by
        /// string.Format. E.g. enum Color.Red gives "Color_Red" before formatting.
        /// </summary>
        private string GetEnumText(object obj, string argKey)
        {
            if (obj == null)
            {
                return null;
            }

            // A key format without ":" gets one prepended, so every key format passed to
            // string.Format begins with or contains ":".
            if (argKey == null)
            {
                argKey = ":";
            }
            else if (argKey.IndexOf(":", StringComparison.InvariantCultureIgnoreCase) < 0)
            {
                argKey = ":" + argKey;
            }

            Type objType = obj.GetType();
            string valueKey;
            if (objType.IsEnum)
            {
                valueKey = objType.Name + "_" + Enum.GetName(objType, obj);
            }
            else if (typeof(ICodedException).IsAssignableFrom(objType))
            {
                valueKey = ((ICodedException)obj).Id;
            }
            else
            {
                valueKey = obj.ToString();
            }

            valueKey = string.Format(argKey, valueKey);
            // If no accessor knows the key for the value, the key built from the type name is
            // tried next, and failing that the value's own text is returned.
            if (!this.ContainsKey(valueKey))
            {
                valueKey = string.Format(argKey, objType.Name);
                if (!this.ContainsKey(valueKey))
                {
                    return obj.ToString();
                }
            }
            // A key that exists but holds null gives null.
            var value = this.GetValue(valueKey);
            return value != null ? value.ToString() : null;
        }
        #endregion

        #region *** Owner TextVariableReplacer ***
        /// <summary>
        /// Default key/value store; every instance gets one as its first accessor, and it backs the
        /// indexer setter and the pairs stored by DoWith.
        /// </summary>
        internal sealed class DictionaryKeyValueAccessor : IKeyValueAccessor
        {
            #region *** Fields ***
            private readonly Dictionary<string, object> mappings = new Dictionary<string, object>();
            #endregion

            #region *** Methods ***
            public bool ContainsKey(string key)
            {
                ArgumentChecker.CheckNotNull(key, "key");

                return this.mappings.ContainsKey(key);
            }

            public object GetValue(string key)
            {
                ArgumentChecker.CheckNotNull(key, "key");

                // The dictionary indexer throws for a missing key, so callers check ContainsKey
                // first, as the replacer's GetValue does.
                return this.mappings[key];
            }

            /// <summary>
            /// Assigning null removes the key, so a stored null never exists and ContainsKey stays
            /// false for it.
            /// </summary>
            public void SetValue(string key, object value)
            {
                ArgumentChecker.CheckNotNull(key, "key");

                if (value == null)
                {
                    this.mappings.Remove(key);
                }
                else
                {
                    if (this.mappings.ContainsKey(key))
                    {
                        this.mappings[key] = value;
                    }
                    else
                    {
                        this.mappings.Add(key, value);
                    }
                }
            }
            #endregion
        }
        #endregion

        #region *** Used Classes ***
        /// <summary>
        /// Stack entry of a -VAR section: Value is the branch currently active, flipped by -ENDVAR,
        /// and OldIsAddingText is the state restored by -REPLVAR.
        /// </summary>
        internal sealed class VarInfo
        {
            public bool Value { get; set; }
            public bool OldIsAddingText { get; set; }
        }

        /// <summary>
        /// Registration entry; ExecuteFunctionWhileHidden lets DoFunctions run the delegate while
        /// IsAddingText is false.
        /// </summary>
        private sealed class FunctionInfo
        {
            public Delegate FunctionDelegate { get; set; }
            public bool ExecuteFunctionWhileHidden { get; set; }
        }

        /// <summary>
        /// Stack entry of a -WITHDATA block: the compared value, the outer state, and the last
        /// case's result together with the index right after that case, which detect adjacent
        /// -EQUALS markers.
        /// </summary>
        internal sealed class WithDataInfo
        {
            public object CondValue { get; set; }
            public bool OldIsAddingText { get; set; }
            public bool LastCondResult { get; set; }
            public int StartReplaceTextIndex { get; set; }
        }

        /// <summary>
        /// Stack entry of a -FOREACH loop: start and end source indexes of the body for replay, the
        /// current position and item count (both -1 when not started), the enumerator and the outer
        /// state.
        /// </summary>
        internal sealed class ForEachInfo
        {
            public int StartReplaceTextIndex { get; set; }
            public int StartReplaceTextValue { get; set; }
            public int Index { get; set; }
            public int Count { get; set; }
            public IEnumerator Iterator { get; set; }
            public bool OldIsAddingText { get; set; }
        }
        #endregion
    }
}
