/*
 * Two small helpers. One lists files, returning an empty array when the folder is missing. The
 * other searches the visual tree, walking down only first children until it finds an element of
 * the requested type.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

internal static class DirectoryHelper
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string[] GetFiles(
        string path,
        string searchPattern,
        SearchOption searchOption)
    {
        // A missing directory yields an empty array instead of an exception from
        // Directory.GetFiles.
        if (!Directory.Exists(path))
        {
            return new string[0];
        }

        return Directory.GetFiles(path, searchPattern, searchOption);
    }
}

internal static class VisualTreeHelperExtensions
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static T FindChildOfType<T>(this DependencyObject parent)
        where T : class
    {
        // Descends only through child index 0 at each level, so siblings are never searched and
        // the starting element itself is never tested. It returns null on reaching a leaf or a
        // null child.
        do
        {
            var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            if (childrenCount == 0)
            {
                return null;
            }

            parent = VisualTreeHelper.GetChild(parent, 0);
            if (parent == null)
            {
                return null;
            }

            var result = parent as T;
            if (result != null)
            {
                return result;
            }
        }
        while (true);
    }
}
