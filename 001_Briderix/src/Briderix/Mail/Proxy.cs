using System;
using System.ComponentModel;

namespace Briderix.Mail
{
    /// <summary>
    /// The proxy object contains all the information for the type of proxy to be used.
    /// </summary>
    [Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
    public class Proxy
    {
        /// <summary>
        /// The default constructor initializes the variables.
        /// </summary>
        public Proxy()
        {
            // Empty strings rather than null match the DefaultValue("") attributes below, so a
            // fresh Proxy shows its credentials as unchanged.
            Type = ProxyType.None;
            Password = Username = string.Empty;
            // A fresh endpoint keeps RemoteEndPoint non-null. Because it is serialized by Content,
            // its members are written out in place rather than the object being replaced.
            RemoteEndPoint = new IPEndPoint();
        }

        /// <summary>
        /// The IPEndPoint of the proxy server, which you want to connect to, and its port.
        /// </summary>
        [Description("IPEndPoint of the server proxy to connect to.")]
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public IPEndPoint RemoteEndPoint { get; set; }
        /// <summary>
        /// The username to authenticate with the server proxy.
        /// </summary>
        [Description("The username to send to the server proxy."), DefaultValue("")]
        public string Username { get; set; }
        /// <summary>
        /// The password to authenticate with the server proxy. This is not used in Socks4 connections.
        /// </summary>
        [Description("The password to send to the server proxy. Not used for Socks4."), DefaultValue("")]
        public string Password { get; set; }
        /// <summary>
        /// The type of the server proxy.
        /// </summary>
        [Description("The type of server proxy desired."), DefaultValue(ProxyType.None)]
        public ProxyType Type { get; set; }
    }
}
