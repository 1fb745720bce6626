/*
 * Adds a NewMessage event to the listening server, with an event argument carrying the sender's IP
 * endpoint and the received text.
 */
using System;
using System.Net;

namespace nsLanneVel
{
    public class NewMessage : EventArgs
    {
        public IPEndPoint IpEndPoint;
        public string Message;

        public NewMessage(EndPoint endPoint, string message)
        {
            // The cast throws InvalidCastException if the endpoint is not an IPEndPoint.
            IpEndPoint = (IPEndPoint)endPoint;
            Message = message;
        }
    }

    /// <summary>
    /// Summary description for InteractiveServer.
    /// </summary>
    internal abstract class InteractiveServer : BaseServer
    {
        internal event EventHandler NewMessage;

        internal void RaiseEvent(EventArgs e)
        {
            if (NewMessage != null)
                NewMessage(this, e);
        }
    }
}
