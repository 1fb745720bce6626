/*
 * Defines the reader connection surface as virtual members with do-nothing defaults: Open returns
 * 0, the send-and-receive calls return an empty string, and Close, Send and Dispose do nothing, so
 * a derived connection overrides what it supports.
 */
namespace nsLanneVel
{
    internal class CBaseConnectionToReader
    {

        internal CBaseConnectionToReader ()
        {
        }

        internal virtual bool IsConnected { get { return (mbConnected); } }

        /// <summary>
        /// Volatile so IsConnected reads the latest value from any thread; nothing in this class
        /// sets it, so here it stays false.
        /// </summary>
        private volatile bool mbConnected;

        internal virtual string ClassName { get { return ("CBaseConnectionToReader"); } }

        // 2.2.0 - make timeout member common to both IP and Serial connections
        private int miTimeout = AlienUtils.DEFAULT_TIMEOUT; // milliseconds

        // must be thread safe
        internal virtual int Timeout { get { return (miTimeout); } set { miTimeout = value; } }

        /// <summary>
        /// The four events are declared but not raised in this class.
        /// </summary>
        internal virtual event ConnectDelegate Connected;
        internal virtual event DisconnectDelegate Disconnected;
        internal virtual event MessageDelegate MessageReceived;
        internal virtual event DataDelegate DataReceived;

        internal virtual int Open ()
        {
            return (0);
        }

        internal virtual void Close ()
        {
        }

        internal virtual void Send (
            string strToSend)
        {
        }

        internal virtual string SendReceiveMessage (
            string strToSend,
            bool   bPrompt)
        {
            return ("");
        }

        internal virtual string TransactSync (
            string strToSend)
        {
            return ("");
        }

        internal virtual void Dispose ()
        {
        }
    }
}
