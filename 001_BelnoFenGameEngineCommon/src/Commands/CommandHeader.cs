/*
 * Four-byte command header: a ushort ID followed by a ushort command id. When a header is read,
 * the number is turned into the boxed command-name enum member through CommandNamesHelper; when it
 * is written, that member is unboxed back to ushort. Headers built by ForCommand take sequential
 * IDs from a static counter shared by all threads under a lock.
 */
namespace BelnoFen.GameEngine.Common.Commands
{
    using System;
    using System.IO;
    using System.Threading;

    using BelnoFen.GameEngine.Common.Extensions;

    public class CommandHeader
    {
        public const int Length = 4;

        /// <summary>
        /// Pre-incremented, so the first ID is 1; after 65535 the unchecked increment wraps to 0,
        /// so one header in each cycle gets ID 0.
        /// </summary>
        private static ushort instCount;

        private static readonly object instCountLock = new object();

        public CommandHeader(byte[] bytes, int fromPos)
        {
            this.ID = BitConverter.ToUInt16(bytes, fromPos);
            // BitConverter uses the machine's byte order for both fields.
            fromPos += 2;
            this.CommandId = CommandNamesHelper.GetCommandName(BitConverter.ToUInt16(bytes, fromPos));
        }

        public CommandHeader(BinaryReader binaryReader)
        {
            this.ID = binaryReader.ReadUInt16();
            this.CommandId = CommandNamesHelper.GetCommandName(binaryReader.ReadUInt16());
        }

        private CommandHeader(object command, ushort id = 0)
        {
            this.CommandId = command;
            if (id == 0)
            {
                Monitor.Enter(instCountLock);
                try
                {
                    // The lock keeps concurrent ForCommand calls from reading the same counter
                    // value and reusing an ID.
                    this.ID = ++instCount;
                }
                finally
                {
                    Monitor.Exit(instCountLock);
                }
            }
            else
            {
                this.ID = id;
            }
        }

        public object CommandId { get; set; }

        public ushort ID { get; set; }

        public static CommandHeader ForCommand(object abstractCommandName)
        {
            return new CommandHeader(abstractCommandName);
        }

        public override string ToString()
        {
            return string.Format("CommandHeader: {0} (ID={1})", this.CommandId, this.ID);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(this.ID);
            // The unboxing cast requires the command-name enum to have ushort as its underlying
            // type.
            writer.Write((ushort)this.CommandId);
        }
    }
}
