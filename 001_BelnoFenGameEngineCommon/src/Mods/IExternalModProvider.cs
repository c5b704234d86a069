/*
 * A mod source with a single parameterless Update call.
 */
namespace BelnoFen.GameEngine.Common.Mods
{
    public interface IExternalModProvider
    {
        void Update();
    }
}
