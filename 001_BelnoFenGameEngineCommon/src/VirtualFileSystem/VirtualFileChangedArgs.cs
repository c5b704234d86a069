/*
 * One change record raised by a file system provider: the file as it was before the change and
 * as it is now. A deleted file has only the old one, a created file only the current one, and a
 * renamed file both.
 */
namespace BelnoFen.GameEngine.Common.VirtualFileSystem
{
    public class VirtualFileChangedArgs
    {
        public VirtualFileChangedArgs(VirtualFile virtualFileOld, VirtualFile virtualFileCurrent)
        {
            this.VirtualFileOld = virtualFileOld;
            this.VirtualFileCurrent = virtualFileCurrent;
        }

        public VirtualFile VirtualFileCurrent { get; }

        public VirtualFile VirtualFileOld { get; }
    }
}
