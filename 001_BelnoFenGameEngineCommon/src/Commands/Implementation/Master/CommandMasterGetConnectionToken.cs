/*
 * Carries a server host string followed by a ushort port, written by Serialize and read back in
 * the same order by the incoming constructor.
 */
namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    using System.Reflection;

    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterGetConnectionToken : BaseCommand<CommandNameMaster>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterGetConnectionToken"/> class.
        /// </summary>
        public CommandMasterGetConnectionToken(string serverHost, ushort serverPort)
            : base(CommandNameMaster.GetConnectionToken)
        {
            this.ServerHost = serverHost;
            this.ServerPort = serverPort;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandMasterGetConnectionToken"/> class.
        /// </summary>
        public CommandMasterGetConnectionToken(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.ServerHost = reader.ReadString();
            // Read as ushort, which matches the two-byte value Serialize writes for the port.
            this.ServerPort = reader.ReadUInt16();
        }
        
        public readonly string ServerHost;
        public readonly ushort ServerPort;

        protected override void Serialize(BytesList data)
        {
            data.Add(this.ServerHost);
            data.Add(this.ServerPort);
        }
    }
}
