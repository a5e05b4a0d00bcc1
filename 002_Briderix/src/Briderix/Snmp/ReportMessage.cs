using System;

namespace Briderix.Snmp
{
    /// <summary>
    /// Represents an SNMP message that is part of an SNMPv3 transaction, but is only sent by the Agent when it fails to understand an SNMPv3 message.
    /// </summary>
    [Serializable]
    public class ReportMessage : ResponseMessage
    {
        /// <summary>
        /// Constructs an SNMP report messages with default settings.
        /// </summary>
        public ReportMessage()
        {
            // Reports are a v2 and v3 PDU type, so the default avoids version 1.
            Version = SnmpVersion.Two;
        }

        /// <summary>
        /// Constructs an SNMP report message to the given request message.
        /// </summary>
        /// <param name="request">The request message.</param>
        public ReportMessage(RequestMessage request)
            : base(request)
        {
        }

        /// <summary>
        /// Gets the type of report found in this report message.
        /// </summary>
        /// <returns>One of the ReportType values. if there were no reports this function returns a report type of None.</returns>
        public ReportType Type
        {
            get
            {
                // return if nothing is found...
                if (Variables.Count > 0)
                {
                    // Only the first binding decides the type, matched against the fixed usmStats
                    // counter instances listed below; any other id gives None.
                    switch (Variables[0].Id)
                    {
                        case "1.3.6.1.6.3.15.1.1.1.0":
                            {
                                return ReportType.UnsupportedSecurityLevel;
                            }

                        case "1.3.6.1.6.3.15.1.1.2.0":
                            {
                                return ReportType.NotInTimeWindow;
                            }

                        case "1.3.6.1.6.3.15.1.1.3.0":
                            {
                                return ReportType.UnknownUsername;
                            }

                        case "1.3.6.1.6.3.15.1.1.4.0":
                            {
                                return ReportType.UnknownEngineId;
                            }

                        case "1.3.6.1.6.3.15.1.1.5.0":
                            {
                                return ReportType.AuthenticationFailed;
                            }

                        case "1.3.6.1.6.3.15.1.1.6.0":
                            {
                                return ReportType.DecryptionFailed;
                            }
                    }
                }
                return ReportType.None;
            }
        }

        internal override PduTag PduType
        {
            get
            {
                return PduTag.Report;
            }
        }
    }
}
