/*
 * Registers and dispatches console commands. Each command is stored once per alias in a
 * case-insensitive dictionary. A typed line is split on spaces; the first word picks the command
 * and the rest become its arguments. Unknown names, help requests and errors are reported through
 * Global.Logger rather than thrown, after ExecuteCommandInternal sorts exceptions into syntax
 * errors and execution errors. The constructor registers help, so that name is taken before any
 * other command is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BelnoFen.GameEngine.Common.ConsoleCommands.Exceptions;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Logging;

namespace BelnoFen.GameEngine.Common.ConsoleCommands
{
    public class ConsoleCommandsManager
    {
        /// <summary>
        /// Several keys may map to the same command object; InvariantCultureIgnoreCase makes Help,
        /// HELP and help the same key.
        /// </summary>
        private readonly IDictionary<string, BaseConsoleCommand> commandsDictionary =
            new Dictionary<string, BaseConsoleCommand>(StringComparer.InvariantCultureIgnoreCase);

        public ConsoleCommandsManager()
        {
            this.AddCommand(
                new ActionConsoleCommand(
                    nameAliases: new[] { "help" },
                    description:
                    "Gives a list of all commands available to player. Some commands might not be accessible if the player is not an operator. If argument (command name) is provided it will give detailed information about that specific command.",
                    argsFormat: "[command]",
                    action: this.Help));
        }

        /// <summary>
        /// Lists every alias, not every distinct command.
        /// </summary>
        public IEnumerable<string> CommandNames => this.commandsDictionary.Keys;

        public void AddCommand(BaseConsoleCommand command)
        {
            // Aliases are added one at a time, so when a later alias is a duplicate, the earlier
            // ones stay registered after the exception is thrown.
            foreach (var nameAlias in command.NameAliases)
            {
                if (this.commandsDictionary.ContainsKey(nameAlias))
                {
                    throw new Exception("Command already added: " + nameAlias);
                }

                this.commandsDictionary.Add(nameAlias, command);
            }
        }

        public void ExecuteCommand(string commandStr, string currentPlayerName)
        {
            // RemoveEmptyEntries drops runs of spaces, so two spaces, tp, two spaces, 10 20 gives
            // tp, 10 and 20; a blank line gives nothing and is ignored.
            var args = commandStr.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length < 1)
            {
                return;
            }

            this.ExecuteCommand(args[0], args.Skip(1).ToArray(), currentPlayerName);
        }

        public void ExecuteCommand(string commandName, string[] commandArgs, string currentPlayerName)
        {
            BaseConsoleCommand command;
            // An unknown name is logged as an error and nothing else happens.
            if (!this.commandsDictionary.TryGetValue(commandName, out command))
            {
                Global.Logger.Write(
                    "Unknown command: " + commandName,
                    LogSeverity.Error,
                    null,
                    false);
                return;
            }

            // A help flag counts only when it is the sole argument; the command's aliases,
            // description and argument format are printed instead of running it.
            if (commandArgs.Length == 1)
            {
                var firstArgument = commandArgs[0];
                if (firstArgument == "?" || firstArgument == "/?" || firstArgument == "-help"
                    || firstArgument == "--help")
                {
                    Global.Logger.Write(
                        $"Command: {string.Join("|", command.NameAliases)}{Environment.NewLine}Description: {command.Description}.{Environment.NewLine}Args: {command.ArgsFormat}",
                        LogSeverity.Info,
                        null,
                        false);
                    return;
                }
            }

            // ExecuteCommandInternal has already converted failures to the two console exception
            // types, so each branch here picks the log text: parsing failures show the expected
            // ArgsFormat, and execution failures show their message.
            try
            {
                ExecuteCommandInternal(commandName, commandArgs, currentPlayerName, command);
            }
            catch (ConsoleCommandParsingException)
            {
                Global.Logger.Write(
                    "Wrong syntax. Proper syntax is: " + command.ArgsFormat,
                    LogSeverity.Error,
                    null,
                    false);
            }
            catch (ConsoleCommandExecutionException ex)
            {
                Global.Logger.Write(
                    "Error: " + ex.Message,
                    LogSeverity.Error,
                    null,
                    false);
            }
            catch (Exception ex)
            {
                Global.Logger.Write(
                    "Fatal error: " + ex.Message,
                    LogSeverity.Error,
                    null,
                    false);
            }
        }

        /// <summary>
        /// Case-insensitive prefix match over all aliases, sorted the same way: with help, heal and
        /// Home registered, he gives heal then help, and an empty prefix returns every alias.
        /// </summary>
        public string[] SuggestAutocomplete(string startsWith)
        {
            return this.CommandNames.Where(c => c.StartsWith(startsWith, StringComparison.InvariantCultureIgnoreCase))
                      .ToList()
                      .OrderBy(c => c, StringComparer.InvariantCultureIgnoreCase)
                      .ToArray();
        }

        /// <summary>
        /// Removes each alias of the command by name, whatever command that key currently points
        /// to.
        /// </summary>
        public void RemoveCommand(BaseConsoleCommand command)
        {
            foreach (var nameAlias in command.NameAliases)
            {
                this.commandsDictionary.RemoveIfContains(nameAlias);
            }
        }

        /// <summary>
        /// Normalises exceptions from Execute. Parsing exceptions get the command, name and
        /// arguments filled in and are rethrown. IndexOutOfRangeException and FormatException, as
        /// raised by indexing past args or parsing a malformed number, become parsing exceptions.
        /// Execution exceptions get the command name, and anything else is wrapped as an execution
        /// exception with the original as its inner exception.
        /// </summary>
        private static void ExecuteCommandInternal(
            string commandName,
            string[] commandArgs,
            string currentPlayerName,
            BaseConsoleCommand command)
        {
            try
            {
                command.Execute(commandArgs, currentPlayerName);
            }
            catch (ConsoleCommandParsingException ex)
            {
                ex.Command = command;
                ex.CommandName = commandName;
                ex.Args = commandArgs;
                // A bare throw keeps the original stack trace.
                throw;
            }
            catch (IndexOutOfRangeException)
            {
                throw new ConsoleCommandParsingException(commandName, commandArgs, command);
            }
            catch (FormatException)
            {
                throw new ConsoleCommandParsingException(commandName, commandArgs, command);
            }
            catch (ConsoleCommandExecutionException ex)
            {
                ex.CommandName = commandName;
                throw;
            }
            catch (Exception ex)
            {
                if (ex is ConsoleCommandParsingException)
                {
                    throw;
                }

                throw new ConsoleCommandExecutionException(ex.Message, ex) { CommandName = commandName };
            }
        }

        private void Help(string[] obj, string currentPlayerName)
        {
            // Grouping by the command object lists a command with several aliases only once;
            // commands whose first alias starts with debug_ are hidden, and the rest are sorted by
            // first alias.
            var commands = this.commandsDictionary.Values.GroupBy(c => c)
                               .Select(p => p.Key)
                               .Where(p => !p.NameAliases.First().StartsWith("debug_"))
                               .OrderBy(p => p.NameAliases.First())
                               .ToArray();

            var sb = new StringBuilder("All available commands: ");
            sb.AppendLine();
            sb.AppendLine();

            foreach (var command in commands)
            {
                sb.Append(string.Join("|", command.NameAliases));
                sb.AppendLine();
                sb.Append("* Args: ");
                sb.Append(command.ArgsFormat);
                sb.AppendLine();
                sb.Append("* Description: ");
                sb.Append(command.Description);
                sb.AppendLine();
                sb.AppendLine();
            }

            // The whole listing goes out as a single log entry at Important severity.
            Global.Logger.Write(sb.ToString(), LogSeverity.Important, null, false);
        }
    }
}
