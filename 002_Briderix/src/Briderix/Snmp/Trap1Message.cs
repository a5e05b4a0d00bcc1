using System;
using System.Text;

namespace Briderix.Snmp
{
    /// <summary>
    /// Represents an SNMP message that an <see cref="Agent"/> sends to a <see cref="Manager"/> to indicate an <see cref="Agent"/> event occured.
    /// </summary>
    [Serializable]
    public class Trap1Message : MessageBase
    {
        /// <summary>
        /// Constructs an SNMP message with default settings.
        /// </summary>
        public Trap1Message()
        {
            Pdu = new Pdu(PduTag.Trap);
            // The v1 trap PDU layout is fixed: slot 0 enterprise, 1 agent address, 2 generic trap,
            // 3 specific trap, 4 timestamp, 5 bindings. The property getters below depend on these
            // positions.
            Pdu.AddValue(new Briderix.Snmp.SimpleType.Id());
            Pdu.AddValue(new Briderix.Snmp.SimpleType.IpAddress("0.0.0.0"));
            Pdu.AddValue(new Briderix.Snmp.SimpleType.Integer());
            Pdu.AddValue(new Briderix.Snmp.SimpleType.Integer());
            Pdu.AddValue(new Briderix.Snmp.SimpleType.TimeTicks());
            Pdu.AddValue(new VariableCollection());
        }

        /// <summary>
        /// Constructs an SNMP trap message with the given trap values.
        /// </summary>
        /// <param name="genericTrap">The generic trap identifier.</param>
        /// <param name="specificTrap">The enterprise specific trap identifier.</param>
        /// <param name="enterprise">The inform notification object identifier.</param>
        /// <param name="sysUpTime">The sysUpTime instance.</param>
        public Trap1Message(int genericTrap, int specificTrap, string enterprise, long sysUpTime)
        {
            Pdu = new Pdu(PduTag.Trap);
            Pdu.AddValue(new Briderix.Snmp.SimpleType.Id(enterprise));
            // Only the address is defaulted here; the other fields come from the arguments.
            Pdu.AddValue(new Briderix.Snmp.SimpleType.IpAddress("0.0.0.0"));
            Pdu.AddValue(new Briderix.Snmp.SimpleType.Integer(genericTrap));
            Pdu.AddValue(new Briderix.Snmp.SimpleType.Integer(specificTrap));
            Pdu.AddValue(new Briderix.Snmp.SimpleType.TimeTicks(sysUpTime));
            Pdu.AddValue(new VariableCollection());
        }

        /// <summary>
        /// Gets a string that represents the current object.
        /// </summary>
        /// <returns>A string that contains each property on a new line.</returns>
        public override string ToString()
        {
            StringBuilder temp = new StringBuilder(base.ToString());
            temp.AppendLine("Agent IP:" + AgentAddress);
            temp.AppendLine("Enterprise: " + Enterprise.ToString());
            temp.AppendLine("Generic Trap: " + GenericTrap.ToString());
            temp.AppendLine("Specific Trap: " + SpecificTrap.ToString());
            return temp.ToString();
        }

        #region Properties

        /// <summary>
        /// Gets or sets the address of the Agent, if known.
        /// </summary>
        /// <value>An IP address where the inform message was generated.</value>
        /// <remarks>The use of this field was defined in SNMPv1, however rarely if ever used.</remarks>
        public string AgentAddress
        {
            get
            {
                return this.Pdu[1].ToString();
            }

            set
            {
                this.Pdu[1] = new Briderix.Snmp.SimpleType.IpAddress(value);
            }
        }

        /// <summary>
        /// Gets or sets the object identifier of Inform notification.
        /// </summary>
        public string Enterprise
        {
            get
            {
                return this.Pdu[0].ToString();
            }

            set
            {
                this.Pdu[0] = new Briderix.Snmp.SimpleType.Id(value);
            }
        }

        /// <summary>
        /// Gets or sets the generic trap type that defines the SNMP resource that generated this event notification.
        /// </summary>
        public int GenericTrap
        {
            get
            {
                // This getter casts slot 2 to Integer, so replacing that slot with any other type
                // makes this cast yield null and the call throw.
                return (this.Pdu[2] as Briderix.Snmp.SimpleType.Integer).Value;
            }

            set
            {
                this.Pdu[2] = new Briderix.Snmp.SimpleType.Integer(value);
            }
        }

        /// <summary>
        /// Gets or sets the enterpise specific trap type that defines a vendor specific type of event notification, of which the value is only significant if GenericTrap is 6.
        /// </summary>
        public int SpecificTrap
        {
            get
            {
                return (this.Pdu[3] as Briderix.Snmp.SimpleType.Integer).Value;
            }

            set
            {
                this.Pdu[3] = new Briderix.Snmp.SimpleType.Integer(value);
            }
        }

        /// <summary>
        /// Gets or sets the value of sysUpTime.
        /// </summary>
        public long SysUpTime
        {
            get
            {
                return (this.Pdu[4] as Briderix.Snmp.SimpleType.TimeTicks).Value;
            }

            set
            {
                this.Pdu[4] = new Briderix.Snmp.SimpleType.TimeTicks(value);
            }
        }

        /// <summary>
        /// Gets or sets the collection of VariableBindings.
        /// </summary>
        /// <value>A collection of VariableBindings</value>
        public override VariableCollection Variables
        {
            get
            {
                // The bindings are in slot 5 of the trap PDU, not where standard messages keep
                // them, which is why this property is overridden.
                return this.Pdu[5] as VariableCollection;
            }

            set
            {
                this.Pdu[5] = value;
            }
        }
        #endregion Properties
    }
}
