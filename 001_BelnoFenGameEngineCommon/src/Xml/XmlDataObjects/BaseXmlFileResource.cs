/*
 * Base for references to content files. A relative path is normalised once in the constructor and
 * joined lazily with the subclass's base folder to form FullPath. Existence checks go through
 * Global.FileSystemProvider: by exact full path, or, when a subclass sets the regex flag, by
 * matching the local path within the base folder.
 */
using System;

namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects
{
    public abstract class BaseXmlFileResource
    {
        public readonly string LocalPath;

        protected bool isAllowRegexFileSearch;

        private string fullPath;

        // should be lowercase with ending slash "/"
        protected abstract string BasePath { get; }

        protected BaseXmlFileResource(string localPath)
        {
            if (localPath == null)
            {
                throw new ArgumentException("Local path is null");
            }

            // Only leading slashes are trimmed, first all '/' and then all '\', so "/\a.png"
            // becomes "a.png" but "\/a.png" becomes "/a.png".
            localPath = localPath.TrimStart('/')
                                 .TrimStart('\\');

            if (localPath.Length == 0)
            {
                throw new ArgumentException("Local path length is zero");
            }

            this.LocalPath = localPath;
        }

        /// <summary>
        /// The joined path is cached on first access, so BasePath is read only once per instance.
        /// </summary>
        public string FullPath => this.fullPath ?? (this.fullPath = this.BasePath + this.LocalPath);

        public bool IsAvailable()
        {
            return !this.isAllowRegexFileSearch
                       ? Global.FileSystemProvider.IsFileExists(this.FullPath)
                       : Global.FileSystemProvider.IsFileExistsRegex(this.BasePath, this.LocalPath);
        }

        public override string ToString()
        {
            return "XmlFile \"" + this.FullPath + "\"";
        }
    }
}
