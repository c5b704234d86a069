namespace BelnoFen.ModsLocalizationUtility.DAL
{
    /// <summary>
    /// Kind of source a FileLocalizationData was loaded from; VirtualUI is the UI strings, which
    /// have no source file of their own.
    /// </summary>
    public enum FileType
    {
        XML,

        JavaScript,

        VirtualUI
    }
}
