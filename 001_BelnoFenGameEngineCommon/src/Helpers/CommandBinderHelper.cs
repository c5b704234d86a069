/*
 * Builds, at startup, the function that turns a received DataPacket into its INetworkCommand.
 * CreateCommandBinder pairs each command name from CommandNamesHelper with the one concrete class
 * whose namespace and name match it. It collects duplicates, unknown classes and unimplemented
 * names as errors and throws if there are any. It then compiles a constructor delegate for each
 * pair through GetActivator, in parallel. The returned closure looks up the packet's command id in
 * the resulting dictionary and calls that delegate.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Text;
    using BelnoFen.GameEngine.Common.Commands;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Network;
    using BelnoFen.GameEngine.Common.Paralell;
    using BelnoFen.GameEngine.Common.Utils;

    internal static class CommandBinderHelper
    {
        #region Delegates

        /// <summary>
        /// Shape of the compiled constructors: a command is built from its packet and a reader, and
        /// the binder always passes the packet's own DataReader.
        /// </summary>
        internal delegate object ObjectActivator(DataPacket dataPacket, BinaryReaderWrapper reader);

        #endregion

        #region Public Methods and Operators

        public static Func<DataPacket, INetworkCommand> CreateCommandBinder()
        {
            var allCommandNames = CommandNamesHelper.AllCommandNames;

            var sb = new StringBuilder();

            // detect dublicate commands in the CommandName* classes
            var allCommands = new Dictionary<string, object>();
            foreach (var c in allCommandNames)
            {
                // The key is the command-name type's name without its "CommandName" prefix,
                // followed by the member name: member Send of a type CommandNameChat gives
                // "ChatSend". Two members producing the same key are reported as duplicates.
                string name = c.GetType().Name.Substring("CommandName".Length) + c;
                if (!allCommands.ContainsKey(name))
                {
                    allCommands[name] = c;
                }
                else
                {
                    sb.AppendLine(
                        $"Dublicate command name: {c} (ID={(ushort)c}); already present: {allCommands[name]}(ID={(ushort)allCommands[name]})");
                }
            }

            // register commands implementations
            var commandBinders = new Dictionary<object, Type>();
            var commandTypes = GetCommandTypes();
            foreach (var type in commandTypes)
            {
                var lastIndexOfDot = type.Namespace.LastIndexOf(".");
                // A class's key is built the same way, from the last namespace segment and the
                // class name without "Command". Class CommandSend in namespace X.Commands.Chat
                // gives "Send", which is prefixed to "ChatSend". Class CommandChatSend already
                // starts with "Chat" and stays "ChatSend". A type in the global namespace has a
                // null Namespace and fails here.
                var lastClassName = type.Namespace.Substring(lastIndexOfDot + 1, type.Namespace.Length - lastIndexOfDot - 1);
                var commandNameClass = type.Name.Remove(0, "Command".Length);
                if (!commandNameClass.StartsWith(lastClassName, StringComparison.Ordinal))
                {
                    commandNameClass = lastClassName + commandNameClass;
                }

                if (allCommands.TryGetValue(commandNameClass, out var commandName))
                {
                    // found implemented command
                    if (!commandBinders.ContainsKey(commandName))
                    {
                        commandBinders[commandName] = type;
                    }
                    else
                    {
                        sb.AppendLine(
                            $"* double implementation for command {commandName} (ID={(ushort)commandName}): type {type.Name}, already present type {commandBinders[commandName].Name}");
                    }
                }
                else
                {
                    sb.AppendLine($"* type implements unknown command: {type.Name}");
                }
            }

            // Names with no class are collected as well; because they add text to sb, they also
            // make binding fail below.
            var notImplementedCommands = allCommandNames.Except(commandBinders.Keys).ToArray();
            if (notImplementedCommands.Length > 0)
            {
                // warning - there is not implemented commands
                sb.AppendLine("Not implemented commands: ");
                foreach (var commandName in notImplementedCommands)
                {
                    sb.Append("* ").AppendLine(commandName.ToString());
                }
            }

            var errorText = sb.ToString();
            var hasErrors = errorText.Length > 0;
            var resultMessage =
                $"Command binding completed {(hasErrors ? "with errors" : "successfully")}. " +
                $"Total bound commands count: {commandBinders.Count}." +
                (hasErrors
                     ? $"{Environment.NewLine}"
                       + $"Errors: {Environment.NewLine}{errorText}{Environment.NewLine}"
                       + $"Available assemblies: {AssembliesHelper.GameAssembliesNames.GetJoinedString(", ")}"
                     : string.Empty);

            // Any collected error text aborts startup with the full report, so the log line below
            // is written only on success.
            if (hasErrors)
            {
                // warning - there are dublicate commands in implementation (probably)
                throw new Exception(resultMessage);
            }

            Global.Logger.Write(resultMessage);

            // Each parallel call writes only the slot for the index it was handed, and the array
            // becomes a dictionary once all slots are filled.
            var builtResult = new KeyValuePair<object, ObjectActivator>[commandBinders.Count];

            // parallel for compiling lambdas
            AtomicParallel.ForEach(
                commandBinders.ToList(),
                (index, pair) =>
                {
                    var type = pair.Value;
                    var constructors = type.GetConstructors();
                    ConstructorInfo potentialCtor = null;
                    foreach (var constructor in constructors)
                    {
                        var args = constructor.GetParameters();
                        // Only constructors with at least two parameters, the first accepting a
                        // DataPacket, qualify, and if several do the last one listed wins.
                        // GetActivator supplies exactly two arguments, so the chosen constructor
                        // must take exactly a DataPacket and a BinaryReaderWrapper, or
                        // Expression.New throws.
                        if (args.Length <= 1
                            || !typeof(DataPacket).IsAssignableFrom(args[0].ParameterType))
                        {
                            continue;
                        }

                        potentialCtor = constructor;
                    }

                    if (potentialCtor == null)
                    {
                        throw new Exception("Proper command constructor not found for " + type.Name);
                    }

                    var activator = GetActivator(potentialCtor);
                    builtResult[index] = new KeyValuePair<object, ObjectActivator>(pair.Key, activator);
                });

            var builder = builtResult.ToDictionary(p => p.Key, p => p.Value);

            return dataPacket =>
                   {
                       // The outer try covers reading dataPacket.Header itself; a failure there is
                       // logged as a packet without a header and returns null.
                       try
                       {
                           // An unknown id is logged and yields null rather than an exception, so
                           // callers must handle a null command.
                           if (!builder.TryGetValue(dataPacket.Header.CommandId, out var creator))
                           {
                               Global.Logger.Write(
                                   $"Unknown command: {dataPacket.Header.CommandId} (ID={(ushort)dataPacket.Header.CommandId})",
                                   LogSeverity.Error);
                               return null;
                           }

                           // Exceptions from the command constructor, which reads the packet data,
                           // are logged with the connection and also yield null.
                           try
                           {
                               using (var measurement = new DebugStopwatchSection("network_deserialization_ms"))
                               {
                                   return (INetworkCommand)creator(dataPacket, dataPacket.DataReader);
                               }
                           }
                           catch (Exception ex)
                           {
                               Global.Logger.WriteException(
                                   ex,
                                   "Unable to parse command: " + dataPacket.Header.CommandId,
                                   dataPacket.NetworkConnection);
                               return null;
                           }
                       }
                       catch (Exception ex)
                       {
                           Global.Logger.WriteException(ex, "Incorrect command received - no header");
                           return null;
                       }
                   };
        }
        #endregion

        #region Methods

        /// <summary>
        /// Compiles new T(dataPacket, binaryReader) for the given constructor into an
        /// ObjectActivator, so each packet is built by a direct delegate call instead of
        /// ConstructorInfo.Invoke.
        /// </summary>
        internal static ObjectActivator GetActivator(ConstructorInfo ctor)
        {
            var param1 = Expression.Parameter(typeof(DataPacket), "dataPacket");
            var param2 = Expression.Parameter(typeof(BinaryReaderWrapper), "binaryReader");

            var expression = Expression.New(ctor, param1, param2);
            return (ObjectActivator)Expression.Lambda(typeof(ObjectActivator), expression, param1, param2).Compile();
        }

        private static List<Type> GetCommandTypes()
        {
            var list = new List<Type>(CommandNamesHelper.AllCommandNames.Length + 1);
            var networkCommandType = typeof(INetworkCommand);

            foreach (var type in AssembliesHelper.GameAssembliesTypes)
            {
                // Candidates are concrete classes implementing INetworkCommand whose name starts
                // with "Command"; the list is presized to one more than the number of command
                // names.
                if (!type.IsClass
                    || type.IsAbstract
                    || !networkCommandType.IsAssignableFrom(type))
                {
                    continue;
                }

                if (!type.Name.StartsWith("Command", StringComparison.Ordinal))
                {
                    continue;
                }

                // add this type - it seems to be a command
                list.Add(type);
            }

            return list;
        }
        #endregion
    }
}
