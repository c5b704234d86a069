/*
 * Exception for a failed mod load that keeps the mod path and wraps the underlying error as its
 * inner exception.
 */
namespace BelnoFen.GameEngine.Common.Mods
{
    using System;

    public class ModLoadingException : Exception
    {
        public readonly string ModPath;

        public ModLoadingException(string modPath, Exception innerException)
            : base("Error loading mod from " + modPath, innerException)
        {
            this.ModPath = modPath;
        }
    }
}
