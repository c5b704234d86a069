/*
 * A network command that also reports a frame number.
 */
namespace BelnoFen.GameEngine.Common.Commands
{
    public interface INetworkCommandWithFrameNumber : INetworkCommand
    {
        uint FrameNumber { get; }
    }
}
