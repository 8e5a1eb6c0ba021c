using Xunit;
namespace PatentRuntime.Tests
{
    public class Smoke
    {
        [Fact]
        public void BridgeOfWrongLengthIsRefused()
        {
            Assert.Throws<System.InvalidOperationException>(() => { PackageApi.Execute(new object[3]); });
        }
    }
}
