using System;

namespace Briderix.Snmp
{
    /// <summary>
    /// Represents an SNMP message that an <see cref="Agent"/> sends to a <see cref="Manager"/> to indicate an <see cref="Agent"/> event occured.
    /// </summary>
    [Serializable]
    public class InformMessage : RequestMessage
    {
        /// <summary>
        /// Constructs an SNMP message with default settings.
        /// </summary>
        public InformMessage()
            : base()
        {
            // Informs are defined from version 2 on, so both constructors start at version 2.
            Version = SnmpVersion.Two;
        }

        /// <summary>
        /// Constructs an SNMP message with the given request id.
        /// </summary>
        /// <param name="id">The request id to use.</param>
        internal InformMessage(int id)
            : base(id)
        {
            Version = SnmpVersion.Two;
        }

        internal override PduTag PduType
        {
            get
            {
                return PduTag.InformRequest;
            }
        }
    }
}
