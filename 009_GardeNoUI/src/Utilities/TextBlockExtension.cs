/*
 * Turns a string with simple HTML-like tags into styled inlines and replaces a TextBlock's content
 * with them. SetFormattedText walks the string from tag to tag and keeps a stack of open tags. The
 * text before each tag is styled only by the innermost open tag, so nested styles do not combine.
 * CreateInlineForTag maps that tag to a Run, Italic or Underline.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GardeNo.Utilities.Extensions;

namespace GardeNo.UI.Utilities
{
    public static class TextBlockExtension
    {
        public static void SetFormattedText(this TextBlock textBlock, string formattedText)
        {
            int off = 0;
            // Each "<...>" is a tag; its ReplaceString is the whole tag, so its length decides where
            // the next segment starts.
            var variable = formattedText.FindNextVariable(off, "<", ">");
            Stack<string> tags = new Stack<string>();
            List<Inline> inlines = new List<Inline>();
            while (variable != null)
            {
                // len is the text between the end of the previous tag and the start of this one.
                int len = variable.Position - off;
                // A closing tag ends the innermost open tag whatever its name; with an empty stack
                // the text stays plain.
                if (variable.ReplaceString.StartsWith("</"))
                {
                    string tag = (tags.Count > 0) ? tags.Pop() : null;
                    if (len > 0) inlines.Add(CreateInlineForTag(tag, formattedText.Substring(off, len)));
                }
                else
                {
                    string ctag = (tags.Count > 0) ? tags.Peek() : null;
                    if (len > 0) inlines.Add(CreateInlineForTag(ctag, formattedText.Substring(off, len)));
                    // Tags are stored lowercased, so "<B>" and "<b>" are treated the same.
                    tags.Push(variable.ReplaceString.ToLowerInvariant());
                }
                // Trace of "a<b>bold</b>": "a" becomes a plain run and "<b>" is pushed, so the
                // next segment starts at 4. Then "bold" is made bold and the tag is popped.
                off = variable.Position + variable.Length;
                variable = formattedText.FindNextVariable(off, "<", ">");
            }
            int lastLen = formattedText.Length - off;
            if (lastLen > 0)
            {
                // Text after the last tag takes the innermost tag still left open, or none.
                string ltag = (tags.Count > 0) ? tags.Pop() : null;
                inlines.Add(CreateInlineForTag(ltag, formattedText.Substring(off)));

            }
            // Inlines are built first and swapped in at the end, so earlier content is fully
            // replaced.
            textBlock.Inlines.Clear();
            textBlock.Inlines.AddRange(inlines);
        }

        private static Inline CreateInlineForTag(string tag, string text)
        {
            // Untagged text and unknown tags become plain runs; "<strong>" and "<bold>" are bold
            // like "<b>".
            if (tag == null) return new Run(text);
            switch (tag)
            {
                case "<light>":
                    return new Run(text) { FontWeight = FontWeights.Light };
                case "<medium>":
                    return new Run(text) { FontWeight = FontWeights.Medium };
                case "<b>":
                case "<strong>":
                case "<bold>":
                    return new Run(text) { FontWeight = FontWeights.Bold };
                case "<i>":
                    return new Italic(new Run(text));
                case "<u>":
                    return new Underline(new Run(text));
                default:
                    return new Run(text);
            }
        }
    }
}
