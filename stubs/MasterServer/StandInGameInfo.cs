/*
 * The identity this stand-in program supplies to the library, as any program built on it does;
 * the library's command binding reads the game name. It signs no tokens, so it holds no game key.
 */
namespace MasterServer
{
    using BelnoFen.GameEngine.Common;
    using BelnoFen.GameEngine.Common.Primitives;

    public class StandInGameInfo : GameInfoProvider.IGameInfo
    {
        public ushort DefaultGameServerPort => Constants.MasterServerPort;

        public string GameCryptoPublicKeyXml => null;

        public string GameKey => "master_server_stand_in";

        public string GameName => "MasterServer stand-in";

        public AppVersion VersionNumber => AppVersion.Parse("1.0");

        public string VersionString => "1.0 stand-in";

        public AppVersion VersionNumberWithBuildNumber => AppVersion.Parse("1.0.0");
    }
}
