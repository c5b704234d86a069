/*
 * Base for network commands, typed by the command-name enum of their module. Outgoing commands are
 * built from a name and leave ID at 0; incoming ones are built from a received packet, copying its
 * header ID and casting its command id to TCommandName. SerializeCommand is the entry point for
 * writing a command body and calls the derived Serialize. The frame-number variant places a uint
 * before that body on both the write and the read side.
 */
namespace BelnoFen.GameEngine.Common.Commands
{
    using System;
    using System.Reflection;

    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Network;

    /// <summary>
    /// The base network command.
    /// <remarks>Every inheritor MUST HAVE a constructor with signature "DataPacket packet, BinaryReaderWrapper reader".</remarks>
    /// </summary>
    [Obfuscation(ApplyToMembers = false, Exclude = true)]
    public abstract class BaseCommand<TCommandName> : INetworkCommand, IDisposable where TCommandName : struct
    {
        /// <summary>
        /// Whether <see cref="Dispose"/> has been called.
        /// </summary>
        private bool isDisposed;

        protected BaseCommand(TCommandName commandName)
        {
            this.CommandName = commandName;
        }

        /// <summary>
        /// The unboxing cast succeeds only when the header's boxed command id is exactly of type
        /// TCommandName.
        /// </summary>
        protected BaseCommand(DataPacket dataPacket, BinaryReaderWrapper reader)
            : this((TCommandName)dataPacket.Header.CommandId)
        {
            this.ID = dataPacket.Header.ID;
            this.DataPacket = dataPacket;
        }

        public object AbstractCommandName => this.CommandName;

        /// <summary>
        /// Gets the name of the command.
        /// </summary>
        public TCommandName CommandName { get; }

        public DataPacket DataPacket { get; set; }

        public ushort ID { get; set; }

        public virtual bool IsHighPriority => false;

        /// <summary>
        /// A second call throws instead of being ignored.
        /// </summary>
        public virtual void Dispose()
        {
            if (this.isDisposed)
            {
                throw new Exception("Command is already disposed " + this);
            }

            this.isDisposed = true;
        }

        public virtual void SerializeCommand(BytesList data)
        {
            this.Serialize(data);
        }

        public override string ToString()
        {
            return $"Command {this.AbstractCommandName} (ID={this.ID})";
        }

        protected abstract void Serialize(BytesList data);
    }

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public abstract class BaseCommandWithFrameNumber<TCommandName>
        : BaseCommand<TCommandName>, INetworkCommandWithFrameNumber where TCommandName : struct
    {
        protected BaseCommandWithFrameNumber(TCommandName commandName, uint frameNumber)
            : base(commandName)
        {
            this.FrameNumber = frameNumber;
        }

        protected BaseCommandWithFrameNumber(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            // Read in the base constructor, so it is taken before the derived constructor reads
            // its own fields, matching the order in SerializeCommand.
            this.FrameNumber = dataPacket.DataReader.ReadUInt32();
        }

        public uint FrameNumber { get; }

        public override void SerializeCommand(BytesList data)
        {
            // Written before the body so that the receiving constructor can read it first.
            data.Add(this.FrameNumber);
            this.Serialize(data);
        }
    }
}
