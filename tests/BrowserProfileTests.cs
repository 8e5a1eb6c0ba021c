using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static PatentRuntime.ProgramCore;

namespace PatentRuntime.Tests
{
    /// <summary>
    /// The personal browser profile a manual-mode account chooses, started where the request
    /// context prepares the browser.
    /// </summary>
    [Collection("Official browser")]
    public sealed class BrowserProfileTests
    {
        [Fact]
        public async Task ChosenProfileWithoutPreferencesStopsBeforeAnyLaunch()
        {
            using (var bridge = new StandInBridge(new string[0], "2020106543217"))
            {
                // No such folder exists under the browser's user data, so it has no Preferences file.
                new OfficialQueryStateStore(bridge.Directory).Update(state => state.Accounts.Single().ProfileDirectory = "Profile " + Guid.NewGuid().ToString("N"));
                OfficialQueryProgress progress = await bridge.Coordinator().StartAsync(OfficialQueryMode.All, null, false);
                Assert.Equal("blocked", progress.Status);
                // The stand-in answers a launch with launched false, so a launch attempt would have
                // ended the item with another code.
                Assert.Equal("browser_profile_unavailable", bridge.Job().Items.Single().ResultCode);
                Assert.Empty(bridge.Queries);
            }
        }
    }
}
