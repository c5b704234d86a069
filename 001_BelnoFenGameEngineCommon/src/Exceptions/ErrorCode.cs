/*
 * Error codes stored as a ushort, with Unknown at 0 as the default value.
 */
namespace BelnoFen.GameEngine.Common.Exceptions
{
    public enum ErrorCode : ushort
    {
        Unknown = 0,

        PleaseSetupEncryption = 1,

        PleaseAuthorize = 2
    }
}
