using System.Globalization;
using GardeNo.Utilities;
using Xunit;

namespace GardeNo.Tests.Utilities
{
    public class ByteUnitConverterTests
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
            Assert.Equal(expected, 1536L.ConvertByteToByteUnitString(true, new CultureInfo(culture)));
        }
    }
}
