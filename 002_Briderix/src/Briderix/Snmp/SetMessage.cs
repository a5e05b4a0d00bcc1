using System;

namespace Briderix.Snmp
{
    /// <summary>
    /// Represents an SNMP message that sets <see cref="Variable"/>s in an <see cref="Agent"/> via an <see cref="Manager"/>.
    /// </summary>
    [Serializable]
    public class SetMessage : RequestMessage
    {
        /// <summary>
        /// Constructs an SNMP message with default settings.
        /// </summary>
        public SetMessage()
            : base()
        {
        }

        /// <summary>
        /// Constructs an SNMP set message using the given request id.
        /// </summary>
        /// <param name="id">The request id to use.</param>
        internal SetMessage(int id)
            : base(id)
        {
        }

        internal override PduTag PduType
        {
            get
            {
                // The PDU tag is the only thing that makes a set request differ from other request
                // messages.
                return PduTag.SetRequest;
            }
        }
    }
}
