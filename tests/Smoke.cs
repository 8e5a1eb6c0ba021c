using Xunit;
namespace PatentRuntime.Tests
{
    public class Smoke
    {
        [Fact]
        public void BridgeOfWrongLengthIsRefused()
        {
            var error = Record.Exception(() => { PackageApi.Execute(new object[3]); });
            Assert.IsType<System.InvalidOperationException>(error);
        }
    }
}
