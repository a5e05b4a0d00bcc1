using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;

namespace Briderix.Sockets
{
    /// <summary>
    /// Provides automatic terminal support through a textbox to and from a
    /// remote endpoint.
    /// </summary>
    public class PtyBase : TcpBase
    {
        /// <summary>
        /// Null until Pty is set; every handler returns early or is skipped while it is null.
        /// </summary>
        private TextBoxBase pty;
        private bool crlf;
        private bool localecho;
        private KeyPressEventHandler keypresshandler;

        internal PtyBase()
        {
            // Subscribed once here so the key press handler follows every later connect and close.
            StateChanged += ConnectChanged;

            // When data is received, place it in the pty textbox
            Data += delegate(object obj, DataEventArgs drea)
            {
                if (pty == null)
                    return;

                // Moves the caret past the end so appended text lands after the existing content.
                pty.SelectionStart = pty.MaxLength;
                // A receive that carried no data still moves the caret but appends nothing.
                if (drea.Data != null)
                    pty.AppendText(drea.Data.ToString());
            };
        }

        /// <summary>
        /// Provides automatic terminal support to and from the control
        /// provided.
        /// </summary>
        [Description("Provides automatic terminal support to and from the control provided.")]
        [DefaultValue(null)]
        public TextBoxBase Pty
        {
            get
            {
                return pty;
            }
            set
            {
                // A null value detaches the textbox and leaves SynchronizingObject as it was.
                if (value != null)
                {
                    // An existing SynchronizingObject is kept; the textbox only fills in when none
                    // was given.
                    if (SynchronizingObject == null)
                        SynchronizingObject = value;

                    // Forced so that received lines and CRLF pairs show as separate lines.
                    value.Multiline = true;
                }
                pty = value;
            }
        }

        /// <summary>
        /// Set to true if the Pty property is used and a CR should be converted to
        /// a CRLF for sending.
        /// </summary>
        [Description("Set to true if the Pty property is used and a CR should be converted to a CRLF for sending.")]
        [DefaultValue(false)]
        public bool CRLF
        {
            get
            {
                return crlf;
            }
            set
            {
                crlf = value;
            }
        }

        /// <summary>
        /// Set to true if the Pty property is used ans keystrokes should be displayed in
        /// the textbox.
        /// </summary>
        [Description("Set to true if the Pty property is used and keystrokes should be displayed in the textbox.")]
        [DefaultValue(false)]
        public bool LocalEcho
        {
            get
            {
                return localecho;
            }
            set
            {
                localecho = value;
            }
        }
        
        // Handles sending a keypress to the server
        private void Pty_KeyPress(object sender, KeyPressEventArgs e)
        {
            // With local echo off the keystroke is marked handled, so the textbox never shows it
            // and only the remote echo appears.
            e.Handled = !localecho;

            byte[] toSend = Encoding.GetBytes(e.KeyChar.ToString());

            // Only a CR is widened; all other keys go out as the bytes of the current Encoding.
            if (e.KeyChar == '\r' && crlf)
            {
                // Replaces the encoded CR with the two bytes 13 and 10, so Enter sends 2 bytes
                // instead of 1.
                toSend = new byte[2];
                toSend[0] = 13;
                toSend[1] = 10;
            }

            try
            {
                Write(toSend);
            }
            catch (Exception ex)
            {
                // Write failures are shown in the terminal instead of being thrown into the key
                // press event.
                pty.AppendText(Environment.NewLine + ex.ToString());
            }
        }

        // Handles changes of the socket connection to attach or detach
        // the key press event handler
        private void ConnectChanged(object sender, EventArgs e)
        {
            if (pty == null)
                return;

            // Read once so both branches test one snapshot of the state.
            ConnectionState connectionState = State;

            if (connectionState == ConnectionState.Connected)
            {
                // The instance is kept so the same delegate can be removed on close.
                keypresshandler = new KeyPressEventHandler(Pty_KeyPress);
                pty.KeyPress += keypresshandler;
                // Reading blocks, so it runs on a pool thread and not on the UI thread.
                ThreadPool.QueueUserWorkItem(new WaitCallback(ReadThread));

                // Change focus to the TextBoxBase
                pty.Focus();
            }
            else if (State == ConnectionState.Closed)
            {
                // Remove the keypress handler
                pty.KeyPress -= keypresshandler;
            }
        }

        // Asynchronous thread used to gather data from the remote system
        private void ReadThread(object dummy)
        {
            // Any failure, including a closed socket, ends the loop and is reported once through
            // Marshal.
            try
            {
                // Create a byte array for the send/receive buffer
                byte[] sendreceivebuffer = new byte[1024];

                // While connected, block on a read and marshal data to the main thread
                // for processing or errors
                while (Socket != null)
                {
                    // One 1024-byte buffer is reused for every read; Marshal receives the count
                    // read from it.
                    Marshal(Read(sendreceivebuffer, 0, sendreceivebuffer.Length), null, null);
                }
            }
            catch (Exception e)
            {
                // Marshal an exception to the main thread
                Marshal(e);
            }
        }
    }
}
