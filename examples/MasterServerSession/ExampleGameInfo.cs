/*
 * The identity a game supplies to the library; GameInfoProvider finds this class by reflection.
 * The example signs in nowhere, so it checks no master token and holds no token key.
 */
namespace MasterServerSession
{
    using BelnoFen.GameEngine.Common;
    using BelnoFen.GameEngine.Common.Primitives;

    public class ExampleGameInfo : GameInfoProvider.IGameInfo
    {
        public ushort DefaultGameServerPort => 27015;

        public string GameCryptoPublicKeyXml => null;

        public string GameKey => "example_game";

        public string GameName => "Example Game";

        public AppVersion VersionNumber => AppVersion.Parse("1.0");

        public string VersionString => "1.0";

        public AppVersion VersionNumberWithBuildNumber => AppVersion.Parse("1.0.1");
    }
}
