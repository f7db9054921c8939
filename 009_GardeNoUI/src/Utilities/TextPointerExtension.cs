/*
 * Helpers for moving through and editing WPF flow content by TextPointer.
 * GetTextPointAtCharacterPosition steps a pointer one symbol at a time but counts only text
 * characters, so element boundaries do not use up the count. Replace deletes a range and puts an
 * inline where it collapsed. When that point lies inside a Run's text, the Run is split around it.
 * It returns a caret position for after the edit.
 */
using System;
using System.Windows;
using System.Windows.Documents;

namespace GardeNo.UI.Utilities
{
    public static class TextPointerExtension
    {
        public static TextPointer GetTextPointAtCharacterPosition(this TextPointer start, int x)
        {
            // A negative x walks backward by |x| characters; zero returns start unchanged.
            LogicalDirection direction = x < 0 ? LogicalDirection.Backward : LogicalDirection.Forward;
            int offset = x >= 0 ? 1 : -1;
            x = Math.Abs(x);
            TextPointer cp = start;
            for (int n = 0; n < x; )
            {
                if (cp.GetPointerContext(direction) == TextPointerContext.Text)
                {
                    // only count "real" characters forward
                    n++;
                }
                // allow tp to progress, even if n == x, so that we stop "at the beginning new text"
                TextPointer tp = cp.GetPositionAtOffset(offset, direction);
                // At the edge of the content the last reachable position is returned, so fewer
                // than x characters may have been passed.
                if (tp == null)
                {
                    return cp;
                }
                cp = tp;
            }
            return cp;
        }

        /// <summary>
        /// Replace the content between this position and <paramref name="end"/> with an inline
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="replace"></param>
        /// <returns></returns>
        public static TextPointer Replace(this TextPointer start, TextPointer end, Inline replace)
        {
            // Setting Text to empty deletes the content, so range.End is the point where the range
            // collapsed.
            var range = new TextRange(start, end) { Text = string.Empty };
            var after = range.End;
            TextPointer caret = after;
            // Outside a Run, or with a null replace, nothing is inserted and the caret is that
            // collapse point.
            if (after.Parent is Run && replace != null)
            {
                Run run = (Run)after.Parent;

                // In the middle of text the Run is split, e.g. "Hello" cut after "He" becomes a
                // clone holding "He", then replace, then the run holding "llo". Cloning keeps the
                // original formatting on both halves.
                if (after.GetPointerContext(LogicalDirection.Backward) == TextPointerContext.Text && after.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    var before = new TextRange(run.ContentStart, after);
                    var text = before.Text;
                    run.Text = run.Text.Substring(text.Length);
                    var copy = run.Clone();
                    copy.Text = text;
                    run.SiblingInlines.InsertBefore(run, copy);
                    run.SiblingInlines.InsertBefore(run, replace);
                }
                else
                {
                    // At the Run's start, replace goes before it. Otherwise it goes after it and
                    // the caret moves past the new element.
                    if (after.GetPointerContext(LogicalDirection.Backward) == TextPointerContext.ElementStart || after.GetPointerContext(LogicalDirection.Backward) == TextPointerContext.None)
                    {
                        run.SiblingInlines.InsertBefore(run, replace);
                    }
                    else
                    {
                        run.SiblingInlines.InsertAfter(run, replace);
                        caret = replace.ElementEnd;
                    }
                }
            }
            return caret;
        }
    }
}
