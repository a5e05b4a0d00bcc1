using System;
using System.ComponentModel;

namespace Briderix.Sockets
{
    /// <summary>
    /// Base class to store connection properties
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class Session
    {
        /// <summary>
        /// Initializes a new instance of the Session class
        /// </summary>
        public Session()
        {
            // Both default to the IPv4 any address and port 0.
            LocalEndPoint = new IPEndPoint();
            RemoteEndPoint = new IPEndPoint();
        }

        /// <summary>
        /// Initializes a new instance of the Session class
        /// </summary>
        /// <param name="remoteEP">The IPEndPoint of the remote endpoint to connect to</param>
        public Session(IPEndPoint remoteEP)
        {
            RemoteEndPoint = remoteEP;
            // The local endpoint matches the remote address family so the bind fits the connect;
            // remoteEP must not be null.
            LocalEndPoint = new IPEndPoint(RemoteEndPoint.AddressFamily);
        }

        /// <summary>
        /// Gets or sets the IPEndPoint of the remote endpoint to connect to
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Description("IPEndPoint of the remote server to connect to.")]
        public IPEndPoint RemoteEndPoint { get; set; }

        /// <summary>
        /// Gets or sets the IPEndPoint of the local endpoint to bind to
        /// </summary>
        [Description("Local IPEndPoint to bind to.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public IPEndPoint LocalEndPoint { get; set; }
    }
}
