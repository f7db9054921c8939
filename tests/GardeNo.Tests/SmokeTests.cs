using Xunit;

namespace GardeNo.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void RunsUnderMono() => Assert.Equal(4, 2 + 2);
    }
}
