/*
 * Adapts a raw native window handle to the WinForms IWin32Window interface, so a handle from
 * elsewhere can be passed where WinForms expects an owner window; Handle returns it unchanged.
 */
using System;
using System.Runtime.CompilerServices;

namespace BelnoFen.ModsLocalizationUtility.Helpers.FolderSelect
{
    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        private IntPtr _hwnd;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return _hwnd;
            }
        }
    }
}
