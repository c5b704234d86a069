/*
 * Gives every command name a Lidgren delivery method and sequence channel, once, in the static
 * constructor. Names without TransferModeAttribute get ReliableOrdered on channel 0. Each name
 * with the attribute gets its Mode and the next channel from 1 upward, in the order
 * AllCommandNames lists them.
 */
namespace BelnoFen.GameEngine.Common.Helpers
{
    using System;
    using System.Collections.Generic;
    using BelnoFen.GameEngine.Common.Commands;
    using Lidgren.Network;

    public static class CommandTransferModeHelper
    {
        private static readonly Dictionary<object, TransferMode> commandTransferModeDict;

        static CommandTransferModeHelper()
        {
            var dictionary = new Dictionary<object, TransferMode>();
            int sequenceChanel = 1; // sequence from 1 because Lidgren.Network uses 0 channel for UnreliableNoOrder
            foreach (var commandName in CommandNamesHelper.AllCommandNames)
            {
                var transferModeAttribute = ObjectHelper.GetAttribute<TransferModeAttribute>(commandName);
                NetDeliveryMethod netDeliveryMethod;
                int currentSequenceChanel;
                if (transferModeAttribute == null)
                {
                    netDeliveryMethod = NetDeliveryMethod.ReliableOrdered;
                    currentSequenceChanel = 0;
                }
                else
                {
                    netDeliveryMethod = transferModeAttribute.Mode;
                    // sequenceChanel always holds the next free channel. With the attribute on the
                    // first and third of three names, those get channels 1 and 2, the second gets
                    // 0, and the counter ends at 3.
                    currentSequenceChanel = sequenceChanel++;
                }

                var transferMode = new TransferMode(netDeliveryMethod, currentSequenceChanel);
                dictionary.Add(commandName, transferMode);
            }

            // The counter is one past the last channel used, so 31 attributed names bring it to 32
            // and pass, while a 32nd throws. Thrown from a static constructor, this surfaces as a
            // TypeInitializationException on first use of the class.
            if (sequenceChanel > 32)
            {
                // channels: [1; N]
                // 31 is max sequence channel
                throw new Exception("Max sequence number over exceeded: " + sequenceChanel);
            }

            commandTransferModeDict = dictionary;
        }

        public static void GetMessageConfiguration(
            object commandName,
            out NetDeliveryMethod netDeliveryMethod,
            out int sequenceChannel)
        {
            var transferMode = commandTransferModeDict[commandName];
            netDeliveryMethod = transferMode.NetDeliveryMethod;
            sequenceChannel = transferMode.SequenceChannel;
        }

        /// <summary>
        /// Immutable pair of delivery method and sequence channel for one command.
        /// </summary>
        public struct TransferMode
        {
            public readonly NetDeliveryMethod NetDeliveryMethod;

            public readonly int SequenceChannel;

            public TransferMode(NetDeliveryMethod netDeliveryMethod, int sequenceChannel)
            {
                this.NetDeliveryMethod = netDeliveryMethod;
                this.SequenceChannel = sequenceChannel;
            }
        }
    }
}
