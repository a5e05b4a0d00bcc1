using System;
using System.Text;
using System.IO.Ports;
using System.Net;
using Briderix.Snmp;
using Briderix.Snmp.SimpleType;
using Briderix.Snmp.Trap1;
using Briderix.Snmp.Trap2;
using System.Xml.Serialization;

namespace Briderix.Snmp
{
    /// <summary>
    /// An organizing construct representing an SNMP message.  This is the base class for all SNMP messages.
    /// </summary>
    /// <remarks>This class can be serialized, and therefore makes an excellent technique for encapsulating simple SNMP 
    /// data that has been decoded.  The class is completly self-contained, with no references to other classes, with 
    /// a few exceptions.  If serialization is of concern, it is best to ensure that the PDUs found within the Manager 
    /// are populated with instances of classes that are serializable as well.  Note that all classes in the 
    /// Briderix.Snmp.SimpleType and Briderix.Snmp.Lcd namespaces are serializable.</remarks>
    [Serializable]
    public abstract class MessageBase
    {

        private SnmpVersion m_Version;
        internal Byte[] m_EncodedMessage;

        /// <summary>
        /// Gets the Exception created while decoding this message, or null if there was no such Exception.
        /// </summary>
        /// <value>The DecodingException.</value>
        [XmlIgnore]
        public DecodingException DecodingException
        {
            // Null when there is no PDU as well as when decoding raised nothing.
            get
            {
                if (Pdu == null)
                    return null;
                return Pdu.DecodingException;
            }
        }

        /// <summary>
        /// Creates an instance of the MessageBase class.
        /// </summary>
        /// <param name="encodedMessage">The encoded message as received from the remote peer.</param>
        /// <param name="origin">Address and port from which the message was received.</param>
        /// <param name="requestSecurity">This instance will contain the needed security contect as specified when the message was written by the remote peer.</param>
        /// <param name="entity">The SnmpBase implementation that is creating the message.</param>
        /// <returns>A message object created by the decoding process of the SNMP encoded message.</returns>
        public static MessageBase Create(Segment encodedMessage, IPEndPoint origin, Security requestSecurity, SnmpBase entity)
        {

            // validate parms

            if (origin == null)
            {
                throw new ArgumentNullException("origin", "origin must not be null");
            }

            // offset
            int offset;

            // decode message length
            offset = 0;

            // assign new sequence securityModel
            Sequence s = new Sequence(encodedMessage.Buffer, ref offset, entity.Mib);

            // get snmp version
            SnmpVersion V = (SnmpVersion)((Integer)s[0]).Value;

            // hold security securityModel gotten from scoped PDU
            Pdu scopedPdu = null;

            // communnity holder
            string holderCom = string.Empty;

            // assume we must decode message
            Security security = new Security();

            // Any version other than Three is read as community-based: slot 1 is the community and
            // slot 2 is the PDU. Version Three hands the whole sequence to Security.
            switch (V)
            {

                default:

                    // pdu is in sequence
                    scopedPdu = (Pdu)s[2];

                    // hold community
                    byte[] commDecoded = ((OctetString)s[1]).Value;
                    // Encoding.Default depends on the platform, so non-ASCII community bytes may
                    // decode differently across runtimes.
                    holderCom = System.Text.Encoding.Default.GetString(commDecoded, 0, commDecoded.Length);
                    break;

                case SnmpVersion.Three:

                    // do securityModel
                    security.DecodeMessage(s, encodedMessage.Buffer, encodedMessage.Count, origin, requestSecurity, entity);

                    // check for encrypted
                    if ((security.Pdu == null))
                    {

                        // should ensure that the request securityModel (originator)
                        // is in the requester's securityModel records
                        // use the payload load to determine what to send back
                        RequestMessage rm = new RequestMessage();
                        // Security decoding yielded no PDU, so the caller gets a RequestMessage
                        // carrying only the security context, origin, version and raw bytes.
                        rm.Security = security;
                        rm.Origin = origin;
                        rm.Version = V;

                        // copy message buffer to encodedMessage property
                        rm.m_EncodedMessage = new byte[encodedMessage.Count];
                        // The bytes are copied into a new array, so later changes to the Segment's
                        // buffer do not affect EncodedMessage.
                        Array.Copy(encodedMessage.Buffer, encodedMessage.Offset, rm.m_EncodedMessage, 0, encodedMessage.Count);

                        return rm;

                    }

                    scopedPdu = security.Pdu;

                    break;
            }


            StandardMessage m = null;

            // Tags not handled below leave m null, and Create returns null. Trap returns early and
            // skips the common block, so its Version, Security and Pdu are not set from the
            // decoded message.
            switch (scopedPdu.Tag)
            {

                case PduTag.GetRequest:
                    // Slot 0 of the PDU is the request id, the same slot the Id property reads.
                    m = new GetMessage(((Integer)scopedPdu[0]).Value);
                    break;

                case PduTag.GetNextRequest:
                    m = new GetNextMessage(((Integer)scopedPdu[0]).Value);
                    break;

                case PduTag.Response:
                    m = new ResponseMessage();
                    break;

                case PduTag.SetRequest:
                    m = new SetMessage(((Integer)scopedPdu[0]).Value);
                    break;

                case PduTag.Trap:

                    // create message
                    Trap1Message pdu = null;

                    // get generic trap id
                    int genericTrapId = ((Integer)scopedPdu[2]).Value;

                    // get specific trap id
                    int specificTrapId = ((Integer)scopedPdu[3]).Value;

                    // get enterprise oid as string
                    string ent = ((Id)scopedPdu[0]).ToString();

                    // get timestamp
                    long ts = ((UIntegerBase)scopedPdu[4]).Value;

                    // generic traps first
                    if (specificTrapId == 0)
                    {
                        // Only a specific id of 0 combined with a generic id from 0 to 5 maps to a
                        // named trap class. Every other pair becomes a plain Trap1Message.
                        switch (genericTrapId)
                        {
                            case 0:
                                pdu = new Trap1.coldStart(ent, ts);
                                break;
                            case 1:
                                pdu = new Trap1.warmStart(ent, ts);
                                break;
                            case 2:
                                pdu = new Trap1.linkDown(ent, ts);
                                break;
                            case 3:
                                pdu = new Trap1.linkUp(ent, ts);
                                break;
                            case 4:
                                pdu = new Trap1.authenticationFailure(ent, ts);
                                break;
                            case 5:
                                pdu = new Trap1.egpNeighborLoss(ent, ts);
                                break;
                        }
                    }

                    // specific traps
                    if (pdu == null)
                    {
                        pdu = new Trap1Message(genericTrapId, specificTrapId, ent, ts);
                    }

                    // finish
                    pdu.Community = holderCom;
                    pdu.AgentAddress = scopedPdu[1].ToString();
                    // The timestamp is deep-copied, while Variables on the next line is the same
                    // collection object as in the decoded PDU.
                    pdu.Pdu[4] = scopedPdu[4].DeepCopy();
                    pdu.Variables = (VariableCollection)scopedPdu[5];
                    pdu.Origin = origin;

                    // copy message buffer to encodedMessage property
                    pdu.m_EncodedMessage = new byte[encodedMessage.Count];
                    Array.Copy(encodedMessage.Buffer, encodedMessage.Offset, pdu.m_EncodedMessage, 0, encodedMessage.Count);

                    return pdu;

                case PduTag.GetBulkRequest:

                    m = new GetBulkMessage(((Integer)scopedPdu[0]).Value);
                    break;

                case PduTag.InformRequest:

                    m = new InformMessage(((Integer)scopedPdu[0]).Value);
                    break;

                case PduTag.Trap2:

                    // In a Trap2 PDU slot 3 is the varbind list, whose first two entries are
                    // sysUpTime and snmpTrapOID. Uptime stays 0 when the first value is not a
                    // UIntegerBase.
                    VariableCollection vc = scopedPdu[3] as VariableCollection;

                    // get timestamp
                    long uptimeTrap2 = 0;
                    // get timestamp
                    if (vc[0].Value is UIntegerBase)
                    {
                        uptimeTrap2 = (vc[0].Value as UIntegerBase).Value;
                    }

                    string oid = vc[1].Value.ToString();

                    // Only coldStart, warmStart and authenticationFailure get named classes. Any
                    // other OID becomes a Trap2Message with an empty description.
                    if (oid == "1.3.6.1.6.3.1.1.5.1")
                    {
                        m = new Trap2.coldStart(uptimeTrap2);
                    }
                    else if (oid == "1.3.6.1.6.3.1.1.5.2")
                    {
                        m = new Trap2.warmStart(uptimeTrap2);
                    }
                    else if (oid == "1.3.6.1.6.3.1.1.5.5")
                    {
                        m = new Trap2.authenticationFailure(uptimeTrap2);
                    }
                    else
                    {
                        m = new Trap2Message(oid, string.Empty, uptimeTrap2);
                    }

                    // remove varbinds
                    vc.Remove(vc[0]);
                    // The first removal shifted the original second varbind (snmpTrapOID) to index
                    // 0, so this call removes it. Variables then holds only the payload, and
                    // Trap2Message.Encode re-inserts both headers from SysUpTime and Oid.
                    vc.Remove(vc[0]);
                    break;

                case PduTag.Report:

                    // report message
                    m = new ReportMessage();
                    break;

            }

            // complete
            if (m != null)
            {
                m.Security = security;
                // This goes through the Version setter, so a decoded version One on a GetBulk,
                // Trap2 or Inform message throws ArgumentException here.
                m.Version = V;
                // The decoded PDU replaces the one built by the StandardMessage constructor. For
                // Trap2 it already has the two header varbinds removed.
                m.Pdu = scopedPdu;
                m.Community = holderCom;
                m.Origin = origin;

                // copy message buffer to encodedMessage property
                m.m_EncodedMessage = new byte[encodedMessage.Count];
                Array.Copy(encodedMessage.Buffer, encodedMessage.Offset, m.m_EncodedMessage, 0, encodedMessage.Count);
            }

            // return encoded message
            return m;
        }

        /// <summary>
        /// Serializes the MessageBase object for sending via UDP to another SNMP managed device or manager.
        /// </summary>
        /// <returns>Encoded message bytes ready for sending over the wire.</returns>
        /// <remarks>When called, this method serializes the variables, community, and the PDU into the system's network 
        /// byte order.  The output byte array can then be sent via UDP to another managed device or a manager.  
        /// This method assumes that the IP address and UDP port properties of the manager to be informed are valid and 
        /// usable.</remarks>
        public virtual byte[] Encode()
        {

            // Only versions One and Two build the [version, community, PDU] sequence. Any other
            // version returns an empty array and leaves m_EncodedMessage unchanged.
            switch (Version)
            {
                case SnmpVersion.One:
                case SnmpVersion.Two:

                    // encode message
                    Sequence s = new Sequence();
                    // The enum's numeric value is what goes on the wire as the version field.
                    s.Values.Add(new Integer((int)Version));
                    s.Values.Add(new OctetString(Community));
                    s.Values.Add(Pdu);

                    // return encoded bytes
                    return (m_EncodedMessage = s.Encode());

                default:
                    return new Byte[0];
            }
        }

        /// <summary>
        /// Gets or sets the origin of the MessageBase-derived object, i.e. from where it was sent.
        /// </summary>
        /// <value>The Origin.</value>
        /// <remarks>If the MessageBase-derived object is a response to a request, this property
        /// represents the origin of the response.  This property is the destination for the initial
        /// request.</remarks>
        [XmlIgnore]
        public IPEndPoint Origin { get; set; }

        /// <summary>
        /// Gets or sets the destination of the MessageBase-derived object, i.e. to where it should be sent.
        /// </summary>
        /// <value>The Destination.</value>
        /// <remarks>If the MessageBase-derived object is a response to a request, this property
        /// represents the destination of the response.  This property will be the origin of the 
        /// initial request.</remarks>
        [XmlIgnore]
        public IPEndPoint Destination { get; set; }

        /// <summary>
        /// Gets or sets the time and date that the Snmp Message was sent or received.
        /// </summary>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the delivery status of the Snmp Message.
        /// </summary>
        public DeliveryStatus DeliveryStatus { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String">string</see> that represents the of this instance.
        /// </summary>
        /// <returns>A string representation of the MessageBase-derived class.</returns>
        public override string ToString()
        {

            StringBuilder sb = new StringBuilder();
            sb.Append("Message Type: " + this.GetType().Name);

            ReportMessage rm = this as ReportMessage;
            if (rm != null)
            {
                sb.AppendLine(" (" + (this as ReportMessage).Type.ToString() + ")");
            }
            else
            {
                sb.AppendLine();
            }

            if (this is GetBulkMessage)
            {
                sb.AppendLine("Non-repeaters: " + (this as GetBulkMessage).NonRepeaters.ToString());
                // Repeaters are all variables after the non-repeaters. For example, 5 variables
                // with 2 non-repeaters prints 3.
                sb.AppendLine("Repeaters:     " + (Variables.Count - (this as GetBulkMessage).NonRepeaters).ToString());
                sb.AppendLine("Reps (rows):   " + (this as GetBulkMessage).Repetitions.ToString());
            }

            // None means the message was built but neither sent nor received. Every status other
            // than None and Received is labelled as sent.
            if (DeliveryStatus == DeliveryStatus.None)
            {
                sb.AppendLine("Time Created: " + TimeStamp.ToString());
            }
            else if (DeliveryStatus == DeliveryStatus.Received)
            {
                sb.AppendLine("Time Received: " + TimeStamp.ToString());
            }
            else
            {
                sb.AppendLine("Time Sent: " + TimeStamp.ToString());
            }

            sb.AppendLine("SNMP Version: " + Version.ToString());

            if (Origin != null)
            {
                sb.AppendLine("Origin Address/Port: " + Origin.ToString());
            }

            if (Destination != null)
            {
                sb.AppendLine("Destination Address/Port: " + Destination.ToString());
            }

            sb.AppendLine("Community: " + Community.ToString());

            if (this is StandardMessage)
            {

                sb.AppendLine("Id: " + (this as StandardMessage).Id.ToString());

                // do security
                if (Version == SnmpVersion.Three)
                {

                    // report security credentials
                    sb.AppendLine("Version 3 Security:");
                    // Version 3 details are printed only for StandardMessage instances, since only
                    // they carry Security.
                    sb.AppendLine("    Packet Engine Id: " + Briderix.Snmp.Security.ToHexString((this as StandardMessage).Security.EngineId));
                    sb.AppendLine("    Packet Engine Time: " + (this as StandardMessage).Security.EngineTime.ToString());
                    sb.AppendLine("    Packet Engine Boots: " + (this as StandardMessage).Security.EngineBoots.ToString());
                    sb.AppendLine("    Packet Security Level: " + (this as StandardMessage).Security.Level.ToString());
                    sb.AppendLine("    Username: " + (this as StandardMessage).Security.User.Name);
                    sb.AppendLine("    AuthenticationProtocol: " + (this as StandardMessage).Security.User.AuthenticationProtocol.ToString());
                    sb.AppendLine("    PrivacyProtocol: " + (this as StandardMessage).Security.User.PrivacyProtocol.ToString());

                }

            }

            if (Variables.Count > 0)
            {
                sb.AppendLine("Variable IIDs and Values:");
            }

            foreach (Variable v in Variables)
            {
                sb.AppendLine("    " + v.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets any attached Variables (VariableCollection) from the MessageBase.
        /// </summary>
        /// <remarks>This is a convenience property, and merely points to the last item in the Pdu sequence.</remarks>
        public virtual VariableCollection Variables
        {
            // Returns null when there is no PDU. Otherwise it reads fixed slot 3, matching the
            // layout the StandardMessage constructor creates.
            get
            {
                if (Pdu == null)
                    return null;
                return (VariableCollection)Pdu[3];
            }
            set
            {
                Pdu[3] = value;
            }
        }

        /// <summary>
        /// Gets the encoded bytes representation of the SNMP message.
        /// </summary>
        public byte[] EncodedMessage
        {
            get { return m_EncodedMessage; }
        }

        /// <summary>
        /// The SNMP version with which the MessageBase object will be encoded when sent.
        /// </summary>
        /// <remarks>You should always set the SNMP Version for the MessageBase prior to serializing it to binary using the Encode() method.</remarks>
        public SnmpVersion Version
        {
            get
            {
                return m_Version;
            }
            set
            {
                // Version One is rejected for GetBulk, Trap2 and Inform messages, and Two or Three
                // are rejected for Trap1Message. Any other value is stored unchecked.
                switch (value)
                {
                    case SnmpVersion.One:
                        if (this is GetBulkMessage || this is Trap2Message ||
                            this is InformMessage)
                        {
                            throw new ArgumentException("SnmpVersion.One cannot be specified for this message.");
                        }
                        break;
                    case SnmpVersion.Two:
                    case SnmpVersion.Three:
                        if (this is Trap1Message)
                        {
                            throw new ArgumentException("Trap1Message.Version must be SnmpVersion.One.");
                        }
                        break;
                }
                m_Version = value;
            }
        }

        /// <summary>
        /// For SNMP version 1 or 2 messages, this string represents the community string with which the message was/will be sent.  
        /// </summary>
        public string Community = "public";

        /// <summary>
        /// Gets or sets any custom object you wish for practicality's sake.
        /// </summary>
        public object Tag;

	    /// <summary>
	    /// The PDU within the MessageBase.
	    /// </summary>
	    /// <remarks>The bytes generated with the Encode() method are actually this property value (of type PDU) serialized into ASN.1 bytes.  You should avoid setting this property manually - it may cause unexpected results.</remarks>
	    internal Pdu Pdu;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBase">MessageBase</see> class.
        /// </summary>
        /// <remarks>Users should never directly create instances of this class, sinde it is abstract.  All instances should be of types that drive this class as base class.</remarks>
        internal MessageBase()
        {

            TrialLicense.CheckLicense(this.GetType());
            
            // timestamp
            TimeStamp = DateTime.Now;

            // status
            DeliveryStatus = DeliveryStatus.None;
        }

    }


    /// <summary>
    /// Organizing construct for V2 Trap messages.
    /// </summary>
    [Serializable]
    public class Trap2Message : StandardMessage
    {
        /// <summary>
        /// Description of the Trap.
        /// </summary>
        public String Description;

        internal override PduTag PduType
        {
            get { return PduTag.Trap2; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Trap2Message">Trap2Message</see> class.
        /// </summary>
        public Trap2Message()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Trap2Message">Trap2Message</see> class.
        /// </summary>
        /// <param name="oid"></param>
        /// <param name="description"></param>
        /// <param name="sysUpTime"></param>
        public Trap2Message(string oid, string description, long sysUpTime)
        {
            // Setting Version to Two passes the setter's check. The parameterless constructor
            // leaves Version at its default value.
            Version = SnmpVersion.Two;
            Oid = oid;
            Description = description;
            SysUpTime = sysUpTime;
        }

        /// <summary>
        /// Gets or sets the OID of the Trap2 PDU.
        /// </summary>
        public String Oid { get; set; }

        /// <summary>
        /// Gets or sets the UpTime.
        /// </summary>
        public Int64 SysUpTime { get; set; }

        /// <summary>
        /// Encodes the message into binary so that it can be sent over the wire.
        /// </summary>
        /// <returns></returns>
        public override byte[] Encode()
        {

            // The two inserts at index 0 leave sysUpTime first and snmpTrapOID second, ahead of
            // the payload. For example, payload [a, b] is encoded as [sysUpTime, snmpTrapOID, a,
            // b].
            try
            {
                // ensure trap2 oids are inserted in top two positions of the
                // variable collection
                Variables.Insert(0, new Variable(snmpTrapOID, Oid));
                Variables.Insert(0, new Variable(sysUpTime, SysUpTime.ToString()));

                // encode message as normal
                return base.Encode();
            }
            finally
            {
				// Removing index 0 twice takes out the two inserted header varbinds, so Variables
				// holds only the payload again even if base.Encode throws.
				Variables.Remove(base.Variables[0]);
            	Variables.Remove(base.Variables[0]);
            }

        }

        /// <summary>
        /// Returns a <see cref="System.String">string</see> that represents the of this instance.
        /// </summary>
        /// <returns>A string representation of the MessageBase-derived class.</returns>
        public override String ToString()
        {

            StringBuilder sb = new StringBuilder(base.ToString());

            sb.AppendLine("Description:" + Description);
            sb.AppendLine("SysUpTime: " + SysUpTime.ToString());
            sb.AppendLine("OID: " + Oid.ToString());

            return sb.ToString();
        }
    }
}

namespace Briderix.Snmp.Trap2
{
    /// <summary>
    /// A convenience class for an SNMP v2 Trap indicating a cold start.
    /// </summary>
    public class coldStart : Trap2Message
    {
        /// <summary>
		/// Value: 1.3.6.1.6.3.1.1.5.1
        /// </summary>
        public const string OidConst = "1.3.6.1.6.3.1.1.5.1";

        /// <summary>
        /// Initializes a new instance of the <see cref="coldStart">coldStart</see> class.
        /// </summary>
        /// <param name="sysUpTime"></param>
        public coldStart(long sysUpTime)
            : base(OidConst, "A coldStart trap signifies that the SNMP entity, supporting a notification originator application, is reinitializing itself and that its configuration may have been altered.", sysUpTime) { }
    }

    /// <summary>
    /// A convenience class for an SNMP v2 Trap indicating a warm start.
    /// </summary>
    public class warmStart : Trap2Message
    {
        /// <summary>
        /// Value: 1.3.6.1.6.3.1.1.5.2
        /// </summary>
        public const string OidConst = "1.3.6.1.6.3.1.1.5.2";

        /// <summary>
        /// Initializes a new instance of the <see cref="warmStart">warmStart</see> class.
        /// </summary>
        /// <param name="sysUpTime"></param>
        public warmStart(long sysUpTime)
            : base(OidConst, "A warmStart trap signifies that the SNMP entity, supporting a notification originator application, is reinitializing itself such that its configuration is unaltered.", sysUpTime) { }

    }

    /// <summary>
    /// A convenience class for an SNMP v2 Trap indicating an unauthenticated SNMP message has been received.
    /// </summary>
    public class authenticationFailure : Trap2Message
    {
        /// <summary>
        /// Value: 1.3.6.1.6.3.1.1.5.5
        /// </summary>
        public const string OidConst = "1.3.6.1.6.3.1.1.5.5";

        /// <summary>
        /// Initializes a new instance of the <see cref="authenticationFailure">authenticationFailure</see> class.
        /// </summary>
        /// <param name="sysUpTime"></param>
        public authenticationFailure(long sysUpTime)
            : base(OidConst, "An authenticationFailure trap signifies that the SNMP entity has received a protocol message that is not properly authenticated. While all implementations of SNMP entities MAY be capable of generating this trap, the snmpEnableAuthenTraps object indicates whether this trap will be generated.", sysUpTime) { }

    }
}

namespace Briderix.Snmp
{
    /// <summary>
    /// An organizing construct for SNMP messages that carry a message identifier and security information.
    /// </summary>
    [Serializable]
    public abstract class StandardMessage : MessageBase
    {

        internal const string sysUpTimeOid = "1.3.6.1.2.1.1.3";
        /// <summary>
        /// Header node used by Trap2Message.Encode as the first varbind. Each message instance
        /// builds its own copy.
        /// </summary>
        internal readonly MibNode sysUpTime = new MibNode(Usage.Object, sysUpTimeOid, "TimeTicks", Access.ReadOnly, Status.Mandatory, "The time (in hundredths of a second) since the network management portion of the system was last re-initialized.", "sysUpTime", typeof(Briderix.Snmp.SimpleType.TimeTicks), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "RFC1213-MIB", "TimeTicks", string.Empty);

        /// <summary>
        /// Header node used by Trap2Message.Encode as the second varbind.
        /// </summary>
        internal readonly MibNode snmpTrapOID = new MibNode(Usage.Object, "1.3.6.1.6.3.1.1.4.1", "OBJECT IDENTIFIER", Access.AccessibleForNotify, Status.Current, "The authoritative identification of the notification currently being sent. This variable occurs as the second varbind in every SNMPv2-Trap-PDU and InformRequest-PDU.", "snmpTrapOID", typeof(Briderix.Snmp.SimpleType.Id), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "RFC1213-MIB", "OBJECT IDENTIFIER", string.Empty);

	    /// <summary>
	    /// Security information for the message.
	    /// </summary>
	    /// <remarks>If the manager you are sending an SNMPv3 message to did not send you a valid UserName and EngineId combination any message you send will fail authentication when attempting to decrypt using the supplied private key.  You should ensure you have the same valid private key that the manager would expect locally and the appropriate community for SNMPv1 and SNMPv2, but that LocalizedKey and Salt can be left empty.</remarks>
	    public Security Security;

	    internal virtual PduTag PduType
	    {
		    get { return default(PduTag); }
	    }

	    /// <summary>
        /// Initializes a new instance of the <see cref="StandardMessage"></see> class.
        /// </summary>
        /// <remarks>The output of this initializer is an empty SNMP V1 message that can be serialized 
        /// simply by calling the <see cref="Briderix.Snmp.StandardMessage.Encode">Encode()</see> method.</remarks>
        internal StandardMessage()
        {

            // PduType is a virtual call made from this constructor, so an override runs before the
            // derived constructor body has set any fields; it must return a fixed tag. The PDU is
            // laid out as [id, 0, 0, variables], which is why Id reads slot 0 and Variables reads
            // slot 3.
            Pdu = new Pdu(PduType);

            // assign pdu
            Pdu.AddValue(new Integer(0));
            Pdu.AddValue(new Integer(0));
            Pdu.AddValue(new Integer(0));
            Pdu.AddValue(new VariableCollection());

            Security = new Security();
        }

        /// <summary>
        /// Encodes the message into binary so that it can be sent over the wire.
        /// </summary>
        /// <returns></returns>
        public override byte[] Encode()
        {

            // timestamp
            TimeStamp = DateTime.Now;

            // switch format
            switch (Version)
            {
                case SnmpVersion.One:
                case SnmpVersion.Two:
                    return base.Encode();

                // The PDU must be handed to Security before EncodeMessage runs. The flag tells it
                // whether this message is a RequestMessage.
                case SnmpVersion.Three:

                    Security.Pdu = Pdu;

                    // encode wrapper message
                    return (m_EncodedMessage = Security.EncodeMessage(this is RequestMessage));

                default:
                    return new Byte[0];
            }
        }

        /// <summary>
        /// Gets or sets the identifier for the Message/PDU.
        /// </summary>
        /// <remarks>Typically this is set and read internally, and is used to associate Response messages to Requests.  However, in cases where you know how an Id message is handled, you may manipulate the Id manually as you desire.</remarks>
        public int Id
        {
            get
            {
                // Reads 0 when there is no PDU. The setter replaces slot 0 with a new Integer.
                if (Pdu == null)
                    return 0;
                return ((Integer)Pdu[0]).Value;
            }
            set
            {
                Pdu[0] = new Integer(value);
            }
        }
    }
}
