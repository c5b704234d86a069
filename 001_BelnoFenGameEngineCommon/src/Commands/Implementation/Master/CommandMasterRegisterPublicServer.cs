/*
 * Registers a public server, sending its title, game key, game version id, declared host, port and
 * up to ten internal hostnames. The wire order is: version id, game key, title, ushort port,
 * declared host, then a byte count and that many hostname strings. The reader constructor follows
 * this wire order, which differs from the constructor's parameter order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterRegisterPublicServer : BaseCommand<CommandNameMaster>
    {
        /// <summary>
        /// This limit is applied on both ends. The constructor trims the list to it and the reader
        /// clamps the received count to it, which also keeps the byte count in Serialize within
        /// range.
        /// </summary>
        private const int MaxInternalHostnamesCount = 10;

        [NotNull]
        public readonly string DeclaredHost;

        [NotNull]
        public readonly string GameKey;

        [NotNull]
        public readonly string GameVersionId;

        [NotNull]
        public readonly IList<string> InternalHostnames;

        public readonly ushort Port;

        [NotNull]
        public readonly string Title;

        public CommandMasterRegisterPublicServer(
            [NotNull] string title,
            [NotNull] string gameKey,
            [NotNull] string gameVersionId,
            [NotNull] string declaredHost,
            ushort port,
            [NotNull] IList<string> internalHostnames)
            : base(CommandNameMaster.RegisterPublicServer)
        {
            this.GameVersionId = gameVersionId;

            // Take keeps the first ten entries in order. For example, twelve hostnames become a
            // new list of the first ten, and the list the caller passed in is left unchanged.
            if (internalHostnames.Count > MaxInternalHostnamesCount)
            {
                internalHostnames = internalHostnames.Take(MaxInternalHostnamesCount).ToList();
            }

            this.DeclaredHost = declaredHost;
            this.Port = port;
            this.InternalHostnames = internalHostnames;
            this.Title = title;
            this.GameKey = gameKey;
        }

        public CommandMasterRegisterPublicServer(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.GameVersionId = reader.ReadString();
            this.GameKey = reader.ReadString();
            this.Title = reader.ReadString();
            this.Port = reader.ReadUInt16();
            this.DeclaredHost = reader.ReadString();
            var internalHostnamesCount = reader.ReadByte();
            // A received count of 15, for example, is reduced to 10 before the loop runs.
            if (internalHostnamesCount > MaxInternalHostnamesCount)
            {
                internalHostnamesCount = MaxInternalHostnamesCount;
            }

            // The list is created with capacity equal to the clamped count, and the loop then
            // fills it in wire order.
            this.InternalHostnames = new List<string>(internalHostnamesCount);
            for (var i = 0; i < internalHostnamesCount; i++)
            {
                var item = reader.ReadString();
                this.InternalHostnames.Add(item);
            }
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.GameVersionId);
            data.Add(this.GameKey);
            data.Add(this.Title);
            data.Add(this.Port);
            data.Add(this.DeclaredHost);
            data.Add((byte)this.InternalHostnames.Count);
            foreach (var internalHostname in this.InternalHostnames)
            {
                data.Add(internalHostname);
            }
        }
    }
}
