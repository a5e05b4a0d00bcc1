#region Using Directives

using System;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.ComponentModel.Design;

#endregion

namespace Briderix
{
	/// <summary>
	/// Exposes the base properties and methods of component based Briderix.Mail classes.
	/// </summary>
	[ToolboxItem(false)]
	public class ComponentBase : Component
	{
		private ISynchronizeInvoke synchronizingObject;
		private Object syncRoot;
		private Encoding textEncoding;
		private Object customObject;

		/// <summary>
		/// SyncRoot is set before the license check so it exists however construction proceeds. If
		/// the check throws, no instance is returned.
		/// </summary>
		internal ComponentBase()
		{
			this.SyncRoot = new Object();

			// GetType() checks the concrete derived type, not ComponentBase.
			Briderix.Common.LicenseManager.CheckLicense(this.GetType());

			// Any exception from Encoding.Default is swallowed, which leaves Encoding null. Code
			// that reads Encoding must allow for null.
			try
			{
				this.Encoding = Encoding.Default;
			}
			catch { }

			this.Tag = null;
		}

		#region Threading
		/// <summary>
		/// Despite its name, this runs entryPoint synchronously on the calling thread. The whole
		/// userState array becomes the single argument.
		/// </summary>
		internal void StartThread(ParameterizedThreadStart entryPoint, params Object[] userState)
		{
			Boolean destroyedThread = false;

			this.InvokeThread(entryPoint, ref destroyedThread, userState);
		}
		/// <summary>
		/// Calls entryPoint directly on the current thread, so exceptions propagate to the caller.
		/// </summary>
		internal void InvokeThread(ParameterizedThreadStart entryPoint, ref Boolean destroyedThread, params Object[] userState)
		{
			entryPoint.Invoke(userState);
		}
		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the object used to marshal data to the UI thread (for raising events).
		/// </summary>
		/// <value>The <see cref="ISynchronizeInvoke"/> object used to marshal data to the UI thread.</value>
		/// <seealso cref="ISynchronizeInvoke" />
		/// <seealso cref="Marshal(String, Object)" />
		/// <seealso cref="Marshal(Exception)" />
		[DefaultValue(null)]
		[Description("The object used to marshal data to the UI thread (for raising events).")]
		[Category("Marshaling Data")]
		public ISynchronizeInvoke SynchronizingObject
		{
			// If no object was set explicitly, in design mode this adopts the designer's root
			// component when it implements ISynchronizeInvoke, and caches it. Outside design mode,
			// or if the lookup throws, it returns null.
			get
			{
				try 
				{
					if (this.synchronizingObject == null) 
					{    // if they didn't set it explicitly 
						if (this.DesignMode) 
						{    // ask the component's designer 
							IDesignerHost designerHost = (IDesignerHost)this.GetService(typeof(IDesignerHost));
							if (designerHost != null && designerHost.RootComponent != null) 
							{
								if (designerHost.RootComponent is ISynchronizeInvoke) 
									this.synchronizingObject = designerHost.RootComponent as ISynchronizeInvoke;
							}
						}
					}
				} 
				catch (Exception) { }
				return synchronizingObject;
			} 
			set 
			{
				synchronizingObject = value;
			}
		}

		/// <summary>
		/// Gets the object used to synchronize method calls.
		/// </summary>
		/// <value>The object used to synchronize method calls.</value>
		[Browsable(false)]
		public object SyncRoot
		{
			get { return this.syncRoot; }
			private set { this.syncRoot = value; }
		}
		#endregion

		#region Methods

		/// <summary>
		/// Marshals data to the UI thread (for raising the <see cref="UserState" /> event).
		/// </summary>
		/// <param name="message">A string object to deliver as sender.</param>
		/// <param name="state">A string object to deliver as sender.</param> 
		/// <seealso cref="UserStateEventArgs" />
		/// <seealso cref="EventArgs" />
		/// <seealso cref="UserState" />
		/// <seealso cref="Marshal(Exception)" />
		/// <example>
		/// <code>
		/// void Connect_Session()
		/// {
		///		// Initialize objects
		///		Ftp_Client = new FtpClient();
		///		Ftp_Client.Marshal("User Event Fired", null);
		///		// Connect to server and login
		///		try
		///		{
		///			// Connect Session with Host, Username, Password.          
		///			Ftp_Client.Connect("Hostname", "Username", "Password");           
		///		}
		///		catch (Exception)
		///		{
		///			// Log Exception to console
		///			Log.WriteOut("Login failed", true);
		///		}
		/// }
		/// private void Ftp_Client_UserState(object sender,UserStateEventArgs e)
		/// {
		///     Log.WriteOut(e.Message, true);
		/// }
		/// </code>
		/// </example>
		public void Marshal(System.String message, Object state)
		{
			OnUserState(new UserStateEventArgs(message, state));
		}
		/// <summary>
		/// Marshals data to the UI thread (for raising the <see cref="Error" /> event).
		/// </summary>
		/// <param name="exception">Exception object to deliver as sender.</param>
		/// <seealso cref="ErrorEventArgs" />
		/// <seealso cref="System::Exception" />
		/// <seealso cref="Error" />
		/// <seealso cref="Marshal(String, Object)" />
		/// <example>
		/// <code>
		/// Log log = new Log();
		/// void Connect_Session()
		/// {
		///		// Initialize objects
		///		Ftp_Client = new FtpClient();
		///		Ftp_Client.UserState += new UserStateEventHandler(Ftp_Client_UserState);
		///		// Connect to server and login
		///		try
		///		{
		///			// Connect Session with Host, Username, Password.          
		///			Ftp_Client.Connect("Hostname", "Username", "Password");           
		///		}
		///		catch (Exception x)
		///		{
		///			Ftp_Client.Marshal(x);
		///		}
		/// }
		/// private void Ftp_Client_Error(object sender, UserStateEventArgs e)
		/// {
		///     log.WriteOut(e.Exception.Message, true);
		/// }
		/// </code>
		/// </example>
		public void Marshal(Exception exception)
		{
			this.OnError(new ErrorEventArgs(exception));
		}

		/// <summary>
		/// Does nothing by default; derived classes override it. RunWorker may pass null when its
		/// argument is not a WorkItem.
		/// </summary>
		internal virtual void ProcessWorkItem(WorkItem e)
		{
		}
		/// <summary>
		/// Worker entry point. Exceptions are routed to the Error event instead of escaping the
		/// thread.
		/// </summary>
		internal void RunWorker(Object e)
		{
			try
			{
				String threadName = Thread.CurrentThread.Name;
				// A thread's name can be set only once, and a second assignment throws. The name
				// is therefore set only when none exists.
				if (threadName == null)
					Thread.CurrentThread.Name = "PowerTCP Worker";

				this.ProcessWorkItem(e as WorkItem);
			}
			catch (Exception exception)
			{
				this.Marshal(exception);
			}
		}

		internal void RaiseEvent(Delegate userDelegate, EventArgs e, Boolean sync)
		{
			if (userDelegate != null)
			{
				ISynchronizeInvoke target = this.SynchronizingObject;
				// Marshals only when a target exists and reports InvokeRequired. Otherwise
				// handlers run on the current thread, and DynamicInvoke wraps their exceptions in
				// TargetInvocationException. With sync, Invoke blocks until handlers finish;
				// otherwise BeginInvoke returns at once.
				if (target != null && this.SynchronizingObject.InvokeRequired)
				{
					if (sync)
						this.SynchronizingObject.Invoke(userDelegate, new Object[] { this, e });
					else
						this.SynchronizingObject.BeginInvoke(userDelegate, new Object[] { this, e });
				}
				else
					userDelegate.DynamicInvoke(new Object[] { this, e });
			}
		}
		/// <summary>
		/// Same as RaiseEvent.
		/// </summary>
		internal void Raise(Delegate userDelegate, EventArgs e, Boolean sync)
		{
			this.RaiseEvent(userDelegate, e, sync);
		}
		internal void Marshal<T>(EventHandler<T> handler, T e, Boolean sync) where T : EventArgs
		{
			this.RaiseEvent(handler, e, sync);
		}

		/// <summary>
		/// Worker entry points for a queued CallbackState: each calls its virtual and routes
		/// exceptions to the Error event, as RunWorker does.
		/// </summary>
		internal virtual void ExecuteWorkItem(CallbackState state)
		{
		}
		internal virtual void InvokeStartCallback(CallbackState state)
		{
		}
		internal void BeginStart(Object state)
		{
			try
			{
				this.ExecuteWorkItem(state as CallbackState);
			}
			catch (Exception exception)
			{
				this.Marshal(exception);
			}
		}
		internal void OnStart(Object state)
		{
			try
			{
				this.InvokeStartCallback(state as CallbackState);
			}
			catch (Exception exception)
			{
				this.Marshal(exception);
			}
		}
		internal void WorkerThreadStart(Object state)
		{
			this.OnStart(state);
		}
		/// <summary>
		/// Pairs a delegate with its arguments. Both fields are fixed at construction.
		/// </summary>
		internal class WorkItem
		{
			internal readonly Object[] arguments;
			internal readonly Delegate target;
			internal WorkItem(Delegate target, params Object[] arguments)
			{
				this.arguments = arguments;
				this.target = target;
			}
		}
		/// <summary>
		/// A WorkItem whose delegate can also be read as Function or Delegate, and its arguments as
		/// Parameters or State.
		/// </summary>
		internal class CallbackState : WorkItem
		{
			internal CallbackState(Delegate target, params Object[] arguments)
				: base(target, arguments)
			{
			}
			internal Delegate Function { get { return this.target; } }
			internal Object[] Parameters { get { return this.arguments; } }
			internal Delegate Delegate { get { return this.target; } }
			internal Object[] State { get { return this.arguments; } }
		}
		/// <summary>
		/// A WorkItem whose arguments are read as args.
		/// </summary>
		internal class Delegator : WorkItem
		{
			internal Delegator(Delegate target, params Object[] args)
				: base(target, args)
			{
			}
			internal Object[] args { get { return this.arguments; } }
		}

		/// <summary>
		/// Raises the <see cref="UserState" /> event.
		/// </summary>
		/// <param name="e">An <see cref="UserStateEventArgs" /> object that provides the event data.</param>
		/// <seealso cref="UserState" />
		/// <seealso cref="UserStateEventArgs" />
		/// <seealso cref="EventArgs" />
		protected virtual void OnUserState(UserStateEventArgs e)
		{
			// Raised with sync false, so when marshaling is needed Marshal returns before handlers
			// run. Handlers receive (this, e).
			this.RaiseEvent(this.UserState, e, false);
		}
		/// <summary>
		/// Occurs when user-defined data is passed from a user-defined thread to the Main thread through the <see cref="Marshal(String, Object)" /> method.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The <see cref="UserState" /> event occurs when the <see cref="Marshal(String, Object)" /> method is called
		/// from a user thread to marshal event data to the Main thread.
		/// </para>
		/// <para>
		/// The associated event handler receives an argument of type <see cref="UserStateEventArgs" />.
		/// </para>
		/// </remarks>
		/// <seealso cref="Marshal(String, Object)"/>
		/// <seealso cref="UserStateEventArgs"/>
		/// <seealso cref="EventArgs"/>
		/// <seealso cref="BackgroundWorker"/>
		/// <seealso cref="Error"/>
		[Category("Marshaled Data")]
		[Description("Raised when Marshal(string, object) is used.")]
		public event EventHandler<UserStateEventArgs> UserState;
		/// <summary>
		/// Raises the <see cref="Error" /> event.
		/// </summary>
		/// <param name="e">An <see cref="ErrorEventArgs" /> object that provides the event data.</param>
		/// <seealso cref="Error" />
		/// <seealso cref="ErrorEventArgs" />
		/// <seealso cref="EventArgs" />
		protected virtual void OnError(ErrorEventArgs e)
		{
			// Also asynchronous when marshaled. An exception reported from RunWorker reaches
			// handlers after the worker has moved on.
			this.RaiseEvent(this.Error, e, false);
		}
		/// <summary>
		/// Occurs when an unhandled Exception is thrown on a worker thread or when the <see cref="Marshal(Exception)" /> method is used.
		/// </summary>
		/// <remarks>
		/// <para>
		/// The <see cref="Error" /> event occurs when the <see cref="Marshal(Exception)" /> method or when an unhandled exception
		/// is passed from a worker thread to the Main thread.
		/// </para>
		/// <para>
		/// The associated event handler receives an argument of type <see cref="ErrorEventArgs" />.
		/// </para>
		/// </remarks>
		/// <seealso cref="Marshal(Exception)"/>
		/// <seealso cref="ErrorEventArgs"/>
		/// <seealso cref="EventArgs"/>
		/// <seealso cref="BackgroundWorker"/>
		/// <seealso cref="UserState"/>
		[Description("Raised when an unhandled Exception is thrown on a worker thread or Marshal(Exception) is used.")]
		[Category("Marshaled Data")]
		public event EventHandler<ErrorEventArgs> Error;
		#endregion

		#region Parameters

		/// <summary>
		/// Gets or sets the encoding used to translate strings into bytes and vice versa.
		/// </summary>
		[System.ComponentModel.DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
        public virtual Encoding Encoding
		{
			get { return this.textEncoding; }
			set
			{
				this.textEncoding = value;
			}
		}

		/// <summary>
		/// <para>
		/// Gets or sets a <see cref="System::Object" /> that contains 
		/// data about the component.
		/// </para>
		/// </summary>
		/// <value>
		/// <para>
		/// An <see cref="System::Object" /> that contains data about 
		/// the component.  The default value is a null reference (<see langword="Nothing" /> in Visual Basic).</para>
		/// </value>
		[Browsable(false)]
		[DefaultValue(null)]
		public object Tag
		{
			get { return this.customObject; }
			set { this.customObject = value; }
		}
		#endregion
	}
}
