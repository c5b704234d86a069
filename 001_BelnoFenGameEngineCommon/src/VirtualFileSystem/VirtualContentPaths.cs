/*
 * Standard content folders, all under ContentRootPath and ending in a slash, so appending a file
 * name gives a path such as content/sounds/step.wav.
 */
namespace BelnoFen.GameEngine.Common.VirtualFileSystem
{
    public static class VirtualContentPaths
    {
        public const string ContentRootPath = "content/";

        public const string EffectsPath = "content/effects/";

        public const string ImagesPath = "content/images/";

        public const string MaterialsPath = "content/materials/";

        public const string ModelsPath = "content/models/";

        public const string MusicPath = "content/music/";

        public const string SoundsPath = "content/sounds/";

        public const string TexturesPath = "content/textures/";

        public const string VoicePath = "content/voice/";
    }
}
