using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.Primitives;
using Xunit;

// The library keeps process-wide state in Global (logger, file system, quit flag): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelnoFen.Tests
{
    /// <summary>
    /// The game's identity, as a game that uses the library supplies it; GameInfoProvider finds it
    /// by reflection.
    /// </summary>
    public class TestGameInfo : GameInfoProvider.IGameInfo
    {
        public ushort DefaultGameServerPort => 27015;

        public string GameCryptoPublicKeyXml => TestKeys.PublicKeyXml;

        public string GameKey => "test_game";

        public string GameName => "Test Game";

        public AppVersion VersionNumber => AppVersion.Parse("1.2");

        public string VersionString => "1.2 test";

        public AppVersion VersionNumberWithBuildNumber => AppVersion.Parse("1.2.345");
    }
}
