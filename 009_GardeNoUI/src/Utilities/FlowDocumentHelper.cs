/*
 * Turns plain text into a FlowDocument by walking the pattern's blocks in order, appending each
 * block's output to the document. A block tagged r adds a stretched line; every other tag adds one
 * paragraph per text section it takes, with the block's setters applied to each. Setters are
 * resolved per property through TypeDescriptor, and link addresses in the text become Hyperlink
 * inlines that EnableHyperlinks later wires up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Shapes;

namespace GardeNo.UI.Utilities
{
    /// <summary>
    /// Builds flow documents from a text and a pattern. A pattern is a list of blocks
    /// "%tag {Setter value; ...}{template}": %h&lt;n&gt; a heading, %hp paragraphs, %hr a rule. The template %s takes the
    /// first line of the content, %c the rest (paragraphs split at empty lines). Setter values are @{resource key},
    /// %d&lt;number&gt; or text converted to the property's type; unknown setters are skipped. http(s)/mailto addresses
    /// become hyperlinks.
    /// </summary>
    public static class FlowDocumentHelper
    {
        public const string DEFAULT_FLOWDOCUMENT_PATTERN = "%hp {FontSize %d12}{%c}";
        public const string BIGTEXT_FLOWDOCUMENT_PATTERN = "%hp {FontSize %d18}{%c}";

        /// <summary>
        /// Group 1 is the tag, group 2 the setters (one nesting level of braces is allowed so
        /// "@{key}" fits), group 3 the optional template; "%hp {FontSize %d12}{%c}" gives tag "p",
        /// setters "FontSize %d12" and template "%c".
        /// </summary>
        private static readonly Regex BLOCK = new Regex(@"%h(\w+)\s*\{([^{}]*(?:\{[^{}]*\}[^{}]*)*)\}(?:\{([^{}]*)\})?");
        private static readonly Regex LINK = new Regex(@"(?:https?://|mailto:)[^\s<>""]+");

        public static FlowDocument BuildFromContentString(string content)
        {
            return BuildFromContentString(DEFAULT_FLOWDOCUMENT_PATTERN, content);
        }

        public static FlowDocument BuildFromContentString(string pattern, string content)
        {
            // Null content becomes one empty line, so lines[0] always exists for a %s block.
            string[] lines = (content ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            bool usesTitle = pattern.Contains("{%s}");
            // With "{%s}" anywhere in the pattern the first line is cut from the body of every
            // block: for "Title\nA\n\nB" the %s block shows "Title" and a %c block gets paragraphs
            // "A" and "B".
            string rest = string.Join("\n", usesTitle ? lines.Skip(1) : lines);
            var document = new FlowDocument();
            foreach (Match block in BLOCK.Matches(pattern))
            {
                string tag = block.Groups[1].Value, template = block.Groups[3].Value;
                if (tag == "r")
                {
                    var rule = new Line { X2 = 1, Stretch = System.Windows.Media.Stretch.Fill };
                    ApplySetters(rule, block.Groups[2].Value);
                    document.Blocks.Add(new BlockUIContainer(rule));
                    continue;
                }
                // Any template other than exactly "%s", including a missing one, takes the body;
                // sections are split at lines holding only whitespace, and blank sections are
                // dropped, so an all-blank body adds no paragraph.
                IEnumerable<string> texts = template == "%s" ? new[] { lines[0] }
                    : Regex.Split(rest, @"\n\s*\n").Where(t => t.Trim().Length > 0);
                foreach (string text in texts)
                {
                    var paragraph = new Paragraph();
                    // Setters are parsed again for each paragraph, so every paragraph gets its own
                    // converted values.
                    ApplySetters(paragraph, block.Groups[2].Value);
                    AddInlines(paragraph, text.Trim());
                    document.Blocks.Add(paragraph);
                }
            }
            return document;
        }

        /// <summary>Opens the target of each hyperlink in the document with the shell when it is clicked.</summary>
        public static void EnableHyperlinks(FlowDocument document)
        {
            // Each call adds another handler, so calling it twice on one document would start each
            // link twice.
            foreach (Hyperlink link in Descendants(document).OfType<Hyperlink>())
            {
                link.RequestNavigate += (s, e) => Process.Start(e.Uri.ToString());
            }
        }

        /// <summary>
        /// Depth-first walk of the logical tree in pre-order; children that are not
        /// DependencyObjects, such as strings, are yielded but not descended into.
        /// </summary>
        private static IEnumerable<object> Descendants(object element)
        {
            yield return element;
            if (!(element is DependencyObject d)) yield break;
            foreach (object child in LogicalTreeHelper.GetChildren(d))
                foreach (object o in Descendants(child))
                    yield return o;
        }

        /// <summary>
        /// A text with one link in the middle gives three inlines: the text before it, a hyperlink
        /// whose run and NavigateUri are both the matched text, and the text after; a link at the
        /// very start or end leaves an empty run beside it.
        /// </summary>
        private static void AddInlines(Paragraph paragraph, string text)
        {
            int pos = 0;
            foreach (Match m in LINK.Matches(text))
            {
                paragraph.Inlines.Add(new Run(text.Substring(pos, m.Index - pos)));
                paragraph.Inlines.Add(new Hyperlink(new Run(m.Value)) { NavigateUri = new Uri(m.Value) });
                pos = m.Index + m.Length;
            }
            paragraph.Inlines.Add(new Run(text.Substring(pos)));
        }


        private static void ApplySetters(DependencyObject target, string setters)
        {
            foreach (string setter in setters.Split(';'))
            {
                // Each entry splits at its first space into name and value, e.g. "FontSize %d12"
                // gives FontSize and 12.0; an entry without a space is skipped.
                string[] parts = setter.Trim().Split(new[] { ' ' }, 2);
                if (parts.Length < 2) continue;
                // The name lookup is case-sensitive, and names the target lacks or cannot write
                // are skipped.
                PropertyDescriptor property = TypeDescriptor.GetProperties(target)[parts[0]];
                if (property == null || property.IsReadOnly) continue;
                string value = parts[1].Trim();
                try
                {
                    object converted;
                    if (value.StartsWith("@{") && value.EndsWith("}"))
                        converted = Application.Current?.TryFindResource(value.Substring(2, value.Length - 3));
                    else if (value.StartsWith("%d"))
                        converted = double.Parse(value.Substring(2), System.Globalization.CultureInfo.InvariantCulture);
                    else
                        converted = property.Converter.ConvertFromInvariantString(value);
                    // A resource key that is not found, or no running Application, yields null and
                    // leaves the property unchanged.
                    if (converted != null) property.SetValue(target, converted);
                }
                catch (Exception)
                {
                    // A value that does not fit the property leaves its default.
                }
            }
        }
    }
}
