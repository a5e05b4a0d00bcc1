using System;
using System.Net.Sockets;
using System.ComponentModel;

namespace Briderix.Sockets
{
    /// <summary>
    /// Used when opening a connection using TcpBase
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class TcpSession : Session
    {
        /// <summary>
        /// Initializes a new instance of the TcpSession class
        /// </summary>
        public TcpSession()
            : base()
        {
            // Proxy and Security always start non-null, so callers can set their members directly.
            Proxy = new Proxy();
            Security = new ClientSecurity();
            // -1 is the default timeout setting; the attribute default matches it so the designer
            // does not serialize it.
            ConnectTimeout = -1;
        }

        /// <summary>
        /// Initializes a new instance of the TcpSession class
        /// </summary>
        /// <param name="remoteEP">The IP endpoint of the remote server to connect to</param>
        public TcpSession(IPEndPoint remoteEP)
            : base(remoteEP)
        {
            // Matches the parameterless constructor so both give the same defaults.
            Proxy = new Proxy();
            Security = new ClientSecurity();
            ConnectTimeout = -1;
        }

        /// <summary>
        /// Gets or sets the client-side SSL configuration
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Description("Specifies the client-side SSL options.")]
        public ClientSecurity Security { get; set; }

        /// <summary>
        /// Gets or sets the proxy information used to connect to the remote server
        /// </summary>
        [Description("Defines the optional server proxy configuration.")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Category("Design")]
        public Proxy Proxy { get; set; }

        /// <summary>
        /// Gets or sets the connect timeout in milliseconds
        /// </summary>
        [Description("The connect timeout in milliseconds.")]
        [DefaultValue(-1)]
        public int ConnectTimeout { get; set; }
    }
}
