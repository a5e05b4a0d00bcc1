using System;
using System.Threading;
using System.ComponentModel;
using System.Net.Sockets;

namespace Briderix.Sockets
{
	/// <summary>
	/// The Udp Component integrates worker thread operation and a concise UDP model
	/// </summary>
	[LicenseProvider(typeof(LicenseProvider))]
	[ToolboxItem(true)]
	[Description("The Udp Component integrates worker thread operation and a concise UDP model")]
	public class Udp : UdpBase
	{
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Initializes a new instance of the Udp class.
		/// </summary>
		public Udp()
			: this(null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the Udp class.
		/// </summary>
		/// <param name="container">The container that contains the Udp.</param>
		public Udp(System.ComponentModel.IContainer container)
			: base()
		{
			if (container != null)
				container.Add(this);

			// This runs after the container registration, so the components field is set whether
			// or not a container was given.
			this.InitializeComponent();
		}

		/// <summary>
		/// Releases the unmanaged resources and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">defines whether called from the IDisposable.dispose.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Close runs only on explicit disposal, before the base releases its own
				// resources. A finalizer call with disposing false skips it.
				this.Close();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

		/// <summary>
		/// A callback for ThreadPool.
		/// </summary>
		/// <param name="worker">The worker thread.</param>
		/// <param name="state">User data.</param>
		[Obsolete("The Start method is obsolete for .NET 4.5, Task.Run should be used instead.")]
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void Start(WaitCallback worker, object state)
		{
			// This queues the same packing as Tcp.Start: the worker as Function and the state in a
			// one-element array. ExecuteWorkItem unwraps it as Parameters[0] on the pool thread.
			ThreadPool.QueueUserWorkItem(this.BeginStart, new ComponentBase.CallbackState(worker, new object[] { state }));
		}

		/// <summary>
		/// Invokes the delegate.
		/// </summary>
		/// <param name="state">user data.</param>
		internal override void ExecuteWorkItem(ComponentBase.CallbackState state)
		{
			(state.Function as WaitCallback).Invoke(state.Parameters[0]);
		}
	}
}
