/*
 * Byte-sized login failure reasons; None is 0 and the rest number up from 1 in declaration order,
 * so inserting a value shifts every later code.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    public enum MasterLoginErrorCode : byte
    {
        None = 0,

        UnknownError,

        SyntaxIncorrect,

        LoginOrPasswordIncorrect,

        UnknownGame,

        GameNotOwned,

        AccountBlocked,

        AccountNotActivated,

        UsernameNotSelected,

        UsernameInvalid,

        UsernameUsed,

        SteamUserNotAssigned,

        UserHasAssignedDifferentSteamId,

        TokenDisabled,
    }
}
