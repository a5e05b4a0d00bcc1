using System;
using System.Linq;

namespace Briderix.Snmp
{
    /// <summary>
    /// Represents an SNMP message that gets an <see cref="Agent"/>'s <see cref="Variable"/>s in bulk from an <see cref="Agent"/> via a <see cref="Manager"/>.
    /// </summary>
    [Serializable]
    public class GetBulkMessage : RequestMessage
    {
        /// <summary>
        /// Constructs an SNMP message with default settings.
        /// </summary>
        public GetBulkMessage()
            : base()
        {
            // Get-bulk does not exist in version 1, so new instances default to version 2.
            Version = SnmpVersion.Two;
        }

        /// <summary>
        /// Constructs an SNMP get bulk message using the given request id.
        /// </summary>
        /// <param name="id">The request id to use.</param>
        internal GetBulkMessage(int id)
            : base(id)
        {
            // The id constructor also forces version 2, for the same reason as the default
            // constructor.
            Version = SnmpVersion.Two;
        }

        /// <summary>
        /// Gets or sets the number of non-repeaters to apply to this GetBulkMessage.
        /// </summary>
        public int NonRepeaters
        {
            get
            {
                // For get-bulk, the error-status and error-index slots of the PDU hold
                // non-repeaters and max-repetitions.
                return (this.Pdu[1] as Briderix.Snmp.SimpleType.Integer).Value;
            }

            set
            {
                this.Pdu[1] = new Briderix.Snmp.SimpleType.Integer(value);
            }
        }

        /// <summary>
        /// Gets or sets the number of repetitions to apply to this GetBulkMessage.
        /// </summary>
        public int Repetitions
        {
            get
            {
                return (this.Pdu[2] as Briderix.Snmp.SimpleType.Integer).Value;
            }

            set
            {
                this.Pdu[2] = new Briderix.Snmp.SimpleType.Integer(value);
            }
        }

        internal override PduTag PduType
        {
            get
            {
                return PduTag.GetBulkRequest;
            }
        }
    }
}
