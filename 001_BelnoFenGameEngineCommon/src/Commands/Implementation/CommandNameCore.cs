/*
 * Numbers the core commands from 20000 upward, so they never collide with the master command
 * numbers 1 to 22; some carry a Lidgren delivery method through TransferMode.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation
{
    using Lidgren.Network;

    public enum CommandNameCore : ushort
    {
        [TransferMode(NetDeliveryMethod.ReliableSequenced)]
        PingRequest = 20000,

        [TransferMode(NetDeliveryMethod.ReliableSequenced)]
        PingCallback = 20001,

        Error = 20002,

        /// <summary>
        /// Debug updates may be lost, and older ones that arrive late are dropped.
        /// </summary>
        [TransferMode(NetDeliveryMethod.UnreliableSequenced)]
        DebugInfoUpdate = 20003,

        DebugModeChanged = 20004,

        SetLanguage = 20005,

        SetAchievement = 20006,

        SetStatDelta = 20007,

        ModsValidationError = 20008,

        NetworkTest = 20009,

        Disconnect = 20010
    }
}
