using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Permissions;
using System.Security;
using System.Threading;
using System.Net;
using System;
using Briderix;
using Briderix.Mail;
using IPEndPoint = Briderix.Sockets.IPEndPoint;

/// <summary>
/// The method a worker started by <see cref="DnsServerLocator.Start(Worker, object)"/> runs, with a DNS client
/// for the requested local end point.
/// </summary>
internal delegate void Worker(DnsClient client, object state);

class DnsServerLocator : ComponentBase
{
    public const int DefaultPort = 53;

    /// <summary>
    /// The list is static, so it is gathered once and shared by every instance.
    /// </summary>
    static List<IPEndPoint> m_Servers;

    public DnsServerLocator():this(null){}

    public DnsServerLocator(System.ComponentModel.IContainer container)
    {
        if(container != null)
            container.Add(this);
    }

    [SecuritySafeCritical]
    void GetServer()
    {
        m_Servers = new List<IPEndPoint>();
        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach(NetworkInterface adapter in interfaces)
        {
            // Only adapters that are up contribute. Each DNS address is paired with port 53 and
            // added once, even when several adapters report it.
            if(adapter.OperationalStatus == OperationalStatus.Up)
            {
                IPInterfaceProperties p = adapter.GetIPProperties();
                foreach(IPAddress address in p.DnsAddresses)
                {
                    IPEndPoint ipep = new IPEndPoint(address, DnsServerLocator.DefaultPort);
                    if(!m_Servers.Contains(ipep))
                        m_Servers.Add(new IPEndPoint(address, DnsServerLocator.DefaultPort));
                }
            }
        }
    }

    public List<IPEndPoint> Servers
    {
        get
        {
            // An empty list is cached as well, so a machine with no DNS servers is not scanned
            // again.
            if(m_Servers == null)
                GetServer();
            return m_Servers;
        }
    }

    public void Start(Worker worker, object state)
    {
        // A default end point is passed, so the worker is not bound to a particular adapter.
        Start(worker, new IPEndPoint(), state);
    }

    /// <summary>
    /// Queues the worker on the ThreadPool.  Specify a local end point to bind
    /// the worker to a specific network adapter.
    /// </summary>
    public void Start(Worker worker, IPEndPoint localEndPoint, object state)
    {
        // Returns at once and the worker runs later on a pool thread. The end point and state are
        // packed in this order because ProcessWorkItem reads them by index.
        ThreadPool.QueueUserWorkItem(
            new WaitCallback(RunWorker),
                new ComponentBase.WorkItem(worker, new object[]{localEndPoint, state}));
    }

    /// <summary>
    /// Used by ThreadPool. Runs the worker with a DNS client for the requested end point.
    /// </summary>
    internal override void ProcessWorkItem(WorkItem postMessage)
    {
        Worker w = postMessage.target as Worker;
        w(new DnsClient(this, postMessage.arguments[0] as IPEndPoint), postMessage.arguments[1]);
    }
}
