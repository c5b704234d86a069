/*
 * Contract for every network command: an untyped command name, its packet and id, a priority flag,
 * and a way to serialize itself.
 */
namespace BelnoFen.GameEngine.Common.Commands
{
    using System;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    public interface INetworkCommand : IDisposable
    {
        object AbstractCommandName { get; }

        DataPacket DataPacket { get; set; }

        ushort ID { get; set; }

        bool IsHighPriority { get; }

        void SerializeCommand(BytesList data);
    }
}
