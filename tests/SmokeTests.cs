using Xunit;

namespace ZenroTix.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void SameNetwork()
        {
            Assert.True(IPAddressUtil.CheckForSameNetworkArea(new byte[] { 10, 77, 0, 1 }, new byte[] { 255, 255, 255, 0 }, new byte[] { 10, 77, 0, 9 }));
        }
    }
}
