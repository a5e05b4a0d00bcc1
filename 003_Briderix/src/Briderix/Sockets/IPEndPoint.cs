using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.Security.Permissions;

namespace Briderix.Sockets
{
    /// <summary>
    /// Represents a network endpoint as an IP address and a port number.
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class IPEndPoint : System.Net.IPEndPoint
    {
        /// <summary>
        /// Stays empty when the endpoint was built from an IPAddress instead of a string.
        /// </summary>
        private string m_HostNameOrAddress = string.Empty;

        /// <summary>
        /// Number of extra ports past Port that BindToPortRange may try; 0 tries only Port.
        /// </summary>
        public int Range;

        /// <summary>
        /// Initializes a new instance of the Briderix.Sockets.IPEndPoint class with any IPv4 address and port 0.
        /// </summary>
        /// <remarks>The address is a copy: Mono's IPAddress.Any and IPv6Any are read-only instances that can't be serialized.</remarks>
        public IPEndPoint()
            : base(new IPAddress(IPAddress.Any.GetAddressBytes()), 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Briderix.Sockets.IPEndPoint class with the any address of the
        /// specified address family and port 0.
        /// </summary>
        /// <param name="addressFamily">The address family of the endpoint</param>
        public IPEndPoint(AddressFamily addressFamily)
            : base(new IPAddress((addressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any).GetAddressBytes()), 0)
        {
        }

        /// <summary>
        /// Initializes a new instance of the Briderix.Sockets.IPEndPoint class with the specified address and port.
        /// </summary>
        /// <param name="address">The IP address of the Internet host. Use the Address property to retrieve the IP address of the host. </param>
        /// <param name="port">The service port number associated with this Briderix.Sockets.IPEndPoint instance. Use the Port property to retrieve the port number. </param>
        /// <exception cref="System.ArgumentException">The Briderix.Sockets.IPEndPoint instance cannot use all information in address.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Port is not in the range System.Net.IPEndPoint.MinPort to System.Net.IPEndPoint.MaxPort or address is null </exception>
        public IPEndPoint(IPAddress address, int port)
            : base(address, port) 
        {            
        }

        /// <summary>
        /// Initializes a new instance of the Briderix.Sockets.IPEndPoint class with the specified address, port and port range.
        /// </summary>
        /// <param name="address">The IP address of the Internet host. Use the Address property to retrieve the IP address of the host. </param>
        /// <param name="port">The service port number associated with this Briderix.Sockets.IPEndPoint instance. Use the Port property to retrieve the port number. </param>
        /// <param name="range">The contiguous port range to attempt to bind to if the specified port is not available</param>
        /// <exception cref="System.ArgumentException">The Briderix.Sockets.IPEndPoint instance cannot use all information in address.</exception>
        /// <exception cref="System.ArgumentOutOfRangeException">Port is not in the range System.Net.IPEndPoint.MinPort to System.Net.IPEndPoint.MaxPort or address is null </exception>
        public IPEndPoint(IPAddress address, int port, int range)
            : base(address, port)
        {
            Range = range;
        }

        /// <summary>
        /// Create a new instance of the IPEndPoint class with the specified hostname or IP address.
        /// </summary>
        /// <param name="hostNameOrAddress">Resolves to an IP address, or represents an actual IP address</param>
        /// <exception cref="System.Exception">The hostname or IP address is null or invalid </exception>
        public IPEndPoint(string hostNameOrAddress)
            : base(ResolveHost(hostNameOrAddress, AddressFamily.InterNetwork), 0)
        {
            m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Create a new instance of the IPEndPoint class with the specified hostname or IP address and port.
        /// </summary>
        /// <param name="hostNameOrAddress">Resolves to an IP address, or represents an actual IP address</param>
        /// <param name="port">The service port number associated with this Briderix.Sockets.IPEndPoint instance. Use the Port property to retrieve the port number.</param>
        /// <exception cref="System.Exception">The hostname or IP address is null or invalid </exception>
        public IPEndPoint(string hostNameOrAddress, int port)
            : base(ResolveHost(hostNameOrAddress, AddressFamily.InterNetwork), port)
        {
            m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Create a new instance of the IPEndPoint class with the specified hostname or IP address and port.
        /// </summary>
        /// <param name="hostNameOrAddress">Resolves to an IP address, or represents an actual IP address</param>
        /// <param name="addressFamily">The address family to resolve</param>
        /// <param name="port">The service port number associated with this Briderix.Sockets.IPEndPoint instance. Use the Port property to retrieve the port number.</param>
        /// <exception cref="System.Exception">The hostname or IP address is null or invalid </exception>
        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port)
            : base(ResolveHost(hostNameOrAddress, addressFamily), port)
        {
            m_HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// Create a new instance of the IPEndPoint class with the specified hostname or IP address and port.
        /// </summary>
        /// <param name="hostNameOrAddress">Resolves to an IP address, or represents an actual IP address</param>
        /// <param name="addressFamily">The address family to resolve</param>
        /// <param name="port">The service port number associated with this Briderix.Sockets.IPEndPoint instance. Use the Port property to retrieve the port number.</param>
        /// <param name="range">The contiguous port range to attempt to bind to if the specified port is not available</param>
        /// <exception cref="System.Exception">The hostname or IP address is null or invalid </exception>
        public IPEndPoint(string hostNameOrAddress, AddressFamily addressFamily, int port, int range)
            : base(ResolveHost(hostNameOrAddress, addressFamily), port)
        {
            m_HostNameOrAddress = hostNameOrAddress;
            Range = range;
        }

        /// <summary>
        /// Create a new instance of the IPEndPoint class with the specified hostname or IP address and port. Avoids
        /// hostname lookups for address use.
        /// </summary>
        /// <param name="hostNameOrAddress">Resolves to an IP address, or represents an actual IP address</param>
        /// <param name="address">A valid IP address</param>
        /// <param name="port">The service port number associated with this Briderix.Sockets.IPEndPoint instance. Use the Port property to retrieve the port number.</param>
        /// <param name="range">The contiguous port range to attempt to bind to if the specified port is not available</param>
        /// <exception cref="System.Exception">The hostname or IP address is null or invalid </exception>
        public IPEndPoint(string hostNameOrAddress, string address, int port, int range)
            : base(IPAddress.Parse(address), port)
        {
            m_HostNameOrAddress = hostNameOrAddress;
            Range = range;
        }

        /// <summary>
        /// Represents a string value that can resolved to either an IP address or DNS entry etc.
        /// </summary>
        [RefreshProperties(RefreshProperties.All)]
        [Description("The string value that was resolved to create this IPEndPoint.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string HostNameOrAddress
        {
            get
            {
                return m_HostNameOrAddress;
            }
            set 
            {
                // Resolved first so a failed lookup throws before the stored string changes,
                // keeping both in step.
                Address = ResolveHost(value, AddressFamily);
                m_HostNameOrAddress = value;
            }
        }

        /// <summary>
        /// The value that was used to create this IPEndPOint.  It also includes
        /// the port number appended.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Description("The host name or address used to create this IPEndPoint with ':port' appended.")]
        [RefreshProperties(RefreshProperties.All)]
        public string HostNameOrAddressColonPort
        {
            get
            {
                // Enclose IPv6 addresses in brackets
                if (m_HostNameOrAddress.Contains(":"))
                {
                    // Trim returns a new string that is discarded, so surrounding spaces stay in
                    // the output.
                    m_HostNameOrAddress.Trim();
                    StringBuilder hostNameOrAddressColonPort = new StringBuilder();

                    // Brackets already in the stored string are not doubled.
                    if (m_HostNameOrAddress.StartsWith("[", false, System.Globalization.CultureInfo.InvariantCulture) == false)
                    {
                        hostNameOrAddressColonPort.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", "[");
                    }
                    hostNameOrAddressColonPort.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", m_HostNameOrAddress);
                    if (m_HostNameOrAddress.EndsWith("]", false, System.Globalization.CultureInfo.InvariantCulture) == false)
                    {
                        hostNameOrAddressColonPort.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}", "]");
                    }
                    return hostNameOrAddressColonPort.ToString() + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                else
                {
                    // Host names and IPv4 addresses give e.g. "host:8080".
                    return m_HostNameOrAddress + ":" + Port.ToString();
                }
            }
        }

        /// <summary>
        /// Gets or sets the port number of the System.Net.IPEndPoint.
        /// </summary>
        /// <returns>
        /// An System.Int32 value in the range System.Net.IPEndPoint.MinPort to System.Net.IPEndPoint.MaxPort indicating the port number of the System.Net.IPEndPoint.
        /// </returns>
        /// <exception cref="System.ArgumentOutOfRangeException">The value specified for a set operation is not in the range System.Net.IPEndPoint.MinPort to System.Net.IPEndPoint.MaxPort.</exception>
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue(0)]
        [Description("Gets or sets the port number of the endpoint.")]
        public new int Port
        {
            get
            {
                return base.Port;
            }
            set
            {
                base.Port = value;
            }
        }

        /// <summary>
        /// Returns the IP address of the endpoint.
        /// </summary>
        /// <returns>
        /// A System.Net.IPAddress instance containing the IP address of the endpoint.
        /// </returns>
        [Description("Gets the address of the endpoint.")]
        public new IPAddress Address
        {
            get
            {
                return base.Address;
            }
            set
            {
                base.Address = value;
            }
        }

        private bool IPAddressSpecified()
        {
            return !Address.Equals(new IPAddress(UInt32.MinValue));
        }

        internal void BindToPortRange(Socket socket)
        {
            try
            {
                // An Assert that fails is ignored; Bind then runs under the caller's own
                // permissions.
                new SocketPermission(PermissionState.Unrestricted).Assert();
            }
            catch 
            { 
            }

            // Example: Port 5000 with Range 3 tries 5000 through 5003, four ports.
            int highestPort = this.Port + this.Range;

            for (int port = this.Port; port <= highestPort; port++)
            {
                try
                {
                    // The first port that binds wins and the loop ends.
                    socket.Bind(new IPEndPoint(Address, port));
                    break;
                }
                catch (Exception)
                {
                    // Only the error from the last port is rethrown; earlier failures are dropped.
                    if (port == highestPort)
                    {
                        throw; // last iteration
                    }
                    // else try another port
                }
            }
        }

        // Returns an IP address from a hostname or IP address string
        private static IPAddress ResolveHost(string hostNameOrAddress, AddressFamily addressFamily)
        {
            IPAddress address;
            // Address literals are returned whatever their family; addressFamily applies only to
            // DNS results.
            if (IPAddress.TryParse(hostNameOrAddress, out address))
            {
                return address;
            }

            if (!string.IsNullOrEmpty(hostNameOrAddress))
            {
                // Converts internationalized names to ASCII form before the DNS query.
                hostNameOrAddress = new IdnMapping().GetAscii(hostNameOrAddress);
            }

            // Takes the first DNS result of the requested family in returned order.
            foreach (IPAddress address2 in System.Net.Dns.GetHostAddresses(hostNameOrAddress))
            {
                if (address2.AddressFamily == addressFamily)
                {
                    return address2;
                }
            }

            // Also thrown when DNS returns addresses but none of the requested family.
            throw new SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
        }
    }
}
