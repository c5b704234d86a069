/*
 * Base for console commands: holds the names, description and argument format that help shows, and
 * leaves Execute to subclasses.
 */
using System.Linq;
using System.Reflection;
using BelnoFen.GameEngine.Common.ConsoleCommands.Exceptions;
using BelnoFen.GameEngine.Common.Extensions;

namespace BelnoFen.GameEngine.Common.ConsoleCommands
{
    [Obfuscation(ApplyToMembers = true, Exclude = true)]
    public abstract class BaseConsoleCommand
    {
        public readonly string[] NameAliases;

        protected BaseConsoleCommand(string[] nameAliases, string description, string argsFormat)
        {
            this.NameAliases = nameAliases;
            this.Description = description;
            // A null or empty format shows as none in help and in syntax errors.
            if (!string.IsNullOrEmpty(argsFormat))
            {
                this.ArgsFormat = argsFormat;
            }
            else
            {
                this.ArgsFormat = "none";
            }
        }

        public string ArgsFormat { get; protected set; }

        public string Description { get; protected set; }

        public abstract void Execute(string[] args, string currentPlayerName);

        /// <summary>
        /// Rejoins every argument from argIndex onward with single spaces, so a name split by the
        /// command parser comes back whole: args [10, Dark, Knight] with index 1 give Dark Knight.
        /// Runs of spaces have already been collapsed by the split, and an index past the end
        /// throws the parsing exception that the manager reports as wrong syntax.
        /// </summary>
        public static string ParsePlayerName(string[] args, int argIndex)
        {
            if (argIndex >= args.Length)
            {
                throw new ConsoleCommandParsingException();
            }

            return args.Skip(argIndex).GetJoinedString(" ");
        }
    }
}
