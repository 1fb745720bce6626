/*
 * Receives UDP datagrams on a port, optionally from a multicast group, and raises each one as a
 * NewMessage event. The constructor binds the client and starts the inherited listen thread. Each
 * pass of that loop begins one asynchronous receive and blocks on an event until the callback has
 * decoded the datagram, raised the event and signalled back. Dispose leaves the group and closes
 * the client, so a pending receive ends and the loop stops.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace nsLanneVel
{
    /// <summary>
    /// Summary description for MyUdpListener.
    /// </summary>
    internal sealed class MyUdpListener : InteractiveServer
    {
        internal MyUdpListener(int port)
            : this(null, port)
        {
        }

        internal MyUdpListener(IPAddress multicastAddress, int port)
        {
            // Binding happens here, so a port already in use makes the constructor throw before
            // the thread starts.
            mUdpClient = new UdpClient(port);

            if (multicastAddress != null)
            {
                _multicastAddress = multicastAddress;
                mUdpClient.JoinMulticastGroup(_multicastAddress);
            }

            Start();
        }

        internal IPAddress MulticastAddress
        {
            get { return _multicastAddress; }
        }

        private void OnBeginReceiveFrom(IAsyncResult ar)
        {
            ReceiveState state = ar.AsyncState as ReceiveState;

            try
            {
                EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);

                if (mUdpClient != null && mUdpClient.Client != null)
                {
                    mUdpClient.Client.EndReceiveFrom(ar, ref endPoint);

                    // The whole 1024-byte buffer is decoded, and its unused tail is still zero;
                    // the next line strips those NUL characters, so a 5-byte ASCII datagram yields
                    // a 5-character string.
                    string s = Encoding.UTF8.GetString(state.Buffer);
                    s = s.Replace("\0", "");
                    // Handlers run on the thread that completes the receive, not on the listen
                    // thread.
                    RaiseEvent(new NewMessage(endPoint, s));
                }
            }
            catch
            {
            }
            finally
            {
                // Wakes OnProcessRequest, also when the receive failed or the client was closed.
                state.SetEvent();
            }
        }

        protected internal override void OnProcessRequest()
        {
            EndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
            AutoResetEvent evt = new AutoResetEvent(false);

            ReceiveState state = new ReceiveState(evt);

            try
            {
                mUdpClient.Client.BeginReceiveFrom(state.Buffer, 0,
                            ReceiveState.BufferSize, SocketFlags.None,
                            ref endPoint, new AsyncCallback(OnBeginReceiveFrom), state);

                // Blocks until the callback's finally block sets the event.
                evt.WaitOne();
            }
            catch
            {
            }
            evt.Close();
            Thread.Sleep(10);
        }

        protected internal override void Dispose(bool disposing)
        {
            if (_multicastAddress != null)
                mUdpClient.DropMulticastGroup(_multicastAddress);

            mUdpClient.Close();
            // The base clears the state, so the listen loop ends.
            base.Dispose(disposing);
        }

        private class ReceiveState
        {
            public const int BufferSize = 1024;
            public byte[] Buffer = new byte[BufferSize];
            private AutoResetEvent _evt;

            public ReceiveState(AutoResetEvent evt)
            {
                _evt = evt;
            }

            public bool SetEvent()
            {
                return _evt.Set();
            }
        }

        private UdpClient mUdpClient;
        private IPAddress _multicastAddress;
    }
}
