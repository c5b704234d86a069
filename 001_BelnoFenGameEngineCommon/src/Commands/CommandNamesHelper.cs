/*
 * At type initialisation, scans the game assembly types for enums whose names start with
 * "CommandName" and collects all of their members. The members go into a flat array and into a
 * dictionary keyed by numeric value, so a number received on the wire maps back to its boxed enum
 * member. Numeric values must be unique across all of these enums, and each enum must use ushort
 * as its underlying type; otherwise the static constructor throws and the type cannot be used.
 */
namespace BelnoFen.GameEngine.Common.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Primitives;

    public static class CommandNamesHelper
    {
        public const string CommandNameEnumPrefix = "CommandName";

        /// <summary>
        /// Gets the list of all command names.
        /// </summary>
        public static readonly object[] AllCommandNames;

        /// <summary>
        /// Gets the list of types of all command names.
        /// </summary>
        public static readonly Type[] AllCommandNamesTypes;

        /// <summary>
        /// Gets the list of all command names (dictionary: key = command name id).
        /// </summary>
        private static readonly Dictionary<ushort, object> AllCommandNamesDictionary;

        static CommandNamesHelper()
        {
            // fill all command types

            var allTypes = AssembliesHelper.GameAssembliesTypes;
            var allCommandNamesEnums = new List<Type>();
            foreach (var type in allTypes)
            {
                if (!type.IsEnum || !type.Name.StartsWith(CommandNameEnumPrefix, StringComparison.Ordinal))
                {
                    continue;
                }

                allCommandNamesEnums.Add(type);
            }

            AllCommandNamesTypes = allCommandNamesEnums.ToArray();

            // load all command names
            var allCommandNames = new List<object>();

            // Enum.GetValues returns each type's members as boxed enum values, so the dictionary
            // values keep their real enum types.
            foreach (var array in allCommandNamesEnums.Select(Enum.GetValues))
            {
                allCommandNames.AddRange(array.Cast<object>());
            }

            AllCommandNames = allCommandNames.ToArray();

            // ToDictionary throws if two enums share a numeric value.
            AllCommandNamesDictionary = allCommandNames.ToDictionary(n => (ushort)n);
        }

        public static object GetCommandName(ushort commandNameId)
        {
            object commandName;
            if (AllCommandNamesDictionary.TryGetValue(commandNameId, out commandName))
            {
                return commandName;
            }

            // A number with no registered member throws, so an unrecognised command id cannot be
            // passed on.
            throw new Exception($"Unknown command name: ID={commandNameId}");
        }

        /// <summary>
        /// Removes the prefix, so CommandNameMaster gives "Master"; a type name shorter than the
        /// prefix makes Substring throw.
        /// </summary>
        public static string GetModuleName(Type type)
        {
            return type.Name.Substring(CommandNameEnumPrefix.Length);
        }
    }
}
