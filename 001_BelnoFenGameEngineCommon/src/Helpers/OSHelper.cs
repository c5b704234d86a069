/*
 * Detects once, in the static constructor, whether the process is 64-bit and which operating
 * system hosts it, and exposes the result through read-only fields and boolean shortcuts.
 * Detection tries the path separator first, then a native uname call for macOS, then the runtime
 * platform ID, and falls back to Other.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BelnoFen.GameEngine.Common.Enums;
using OperatingSystem = BelnoFen.GameEngine.Common.Enums.OperatingSystem;

namespace BelnoFen.GameEngine.Common.Helpers
{
    public static class OSHelper
    {
        public static readonly bool Is64Bit;

        public static readonly OperatingSystem OperatingSystem;

        static OSHelper()
        {
            Is64Bit = IntPtr.Size != 4;
            // A backslash separator settles Windows before IsRunningOnMac is reached, so the libc
            // import is never called on Windows.
            if (Path.DirectorySeparatorChar == '\\')
            {
                OperatingSystem = OperatingSystem.Windows;
                return;
            }

            if (IsRunningOnMac())
            {
                OperatingSystem = OperatingSystem.Mac;
                return;
            }

            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                OperatingSystem = OperatingSystem.Unix;
                return;
            }

            OperatingSystem = OperatingSystem.Other;
        }

        public static bool IsMacOSX => OperatingSystem == OperatingSystem.Mac;

        public static bool IsUnix => OperatingSystem == OperatingSystem.Unix;

        public static bool IsUnixOrMacOSX => OperatingSystem == OperatingSystem.Unix ||
                                             OperatingSystem == OperatingSystem.Mac;

        public static bool IsWindows => OperatingSystem == OperatingSystem.Windows;

        [DllImport("libc")]
        private static extern int uname(IntPtr buf);

        private static bool IsRunningOnMac()
        {
            var platformID = Environment.OSVersion.Platform;
            // Both platform IDs go on to the uname check, because the sysname it reports decides
            // between macOS and other Unix systems, not the platform ID.
            if (platformID != PlatformID.MacOSX && platformID != PlatformID.Unix)
            {
                return false;
            }

            var buf = IntPtr.Zero;
            // Any failure, such as libc not loading, is swallowed and reported as not macOS, so
            // detection falls through to the Unix check.
            try
            {
                // uname fills a POSIX utsname structure whose first member is the null-terminated
                // sysname, so reading an ANSI string from the buffer start yields just that name;
                // 8192 bytes leaves room for the whole structure.
                buf = Marshal.AllocHGlobal(8192);
                if (uname(buf) == 0)
                {
                    var os = Marshal.PtrToStringAnsi(buf);
                    return os == "Darwin";
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                if (buf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buf);
                }
            }

            return false;
        }
    }
}
