namespace Briderix.Mail
{
	using System.Collections.Generic;
	using System.Threading;
	using System.ComponentModel;
	using Briderix.Sockets;

	/// <summary>
	/// A base class for mail agents.
	/// </summary>
	public class MailBase : ComponentBase
	{
		#region Constants
		internal const int BufferSize = 4096 * 3;
		#endregion

		#region Member Variables
		internal TcpBase transport;
		private bool isDisposed;
		internal MailSession session;
		private string serverGreeting;
		private List<string> capabilities;
		#endregion

		#region Constructors

		/// <summary>
		///	Initializes a new instance of the <see cref="MailBase"/> class.
		/// </summary>
		public MailBase()
		{
			this.transport = new TcpBase();
			// Send and receive time out after 10 seconds.
			this.transport.SocketOption.ReceiveTimeout = this.transport.SocketOption.SendTimeout = 10000;
			transport.Encoding = Part.EncodingMap["default"];
			this.ServerGreeting = string.Empty;

			this.Capabilities = new List<string>();
		}

		/// <summary>
		///		Destroys the instance of this class.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The lock and flag make Dispose safe to call more than once; only the first call
			// releases the transport.
			lock (this.SyncRoot)
			{
				// Allow multiple callers 
				// Do nothing after the first call. 
				if (this.isDisposed == true) 
				{
					return; 
				}
         
				// Clean-up managed and unmanaged resources as necessary
				if (disposing == true && this.transport != null)
				{
					this.transport.Dispose();
				}

				base.Dispose(disposing);
				this.isDisposed = true; 
			}
		}
		#endregion

		#region Public Properties and Methods
		/// <summary>
		///	Gets or sets the encoding profile for this instance of <see cref="MailBase"/>.
		/// </summary>
		/// <value>The encoding profile for this instance.</value>
		public override System.Text.Encoding Encoding
		{
			get
			{
				return this.transport.Encoding;
			}

			set
			{
				this.transport.Encoding = value;
			}
		}
		#endregion

		#region Internal Properties and Methods
		internal void Authenticate2()
		{
			this.transport.AuthenticateAsClient(this.session);
		}
		#endregion

		#region Public Properties and Methods
		/// <summary>
		///	Gets the welcome message from the current session.
		/// </summary>
		/// <value>The welcome message from the current session</value>
		[Browsable(false),
			DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string ServerGreeting
		{
			get
			{
				return this.serverGreeting;
			}

			internal set
			{
				this.serverGreeting = value;
			}
		}

		/// <summary>
		///	Gets a list of features supported by the server.
		/// </summary>
		/// <value>A list of features supported by the server.</value>
		[Browsable(false)]
		public List<string> Capabilities
		{
			get
			{
				return this.capabilities;
			}

			private set
			{
				this.capabilities = value;
			}
		}

		/// <summary>
		/// Queues a user work item.
		/// </summary>
		/// <param name="worker">The method to execute on a thread pool thread.</param>
		/// <param name="state">The object passed to <paramref name="worker"/>.</param>
		public void Start(WaitCallback worker, object state)
		{
			// The caller's state is wrapped in a one-element array; ProcessWorkItem unpacks element
			// 0 and passes it to the worker.
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.RunWorker), new ComponentBase.WorkItem (worker, new object [] { state }));
		}

		internal override void ProcessWorkItem(ComponentBase.WorkItem wi)
		{
			(wi.target as WaitCallback).Invoke(wi.arguments[0]);
		}
		#endregion
	}
}
