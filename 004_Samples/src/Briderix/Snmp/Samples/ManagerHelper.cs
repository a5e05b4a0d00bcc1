/*
 * Lets the sample's UI await blocking SNMP socket calls. Each async method builds a Get request or
 * table query on a thread-pool task, opens a short-lived SnmpSocket matched to the target's
 * address family, applies a receive timeout and closes the socket in a finally block. The shared
 * Manager supplies the MIB used to create request variables and the send and marshal calls used
 * when notifications arrive. The class also holds the generic-trap label table and a quick
 * structural check for dotted identifiers.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Briderix.Snmp;
using Briderix.Snmp.Samples.Properties;
using Briderix.Sockets;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Snmp.Samples
{
    internal class ManagerHelper
    {
        /// <summary>
        /// Labels are indexed by the SNMPv1 generic trap number, so entry n holds the text for
        /// value n. SmtpHelper indexes this array directly with a trap's GenericTrap, which must
        /// therefore be 0 to 6.
        /// </summary>
        public static string[] GenericTrapStrings =
        {
            "coldStart (0)", "warmStart (1)", "linkDown (2)", "linkUp (3)", "authenticationFailure (4)",
            "egpNeighborLoss (5)", "enterpriseSpecific (6)"
        };
        /// <summary>
        /// ValidateIdQuick uses these to reject identifiers that end with a separator or contain an
        /// empty sub-identifier.
        /// </summary>
        private const string SubIdDelimiter = ".";
        private const string DoublePeriod = "..";

        /// <summary>
        /// Asks for the address table under both node names, because an agent may answer to either.
        /// GetResponses sends it to the target address and collects every reply that arrives within the timeout.
        /// </summary>
        public static Task<ResponseMessage[]> DiscoverAgentsAsync(Manager myManager, IPAddress targetAddress, string community, int timeout)
        {
            // This runs on a thread-pool task because GetResponses blocks for the whole timeout.
            return Task.Run<ResponseMessage[]>(() =>
            {
                SnmpSocket memorySocket = null;
                GetMessage getMessage = new GetMessage();
                getMessage.Community = community;
                getMessage.Variables.Add(myManager.Mib.CreateVariable(NodeName.IP_IP_ADDRESS_TABLE_IP_ADDRESS_ENTRY_IP_ADDRESS_ADDR));
                getMessage.Variables.Add(myManager.Mib.CreateVariable(NodeName.IP_IP_ADDR_TABLE_IP_ADDR_ENTRY_IP_AD_ENT_ADDR));
                try
                {
                    // The local endpoint takes the target's address family, so an IPv6 target gets
                    // an IPv6 socket.
                    memorySocket = new SnmpSocket(myManager, new IPEndPoint(targetAddress.AddressFamily));
                    memorySocket.ReceiveTimeout = timeout;
                    // The request goes to port 161, the standard SNMP agent port. Version is never
                    // set here, so the request keeps the GetMessage default, unlike the
                    // GetResponseAsync requests.
                    return memorySocket.GetResponses(getMessage, new System.Net.IPEndPoint(targetAddress, 161));
                }
                finally
                {
                    // The socket is null when the SnmpSocket constructor threw, so only a socket
                    // that was opened gets closed. The finally block runs on both return and
                    // exception.
                    if (memorySocket != null)
                    {
                        memorySocket.Close();
                    }
                }
            });
        }

        /// <summary>
        /// Builds one Get request with a variable for every node name, taking version, community
        /// and, for SNMPv3, the user from the agent entity. An empty array yields a request with no
        /// variables.
        /// </summary>
        public static Task<ResponseMessage> GetResponseAsync(Manager myManager, global::SnmpEntity agentEntity, NodeName[] requestNodeNames, int timeout)
        {
            return Task.Run<ResponseMessage>(() =>
            {
                GetMessage getMessage = new GetMessage();
                getMessage.Version = agentEntity.Version;
                getMessage.Community = agentEntity.Community;
                if (getMessage.Version == SnmpVersion.Three)
                {
                    // If we're using SNMPv3, need to use the Agent entity's User.
                    getMessage.Security.User = agentEntity.User;
                }
                // Add all the requests specified
                foreach (NodeName nodeName in requestNodeNames)
                {
                    getMessage.Variables.Add(myManager.Mib.CreateVariable(nodeName));
                }

                return GetResponse(myManager, agentEntity.EndPoint, getMessage, timeout);
            });
        }

        /// <summary>
        /// Builds the same request as the NodeName overload but for a single node, wrapping the
        /// MibNode in a Variable directly instead of having the manager's MIB create it.
        /// </summary>
        public static Task<ResponseMessage> GetResponseAsync(Manager myManager, global::SnmpEntity agentEntity, MibNode requestMibNode, int timeout)
        {
            return Task.Run<ResponseMessage>(() =>
            {
                GetMessage getMessage = new GetMessage();
                getMessage.Version = agentEntity.Version;
                getMessage.Community = agentEntity.Community;
                if (getMessage.Version == SnmpVersion.Three)
                {
                    // If we're using SNMPv3, need to use the Agent entity's User.
                    getMessage.Security.User = agentEntity.User;
                }
                getMessage.Variables.Add(new Variable(requestMibNode));

                return GetResponse(myManager, agentEntity.EndPoint, getMessage, timeout);
            });
        }

        /// <summary>
        /// Both GetResponseAsync overloads share this method. It sends on a socket of its own, uses
        /// the caller's timeout as the receive timeout, and closes the socket whether GetResponse
        /// returns or throws.
        /// </summary>
        private static ResponseMessage GetResponse(Manager myManager, System.Net.IPEndPoint targetEP, RequestMessage requestMessage, int timeout)
        {
            SnmpSocket memorySocket = null;
            try
            {
                // Created a memory socket with the target agent's endpoint (IP AddressFamily).
                memorySocket = new SnmpSocket(myManager, new IPEndPoint(targetEP.AddressFamily));
                memorySocket.ReceiveTimeout = timeout;
                return memorySocket.GetResponse(requestMessage, targetEP, 3);
            }
            finally
            {
                if (memorySocket != null)
                {
                    memorySocket.Close();
                }
            }
        }


        /// <summary>
        /// Reads a whole table from the agent on a thread-pool task. The receive timeout is fixed
        /// at 200 ms rather than taken from the caller, and the security object carries the
        /// entity's user for every version.
        /// </summary>
        public static Task<Variable[,]> GetTableAsync(MibNode tableNode, Manager mainManager, global::SnmpEntity agentEntity)
        {
            return Task.Run<Variable[,]>(() =>
            {
                SnmpSocket memorySocket = null;
                try
                {
                    memorySocket = new SnmpSocket(mainManager, new IPEndPoint(agentEntity.EndPoint.AddressFamily));
                    memorySocket.ReceiveTimeout = 200;
                    Security security = new Security();
                    security.User = agentEntity.User;
                    // SNMPv1 uses the GetTable overload without the final argument, while other
                    // versions pass an extra 10.
                    if (agentEntity.Version == SnmpVersion.One)
                    {
                        return memorySocket.GetTable(tableNode.Oid, agentEntity.Version, agentEntity.Community, security, agentEntity.EndPoint, 3);
                    }
                    else
                    {
                        return memorySocket.GetTable(tableNode.Oid, agentEntity.Version, agentEntity.Community, security, agentEntity.EndPoint, 3, 10);
                    }
                }
                finally
                {
                    if (memorySocket != null)
                    {
                        memorySocket.Close();
                    }
                }
            });
        }

        /// <summary>
        /// Any notification that is a request, such as an inform, gets the manager's generated
        /// response, sent back to the message's origin. Every notification is then handed to
        /// Marshal for the UI thread, so plain traps are only marshalled.
        /// </summary>
        public static void NotificationReceived(Manager manager, MessageBase notification, object state)
        {
            if (notification is RequestMessage)
            {
                // Can send a response for an InformRequestMessage
                ResponseMessage response = manager.CreateResponse(notification as RequestMessage);

                manager.Send(response, notification.Origin);
            }

            // Marshal this back to the UI thread
            manager.Marshal(new[] { notification }, string.Empty, null);
        }

        /// <summary>
        /// Accepts ids like 1.3.6 and rejects empty text, text with no period like 13, a trailing
        /// period like 1.3. and an empty part like 1..3. A null id throws. The text between periods
        /// is not checked, so a.b also passes.
        /// </summary>
        public static bool ValidateIdQuick(string id)
        {
            // Doing true quick checks to enable things like string partial OID to go through - in the receiving
            // thread, if any of this is improper, the site expecting the data will time out.
            return (!id.EndsWith(SubIdDelimiter) && id != string.Empty && id.IndexOf(SubIdDelimiter) != -1 && !id.Contains(DoublePeriod));
        }
    }
}
