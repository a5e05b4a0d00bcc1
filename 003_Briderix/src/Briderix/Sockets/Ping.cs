namespace Briderix.Sockets
{
    #region Imported Types

    using System;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows.Forms;
    using System.Net;
    using System.Net.Sockets;

    #endregion

    /// <summary>
    /// Sends datagram messages to network enabled computers with specified echo
    /// messages and returns roundtrip and time-to-live values of these enabled
    /// computers. 
    /// </summary>
    [LicenseProvider(typeof(LicenseProvider))]
    [ToolboxItem(true)]
    public class Ping : ComponentBase
    {
        #region enum Status

        /// <summary>
        /// Status of the network transmission.
        /// </summary>
        public enum Status
        {
            /// <summary>
            /// The Internet Control Message Protocol (ICMP) echo operation completed successfully.
            /// </summary>
            Success = 0,

            /// <summary>
            /// The specified buffer that is to receive additional error information is too small.
            /// This value is Unknown.
            /// </summary>
            BufferTooSmall = 11001,

            /// <summary>
            /// The network cannot be reached. This value is Unknown.
            /// </summary>
            NetworkUnreachable,

            /// <summary>
            /// The specified host cannot be reached.
            /// </summary>
            HostUnreachable,

            /// <summary>
            /// The specified Internet Protocol (IP) protocol cannot be reached. This value is Unknown.
            /// </summary>
            ProtocolUnreachable,

            /// <summary>
            /// The specified port cannot be reached. This value is Unknown.
            /// </summary>
            PortUnreachable,

            /// <summary>
            /// The pointer to the buffer is invalid. This value is Unknown.
            /// </summary>
            NoResources,

            /// <summary>
            /// The ICMP echo request failed because it contains an invalid Internet Protocol option. This value is Unknown.
            /// </summary>
            BadIpOption,

            /// <summary>
            /// A hardware error occurred. This value is Unknown.
            /// </summary>
            HardwareError,

            /// <summary>
            /// A forwarding or routing failure occurred. This value is Unknown.
            /// </summary>
            PacketTooBig,

            /// <summary>
            /// The ICMP echo request failed because the interval specified in the dwTimeout parameter expired.
            /// This value is Unknown.
            /// </summary>
            RequestTimedOut,

            /// <summary>
            /// A bad ICMP request packet was sent. This value is Unknown.
            /// </summary>
            BadRequest,

            /// <summary>
            /// The ICMP echo request failed because there is no valid route between the source and destination computers. This value is Unknown.
            /// </summary>
            BadRoute,

            /// <summary>
            /// The time-to-live (TTL) counter of the ICPM echo request packet was decremented to zero during transit. This value is Unknown.
            /// </summary>
            TtlExpiredTransit,

            /// <summary>
            /// The time-to-live (TTL) counter of the ICPM echo request packet was decremented to zero during reassembly. This value is Unknown.
            /// </summary>
            TtlExpiredReassembly,

            /// <summary>
            /// A parameter error. This value is Unknown.
            /// </summary>
            ParameterProblem,

            /// <summary>
            /// The ICMP request packet was discarded due to congestion. This value is Unknown.
            /// </summary>
            SourceQuench,

            /// <summary>
            /// The ICMP echo request failed because the ICMP data packet to send is larger than 65500
            /// bytes or larger than the buffer length passed in to the IcmpSendEcho2Ex function. This value is Unknown.
            /// </summary>
            OptionTooBig,

            /// <summary>
            /// The destination address is invalid. This value is Unknown.
            /// </summary>
            BadDestination,

            /// <summary>
            /// The data link level request packet was discarded because of security policy. This value is Unknown.
            /// </summary>
            Prohibited = 11019,

            /// <summary>
            /// A general failure occurred. This value is Unknown.
            /// </summary>
            GeneralFailure = 11050,

            /// <summary>
            /// Same as RequestTimedOut.
            /// </summary>
            TimedOut = RequestTimedOut,
        }

        /// <summary>
        /// The status of the recently opened connection including the
        /// ability of handshaking with the host server.
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// ICMP raw sockets can only be used by computer system administrators.
            /// This is because we can forge IP packets which could be used to do 
            /// nasty things with your network.
            /// </summary>
            System = 0,

            /// <summary>
            /// TCP and UDP are good for normal internet operations. ICMP is more
            /// a system part. Use this only by computer system administrators.
            /// </summary>
            Raw,

            /// <summary>
            /// A broadcast ping: a raw ping to a broadcast address.
            /// </summary>
            Broadcast = Raw,

            /// <summary>
            /// A unicast ping: a raw ping to the address of one host.
            /// </summary>
            Unicast = Raw
        }

        #endregion

        #region Events

        #region Echo

        /// <summary>
        /// Raised when Marshal(Echo[]) is used.
        /// </summary>
        [Description("Raised when Marshal(Echo[]) is used."),
        Category("Marshaling Data")]
        public event EventHandler<EchoEventArgs> Echo;

        #endregion

        #endregion

        #region Constructor(s)

        /// <summary>
        /// Creates a new instance of the Briderix.Sockets.Ping component.
        /// </summary>
        /// <param name="container">Contains the existed instance to add on to a container system.</param>
        public Ping(IContainer container)
        {
            // A null container is allowed; the parameterless constructor passes null, so that
            // instance joins no container.
            if (container != null)
                container.Add(this);
        }

        /// <summary>
        /// Creates a new instance of the Briderix.Sockets.Ping component.
        /// </summary>
        public Ping() : this(null)
        {
        }

        #endregion

        #region Methods

        #region Override(InvokeStartCallback(CallbackState))

        /// <summary>
        /// Invokes the queued worker delegate with a new PingSlave created from the queued state.
        /// </summary>
        /// <param name="state">Holds the worker delegate and its arguments.</param>
        internal override void InvokeStartCallback(CallbackState state)
        {
            // The State indexes must match the array order built in Start: [0] local address, [1]
            // Type, [2] user state. A delegate of any other type gives null here, and the call
            // below then throws.
            PingThreadStart worker = state.Delegate as PingThreadStart;
            // Each queued start gets its own PingSlave. Broadcast and Unicast share Raw's value,
            // so all three arrive as the same Type.
            worker(new PingSlave(
                state.State[0] as IPAddress,
                (Type)state.State[1]),
                state.State[2]);
        }

        #endregion

        #region Start(PingThreadStart)

        /// <summary>
        /// Starts a new echo ping using any local address and the System
        /// ping type.
        /// </summary>
        /// <param name="worker">Delegates the method to marshal.</param>
        /// <param name="state">Data that flows between two objects.</param>
        public void Start(PingThreadStart worker, object state)
        {
            // Defaults to any local address and the System type.
            Start(worker, IPAddress.Any, Type.System, state);
        }

        /// <summary>
        /// Starts a new echo ping using specified local end point address and
        /// the Internet Protocol type being used.
        /// </summary>
        /// <param name="worker">Delegates the method to marshal.</param>
        /// <param name="localAddress">Local address of the networked computer being used.</param>
        /// <param name="type">Type of the ping operation.</param>
        /// <param name="state">Data that flows between two objects.</param>
        public void Start(PingThreadStart worker, IPAddress localAddress, Type type, object state)
        {
            // Returns at once and the work runs on a thread-pool thread. Keep the array order in
            // step with InvokeStartCallback; type is boxed here and unboxed there.
            ThreadPool.QueueUserWorkItem(
                new WaitCallback(WorkerThreadStart),
                new CallbackState(
                    worker,
                    new Object[] { localAddress, type, state }));
        }

        #endregion

        #region Marshal(Echo[])

        /// <summary>
        /// Raises the Echo event with specified echo array.
        /// </summary>
        /// <param name="echoes">Echo objects that are sent from Worker thread to Echo event.</param>
        public void Marshal(Echo[] echoes)
        {
            // The worker's array goes into EchoEventArgs as the same reference, so handlers see
            // any later changes the worker makes to it.
            OnEcho(new EchoEventArgs(echoes));
        }

        #endregion

        #region OnEcho(EchoEventArgs)

        /// <summary>
        /// Raises the Echo event.
        /// </summary>
        /// <param name="args">Contains event data.</param>
        protected virtual void OnEcho(EchoEventArgs args)
        {
            // Overrides should call this base method, or Echo handlers will not run.
            RaiseEvent(Echo, args, false);
        }

        #endregion

        #endregion
    }

    #region EchoEventArgs

    /// <summary>
    /// Contains the echo objects sent by the worker thread that the Ping
    /// object started to the primary thread.
    /// </summary>
    public class EchoEventArgs : EventArgs
    {
        /// <summary>
        /// Contains the Echo objects sent by the worker
        /// thread through Marshal method to the main thread.
        /// </summary>
        public readonly Echo[] Echoes;

        #region Constructor(s)
#pragma warning disable 1591
        internal EchoEventArgs(Echo[] echoes)
        {
            // Keeps the caller's array reference; null is accepted.
            Echoes = echoes;
        }
#pragma warning restore 1591
        #endregion
    }

    #endregion
}
