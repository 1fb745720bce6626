namespace nsLanneVel
{
    /// <summary>
    /// The public base of clsReader: its events, its connection calls and the state that it keeps
    /// for the serial and the network link.
    /// </summary>
    public abstract class CBaseReader
    {
        public abstract event DataReceivedEventHandler DataReceived;
        public abstract event MessageReceivedEventHandler MessageReceived;
        public abstract event ConnectedEventHandler Connected;
        public abstract event DisconnectedEventHandler Disconnected;

        protected volatile bool mbConnected;
        protected volatile bool mbDisposing;
        protected volatile bool mbInSendReceive;

        /// <summary>
        /// The serial port in the "COM1:" form, its baud rate, and the timeout in milliseconds
        /// that Connect hands to every new transport.
        /// </summary>
        protected string msComPort = "COM1:";
        protected int miBaudRate = 115200;
        protected int miComTimeout = AlienUtils.DEFAULT_TIMEOUT;

        public abstract string Connect();

        public abstract string Disconnect();

        public abstract string SendReceive(string strToSend, bool bPrompt);

        public abstract void Dispose();

        public abstract string SerialPort { get; set; }

        public string ReaderType
        {
            get
            {
                return SendReceive("Get ReaderType", false);
            }
        }
    }
}
