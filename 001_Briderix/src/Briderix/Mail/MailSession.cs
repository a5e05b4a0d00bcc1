/*
 * Holds the connection settings shared by mail sessions and copies them through Clone. The
 * constructor fills in defaults: a MailSecurity, an 8192-byte block size, three TLS versions and
 * automatic authentication. Clone tests the runtime type, builds a new SmtpSession, ImapSession or
 * MailSession, and copies settings onto it one by one. Endpoint, proxy, security and
 * certificate-collection objects are rebuilt, while other referenced values are assigned as they
 * are.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Briderix.Sockets;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

namespace Briderix.Mail
{
	/// <summary>
	/// Provides parameters for a mail session.
	/// </summary>
	[Serializable]
	public class MailSession: AuthenticatedSession, ICloneable
	{
		/// <summary>
		/// Initilizes a new instance of MailSession.
		/// </summary>
		public MailSession()
		{
			this.Security  = new MailSecurity();
			BlockSize		= 8192;

			// The three flags are combined bitwise, so only these TLS versions are enabled by
			// default; any other SslProtocols value is left out unless a caller sets Protocols.
			this.Security.Protocols = SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
			this.Authentication		= Briderix.Mail.Authentication.Auto;
		}

		/// <summary>
		/// Gets or sets the authentication mechanism to use.
		/// </summary>
		[Category("Authentication"), Description("Authentication technique to use."), DefaultValue(Authentication.Auto)]
		public Authentication Authentication
		{
			get; set;
		}
		
		/// <summary>
		/// Gets or sets the parameters to privacy for this instance.
		/// </summary>
		[Category("Authentication"), Description("Specifies the privacy parameters to use with the mail server."), DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public new MailSecurity Security {
			// The as cast yields null when the base holds a security object of another type, and
			// Clone then fails when it reads Security.Certificates.
			get { return base.Security as MailSecurity; }
			set { base.Security = value; }
		}

		/// <summary>
		/// Gets or sets the buffer size used during file and socket I/O.
		/// </summary>
		[Category("Data"), Description("Gets or sets the buffer size used during file and socket I/O."), DefaultValue(8192)]
		public int BlockSize
		{
			get; set;
		}

		/// <summary>
		/// Needs Security, LocalEndPoint, Proxy and Proxy.RemoteEndPoint to be non-null, because
		/// each branch reads them without checks. SmtpSession is tested before ImapSession, and the
		/// matching branch returns at once.
		/// </summary>
		public virtual object Clone()
		{
			// The clone gets its own collection holding the same certificate objects, so adding or
			// removing certificates on one session does not change the other. The collection is
			// built once and used by whichever branch runs.
			X509CertificateCollection certificates = new X509CertificateCollection();
			foreach(X509Certificate certificate in this.Security.Certificates)
				certificates.Add(certificate);

			string LocalAddress = LocalEndPoint.HostNameOrAddress;

			if(LocalEndPoint.ToString().StartsWith("0.0.0.0:"))
				LocalAddress = IPAddress.Any.ToString();
			
			if(this is SmtpSession)
			{		
				SmtpSession clone	= new SmtpSession();
				
				clone.UseSubmissionPort		= (this as SmtpSession).UseSubmissionPort;

				clone.AutoPipeline			= (this as SmtpSession).AutoPipeline;
				clone.AutoSize				= (this as SmtpSession).AutoSize;
				clone.BlockSize				= this.BlockSize;
				clone.Domain				= this.Domain;
				clone.Username				= this.Username;
				clone.ServicePrincipleName	= this.ServicePrincipleName;
				clone.Password				= this.Password;
				clone.Authentication		= this.Authentication;
				// A new IPEndPoint is built, so the local endpoint object is not shared, while
				// RemoteEndPoint on the next line is the same object in both sessions.
				clone.LocalEndPoint			= new IPEndPoint(LocalAddress, LocalEndPoint.Port);
				clone.RemoteEndPoint		= this.RemoteEndPoint;
				// The proxy and its endpoint are rebuilt from host, port, type and credentials, so
				// the two sessions do not share a Proxy instance.
				clone.Proxy					= new Proxy()
				{
					Password					= this.Proxy.Password,
					RemoteEndPoint				= new IPEndPoint(this.Proxy.RemoteEndPoint.HostNameOrAddress, this.Proxy.RemoteEndPoint.Port),
					Type						= this.Proxy.Type,
					Username					= this.Proxy.Username
				};

				// The selection and validation callbacks are assigned as they are, so both
				// sessions invoke the same delegates.
				clone.Security				= new MailSecurity()
				{
					Encrypt					= this.Security.Encrypt,
					TargetHost				= this.Security.TargetHost,

					CheckCertificateRevocation = this.Security.CheckCertificateRevocation,

					Certificates			= certificates,

					Protocols				= this.Security.Protocols,
					SelectionCallback		= this.Security.SelectionCallback,
					ValidationCallback		= this.Security.ValidationCallback
				};

				return clone;
			}

			if(this is ImapSession)
			{
				ImapSession clone			= new ImapSession();
				
				// Only AutoUtf8 is copied from the ImapSession settings here; PopulateMailboxTree
				// keeps the value set by the ImapSession constructor.
				clone.AutoUtf8				= (this as ImapSession).AutoUtf8;

				clone.BlockSize				= this.BlockSize;
				clone.Domain				= this.Domain;
				clone.Username				= this.Username;
				clone.ServicePrincipleName	= this.ServicePrincipleName;
				clone.Password				= this.Password;
				clone.Authentication		= this.Authentication;
				clone.LocalEndPoint			= new IPEndPoint(LocalAddress, LocalEndPoint.Port);
				clone.RemoteEndPoint		= this.RemoteEndPoint;
				clone.Proxy					= new Proxy()
				{
					Password					= this.Proxy.Password,
					RemoteEndPoint				= new IPEndPoint(this.Proxy.RemoteEndPoint.HostNameOrAddress, this.Proxy.RemoteEndPoint.Port),
					Type						= this.Proxy.Type,
					Username					= this.Proxy.Username
				};

				clone.Security				= new MailSecurity()
				{
					Encrypt					= this.Security.Encrypt,
					TargetHost				= this.Security.TargetHost,

					CheckCertificateRevocation = this.Security.CheckCertificateRevocation,

					Certificates			= certificates,

					Protocols				= this.Security.Protocols,
					SelectionCallback		= this.Security.SelectionCallback,
					ValidationCallback		= this.Security.ValidationCallback
				};

				return clone;
			}
			
			else
			{
				// Any other runtime type, including a further subclass that does not override
				// Clone, comes back as a plain MailSession.
				MailSession clone			= new MailSession();

				clone.BlockSize				= this.BlockSize;
				clone.Domain				= this.Domain;
				clone.Username				= this.Username;
				clone.ServicePrincipleName	= this.ServicePrincipleName;
				clone.Password				= this.Password;
				clone.Authentication		= this.Authentication;
				clone.LocalEndPoint			= new IPEndPoint(LocalAddress, LocalEndPoint.Port);
				clone.RemoteEndPoint		= this.RemoteEndPoint;
				clone.Proxy					= new Proxy()
				{
					Password					= this.Proxy.Password,
					RemoteEndPoint				= new IPEndPoint(this.Proxy.RemoteEndPoint.HostNameOrAddress, this.Proxy.RemoteEndPoint.Port),
					Type						= this.Proxy.Type,
					Username					= this.Proxy.Username
				};

				clone.Security				= new MailSecurity()
				{
					Encrypt					= this.Security.Encrypt,
					TargetHost				= this.Security.TargetHost,

					CheckCertificateRevocation = this.Security.CheckCertificateRevocation,

					Certificates			= certificates,

					Protocols				= this.Security.Protocols,
					SelectionCallback		= this.Security.SelectionCallback,
					ValidationCallback		= this.Security.ValidationCallback
				};

				return clone;
			}
		}
	}
}
