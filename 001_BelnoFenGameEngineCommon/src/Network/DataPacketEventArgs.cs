namespace BelnoFen.GameEngine.Common.Network
{
    /// <summary>
    /// The data packet event arguments.
    /// </summary>
    public struct DataPacketEventArgs
    {
        /// <summary>
        /// Gets the data packet.
        /// </summary>
        public readonly DataPacket DataPacket;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPacketEventArgs" /> struct.
        /// </summary>
        /// <param name="message">The data packet.</param>
        public DataPacketEventArgs(DataPacket message)
        {
            this.DataPacket = message;
        }
    }
}
