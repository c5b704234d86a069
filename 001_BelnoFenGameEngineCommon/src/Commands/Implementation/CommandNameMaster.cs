/*
 * Numbers the commands exchanged with the master service, from 1 to 22; most requests are followed
 * by a Result value one higher, for example Login 3 and LoginResult 4.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation
{
    public enum CommandNameMaster : ushort
    {
        SetupEncryption = 1,

        SetupEncryptionResult = 2,

        Login = 3,

        LoginResult = 4,

        GetConnectionToken = 5,

        GetConnectionTokenResult = 6,

        CheckToken = 7,

        CheckTokenResult = 8,

        /// <summary>
        /// Ready, SelectUsername, RegisterPublicServer and the Steam commands have no matching
        /// Result value.
        /// </summary>
        Ready = 9,

        Authorize = 10,

        AuthorizeResult = 11,

        SelectUsername = 12,

        SteamLogin = 13,

        SteamRegisterExistingUser = 14,

        SteamRegisterNewUser = 15,

        RegisterPublicServer = 16,

        GetPublicServersList = 17,

        GetPublicServersListResult = 18,

        GetUserGameStats = 19,

        GetUserGameStatsResult = 20,

        SetUserGameStats = 21,

        SetUserGameStatsResult = 22,
    }
}
