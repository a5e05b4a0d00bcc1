using System;
using System.ComponentModel;
using System.Net.Sockets;

namespace Briderix.Snmp {
    /// <summary>
    /// Base class for components that use a <see cref="System.Net.Sockets.Socket"/>.
    /// </summary>
    public class SocketBase : ComponentBase {
        #region Public Property
        [Browsable(false)]
        public Socket Socket { get { return socket;} internal set { socket = value;} }


        #endregion

        #region Constructors/Destructors
        /// <summary>
        /// Internal constructor, so only types in this assembly can derive from it.
        /// </summary>
        internal SocketBase() {}
        /// <summary>
        /// Closes the component and disposes of any resources.
        /// </summary>
        /// <param name="disposing">Indicates whether or not the components inside this component should be disposed explicity or by the GC.</param>
        protected override void Dispose(bool disposing) {
            // Repeated calls return here, so the socket is closed and the base disposed only once.
            if (disposed) return;
            if (disposing) {
                // The socket is closed only on explicit disposal, never on the finalizer path.
                if (Socket != null) Socket.Close();
            }
            base.Dispose(disposing);
            disposed = true;
        }
        #endregion

        #region Private Members
        private bool disposed; //used to determine if the component is being disposed
        private Socket socket;
        #endregion
    }
}
