/*
 * Attribute that carries a Lidgren NetDeliveryMethod, which reflection can read from whatever it
 * decorates.
 */
namespace BelnoFen.GameEngine.Common.Commands
{
    using System;
    using Lidgren.Network;

    public class TransferModeAttribute : Attribute
    {
        public readonly NetDeliveryMethod Mode;

        /// <summary>
        /// Initializes a new instance of the <see cref="TransferModeAttribute"/> class.
        /// </summary>
        public TransferModeAttribute(NetDeliveryMethod mode)
        {
            this.Mode = mode;
        }
    }
}
