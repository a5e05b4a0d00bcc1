using System;
using System.Net;
using System.Net.Sockets;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace Briderix.Snmp
{
	/// <summary>
	/// Specializes packet communications for the transport of SNMP messages between agents and managers.
	/// </summary>
	[ToolboxItem(true),
	LicenseProvider(typeof(LicenseProvider)),
	Designer(typeof(MibImportDesigner)),
	Description("Specializes packet communications for the transport of SNMP messages between agents and managers.")]
	public class Agent : SnmpBase
	{
		/// <summary>
		/// The default UDP port (161) used for inbound SNMP message processing.
		/// </summary>
		public const int DefaultPort = 161;
		/// <summary>
		/// Reference point for SysUpTime. Start resets it, and the SysUpTime setter moves it.
		/// </summary>
		DateTime m_sysUpTimeEpoch = DateTime.Now;
		/// <summary>
		/// Encapsulates an MIB variables collection.
		/// </summary>
		public VariableList Variables = new VariableList();
		//
		/// <summary>
		/// Used to create an instance of Agent with a top-level IContainer object.
		/// </summary>
		/// <param name="container">The IContainer object used for the top-level Agent instance.</param>
		public Agent(IContainer container)
		{
			// Joining the container lets the designer site this component and dispose it along
			// with the container.
			if (container != null) container.Add(this);
		}
		/// <summary>
		/// Used to create an instance of Agent.
		/// </summary>
		public Agent(): this(null) {}
		/// <summary>
		/// Prepares the host for SNMP message exchanges processed by a higher-level application.
		/// Sets an internal SysUptime reference point to DateTime.Now.
		/// </summary>
		/// <param name="callback">Subscribers will be handed all inbound messages.</param>
		/// <param name="state">A context-specific variable that is passed to all subscriber callback routines.</param>
		public void Start(RequestReceived callback, object state)
		{
			// Listens on the standard agent port 161 with broadcast accepted.
			Start(callback, new IPEndPoint(IPAddress.Any, DefaultPort), true, state);
		}
		//
		/// <summary>
		/// Prepares the host for SNMP message exchanges processed by a higher-level application.
		/// Sets an internal SysUptime reference point to DateTime.Now.
		/// </summary>
		/// <param name="callback">Subscribers will be handed all inbound messages.</param>
		/// <param name="acceptBroadcast">True to accept inbound response messages on broadcast addresses.</param>
		/// <param name="state">A context-specific variable that is passed to all subscriber callback routines.</param>
		public void Start(RequestReceived callback, System.Net.IPEndPoint localEP, bool acceptBroadcast, object state)
		{
			Start(callback, localEP, acceptBroadcast, false, state);
		}
		/// <summary>
		/// Prepares the host for SNMP message exchanges processed by a higher-level application.
		/// Sets an internal SysUptime reference point to DateTime.Now.
		/// </summary>
		/// <param name="callback">Subscribers will be handed all inbound messages.</param>
		/// <param name="acceptBroadcast">True to accept inbound response messages on broadcast addresses.</param>
		/// <param name="dualMode">True to create a Dual Mode socket accepting both IPv4 and IPv6 requests simultaneously.</param>
		/// <param name="state">A context-specific variable that is passed to all subscriber callback routines.</param>
		public void Start(RequestReceived callback, System.Net.IPEndPoint localEP, bool acceptBroadcast, bool dualMode, object state)
		{
			// Uptime is counted from this call, even if Open below throws.
			m_sysUpTimeEpoch = DateTime.Now;
			Open(localEP, acceptBroadcast, dualMode);
			SocketAsyncEventArgs args = new SocketAsyncEventArgs();
			// ReceiveAsync reads from AcceptSocket, so it must be the socket just opened.
			args.AcceptSocket = Socket;
			// ReadCompleted depends on this layout: index 0 holds the callback and index 1 holds
			// the state.
			args.UserToken = new Object[] {callback, state};
			args.Completed += ReadCompleted;
			ReceiveAsync(args);
		}
		/// <summary>
		/// Gets the number of hundredths of a second since the Agent standard component was started.
		/// </summary>
		[Browsable(false),
		DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public long SysUpTime
		{
			get
			{
				// A DateTime tick is 100 ns, so 100000 ticks equal one hundredth of a second. For
				// example, 5 s is 50,000,000 ticks, which gives 500.
				return (DateTime.Now.Ticks - m_sysUpTimeEpoch.Ticks) / 100000;
			}
			set
			{
				// The epoch is moved back by the given number of hundredths, so the getter returns
				// about that value right away. For example, a value of 300 moves it back 3 s.
				long ticks = value * 100000;
				m_sysUpTimeEpoch = new DateTime(DateTime.Now.Ticks - ticks);
			}
		}
	}
}


internal class ComponentDesigner : System.ComponentModel.Design.ITreeDesigner, System.ComponentModel.Design.IDesigner, IDisposable, System.ComponentModel.Design.IDesignerFilter, System.ComponentModel.Design.IComponentInitializer
{
	private System.ComponentModel.IComponent m_component;
	private System.ComponentModel.Design.DesignerVerbCollection m_verbs;

	public void Dispose()
	{
		GC.SuppressFinalize(this);
	}

	public virtual void DoDefaultAction()
	{
	}

	protected virtual object GetHostService(System.Type serviceType)
	{
		// Returns null when the component has no site, which is the case outside a designer.
		if (m_component != null)
		{
			System.ComponentModel.ISite site = m_component.Site;
			if (site != null)
			{
				return site.GetService(serviceType);
			}
		}
		return null;
	}

	public virtual void Initialize(System.ComponentModel.IComponent component)
	{
		m_component = component;
		System.ComponentModel.Design.IServiceContainer serviceContainer = component.Site as System.ComponentModel.Design.IServiceContainer;
		if (serviceContainer != null)
		{
			// The verb provider is registered only once per service container, so a provider that
			// is already present is kept.
			if (GetHostService(typeof(CollectionProviderBase)) == null)
			{
				serviceContainer.AddService(typeof(CollectionProviderBase), new ComponentDesigner.VerbsCollectionProvider(this));
			}
		}
	}

	public virtual void InitializeExistingComponent(System.Collections.IDictionary defaultValues)
	{
	}

	public virtual void InitializeNewComponent(System.Collections.IDictionary defaultValues)
	{
	}

	void System.ComponentModel.Design.IDesignerFilter.PostFilterAttributes(System.Collections.IDictionary attributes)
	{
	}

	void System.ComponentModel.Design.IDesignerFilter.PostFilterEvents(System.Collections.IDictionary events)
	{
	}

	void System.ComponentModel.Design.IDesignerFilter.PostFilterProperties(System.Collections.IDictionary properties)
	{
	}

	void System.ComponentModel.Design.IDesignerFilter.PreFilterAttributes(System.Collections.IDictionary attributes)
	{
	}

	void System.ComponentModel.Design.IDesignerFilter.PreFilterEvents(System.Collections.IDictionary events)
	{
	}

	void System.ComponentModel.Design.IDesignerFilter.PreFilterProperties(System.Collections.IDictionary properties)
	{
	}

	public virtual System.Collections.ICollection ChildComponents
	{
		get
		{
			return new System.ComponentModel.IComponent[0];
		}
	}

	public System.ComponentModel.IComponent Component
	{
		get
		{
			return this.m_component;
		}
	}

	protected virtual System.ComponentModel.IComponent RootComponent
	{
		get
		{
			System.ComponentModel.Design.IDesignerHost designerHost = (System.ComponentModel.Design.IDesignerHost)this.GetHostService(typeof(System.ComponentModel.Design.IDesignerHost));
			// Returns null when this component is itself the root, so the root designer reports no
			// parent.
			if (designerHost != null && this.Component != designerHost.RootComponent)
			{
				return designerHost.RootComponent;
			}
			return null;
		}
	}

	System.Collections.ICollection System.ComponentModel.Design.ITreeDesigner.Children
	{
		get
		{
			return new object[0];
		}
	}

	System.ComponentModel.Design.IDesigner System.ComponentModel.Design.ITreeDesigner.Parent
	{
		get
		{
			System.ComponentModel.IComponent rootComponent = this.RootComponent;
			if (rootComponent != null)
			{
				System.ComponentModel.Design.IDesignerHost designerHost = (System.ComponentModel.Design.IDesignerHost)this.GetHostService(typeof(System.ComponentModel.Design.IDesignerHost));
				if (designerHost != null)
				{
					return designerHost.GetDesigner(rootComponent);
				}
			}
			return null;
		}
	}

	public virtual System.ComponentModel.Design.DesignerVerbCollection Verbs
	{
		[System.Security.SecuritySafeCritical]
		get
		{
			// The collection is created lazily and stays empty unless verbs are added to it.
			if (this.m_verbs == null)
			{
				this.m_verbs = new System.ComponentModel.Design.DesignerVerbCollection();
			}
			return this.m_verbs;
		}
	}

	private class VerbsCollectionProvider : CollectionProviderBase
	{
		private ComponentDesigner designer;

		public VerbsCollectionProvider(ComponentDesigner designer)
		{
			this.designer = designer;
		}

		public override System.Collections.ICollection GetNamedCollection(string name)
		{
			// Only the "Verbs" name is answered here. Any other name falls back to the base class,
			// which returns null.
			if (name.Equals("Verbs"))
			{
				return this.designer.Verbs;
			}
			return base.GetNamedCollection(name);
		}
	}
}

internal class CollectionProviderBase
{
	public virtual System.Collections.ICollection GetNamedCollection(string name)
	{
		return null;
	}

	public System.ComponentModel.Design.DesignerVerbCollection VerbCollection
	{
		get
		{
			// The cast relies on "Verbs" resolving to a DesignerVerbCollection or to null.
			return (System.ComponentModel.Design.DesignerVerbCollection)this.GetNamedCollection("Verbs");
		}
	}
}
