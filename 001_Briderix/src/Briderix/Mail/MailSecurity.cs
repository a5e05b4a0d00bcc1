using System;
using System.ComponentModel;
using Briderix.Sockets;

namespace Briderix.Mail
{
	/// <summary>
	/// Privacy parameters options.
	/// </summary>
	[Serializable, TypeConverter(typeof(ExpandableObjectConverter))]
	public class MailSecurity: ClientSecurity
	{
		private Encrypt m_Encrypt;

		/// <summary>
		/// Gets or sets the privacy parameters to use.
		/// </summary>
		[DefaultValue(Briderix.Mail.Encrypt.None)]
		public Encrypt Encrypt
		{
			get { return m_Encrypt; }
			set { m_Encrypt = value; }
		}
	}
}
