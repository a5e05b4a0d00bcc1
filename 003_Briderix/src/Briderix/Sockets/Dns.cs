using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace Briderix.Sockets
{
    /// <summary>
    /// The Dns Component provides name resolution for email addresses, hostnames, and IP addresses.
    /// </summary>
    [Description("The Dns Component provides name resolution for email addresses, hostnames, and IP addresses.")]
    [LicenseProvider(typeof(System.ComponentModel.LicenseProvider)), ToolboxItem(true)]
    public class Dns : ComponentBase
    {
        /// <summary>
        /// Standard DNS port; every discovered server endpoint uses it.
        /// </summary>
        public const int DefaultPort = 53;

        /// <summary>
        /// Initializes a new instance of the <see cref="Dns"/> class.
        /// </summary>
        public Dns() : this(null)
        { }

        /// <summary>
        /// Initializes a new instance of the <see cref="Dns"/> class.
        /// </summary>
        /// <param name="container">The container.</param>
        public Dns(IContainer container)
        {
            container?.Add(this);
        }

        /// <summary>
        /// The list is static and filled once, so every Dns instance shares it and later network
        /// changes are not picked up.
        /// </summary>
        static List<IPEndPoint> _servers;

        [System.Security.SecuritySafeCritical]
        void FillDnsServersList()
        {
            _servers = new List<IPEndPoint>();
            // Only interfaces that are up contribute servers; a machine with none up gets an empty
            // list rather than null.
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus == OperationalStatus.Up)
                {
                    IPInterfaceProperties ipProps = nic.GetIPProperties();
                    foreach (IPAddress dns in ipProps.DnsAddresses)
                    {
                        IPEndPoint localDns = new IPEndPoint(dns, DefaultPort);
                        // IPEndPoint compares by address and port, so a server listed on several
                        // adapters is added only once.
                        if (!_servers.Contains(localDns))
                            _servers.Add(new IPEndPoint(dns, DefaultPort));
                    }
                }
            }
        }

        /// <summary>
        /// Gets a list of DNS servers used on a LAN.
        /// </summary>
        public List<IPEndPoint> Servers
        {
            get
            {
                if (_servers == null)
                    FillDnsServersList();
                return _servers;
            }
        }

        /// <summary>
        /// Starts the specified delegate.
        /// </summary>
        /// <param name="worker">The delegate to start.</param>
        /// <param name="state">The state object that is passed to the delegate when execution begins.</param>
        public void Start(DnsThreadStart worker, object state)
        {
            // A default IPEndPoint is passed as the "no local binding" value for the worker.
            Start(worker, new IPEndPoint(), state);
        }

        /// <summary>
        /// Starts the specified delegate on a thread pool thread.
        /// </summary>
        /// <param name="worker">The delegate to start.</param>
        /// <param name="localEndPoint">The local endpoint to bind thread to or null to use default network interface.</param>
        /// <param name="state">The state object that is passed to the delegate when execution begins.</param>
        public void Start(DnsThreadStart worker, IPEndPoint localEndPoint, object state)
        {
            // The local endpoint and user state are packed in that order; InvokeStartCallback
            // reads them back at indexes 0 and 1.
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnStart), new CallbackState(worker, new object[]
            {
                localEndPoint,
                state
            }));
        }

        /// <summary>
        /// Runs on the pool thread and hands the worker a fresh DnsSlave bound to the requested
        /// local endpoint.
        /// </summary>
        internal override void InvokeStartCallback(CallbackState args)
        {
            ((DnsThreadStart)args.Function).Invoke(new DnsSlave(this, (IPEndPoint)args.Parameters[0]), args.Parameters[1]);
        }
    }
}
