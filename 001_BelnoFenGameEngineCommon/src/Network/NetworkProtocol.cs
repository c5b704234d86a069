/*
 * Transport kinds: TCP, UDP, or IPC for links between local processes.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    public enum NetworkProtocol
    {
        TCP,

        UDP,

        IPC,
    }
}
