/*
 * Checks that GameInfoProvider finds this test game's key and full version, and that the version
 * without build number compares lower than the full one.
 */
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Primitives;
using Xunit;

namespace BelnoFen.Tests.Library
{
    public class GameInfoProviderTests
    {
        [Fact]
        public void FindsTheGamesOwnGameInfo()
        {
            Assert.Equal("test_game", GameInfoProvider.GameKey);
            Assert.Equal(AppVersion.Parse("1.2.345"), GameInfoProvider.VersionNumberWithBuildNumber);
            Assert.True(GameInfoProvider.VersionNumber < GameInfoProvider.VersionNumberWithBuildNumber);
        }
    }
}
