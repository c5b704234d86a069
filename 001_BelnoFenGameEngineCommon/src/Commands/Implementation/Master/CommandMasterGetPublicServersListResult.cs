/*
 * Returns a list of public servers. Each PublicServerInfo writes and reads itself: hostname,
 * ushort port, title, version, featured flag, then a byte count and that many internal hostnames.
 * The command wraps the entries with a ushort server count. It delegates each entry to WriteTo on
 * send and ReadFrom on receipt, so those two struct methods must stay in step.
 */
using System.Collections.Generic;
using System.Reflection;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;
using JetBrains.Annotations;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Master
{
    public struct PublicServerInfo
    {
        public readonly string Hostname;
        public readonly bool IsFeatured;
        public readonly ushort Port;
        public readonly string Title;
        public readonly string Version;

        /// <summary>
        /// This field is not readonly and the constructor does not set it. ReadFrom assigns it
        /// afterwards, and it stays null when no internal hostnames are received.
        /// </summary>
        public IList<string> InternalHostnames;

        public PublicServerInfo(
            string hostname,
            ushort port,
            string title,
            string version,
            bool isFeatured)
        {
            // Resetting to default first satisfies the struct rule that every field be assigned,
            // and it leaves InternalHostnames null without naming it.
            this = default(PublicServerInfo);

            this.Hostname = hostname;
            this.Port = port;
            this.Title = title;
            this.Version = version;
            this.IsFeatured = isFeatured;
        }

        public static PublicServerInfo ReadFrom([NotNull] BinaryReaderWrapper reader)
        {
            var hostname = reader.ReadString();
            var port = reader.ReadUInt16();
            var title = reader.ReadString();
            var version = reader.ReadString();
            var isFeatured = reader.ReadBoolean();
            var result = new PublicServerInfo(hostname, port, title, version, isFeatured);
            var internalHostnamesCount = reader.ReadByte();
            // A zero count leaves InternalHostnames null rather than an empty list. An empty list
            // written by WriteTo therefore comes back as null, so readers must handle null.
            if (internalHostnamesCount > 0)
            {
                var internalHostnames = new List<string>(internalHostnamesCount);
                for (var i = 0; i < internalHostnamesCount; i++)
                {
                    var internalHostname = reader.ReadString();
                    internalHostnames.Add(internalHostname);
                }

                result.InternalHostnames = internalHostnames;
            }

            return result;
        }

        public void WriteTo([NotNull] BytesList data)
        {
            data.Add(this.Hostname);
            data.Add(this.Port);
            data.Add(this.Title);
            data.Add(this.Version);
            data.Add(this.IsFeatured);
            // A null list is written as a zero count, which ReadFrom treats as no hostnames. A
            // non-null list must hold at most 255 entries to fit its byte count.
            if (this.InternalHostnames != null)
            {
                data.Add((byte)this.InternalHostnames.Count);
                foreach (var internalHostname in this.InternalHostnames)
                {
                    data.Add(internalHostname);
                }
            }
            else
            {
                data.Add((byte)0);
            }
        }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandMasterGetPublicServersListResult : BaseCommand<CommandNameMaster>
    {
        [NotNull]
        public readonly IList<PublicServerInfo> Servers;

        public CommandMasterGetPublicServersListResult([NotNull] IList<PublicServerInfo> servers)
            : base(CommandNameMaster.GetPublicServersListResult)
        {
            this.Servers = servers;
        }

        public CommandMasterGetPublicServersListResult(
            DataPacket dataPacket,
            BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            var serversCount = reader.ReadUInt16();
            this.Servers = new List<PublicServerInfo>(serversCount);
            for (var i = 0; i < serversCount; i++)
            {
                this.Servers.Add(PublicServerInfo.ReadFrom(reader));
            }
        }

        protected override void Serialize(BytesList data)
        {
            data.Add((ushort)this.Servers.Count);
            // Servers are written in list order, and the reader rebuilds them in that same order.
            for (ushort i = 0; i < this.Servers.Count; i++)
            {
                this.Servers[i].WriteTo(data);
            }
        }
    }
}
