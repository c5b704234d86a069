/*
 * Coarse operating system families, with Other for anything unlisted.
 */
namespace BelnoFen.GameEngine.Common.Enums
{
    public enum OperatingSystem
    {
        Windows,

        Mac,

        Unix,

        Other
    }
}
