using System;
using GardeNo.Utilities;
using Xunit;

namespace GardeNo.Tests.Utilities
{
    public class TextFormattingTests
    {
        /// <summary>Type for the -TYPE lookup: a static member whose value has a property.</summary>
        public static class Sample
        {
            public static string Name => "abc";
        }

        [Theory]
        [InlineData(1, 0, 5, 0, "24:05 hour(s)")]
        [InlineData(0, 0, 5, 7, "5:07 minute(s)")]
        public void FormatTimeSpanCountsWholeDaysAsHours(int days, int hours, int minutes, int seconds, string expected)
        {
            Assert.Equal(expected, StringUtilities.FormatTimeSpan(new TimeSpan(days, hours, minutes, seconds), true));
        }

        [Fact]
        public void InnerLoopReadsItsOwnItemAndIndex()
        {
            var replacer = TextVariableReplacer.FromText("${-FOREACH:-MESSAGE(outer)}[${-FOREACH:-MESSAGE(inner)}${-COUNT}${-INDEX}${-ENDFOREACH}]${-ENDFOREACH}");
            replacer["outer"] = new[] { "A", "B" };
            replacer["inner"] = new[] { "x", "y" };
            Assert.Equal("[x0y1][x0y1]", replacer.ReplacedText);
        }

        [Fact]
        public void TypeLookupReadsThePathAfterTheMember()
        {
            var replacer = TextVariableReplacer.FromText("${-TYPE:\"TextFormattingTests+Sample\",\"Name.Length\"}");
            replacer.TypeForName.AddUsing(typeof(Sample).Namespace, typeof(Sample).Assembly);
            Assert.Equal("3", replacer.ReplacedText);
        }

        [Fact]
        public void RangeEndingInsideAVariableKeepsTheText()
        {
            var replacer = new StringVariableReplacer("ab{x}cd", "{", "}", (v, c) => "Z");
            Assert.Equal("abZ", replacer.Replace(0, 3));
        }
    }
}
