/*
 * Sends a list of named timing values under DebugInfoUpdate. The list is prefixed by its count
 * through AddInt29, and each DebugInfo follows as a title string and a single-precision float. The
 * reader constructor reads the count with ReadInt29 and rebuilds the entries in order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandDebugInfoUpdate : BaseCommand<CommandNameCore>
    {
        public readonly IList<DebugInfo> Entries;

        public CommandDebugInfoUpdate(IList<DebugInfo> entries)
            : base(CommandNameCore.DebugInfoUpdate)
        {
            this.Entries = entries;
        }

        public CommandDebugInfoUpdate(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            var count = reader.ReadInt29();
            this.Entries = new List<DebugInfo>(count);
            for (var i = 0; i < count; i++)
            {
                // Arguments evaluate left to right, so each title is read before its value,
                // matching Serialize.
                var entry = new DebugInfo(reader.ReadString(), reader.ReadSingle());
                this.Entries.Add(entry);
            }
        }

        protected override void Serialize(BytesList data)
        {
            data.AddInt29(this.Entries.Count);
            foreach (var entry in this.Entries)
            {
                data.Add(entry.Title);
                data.Add(entry.Value);
            }
        }

        public struct DebugInfo
        {
            public readonly string Title;

            public readonly float Value;

            public DebugInfo(string title, float value)
            {
                this.Title = title;
                this.Value = value;
            }

            public override string ToString()
            {
                // Shows the value with two decimals and an ms suffix, using the current culture's
                // decimal separator. For example, title Render with value 3.14159 prints Render:
                // 3.14ms.
                return $"{this.Title}: {this.Value:F2}ms";
            }
        }
    }
}
