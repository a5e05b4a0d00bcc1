namespace Briderix.Sockets
{
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Net.Security;
	using System.Runtime.Serialization;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>Class to hold security properties.</summary>
	[Serializable()]
	public class Security
	{
		/// <summary>Instantiates a new <see cref="Security"/>.</summary>
		public Security()
		{
			// These defaults must stay equal to the DefaultValue attribute on Protocols, or
			// designers will serialize them as changed.
			this.Protocols = System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12;
			// This matches DefaultValue(false), so revocation is not checked unless enabled.
			this.CheckCertificateRevocation = false;
		}
		/// <summary>Gets or sets a value indicating whether the certificate revocation list is checked during authentication.</summary>
		[Description("Indicates whether the certificate revocation list is checked during authentication."), DefaultValue(false)]
		public Boolean CheckCertificateRevocation { get; set; }
		/// <summary>Gets or sets a <see cref="RemoteCertificateValidationCallback"/>.</summary>
		[NonSerialized()]
		public RemoteCertificateValidationCallback ValidationCallback;
		/// <summary>Gets or sets the <see cref="System.Security.Authentication.SslProtocols"/> available for authentication.</summary>
		[Description("Gets or sets the SSL/TLS Protocols available for authentication."), DefaultValue(System.Security.Authentication.SslProtocols.Tls | System.Security.Authentication.SslProtocols.Tls11 | System.Security.Authentication.SslProtocols.Tls12)]
		public System.Security.Authentication.SslProtocols Protocols { get; set; }
	}

    /// <summary>Class to hold client security properties.</summary>
	[Serializable()]
	public class ClientSecurity : Security
	{
		/// <summary>Instantiates a new <see cref="ClientSecurity"/>.</summary>
		public ClientSecurity()
		{
			this.TargetHost = String.Empty;
			// Certificates starts as an empty collection so that serializing can always enumerate
			// it.
			this.Certificates = new System.Security.Cryptography.X509Certificates.X509CertificateCollection();
		}
		/// <summary>Gets or sets the local <see cref="T:System.Security.Cryptography.X509Certificates.X509Certificate2Collection"/> containing <see cref="System.Security.Cryptography.X509Certificates.X509Certificate2"/> certificates.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[field: NonSerialized()]
		public System.Security.Cryptography.X509Certificates.X509CertificateCollection Certificates { get; set; }
		/// <summary>The certificates as they are serialized: their raw data (Mono can't serialize an X509Certificate).</summary>
		private byte[][] certificateData;
		[OnSerializing()]
		private void OnSerializing(StreamingContext context)
		{
			// Certificates is not serialized itself. Only each certificate's raw encoded data is
			// stored, so private keys do not survive a round trip.
			this.certificateData = this.Certificates.Cast<X509Certificate>().Select(c => c.GetRawCertData()).ToArray();
		}
		[OnDeserialized()]
		private void OnDeserialized(StreamingContext context)
		{
			// Certificates are rebuilt as X509Certificate2 from the stored raw data;
			// certificateData must be present in the stream.
			this.Certificates = new X509CertificateCollection(this.certificateData.Select(d => new X509Certificate2(d)).ToArray());
		}
		/// <summary>Gets or sets a <see cref="LocalCertificateSelectionCallback"/>.</summary>
		[NonSerialized()]
		public LocalCertificateSelectionCallback SelectionCallback;
		/// <summary>Gets or sets the <see cref="String"/> name of the <see cref="H:System.Net.Security.SslStream.Host"/> for which the <see cref="T:System.Security.Cryptography.X509Certificates.X509Certificate2Collection"/> is for.</summary>
		[Description("Gets or sets the remote host to be authenticated."), DefaultValue("")]
		public String TargetHost { get; set; }
	}

    /// <summary>Class to hold server security properties.</summary>
	[Serializable()]
	public class ServerSecurity : Security
	{
		/// <summary>Instantiates a new <see cref="ServerSecurity"/>.</summary>
		public ServerSecurity()
		{
			// No server certificate is set by default; one has to be assigned before use.
			this.Certificate = null;
			this.RequireClientCertificate = false;
		}
		/// <summary>Gets or sets a value indicating whether the server requires a client certificate.</summary>
		[Description("Indicates whether the server requires a client certificate."), DefaultValue(false)]
		public Boolean RequireClientCertificate { get; set; }
		/// <summary>Gets or sets a <see cref="T:System.Security.Cryptography.X509Certificates.X509Certificate2"/> to be used server side.</summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate Certificate { get; set; }
	}
}
