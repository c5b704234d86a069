/*
 * Version number of the game or a mod, written as one to four dot-separated numbers such as "1.2"
 * or "0.9.3.1". Missing parts are 0, and comparison goes part by part from the first. ToString
 * writes at least two parts and drops trailing zero parts past the second, so Parse reads back the
 * same value.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    using System;
    using System.Globalization;

    public struct AppVersion : IComparable<AppVersion>
    {
        public static readonly AppVersion Zero = default(AppVersion);

        public readonly int Major;

        public readonly int Minor;

        public readonly int Build;

        public readonly int Revision;

        public AppVersion(int major, int minor, int build = 0, int revision = 0)
        {
            this.Major = major;
            this.Minor = minor;
            this.Build = build;
            this.Revision = revision;
        }

        public static bool operator <(AppVersion left, AppVersion right)
        {
            return left.CompareTo(right) < 0;
        }

        public static bool operator >(AppVersion left, AppVersion right)
        {
            return left.CompareTo(right) > 0;
        }

        /// <summary>
        /// Throws unless the text is one to four dot-separated integers.
        /// </summary>
        public static AppVersion Parse(string text)
        {
            var parts = text.Split('.');
            if (parts.Length > 4)
            {
                throw new FormatException("Incorrect version: " + text);
            }

            var numbers = new int[4];
            for (var i = 0; i < parts.Length; i++)
            {
                numbers[i] = int.Parse(parts[i], NumberFormatInfo.InvariantInfo);
            }

            return new AppVersion(numbers[0], numbers[1], numbers[2], numbers[3]);
        }

        /// <summary>
        /// Same as Parse, but text that is not a version gives Zero.
        /// </summary>
        public static AppVersion TryParse(string text)
        {
            try
            {
                return Parse(text);
            }
            catch (Exception)
            {
                return Zero;
            }
        }

        public int CompareTo(AppVersion other)
        {
            var result = this.Major.CompareTo(other.Major);
            if (result == 0)
            {
                result = this.Minor.CompareTo(other.Minor);
            }

            if (result == 0)
            {
                result = this.Build.CompareTo(other.Build);
            }

            return result != 0
                       ? result
                       : this.Revision.CompareTo(other.Revision);
        }

        public override string ToString()
        {
            var text = this.Major + "." + this.Minor;
            if (this.Build != 0 || this.Revision != 0)
            {
                text += "." + this.Build;
            }

            if (this.Revision != 0)
            {
                text += "." + this.Revision;
            }

            return text;
        }
    }
}
