/*
 * Carries one flag to disconnect handlers saying whether the connection was dropped.
 */
using System;

namespace BelnoFen.GameEngine.Common.MasterserverClient
{
    public class DisconnectedEventArgs : EventArgs
    {
        public readonly bool IsDropped;

        public DisconnectedEventArgs(bool isDropped)
        {
            this.IsDropped = isDropped;
        }
    }
}
