/*
 * Scans every C# file in the engine's source folder for uses of static string properties on the
 * engine's resource types. For each use it finds the format call the text, or a local string
 * variable holding it, is passed to. It then formats the text with that many marker values and
 * checks that every marker appears in the result. Mask first blanks comments, directives and
 * literals, so FormatArgumentCount and Split count only the code's own brackets and commas.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GardeNo.HardlinkBackup.Engine.Workers.Full;
using Xunit;

namespace GardeNo.Tests.Engine
{
    /// <summary>The worker texts (007 Workers/WorkerResources.cs) against their callers in the engine's sources.</summary>
    public class WorkerResourcesTests
    {
        [Fact]
        public void NoWorkerTextDropsAnArgumentItsCallerPasses()
        {
            // Resource types are matched by simple type name within these two namespaces; only
            // public static properties of type string are checked.
            var holders = typeof(FullBackupWorker).Assembly.GetTypes().Where(t => t.Namespace == "GardeNo.HardlinkBackup.Engine.Properties" || t.Namespace == "GardeNo.HardlinkBackup.Engine.Workers").ToArray();
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder until the folder holding the solution file is
            // reached.
            while (!File.Exists(Path.Combine(root, "GardeNo.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            int checkedUses = 0;
            foreach (string file in Directory.GetFiles(Path.Combine(root, "007_GardeNoHardlinkBackupEngine", "src"), "*.cs", SearchOption.AllDirectories))
            {
                string code = Mask(File.ReadAllText(file));
                foreach (Match use in Regex.Matches(code, @"\b(Resources|FullBackupWorker_Resources|Message|ErrorMessage|ErrorCode|BackupResources)\.(\w+)"))
                {
                    PropertyInfo text = holders.FirstOrDefault(t => t.Name == use.Groups[1].Value)?.GetProperty(use.Groups[2].Value, BindingFlags.Public | BindingFlags.Static);
                    if (text?.PropertyType != typeof(string))
                        continue;
                    // the text itself, or the local variable it is put into (string message = ... ? Resources.A : Resources.B;)
                    Match local = Regex.Match(code.Substring(0, use.Index), @"string (\w+) = [^;]*$");
                    // Every later occurrence of that local's name is also a place where the text
                    // may serve as a format, shifted back to whole-file offsets.
                    var places = new[] { use.Index }.Concat(local.Success ? Regex.Matches(code.Substring(use.Index), @"\b" + local.Groups[1].Value + @"\b").Cast<Match>().Select(m => use.Index + m.Index) : new int[0]);
                    // Places that are not a format argument give -1 and are skipped.
                    foreach (int count in places.Select(at => FormatArgumentCount(code, at)).Where(count => count >= 0))
                    {
                        var values = Enumerable.Range(0, count).Select(i => "<" + i + ">").ToArray();
                        string formatted = null;
                        // A placeholder index beyond the values throws FormatException and leaves
                        // formatted null; with fewer placeholders than values, e.g. "{0} copied"
                        // with two values, "<1>" is missing and the assertion fails.
                        try { formatted = string.Format((string)text.GetValue(null), values); } catch (FormatException) { }
                        Assert.True(formatted != null && values.All(formatted.Contains), use.Value + " = \"" + text.GetValue(null) + "\" with " + count + " arguments");
                        checkedUses++;
                    }
                }
            }
            // The lower bound makes the test fail if the matching stops finding uses at all.
            Assert.True(checkedUses >= 55, checkedUses + " format uses found");
        }

        /// <summary>The number of values after the text when the text at <paramref name="at"/> is the format of a log call or
        /// string.Format (a single new object[] {...} counts its items); -1 when it is no format there.</summary>
        private static int FormatArgumentCount(string code, int at)
        {
            int open = at, depth = 0;
            // Walks backwards to the innermost unclosed bracket: each closing bracket raises
            // depth, an opening one lowers it, and the loop stops at an opening bracket met at
            // depth zero.
            while (--open >= 0 && !("({[".IndexOf(code[open]) >= 0 && depth-- == 0))
                depth += ")}]".IndexOf(code[open]) >= 0 ? 1 : 0;
            // Text enclosed by a brace or square bracket is not a call argument.
            if (open < 0 || code[open] != '(')
                return -1;
            // The callee is the last identifier before the parenthesis, e.g. Warn for "log.Warn(".
            string callee = Regex.Match(code.Substring(0, open), @"(\w+)\s*$").Groups[1].Value;
            // The format is the first argument for the log-level methods, Format and AppendFormat,
            // and the second for Log, Exception and Message; any other callee gives -1, which no
            // argument index matches.
            int textIndex = new[] { "Info", "Debug", "Warn", "Error", "Fatal", "Format", "AppendFormat" }.Contains(callee) ? 0 : new[] { "Log", "Exception", "Message" }.Contains(callee) ? 1 : -1;
            string[] arguments = Split(code, open + 1);
            int index = 0;
            // Sums argument lengths plus one comma each until passing the use; in Log(level,
            // Resources.X, n) the first argument ends before the use, so index moves to 1.
            for (int end = open + 1 + arguments[0].Length; end < at; end += arguments[++index].Length + 1) { }
            if (index != textIndex)
                return -1;
            var rest = arguments.Skip(index + 1).ToArray();
            // When the only value after the format is a new object[] expression, its items are the
            // format values.
            Match array = rest.Length == 1 ? Regex.Match(rest[0], @"^\s*new object\s*\[\s*(\d*)\s*\]\s*(\{)?") : Match.Empty;
            if (!array.Success)
                return rest.Length;
            // With an initializer the non-empty items are counted, so "{ a, b, }" gives 2;
            // otherwise the written size is used, e.g. new object[3] gives 3.
            return array.Groups[2].Success ? Split(rest[0], rest[0].IndexOf('{') + 1).Count(a => a.Trim().Length > 0) : int.Parse(array.Groups[1].Value);
        }

        /// <summary>The comma-separated parts from <paramref name="start"/> up to the bracket that closes there.</summary>
        private static string[] Split(string code, int start)
        {
            int depth = 0, i = start;
            // Runs until a closing bracket drives depth below zero, leaving i one past that
            // closer.
            for (; depth >= 0; i++)
                depth += "({[".IndexOf(code[i]) >= 0 ? 1 : ")}]".IndexOf(code[i]) >= 0 ? -1 : 0;
            string inner = code.Substring(start, i - 1 - start);
            var parts = new System.Collections.Generic.List<string>();
            int from = 0;
            depth = 0;
            // Commas split only at depth zero, so those inside nested calls or initializers stay
            // in their part; the final step adds the last part, so empty content gives one empty
            // part.
            for (int j = 0; j <= inner.Length; j++)
            {
                if (j == inner.Length || (inner[j] == ',' && depth == 0))
                {
                    parts.Add(inner.Substring(from, j - from));
                    from = j + 1;
                }
                else
                    depth += "({[".IndexOf(inner[j]) >= 0 ? 1 : ")}]".IndexOf(inner[j]) >= 0 ? -1 : 0;
            }
            return parts.ToArray();
        }

        /// <summary>The code with its comments, directives and literals blanked (same length), so brackets and commas are the code's own.</summary>
        private static string Mask(string code)
        {
            char[] masked = code.ToCharArray();
            for (int i = 0; i < code.Length; i++)
            {
                int end;
                if (code[i] == '#' || (code[i] == '/' && i + 1 < code.Length && code[i + 1] == '/'))
                    end = (code.IndexOf('\n', i) + code.Length + 1) % (code.Length + 1) - 1;
                else if (code[i] == '/' && i + 1 < code.Length && code[i + 1] == '*')
                    end = code.IndexOf("*/", i + 2) + 1;
                else if (code[i] == '"' || code[i] == '\'')
                {
                    // An '@' one or two characters before the quote marks the string as verbatim,
                    // covering both @" and $@".
                    bool verbatim = code[i] == '"' && (code[i - 1] == '@' || code[i - 2] == '@');
                    // In a regular literal a backslash skips the next character; in a verbatim one
                    // a doubled quote is skipped as a pair.
                    for (end = i + 1; code[end] != code[i] || (verbatim && code[end + 1] == '"'); end += !verbatim && code[end] == '\\' || verbatim && code[end] == '"' ? 2 : 1) { }
                }
                else
                    continue;
                // Both delimiters are blanked too, and i jumps to end so scanning resumes after
                // the masked span.
                for (int j = i; j <= end; j++)
                    masked[j] = ' ';
                i = end;
            }
            return new string(masked);
        }
    }
}
