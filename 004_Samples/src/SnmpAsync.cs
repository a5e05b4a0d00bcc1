using System.Net;
using System.Threading.Tasks;
using Briderix.Snmp;

/// <summary>
/// Asynchronously send SNMP messages and wait for responses.
/// </summary>
internal class SnmpAsync
{
    private const string Dot = ".";
    private const string DoubleDot = "..";

    /// <summary>
    /// Indexed by the generic trap number carried in SNMPv1 traps, so entry order must stay 0
    /// through 6; a value above 6 has no name here and indexing with it throws.
    /// </summary>
    public static string[] TrapTypeNames = { "coldStart (0)",
                                             "warmStart (1)",
                                             "linkDown (2)",
                                             "linkUp (3)",
                                             "authenticationFailure (4)",
                                             "egpNeighborLoss (5)",
                                             "enterpriseSpecific (6)" };

    /// <summary>
    /// Asynchronously gets responses from IPv4, IPv6, or dual-mode agents. Use this method when supporting agents using SNMPv1 or SNMPv2c (community-based security model).
    /// </summary>
    /// <param name="manager">Snmp manager instance.</param>
    /// <param name="address">Any IPv4, IPv6, or 0.0.0.0/::0 general address; the latter two imply dual-mode support.</param>
    /// <param name="community">Community string used for authentication.</param>
    /// <param name="timeout">Time period to wait for responses, in milliseconds.</param>
    /// <returns>An array of responses.</returns>
    public static Task<ResponseMessage[]> GetResponsesAsync(Manager manager, IPAddress address, string community, int timeout)
    {
        // The blocking socket call runs on a pool thread so the caller's UI thread keeps
        // responding while waiting for the timeout to elapse.
        return Task.Run(() =>
        {
            SnmpSocket socket = null;

            var message = new GetMessage();
            message.Community = community;
            // Both sysDescr and sysName are requested in one GET, so each response carries the
            // description and name of one agent.
            message.Variables.Add(manager.Mib.CreateVariable(NodeName.SysDescr));
            message.Variables.Add(manager.Mib.CreateVariable(NodeName.SysName));

            try
            {
                // The local endpoint takes only the target's address family, so an IPv4 target
                // gets an IPv4 socket and an IPv6 or ::0 target gets an IPv6 one.
                socket = new SnmpSocket(manager, new Briderix.Sockets.IPEndPoint(address.AddressFamily))
                    {
                        ReceiveTimeout = timeout
                    };

                // Collects every response that arrives within ReceiveTimeout; an empty array means
                // no agent answered in time.
                return socket.GetResponses(message);
            }
            finally
            {
                // Close runs whether GetResponses returns or throws; the null check covers a
                // constructor that threw before assignment.
                if (socket != null)
                    socket.Close();
            }
        });
    }

    /// <summary>
    /// Asynchronously gets a response from an IPv4, or IPv6 agent. Use this method when supporting agents using SNMPv1, SNMPv2c, or SNMPv3.
    /// </summary>
    /// <param name="manager">Snmp manager instance.</param>
    /// <param name="entity">Entity identified by an IPv4 or IPv6 endpoint.</param>
    /// <param name="nodeNames">Array of items for which to collect information.</param>
    /// <param name="timeout">Time, in milliseconds, to wait for the response.</param>
    /// <returns>Task containing the response message.</returns>
    public static Task<ResponseMessage> GetVariablesAsync(Manager manager, SnmpEntity entity, NodeName[] nodeNames, int timeout)
    {
        return Task.Run(() =>
        {
            var message = new GetMessage();
            message.Version = entity.Version;
            message.Community = entity.Community;
            // Only SNMPv3 carries a user; for V1 and V2c the community string alone authenticates.
            if (message.Version == SnmpVersion.V3)
            {
                message.Security.User = entity.User;
            }

            // An empty nodeNames array still sends a GET, just with no variables.
            foreach (var name in nodeNames)
            {
                message.Variables.Add(manager.Mib.CreateVariable(name));
            }

            return GetResponse(manager, entity.EndPoint, message, timeout);
        });
    }

    /// <summary>
    /// Asynchronously gets a response from an agent. Use this method when supporting agents using SNMPv1, SNMPv2c, or SNMPv3.
    /// </summary>
    /// <param name="manager">Snmp manager instance.</param>
    /// <param name="entity">Entity with one of the following valid endpoint addresses: IPv4, IPv6, 0.0.0.0, ::0.</param>
    /// <param name="node">A single MIB tree node instance.</param>
    /// <param name="timeout">Time, in milliseconds, to wait for the response.</param>
    /// <returns>Task containing the response message.</returns>
    public static Task<ResponseMessage> GetVariableAsync(Manager manager, SnmpEntity entity, MibNode node, int timeout)
    {
        return Task.Run(() =>
        {
            var message = new GetMessage();
            message.Version = entity.Version;
            message.Community = entity.Community;
            if (message.Version == SnmpVersion.V3)
            {
                message.Security.User = entity.User;
            }

            message.Variables.Add(new Variable(node));

            return GetResponse(manager, entity.EndPoint, message, timeout);
        });
    }

    /// <summary>
    /// Synchronously gets a response from an agent.
    /// </summary>
    /// <param name="manager"></param>
    /// <param name="address"></param>
    /// <param name="message"></param>
    /// <param name="timeout"></param>
    /// <returns>The first response received from the ip address specified.</returns>
    static ResponseMessage GetResponse(Manager manager, System.Net.IPEndPoint address, RequestMessage message, int timeout)
    {
        SnmpSocket socket = null;
        try
        {
            socket = new SnmpSocket(manager, new Briderix.Sockets.IPEndPoint(address.AddressFamily));
            socket.ReceiveTimeout = timeout;
            // The request is tried up to 3 times, each waiting up to the given timeout, so the
            // worst-case wait is about three timeouts.
            return socket.GetResponse(message, address, 3);
        }
        finally
        {
            if (socket != null)
                socket.Close();
        }
    }

    /// <summary>
    /// Asynchronously returns an object containing the SNMP table data corresponding to the specified MIB table node. For SNMPv1 agents, this method uses GET NEXT. For SNMPv2 and 3 agents, GET BULK is used. This method will traverse and return all rows of the table.
    /// </summary>
    /// <param name="node">MIB tree node instance of a table.</param>
    /// <param name="manager">Manager instance.</param>
    /// <param name="entity">Entity object containing endpoint, version, community, etc. information.</param>
    /// <returns>Returns a task that contains an object containing row data rotated 90 degrees.</returns>
    public static Task<Variable[,]> GetTableAsync(MibNode node, Manager manager, SnmpEntity entity)
    {
        return Task.Run(() =>
        {
            SnmpSocket socket = null;

            try
            {
                // A fixed 200 ms receive timeout applies to each table request instead of a
                // caller-supplied value.
                socket = new SnmpSocket(manager, new Briderix.Sockets.IPEndPoint(entity.EndPoint.AddressFamily)) { ReceiveTimeout = 200 };
                var security = new Security();
                security.User = entity.User;

                // SNMPv1 has no GET BULK, so V1 uses the overload without a repeat count; V2c and
                // V3 use the overload that also takes 10.
                return entity.Version == SnmpVersion.V1 ? socket.GetTable(node.Oid, entity.Version, entity.Community, security, entity.EndPoint, 3) :
                                                          socket.GetTable(node.Oid, entity.Version, entity.Community, security, entity.EndPoint, 3, 10);
            }
            finally
            {
                if (socket != null)
                    socket.Close();
            }
        });
    }

    /// <summary>
    /// Sends a response for request messages, then passes the message to the Marshal method.
    /// </summary>
    /// <param name="manager">Manager instance to use to send the response message.</param>
    /// <param name="message">Message instance to process.</param>
    /// <param name="state">Optional user-supplied state object.</param>
    public static void ProcessMessage(Manager manager, MessageBase message, object state)
    {
        // Notification types require a response be sent, too.
        if (message is RequestMessage)
        {
            // Only request-type messages, such as informs, get a response; traps are not requests
            // and are only marshaled.
            var response = manager.CreateResponse(message as RequestMessage);
            manager.Send(response, message.Origin);
        }

        // Hands the message to the manager's Marshal so whoever handles it there sees it; Marshal
        // is called even when a response was sent.
        manager.Marshal(new[] { message }, string.Empty, null);
    }

    /// <summary>
    /// Gets a value indicating whether the specified text has the form of a dotted host name.
    /// </summary>
    /// <param name="hostName">Host name to check.</param>
    /// <returns>True, if the host name is valid; otherwise false.</returns>
    public static bool IsValidHostName(string hostName)
    {
        // Rejects empty text, a trailing dot, text with no dot and consecutive dots;
        // "host.example" passes, "host" and "a..b" fail. A null hostName throws on EndsWith before
        // the empty check runs.
        return !hostName.EndsWith(Dot) && hostName != string.Empty && hostName.IndexOf(Dot) != -1 && !hostName.Contains(DoubleDot);
    }
}
