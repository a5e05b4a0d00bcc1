#region Using Directives

using System;
using System.Net;
using System.ComponentModel;
using System.Net.NetworkInformation;

#endregion
namespace Briderix.Mail
{
	using Briderix.Sockets;

#if MAIL_OWN_TRANSPORT
	// Session and TcpSession come from Briderix.Sockets (see README); this copy stays out of the build.
	/// <summary>
	/// The Session is used to configure and establish new RFC-compliant TCP connections.
	/// </summary>
	/// <seealso cref="TcpSession" />
	[Serializable()]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class Session
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Session"/> class.
		/// </summary>
		public Session()
		{
			// Both endpoints are created so neither property is null after default construction.
			this.LocalEndPoint = new IPEndPoint();
			this.RemoteEndPoint = new IPEndPoint();
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="Session"/> class.
		/// </summary>
		/// <param name="remoteEP">The remote endpoint.</param>
		public Session(IPEndPoint remoteEP)
		{
			// remoteEP must not be null, because its AddressFamily is read on the next line. The
			// local endpoint takes the same address family, so binding and connecting agree.
			this.RemoteEndPoint = remoteEP;
			this.LocalEndPoint = new IPEndPoint(this.RemoteEndPoint.AddressFamily);
		}

		/// <summary>
		/// Gets or sets the local IPEndPoint to bind to.
		/// </summary>
		[Description("Local IPEndPoint to bind to.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IPEndPoint LocalEndPoint { get; set; }
		/// <summary>
		/// The IPEndPoint of the remote server to connect to.
		/// </summary>
		[Description("IPEndPoint of the remote server to connect to.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public IPEndPoint RemoteEndPoint { get; set; }

	}

	/// <summary>
	/// Encapsulates the <see cref="TcpClient"/> session settings.
	/// </summary>
	/// <seealso cref="Session" />
	/// <seealso cref="AuthenticatedSession" />
	/// <remarks>
	/// Used internally by <see cref="TcpClient"/>. Useful for documentation purposes only.
	/// </remarks>
	[Serializable()]
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class TcpSession : Session
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="TcpSession"/> class.
		/// </summary>
		public TcpSession()
		{
			// Proxy and Security are never null after construction. Callers and the designer,
			// which serializes their content, can therefore set sub-properties directly.
			this.Proxy = new Proxy();
			this.Security = new ClientSecurity();
			// -1 means an infinite timeout. It must match the DefaultValue(-1) attribute, or the
			// designer treats the default as a changed value and serializes it.
			this.ConnectTimeout = -1;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="TcpSession"/> class.
		/// </summary>
		/// <param name="remoteEP">The remote endpoint.</param>
		public TcpSession(IPEndPoint remoteEP)
			: base(remoteEP)
		{
			// This repeats the default constructor's setup. The two must be kept in step.
			this.Proxy = new Proxy();
			this.Security = new ClientSecurity();
			this.ConnectTimeout = -1;
		}

		/// <summary>
		/// Specifies the client-side SSL/TLS protocol options.
		/// </summary>
		/// <seealso cref="ClientSecurity" />
		/// <seealso cref="TcpClient.Secure(ClientSecurity)" />
		/// <example>
		/// <code>
		/// // Setting the Security property
		/// TcpSession session = new TcpSession();
		/// session.Security = ClientSecurity.Tls;/
		/// 
		/// // Setting the Security property with a certificate
		/// clientSession.Security = ClientSecurity.Tls;
		/// clientSession.Security.Certificate.StoreLocation = StoreLocation.CurrentUser;
		/// clientSession.Security.Certificate.StoreName = StoreName.My;
		/// clientSession.Security.Certificate.NameContains = "certname";
		/// </code>
		/// </example> 
		[Description("Specifies the client-side SSL options.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public ClientSecurity Security { get; set; }
		/// <summary>
		/// Defines the optional server proxy configuration.
		/// </summary>
		/// <remarks>
		/// <note>
		/// <para>
		/// For system-level proxy configuration information, see "Proxy Settings" in the 
		/// <see href="http://www.microsoft.com/net">.Net Framework Developer's Guide</see>.
		/// </para>
		/// <para>
		/// For automatic proxy detection see the 
		/// <see cref="Briderix.Mail.WebProxyAutoDetect.AutomaticallyDetectProxySettings()" />
		/// method in the <see cref="Briderix.Mail.WebProxyAutoDetect" /> class.
		/// </para>
		/// </note>
		/// </remarks>
		/// <example>
		/// <code>
		/// // Using a custom proxy session object
		/// tcp.Session.Proxy.Host = "webproxy";
		/// tcp.Session.Proxy.Port = 3128;
		/// 
		/// // Using the static WebProxy.Default configuration
		/// IWebProxy proxy = WebProxy.GetDefaultProxy();
		/// if (proxy != null)
		/// {
		///  tcp.Session.Proxy.Host = proxy.GetProxy(TcpClient.GetUriFromHostname("8.8.8.8")).Host;
		///  tcp.Session.Proxy.Port = proxy.GetProxy(TcpClient.GetUriFromHostname("8.8.8.8")).Port；
		/// }
		/// 
		/// // Using the static WebProxyAutoDetect configuration
		/// WebProxyAutoDetect detect = new WebProxyAutoDetect();
		/// tcp.Session.Proxy.Parse(detect.AutomaticallyDetectProxySettings());
		/// 
		/// // Using a WebProxy object
		/// IWebProxy wp = WebProxy.GetDefaultProxy();
		/// if (wp != null)
		/// {
		/// 	tcp.Session.Proxy.Host = wp.GetProxy(TcpClient.GetUriFromHostname("8.8.8.8")).Host;
		/// 	tcp.Session.Proxy.Port = wp.GetProxy(TcpClient.GetUriFromHostname("8.8.8.8")).Port；
		/// 	if (!wp.IsBypassed(TcpClient.GetUriFromHostname("8.8.8.8"))
		/// 		tcp.Connect("8.8.8.8", 21);
		/// }
		/// </code>
		/// </example>
		/// <seealso cref="Proxy" />
		/// <seealso cref="TcpClient.Connect(String, Int32)" />
		/// <seealso cref="TcpSession" />
		[Category("Design")]
		[Description("Defines the optional server proxy configuration.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Proxy Proxy { get; set; }

		/// <summary>
		/// Gets or sets the connect timeout in milliseconds. Valid values range from 0 to 2,147,483.647 milliseconds. 
		/// The default value is -1 which indicates an infinite time-out period.
		/// </summary>
		[Description("The connect timeout in milliseconds.")]
		[DefaultValue(-1)]
		public Int32 ConnectTimeout { get; set; }
	}

#endif

	/// <summary>
	/// Provides default client connection settings with authentication options.
	/// </summary>
	/// <seealso cref="TcpSession" />
	/// <seealso cref="TcpClient" />
	/// <seealso cref="Proxy" />
	/// <seealso cref="ClientSecurity" />
	[Serializable()]
	public class AuthenticatedSession : TcpSession
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="AuthenticatedSession" /> class.
		/// </summary>
		public AuthenticatedSession()
		{
			// These start as empty strings to match their DefaultValue(""). AuthorizationIdentity
			// is not set here and stays null; the PLAIN builder treats null and empty alike.
			this.Username = System.String.Empty;
			this.Password = System.String.Empty;
			this.Domain = System.String.Empty;
			this.ServicePrincipleName = System.String.Empty;      
		}

		/// <summary>
		/// Gets or sets the domain (used for NTLM/GSSAPI authentication only).
		/// </summary>
		/// <seealso cref="ServicePrincipleName" />
		/// <seealso cref="Session" />
		[Description("Gets or sets the domain (used for GSSAPI and NTLM authentication only).")]
		[DefaultValue("")]
		[Category("Authentication")]
		public System.String Domain { get; set; }
		/// <summary>
		/// Gets or sets the password or OAuth access token used for login.
		/// </summary>
		/// <seealso cref="Username" />
		[DefaultValue("")]
		[Description("Gets or sets the password or OAuth access token used for login.")]
		[Category("Authentication")]
		public System.String Password { get; set; }
		/// <summary>
		/// Service Principle Name (SPN) (used for GSSAPI and NTLM authentication only).
		/// </summary>
		/// <seealso cref="Domain" />
		[Category("Authentication")]
		[Description("Service Principle Name (SPN) (used for GSSAPI and NTLM authentication only).")]
		[DefaultValue("")]
		public System.String ServicePrincipleName { get; set; }
		/// <summary>
		/// Gets or sets the username used for login.
		/// </summary>
		/// <seealso cref="Password" />
		[Description("Gets or sets the username used for login.")]
		[DefaultValue("")]
		[Category("Authentication")]
		public System.String Username { get; set; }
		/// <summary>
		/// Gets or sets the authorization identity used for login with the PLAIN authentication mechanism.
		/// </summary>
		/// <seealso cref="TcpSession" />
		[Description("Gets or sets the authorization identity used for login with the PLAIN authentication mechanism.")]
		[Category("Authentication")]
		[DefaultValue("")]
		public System.String AuthorizationIdentity { get; set; }
	}
}
