/*
 * Checks the text formatting helpers. Zero bytes must still show the number. A 1536-byte value
 * must use the decimal separator of the culture it is given. Time spans must fold whole days into
 * the hour count.
 */
using System;
using System.Globalization;
using GardeNo.Utilities;
using Xunit;

namespace GardeNo.Tests.Utilities
{
    public class TextFormattingTests
    {
        [Fact]
        public void ZeroBytesShowTheNumber()
        {
            Assert.Equal("0 B", 0L.ConvertByteToByteUnitString());
        }

        [Theory]
        [InlineData("de-DE", "1,5 KiB")]
        [InlineData("en-US", "1.5 KiB")]
        public void TheNumberFollowsTheGivenCulture(string culture, string expected)
        {
            // 1536 bytes is 1.5 × 1024, so both cases expect one decimal place in KiB, and only
            // the separator differs by culture.
            Assert.Equal(expected, 1536L.ConvertByteToByteUnitString(true, new CultureInfo(culture)));
        }

        [Theory]
        [InlineData(1, 0, 5, 0, "24:05 hour(s)")]
        [InlineData(0, 0, 5, 7, "5:07 minute(s)")]
        public void FormatTimeSpanCountsWholeDaysAsHours(int days, int hours, int minutes, int seconds, string expected)
        {
            // One day plus five minutes is expected as 24:05 hours, not as a separate day count.
            // Without hours the output drops to minutes:seconds.
            Assert.Equal(expected, StringUtilities.FormatTimeSpan(new TimeSpan(days, hours, minutes, seconds), true));
        }
    }
}
