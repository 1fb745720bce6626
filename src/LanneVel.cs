/*
 * Defines data holders for reader state, tags, notifications and IO events, and cTcpClient, the
 * TCP command channel to a reader. Open connects a socket, login exchanges credentials by direct
 * socket writes and polled reads, and then starts one read thread and one write thread. Send and
 * TransactSync put commandCall objects on mqWrite and signal the write thread, which moves each
 * one onto mqExpecting before sending it. readCallback splits incoming text at NUL bytes and
 * matches each line to the oldest expected command: replies to TransactSync are handed over
 * through msSyncResponse and areResponseReady, and all other lines raise MessageReceived. A renew
 * timer sends a ping through TransactSync once the link has been idle for RenewInterval and closes
 * the connection if the reply is anything but "\0".
 */
using System;
using System.Threading;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace nsLanneVel
{
    //////////////////////////////////////////////////////////////////////
    //  class UpgradeInfo
    //////////////////////////////////////////////////////////////////////
    [Serializable]
    [ClassInterface(ClassInterfaceType.None), Guid("0F75C2C7-7CBE-4d79-B1B7-D21DE1B58CF6")]
    [ComSourceInterfaces(typeof(IAlienUpgradeInfo))]
    public class UpgradeInfo : IAlienUpgradeInfo
    {
        /// <summary>
        /// Static, so every UpgradeInfo instance shares this one lock, and property access on any
        /// instance waits for access on all the others.
        /// </summary>
        private static readonly object mLock = new Object();

        //  instance variables
        private int miPercentDone = 0;
        private bool mbCanCancel = false;
        private bool mbReconnected = false;
        private bool mbStateRestored = false;
        private bool mbBootInterrupt = false;
        private bool mbCancelled = false;
        private bool mbCompleted = false;
        private bool mbCancellationPending = false;
        private string msLastLine = "";
        private string msMessage = "";
        /// <summary>
        /// The three result codes start at -1 and keep that value until a caller sets them.
        /// </summary>
        private int miUploadResult = -1;
        private int miUpgradeResult = -1;
        private int miMainAppResult = -1;
        /// <summary>
        /// Read and written directly, without mLock, unlike the fields behind the properties.
        /// </summary>
        internal eReaderState mReaderState = eReaderState.eUnknown;

        //  public constructors
        public UpgradeInfo() { }

        /// <summary>
        /// LastLine, Reconnected, StateRestored, BootInterrupt, CancellationPending and
        /// MainAppResult keep their defaults here.
        /// </summary>
        public UpgradeInfo(int percentDone,
            string message,
            bool canCancel,
            int uploadResult,
            int upgradeResult,
            bool cancelled,
            bool completed)
        {
            miPercentDone = percentDone;
            msMessage = message;
            mbCanCancel = canCancel;
            miUploadResult = uploadResult;
            miUpgradeResult = upgradeResult;
            mbCancelled = cancelled;
            mbCompleted = completed;
        }

        /// <summary>
        /// Copies through the locked getters, one field at a time. BootInterrupt,
        /// CancellationPending, MainAppResult and mReaderState are not copied and start at their
        /// defaults. A null state throws NullReferenceException.
        /// </summary>
        public UpgradeInfo(UpgradeInfo state)
        {
            miPercentDone = state.PercentDone;
            msMessage = state.Message;
            mbCanCancel = state.CanCancel;
            miUploadResult = state.UploadResult;
            miUpgradeResult = state.UpgradeResult;
            mbCancelled = state.Cancelled;
            mbCompleted = state.Completed;
            msLastLine = state.LastLine;
            mbReconnected = state.Reconnected;
            mbStateRestored = state.StateRestored;
        }

        //  internal property
        internal int MainAppResult
        {
            // Each accessor holds mLock only for its own read or write, so reading two properties
            // one after the other does not give a consistent pair.
            get
            {
                lock (mLock)
                {
                    return miMainAppResult;
                }
            }
            set
            {
                lock (mLock)
                {
                    miMainAppResult = value;
                }
            }
        }

        internal string LastLine
        {
            get
            {
                lock (mLock)
                {
                    return msLastLine;
                }
            }
            set
            {
                lock (mLock)
                {
                    msLastLine = value;
                }
            }
        }

        internal bool BootInterrupt
        {
            get
            {
                lock (mLock)
                {
                    return mbBootInterrupt;
                }
            }
            set
            {
                lock (mLock)
                {
                    mbBootInterrupt = value;
                }
            }
        }

        /// <summary>
        /// Internal flag that is not part of ToString or ToXML output.
        /// </summary>
        internal bool CancellationPending
        {
            get
            {
                lock (mLock)
                {
                    return mbCancellationPending;
                }
            }
            set
            {
                lock (mLock)
                {
                    mbCancellationPending = value;
                }
            }
        }

        //  public property
        public int PercentDone
        {
            get
            {
                lock (mLock)
                {
                    return miPercentDone;
                }
            }
            set
            {
                lock (mLock)
                {
                    miPercentDone = value;
                }
            }
        }

        public string Message
        {
            get
            {
                lock (mLock)
                {
                    return msMessage;
                }
            }
            set
            {
                lock (mLock)
                {
                    msMessage = value;
                }
            }
        }

        public bool CanCancel
        {
            get
            {
                lock (mLock)
                {
                    return mbCanCancel;
                }
            }
            set
            {
                lock (mLock)
                {
                    mbCanCancel = value;
                }
            }
        }

        public int UploadResult
        {
            get
            {
                lock (mLock)
                {
                    return miUploadResult;
                }
            }
            set
            {
                lock (mLock)
                {
                    miUploadResult = value;
                }
            }
        }

        public int UpgradeResult
        {
            get
            {
                lock (mLock)
                {
                    return miUpgradeResult;
                }
            }
            set
            {
                lock (mLock)
                {
                    miUpgradeResult = value;
                }
            }
        }

        public bool Reconnected
        {
            get
            {
                lock (mLock)
                {
                    return mbReconnected;
                }
            }
            set
            {
                lock (mLock)
                {
                    mbReconnected = value;
                }
            }
        }

        public bool StateRestored
        {
            get
            {
                lock (mLock)
                {
                    return mbStateRestored;
                }
            }
            set
            {
                lock (mLock)
                {
                    mbStateRestored = value;
                }
            }
        }

        public bool Cancelled
        {
            get
            {
                lock (mLock)
                {
                    return mbCancelled;
                }
            }
            set
            {
                lock (mLock)
                {
                    mbCancelled = value;
                }
            }
        }

        public bool Completed
        {
            get
            {
                lock (mLock)
                {
                    return mbCompleted;
                }
            }
            set
            {
                lock (mLock)
                {
                    mbCompleted = value;
                }
            }
        }

        //  public methods
        public override string ToString()
        {
            // Each property takes the lock separately, so an update from another thread can land
            // between two fields. The text starts with CRLF and leaves out LastLine, BootInterrupt
            // and CancellationPending.
            return "\r\nPercentDone: " + PercentDone.ToString() +
                "\r\nMessage: " + Message +
                "\r\nCanCancel: " + CanCancel.ToString() +
                "\r\nUploadResult: " + UploadResult.ToString() +
                "\r\nUpgradeResult: " + UpgradeResult.ToString() +
                "\r\nReconnected: " + Reconnected.ToString() +
                "\r\nStateRestored: " + StateRestored.ToString() +
                "\r\nCancelled: " + Cancelled.ToString() +
                "\r\nCompleted: " + Completed.ToString();
        }

        /// <summary>
        /// Reads the fields without taking the lock. Message is escaped, so markup characters in
        /// it keep the XML well formed.
        /// </summary>
        public string ToXML()
        {
            // Booleans come out as "True" or "False", and the message element is named msMessage.
            // Example: PercentDone 40 with Message "a<b" gives
            // "<percentDone>40</percentDone><msMessage>a&lt;b</msMessage>…".
            return "<upgradeInfo>" +
                "<percentDone>" + miPercentDone.ToString() + "</percentDone>" +
                "<msMessage>" + System.Security.SecurityElement.Escape(msMessage) + "</msMessage>" +
                "<canCancel>" + mbCanCancel.ToString() + "</canCancel>" +
                "<uploadResult>" + miUploadResult.ToString() + "</uploadResult>" +
                "<upgradeResult>" + miUpgradeResult.ToString() + "</upgradeResult>" +
                "<reconnected>" + mbReconnected.ToString() + "</reconnected>" +
                "<stateRestored>" + mbStateRestored.ToString() + "</stateRestored>" +
                "<cancelled>" + mbCancelled.ToString() + "</cancelled>" +
                "<completed>" + mbCompleted.ToString() + "</completed>" +
                "</upgradeInfo>";
        }
    }

    //////////////////////////////////////////////////////////////////////
    //  reader data: tags, notifications, IO events and reader information
    //////////////////////////////////////////////////////////////////////
    public class TagInfo : ITagInfo
    {
        /// <summary>
        /// Four slots, all null until InsertTagData fills them. TagData hands out a clone, so
        /// writing into the returned array leaves these slots unchanged.
        /// </summary>
        private string[] masTagData = new string[4];

        public TagInfo() { }

        /// <summary>
        /// The tag-data array is cloned so that InsertTagData on the copy does not change the
        /// source. The strings themselves are shared, which is harmless because strings are
        /// immutable. A null tag throws NullReferenceException.
        /// </summary>
        public TagInfo(TagInfo tag)
        {
            TagID = tag.TagID;
            DiscoveryTime = tag.DiscoveryTime;
            LastSeenTime = tag.LastSeenTime;
            Antenna = tag.Antenna;
            ReadCount = tag.ReadCount;
            RxAntenna = tag.RxAntenna;
            TxAntenna = tag.TxAntenna;
            Protocol = tag.Protocol;
            TagCRC = tag.TagCRC;
            NSI = tag.NSI;
            PcWord = tag.PcWord;
            Speed = tag.Speed;
            RSSI = tag.RSSI;
            Direction = tag.Direction;
            ReaderName = tag.ReaderName;
            HostName = tag.HostName;
            IPAddress = tag.IPAddress;
            MAC = tag.MAC;
            Frequency = tag.Frequency;
            masTagData = (string[])tag.masTagData.Clone();
        }

        public string TagID { get; set; }
        public string DiscoveryTime { get; set; }
        public string LastSeenTime { get; set; }
        public int Antenna { get; set; }
        public int ReadCount { get; set; }
        public int RxAntenna { get; set; }
        public int TxAntenna { get; set; }
        public RFIDProtocol Protocol { get; set; }
        public string TagCRC { get; set; }
        public string NSI { get; set; }
        public int PcWord { get; set; }
        public double Speed { get; set; }
        public double RSSI { get; set; }
        public string Direction { get; set; }
        public string ReaderName { get; set; }
        public string HostName { get; set; }
        public string IPAddress { get; set; }
        public string MAC { get; set; }
        public float Frequency { get; set; }

        /// <summary>
        /// The tag's data fields D1 to D4, at slots 0 to 3.
        /// </summary>
        public string[] TagData { get { return (string[])masTagData.Clone(); } }

        /// <summary>
        /// Stores data field D1 to D4 at slot 0 to 3; a slot outside that range throws.
        /// </summary>
        public void InsertTagData(int slot, string data)
        {
            masTagData[slot] = data;
        }
    }

    /// <summary>
    /// Holds one reader notification. Every field is a string except TagList.
    /// </summary>
    public class NotifyInfo
    {
        public string ReaderName { get; set; }
        public string ReaderType { get; set; }
        public string IPAddress { get; set; }
        public string CommandPort { get; set; }
        public string Time { get; set; }
        public string Reason { get; set; }
        public string StartTriggerLines { get; set; }
        public string StopTriggerLines { get; set; }
        public string MACAddress { get; set; }
        public TagInfo[] TagList { get; set; }
    }

    /// <summary>
    /// Holds one input or output event; IOType tells which kind of line the Value belongs to.
    /// </summary>
    public class AlienIOInfo
    {
        public eIOType IOType { get; set; }
        public string Time { get; set; }
        public string Value { get; set; }
        public string MACAddress { get; set; }
    }

    /// <summary>
    /// Connection and identity settings for one reader. InterfaceType selects whether the serial
    /// fields or the network fields apply.
    /// </summary>
    public class ReaderInfo : IReaderInfo
    {
        public ComInterface InterfaceType { get; set; }
        public string IPAddress { get; set; }
        public int TelnetPort { get; set; }
        public int ComPort { get; set; }
        public int BaudRate { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string MACAddress { get; set; }
        public int HeartBeatTime { get; set; }
        public string ReaderVersion { get; set; }
    }

    /// <summary>
    /// Writes one timestamped line through System.Diagnostics.Trace when log is true.
    /// </summary>
    internal static class AlienLog
    {
        /// <summary>
        /// Callers build the message before this check, so the string work is done even when log is
        /// false. The timestamp uses local time with milliseconds.
        /// </summary>
        internal static void WriteLine(bool log, string message)
        {
            if (log)
            {
                System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
            }
        }
    }

    /// <summary>
    /// State for one BeginSend or BeginReceive. On the receive side, sb and length collect text
    /// across chained receives so that a line split over two chunks is joined. length counts bytes,
    /// which equals characters because ASCII decoding maps each byte to one char. cmdCall is null
    /// for receives.
    /// </summary>
    internal sealed class SocketStateObject
    {
        private Socket _workSocket;
        internal StringBuilder sb = new StringBuilder();
        internal byte[] buffer;
        internal int length = 0;
        internal readonly commandCall cmdCall;
        /// <summary>
        /// Upper limit on the bytes taken in by one BeginReceive.
        /// </summary>
        internal const int BUFFER_SIZE = 1024;

        internal SocketStateObject(Socket _socket, commandCall cc)
        {
            buffer = new byte[BUFFER_SIZE];
            _workSocket = _socket;
            cmdCall = cc;
        }

        internal Socket WorkSocket
        {
            get
            {
                return _workSocket;
            }
        }
    }

    #region Low level communication channels
    //  class commandCall
    internal sealed class commandCall
    {
        internal readonly string _cmd;
        internal readonly bool _sync;

        /// <summary>
        /// When sync is true the reply is delivered to TransactSync; otherwise it raises
        /// MessageReceived. readCallback matches by reference, so each transaction needs its own
        /// instance.
        /// </summary>
        internal commandCall(string cmd, bool sync)
        {
            _cmd = cmd;
            _sync = sync;
        }
    }


    //////////////////////////////////////////////////////////////////////
    //  class cTcpClient
    //////////////////////////////////////////////////////////////////////
    internal sealed class cTcpClient : CBaseConnectionToReader
    {
        /// <summary>
        /// Commands waiting to be written, filled by Send and TransactSync and drained by the write
        /// thread. All three take mWriteLock as writer, so it behaves as a plain mutex.
        /// </summary>
        private Queue mqWrite = new Queue();
        private ReaderWriterLock mWriteLock = new ReaderWriterLock();
        /// <summary>
        /// Commands already handed to the socket, in send order. Each NUL-terminated line that
        /// arrives dequeues one entry, which assumes the reader answers in order.
        /// </summary>
        private Queue mqExpecting = new Queue();
        private readonly object moExpectingQueueLock = new object();
        /// <summary>
        /// The reply slot and the transaction it belongs to, both guarded by moSyncResponseLock.
        /// </summary>
        private string msSyncResponse;
        private commandCall mSyncCall;
        private readonly object moSyncResponseLock = new object();
        /// <summary>
        /// Set by readCallback when the reply for mSyncCall arrives, and waited on by TransactSync.
        /// </summary>
        private AutoResetEvent areResponseReady = new AutoResetEvent(false);
        /// <summary>
        /// Lets only one TransactSync run at a time, so at most one synchronous call waits for a
        /// reply.
        /// </summary>
        private readonly object moTransactLock = new object();
        private bool mbConnected;
        private readonly object moIsConnectedLock = new object();
        /// <summary>
        /// The character with code 1, prefixed to the login lines, the ping and the Q line.
        /// </summary>
        private readonly char charOne = Convert.ToChar(1);
        //  configurable parameters
        private int mTimeoutInterval = AlienUtils.DEFAULT_TIMEOUT;
        /// <summary>
        /// 23 is the well-known Telnet port; Open overwrites it on success.
        /// </summary>
        private int miPort = 23;
        //  sockets
        private Socket mSocket;
        //  stopwatch
        private readonly object moStopwatchLock = new object();
        /// <summary>
        /// Keep-alive pings are on by default; renewTimer_Elapsed checks this flag before each
        /// ping.
        /// </summary>
        private bool mbKeepNetworkConnectionAlive = true;
        private readonly object moKeepAliveLock = new object();
        /// <summary>
        /// Milliseconds of idle time before a ping; the write thread pushes the timer back by this
        /// much after every send.
        /// </summary>
        private long mRenewInterval = 85000;
        private readonly object moRenewLock = new object();
        //  logging feature
        private bool mbSilent = false;
        private string msIPAddress;
        private string msUsername;
        private string msPassword;
        private bool mbIsLogged = false;
        /// <summary>
        /// Keeps a second timer tick from running the ping while an earlier tick is still in it. It
        /// is a plain bool, not guarded by a lock.
        /// </summary>
        private bool mbInsideTimer = false;
        #region async events variables
        /// <summary>
        /// Manual reset, so once Close sets it, both threads see the stop on every later wait until
        /// startAsyncEvents resets it.
        /// </summary>
        private ManualResetEvent mStopAsyncRequestMRE = new ManualResetEvent(false);
        /// <summary>
        /// readCallback sets this when its buffer holds no partial line, which lets the read thread
        /// post the next BeginReceive.
        /// </summary>
        private AutoResetEvent mResumeMainReceiveARE = new AutoResetEvent(false);
        /// <summary>
        /// Auto reset, so several Sends before the write thread wakes collapse into one signal. No
        /// command is lost, because the thread drains the whole queue on each wake.
        /// </summary>
        private AutoResetEvent mGotNewCommandARE = new AutoResetEvent(false);
        #endregion
        /// <summary>
        /// Created disabled (due time and period both -1). It first runs after a send restarts it
        /// or after RenewInterval is set.
        /// </summary>
        private System.Threading.Timer mRenewTimer;

        private readonly bool mbAlienLog;

        internal bool KeepNetworkConnectionAlive
        {
            get
            {
                lock (moKeepAliveLock)
                {
                    return mbKeepNetworkConnectionAlive;
                }
            }
            set
            {
                lock (moKeepAliveLock)
                {
                    mbKeepNetworkConnectionAlive = value;
                }
            }
        }

        internal long RenewInterval
        {
            get
            {
                lock (moRenewLock)
                {
                    return mRenewInterval;
                }
            }
            // Change(0, …) makes the timer fire at once, so setting the interval triggers an
            // immediate ping whenever the connection is up and logged in.
            set
            {
                lock (moRenewLock)
                {
                    mRenewInterval = value;
                    mRenewTimer.Change(0, mRenewInterval);
                }
            }
        }

        /// <summary>
        /// Same value as IsConnected.
        /// </summary>
        internal bool IsListening
        {
            get
            {
                return this.IsConnected;
            }
        }

        internal string IPAddress
        {
            get
            {
                return msIPAddress;
            }
            set
            {
                msIPAddress = value;
            }
        }

        internal int Port
        {
            get
            {
                return miPort;
            }
            set
            {
                miPort = value;
            }
        }

        internal override bool IsConnected
        {
            get
            {
                lock (moIsConnectedLock)
                {
                    return mbConnected;
                }
            }
        }

        /// <summary>
        /// Write side of the connection flag, taken under the same lock that Close holds.
        /// </summary>
        private bool isConnected
        {
            set
            {
                lock (moIsConnectedLock)
                {
                    mbConnected = value;
                }
            }
        }

        internal override int Timeout
        {
            get
            {
                return mTimeoutInterval;
            }
            set
            {
                mTimeoutInterval = value;
            }
        }

        internal override string ClassName
        {
            get
            {
                return "cTcpClient";
            }
        }

        #region events
        internal override event DisconnectDelegate Disconnected;
        internal override event MessageDelegate MessageReceived;
        internal override event DataDelegate DataReceived;

        /// <summary>
        /// The flag is cleared before handlers run, so they see IsConnected as false. Handlers run
        /// on whichever thread called this: the read callback, the write thread, the timer or
        /// Close.
        /// </summary>
        private void raiseDisconnected(string msg)
        {
            isConnected = false;

            if (Disconnected != null)
            {
                Disconnected(msg);
            }
        }

        private void raiseMessageReceived(string msg)
        {
            if (MessageReceived != null)
            {
                MessageReceived(msg);
            }
        }

        /// <summary>
        /// Raises each raw received chunk as it arrives, before it is split into lines.
        /// </summary>
        private void raiseDataReceived(string data)
        {
            if (DataReceived != null)
            {
                DataReceived(data);
            }
        }
        #endregion
        #endregion Lowlevel communication channels

        #region Constructor and destructor
        /// <summary>
        /// log controls AlienLog tracing for this instance. The renew timer is created stopped.
        /// </summary>
        internal cTcpClient(bool log)
        {
            mbAlienLog = log;
            //  renew timer
            TimerCallback tcb = this.renewTimer_Elapsed;
            mRenewTimer = new System.Threading.Timer(tcb, null, -1, -1);
        }

        /// <summary>
        /// Runs on the finalizer thread and closes the socket only if it is still connected.
        /// </summary>
        ~cTcpClient()
        {
            Dispose();
        }
        #endregion

        #region Timer Elapsed Routine
        /// <summary>
        /// Timer callback for the keep-alive ping; it first stops the timer so that ticks do not
        /// pile up during a slow reply.
        /// </summary>
        private void renewTimer_Elapsed(Object state)
        {
            // Returns at once when an earlier tick is still waiting for its ping reply.
            if (mbInsideTimer) return;

            // Read before moRenewLock is taken: Close takes moRenewLock while it holds
            // moIsConnectedLock, so the other order here could deadlock with it.
            bool connected = this.IsConnected;
            lock (moRenewLock)
            {
                mbInsideTimer = true;
                //  stop timer
                mRenewTimer.Change(-1, -1);

                // Skips the ping while keep-alive is off, the socket is closed or login has not
                // finished. The timer stays stopped until the next send restarts it.
                if (!this.KeepNetworkConnectionAlive || !connected || !mbIsLogged)
                {
                    mbInsideTimer = false;
                    return;
                }
            }

            // The ping is sent without moRenewLock: the write thread takes that lock after every
            // send, so holding it here would keep the ping itself from being sent.
            string resp = this.TransactSync(charOne + "\r\n");

            // A healthy ping reply is exactly "\0", an empty line with its terminator. Anything
            // else, including TransactSync's timeout or not-connected error texts, closes the
            // socket and raises Disconnected.
            if (resp != "\0")
            {
                Close(false, true);
                raiseDisconnected("Watchdog failed.  Closing socket...");
                mbInsideTimer = false;
                return;
            }
            lock (moRenewLock)
            {
                //  restart timer
                mRenewTimer.Change(mRenewInterval, mRenewInterval);
            }
            mbInsideTimer = false;
        }
        #endregion

        /// <summary>
        /// Closes without sending Q and without raising Disconnected.
        /// </summary>
        internal override void Dispose()
        {
            if (this.IsConnected)
            {
                this.Close();
            }
        }

        #region Open
        /// <summary>
        /// Returns 0 on success, and also when already connected, in which case the arguments are
        /// ignored; returns -1 on failure. IPAddress.Parse accepts only a numeric address, so a
        /// host name throws and gives -1. No threads are started here; login starts them.
        /// </summary>
        internal int Open(string hostName, int serviceport)
        {
            //  check if already connected
            if (this.IsConnected)
            {
                return 0;
            }
            
            //  validate parameters
            if (hostName != null)
            {
                try
                {
                    // The socket is IPv4 only (InterNetwork), so an IPv6 address fails at Connect.
                    IPEndPoint ep = new IPEndPoint(System.Net.IPAddress.Parse(hostName), serviceport);
                    mSocket = new Socket(AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, ProtocolType.Tcp);
                    mSocket.Connect(ep);
                }
                catch (Exception e)
                {
                    AlienLog.WriteLine(mbAlienLog, "myClient.Open()1: " + e.Message);
                    if (mSocket != null) mSocket.Close();
                    return -1;
                }

                // Address and port are stored only after a successful connect, so the
                // parameterless Open reuses the last address that worked.
                isConnected = true;
                msIPAddress = hostName;
                miPort = serviceport;
                return 0;
            }
            else
            {
                AlienLog.WriteLine(mbAlienLog, "myClient.Open()2: Invalid parameter: IP Address.");
                return -1;
            }
        }

        /// <summary>
        /// Before any successful Open, msIPAddress is null and this returns -1.
        /// </summary>
        internal override int Open()
        {
            return this.Open(msIPAddress, miPort);
        }
        #endregion

        #region Login
        //////////////////////////////////////////////////////////////////////
        //  login
        //////////////////////////////////////////////////////////////////////
        internal string login(string username, string password)
        {
            // Returns null on success, otherwise an error text. The order is: drain the greeting,
            // send the username, read, send the password, read, check the reply, start the
            // threads. All of this runs before the read thread exists, so the direct socket reads
            // do not compete with it.
            if (username == null || password == null)
            {
                return "Invalid parameter.";
            }

            // The pause lets the greeting arrive; readToEnd() with no terminator then takes only
            // what is already buffered.
            Thread.Sleep(100);
            String response = this.readToEnd();

            string sendResponse = syncSend(charOne + username + "\r\n");

            if (sendResponse != null)
            {
                return sendResponse;
            }

            Thread.Sleep(100);

            // Reads until a NUL byte arrives or 3 seconds pass.
            response = this.readToEnd(0);

            sendResponse = syncSend(charOne + password + "\r\n");

            if (sendResponse != null)
            {
                return sendResponse;
            }

            Thread.Sleep(100);

            response = this.readToEnd(0);

            if (response != null)
            {
                // Login fails when the reply does not end in NUL, for example after the 3-second
                // limit, or when it contains "invalid" in any case. The reply text itself is then
                // returned as the error.
                if (!response.EndsWith("\0") || response.ToLower().IndexOf("invalid") >= 0)
                {
                    return response;
                }
            }

            Thread.Sleep(100);
            // The pauses around the thread start give both threads time to reach their first wait
            // before any command is queued.
            this.startAsyncEvents();
            Thread.Sleep(100);

            // Saved so that the parameterless login can repeat this login.
            mbIsLogged = true;
            msUsername = username;
            msPassword = password;
            return null;
        }

        /// <summary>
        /// Before a successful login both stored values are null, so this returns "Invalid
        /// parameter.".
        /// </summary>
        internal string login()
        {
            return login(msUsername, msPassword);
        }
        #endregion

        #region Send / Receive
        //////////////////////////////////////////////////////////////////////
        //  syncSend
        //////////////////////////////////////////////////////////////////////
        private string syncSend(string msg)
        {
            // Writes straight to the socket, bypassing the write queue, and is used only during
            // login. Returns null on success or the exception message on failure. ASCII encoding
            // turns any non-ASCII character into '?'.
            byte[] buffer = Encoding.ASCII.GetBytes(msg);

            try
            {
                mSocket.Send(buffer);
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "syncSend(): " + e.Message);
                return e.Message;
            }

            Thread.Sleep(2);

            return null;
        }

        private string readToEnd()
        {
            return readToEnd(-1);
        }


        //////////////////////////////////////////////////////////////////////
        //  syncRead
        //////////////////////////////////////////////////////////////////////
        private string readToEnd(int term)
        {
            // With term < 0 it stops as soon as Socket.Available is 0, taking only what has
            // already arrived. With term >= 0 it keeps polling until a byte equal to term arrives
            // or the 3-second deadline passes. Errors are logged and the text gathered so far is
            // returned.
            StringBuilder sb = new StringBuilder();
            //  three seconds timeout
            DateTime start = DateTime.Now.AddSeconds(3);

            try
            {
                byte[] buffer = new byte[256];
                while (true)
                {
                    // Polls in a tight loop without sleeping while it waits.
                    if ((term >= 0 && System.DateTime.Now > start) ||
                        (term < 0 && mSocket.Available <= 0))
                    {
                        break;
                    }

                    if (mSocket.Available > 0)
                    {
                        int size = mSocket.Receive(buffer);
                        if (size == 0)
                        {
                            continue;
                        }
                        string s = Encoding.ASCII.GetString(buffer, 0, size);
                        AlienLog.WriteLine(mbAlienLog, s.Replace("\r\n", @"[\r\n]").Replace("\0", @"[\0]"));
                        sb.Append(s);
                        // Scans only the raw bytes of this chunk. Bytes after the terminator in
                        // the same chunk are still part of the returned text.
                        if (term >= 0)
                            for (int i = 0; i < size; i++)
                            {
                                if (buffer[i] == term)
                                {
                                    return sb.ToString();
                                }
                            }
                    }
                }
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "readToEnd(): " + e.Message);
            }
            return sb.ToString();
        }
        #endregion

        #region Close
        /// <summary>
        /// Read without a lock; set by login and cleared by Close.
        /// </summary>
        internal bool isLogged
        {
            get
            {
                return mbIsLogged;
            }
        }

        /// <summary>
        /// Closes without sending Q and without raising Disconnected.
        /// </summary>
        internal override void Close()
        {
            this.Close(false, true);
        }

        /// <summary>
        /// Holds moIsConnectedLock throughout. The Send of Q takes the same lock again on this
        /// thread, which Monitor allows. With silent false, Disconnected is raised even when the
        /// connection was already closed.
        /// </summary>
        internal void Close(bool sendQ, bool silent)
        {
            lock (moIsConnectedLock)
            {
                if (mbConnected)
                {
                    try
                    {
                        //  exit read thread
                        if (sendQ)
                        {
                            Send(charOne + "Q\r\n");
                            Thread.Sleep(2);
                        }
                        // Signals both worker threads to stop; each leaves its loop at its next
                        // wait.
                        mStopAsyncRequestMRE.Set();

                        mbConnected = false;
                        mbIsLogged = false;
                        // Commands still queued or waiting for a reply belong to this session
                        // only, so the next one does not match its replies to them.
                        lock (moExpectingQueueLock)
                        {
                            mqExpecting.Clear();
                        }
                        mWriteLock.AcquireWriterLock(-1);
                        mqWrite.Clear();
                        mWriteLock.ReleaseWriterLock();

                        if (mSocket != null)
                        {
                            try
                            {
                                mSocket.Shutdown(SocketShutdown.Both);
                                Thread.Sleep(1);
                                mSocket.Close();
                            }
                            catch (Exception e)
                            {
                                AlienLog.WriteLine(mbAlienLog, "myClient.Disconnet(): " + e.Message);
                            }
                            mSocket = null;
                        }
                    }
                    catch
                    {
                        //  unhandled Q exception
                    }
                    // Stops the keep-alive timer so that no ping is attempted on the closed
                    // socket.
                    lock (moRenewLock)
                    {
                        mRenewTimer.Change(-1, -1);
                    }
                }

                // The event is raised while moIsConnectedLock is still held.
                if (!silent)
                {
                    raiseDisconnected("Disconnected by user.");
                }
            }
        }
        #endregion

        #region Send and its thread
        //  write commands asychronously
        internal override void Send(string message)
        {
            // Queues a command without waiting for its reply, which later raises MessageReceived.
            // Throws when not connected, and a null message throws at EndsWith. CRLF is appended
            // if missing.
            if (!this.IsConnected)
            {
                throw new Exception("Not connected.");
            }

            if (!message.EndsWith("\r\n"))
            {
                message += "\r\n";
            }

            mWriteLock.AcquireWriterLock(-1);
            try
            {
                mqWrite.Enqueue(new commandCall(message, false));
                mGotNewCommandARE.Set();
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "myClient.Send()2: " + e.Message);
            }
            finally
            {
                mWriteLock.ReleaseWriterLock();
            }
        }

        #region Write Thread
        /// <summary>
        /// Write thread. It wakes on a stop signal or a new command, copies mqWrite under
        /// mWriteLock, and sends outside the lock so that Send and TransactSync never wait on the
        /// network.
        /// </summary>
        private void writeThreadEntryPoint(object state)
        {
            try
            {
                Queue q = new Queue();

                while (true)
                {
                    //  WaitAny
                    WaitHandle[] waits = new WaitHandle[2];
                    // WaitAny returns the lowest signaled index, so a stop wins over a pending
                    // command.
                    waits[0] = mStopAsyncRequestMRE;
                    waits[1] = mGotNewCommandARE;
                    //  for any signal
                    int i = -1;
                    i = WaitHandle.WaitAny(waits);

                    if (i == 0)
                    {
                        //  it's a stop command, exit
                        break;
                    }

                    //  else got new command to write
                    if (mSocket == null || !mSocket.Connected)
                    {
                        // After a Close there is nothing left to close or to report.
                        if (this.IsConnected)
                        {
                            Close(false, true);
                            raiseDisconnected("Device disconnected.");
                        }
                        break;
                    }
                    mWriteLock.AcquireWriterLock(-1);
                    try
                    {
                        q.Clear();

                        // Enumerating the Queue keeps FIFO order, so commands go out in the order
                        // they were queued.
                        foreach (commandCall cc in mqWrite)
                        {
                            AlienLog.WriteLine(mbAlienLog, "Got new command to write: " + cc._cmd.Replace("\0", @"[\0]").Replace(charOne, '•').Replace("\r\n", @"\r\n"));
                            q.Enqueue(cc);
                        }

                        mqWrite.Clear();
                    }
                    catch (Exception e)
                    {
                        AlienLog.WriteLine(mbAlienLog, "myClient.writeThreadEntryPoint()2: " + e.Message);
                    }
                    finally
                    {
                        mWriteLock.ReleaseWriterLock();
                    }

                    try
                    {
                        foreach (commandCall cc in q)
                        {
                            byte[] data = System.Text.Encoding.ASCII.GetBytes(cc._cmd);

                            SocketStateObject stateObj = new SocketStateObject(mSocket, cc);

                            //  queue for response
                            lock (moExpectingQueueLock)
                            {
                                // Queued as expected before BeginSend, so even a very fast reply
                                // finds its entry.
                                mqExpecting.Enqueue(cc);
                            }

                            //  send it
                            mSocket.BeginSend(data, 0, data.Length, 0, new AsyncCallback(writeCallback), stateObj);

                            //  restart the keepalive timer
                            lock (moRenewLock)
                            {
                                // Each send pushes the ping back a full interval. Example: with
                                // 85000 ms and a command at time t, the next ping is due at t + 85
                                // s unless another command goes out first.
                                mRenewTimer.Change(mRenewInterval, mRenewInterval);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        AlienLog.WriteLine(mbAlienLog, "myClient.writeThreadEntryPoint()5: " + e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "myClient.writeThreadEntryPoint()6: " + e.Message);
            }
        }

        /// <summary>
        /// Completes one send. A failure closes the connection and raises Disconnected, but only if
        /// it was still open, so the event fires once.
        /// </summary>
        private void writeCallback(IAsyncResult ar)
        {
            SocketStateObject stateObj = (SocketStateObject)ar.AsyncState;
            Socket s = stateObj.WorkSocket;

            try
            {
                if (s == null || !s.Connected)
                {
                    return;
                }
                s.EndSend(ar);
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "myClient.writeCallback(): " + e.Message);
                if (this.IsConnected)
                {
                    Close(false, true);
                    raiseDisconnected("Device disconnected.");
                }
            }
        }
        #endregion Write Thread
        #endregion Send

        #region Read thread and its callback
        /// <summary>
        /// Read thread. It posts one BeginReceive, then waits until readCallback has emptied its
        /// buffer or a stop arrives. While a partial line remains, readCallback chains its own
        /// receives, so this thread stays parked.
        /// </summary>
        private void readThreadEntryPoint(object state)
        {
            try
            {
                while (true)
                {
                    WaitHandle[] waits = new WaitHandle[2];
                    waits[0] = mStopAsyncRequestMRE;
                    waits[1] = mResumeMainReceiveARE;

                    if (mSocket == null || !mSocket.Connected)
                    {
                        break;
                    }

                    try
                    {
                        // A fresh state object starts with an empty buffer; leftover text lives
                        // only in the state object of a chained receive.
                        SocketStateObject stateObj = new SocketStateObject(mSocket, null);
                        mSocket.BeginReceive(stateObj.buffer, 0, SocketStateObject.BUFFER_SIZE, 0, new AsyncCallback(readCallback), stateObj);
                    }
                    catch (Exception e)
                    {
                        //  done for good
                        AlienLog.WriteLine(mbAlienLog, "myClient.readThreadEntryPoint()1: " + e.Message);
                        break;
                    }

                    int i = -1;
                    //  for any signal
                    i = WaitHandle.WaitAny(waits);

                    if (i == 0)
                    {
                        //  it's a stop command, exit
                        break;
                    }
                    //  i must be 1, because the waitHandles only have two possible values
                }
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "myClient.readThreadEntryPoint()2: " + e.Message);
            }
        }
        #endregion

        #region Read Callback
        /// <summary>
        /// Example: the chunk "OK\0Hel" gives length 6 and a NUL at index 2, so the line "OK\0" is
        /// dispatched and i becomes 3. No further NUL is found, "Hel" stays with length 3, and the
        /// same state object receives again. The next chunk "lo\0" completes "Hello\0".
        /// </summary>
        private void readCallback(IAsyncResult ar)
        {
            SocketStateObject stateObj = (SocketStateObject)ar.AsyncState;
            Socket s = stateObj.WorkSocket;

            try
            {
                if (s == null || !s.Connected)
                {
                    return;
                }

                int bytesRead = s.EndReceive(ar);
                if (bytesRead > 0)
                {
                    string data = Encoding.ASCII.GetString(stateObj.buffer, 0, bytesRead);
                    // A chunk that is exactly "\0" is not raised as DataReceived but is still
                    // handled below as a line.
                    if (data != "\0")
                    {
                        raiseDataReceived(data);
                    }
                    stateObj.sb.Append(data);
                    stateObj.length += bytesRead;
                    string s1 = stateObj.sb.ToString();
                    int i = 0;  //  current sb start index
                    int j = -1; //  TermChar index
                    j = s1.IndexOf("\0", i, stateObj.length - i);

                    while (j != -1)
                    {
                        // The dispatched line keeps its NUL terminator, which is why the ping
                        // check compares with "\0".
                        string line = s1.Substring(i, j - i + 1);

                        commandCall cc = null;
                        lock (moExpectingQueueLock)
                        {
                            // Each complete line consumes one expected command. A line that
                            // arrives when nothing is expected is raised as an asynchronous
                            // message.
                            if (mqExpecting.Count > 0)
                            {
                                cc = mqExpecting.Dequeue() as commandCall;
                            }
                        }
                        if (cc != null && cc._sync)
                        {
                            lock (moSyncResponseLock)
                            {
                                // A reply whose transaction has timed out and been followed by
                                // another is dropped, so it is not taken as the newer reply.
                                if (cc == mSyncCall)
                                {
                                    msSyncResponse = line;
                                    areResponseReady.Set();
                                }
                            }
                            AlienLog.WriteLine(mbAlienLog, "Returning synchronous message: " + line.Replace("\0", @"[\0]"));
                        }
                        else
                        {
                            raiseMessageReceived(line);
                            AlienLog.WriteLine(mbAlienLog, "Raised event for asynchronous message: " + line.Replace("\0", @"[\0]"));
                        }
                        i = j + 1;
                        // Stops when the terminator was the last character buffered.
                        if (i >= stateObj.length) break;
                        j = s1.IndexOf("\0", i, stateObj.length - i);
                    }

                    //  pop the old lines
                    if (i > 0)
                    {
                        stateObj.sb.Remove(0, i);
                        stateObj.length -= i;
                    }

                    //  continue to read if there is more data available
                    try
                    {
                        // A partial line is kept and more is received into the same state object
                        // so the two halves join. With nothing left over, the read thread is woken
                        // to post a fresh receive.
                        if (stateObj.length > 0)
                        {
                            s.BeginReceive(stateObj.buffer, 0, SocketStateObject.BUFFER_SIZE, 0, new AsyncCallback(readCallback), stateObj);
                        }
                        else
                        {
                            mResumeMainReceiveARE.Set();
                        }
                    }
                    catch (Exception e)
                    {
                        //  go check again back at the top
                        AlienLog.WriteLine(mbAlienLog, "myClient.readCallback()13: " + e.Message);
                    }
                    return;
                }
                else
                {
                    // Zero bytes read means the peer closed the connection.
                    Close(false, true);
                    raiseDisconnected("Connection closed.");
                }
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "readCallback()14: " + e.Message);
            }
        }
        #endregion

        #region Start/Stop Events
        /// <summary>
        /// The stop event must be reset first, or both new threads would exit at their first wait
        /// after a reconnect. Background threads do not keep the process alive.
        /// </summary>
        private void startAsyncEvents()
        {
            mStopAsyncRequestMRE.Reset();
            new Thread(readThreadEntryPoint) { IsBackground = true }.Start();
            new Thread(writeThreadEntryPoint) { IsBackground = true }.Start();
            Thread.Sleep(1);
        }

        /// <summary>
        /// Stops both worker threads without closing the socket.
        /// </summary>
        private void stopAsyncEvents()
        {
            mStopAsyncRequestMRE.Set();
            Thread.Sleep(1);
        }
        #endregion Async Connections

        #region Transact
        /// <summary>
        /// Queues one synchronous command and waits up to Timeout milliseconds for its reply line,
        /// NUL included. Returns that line or an error text. moTransactLock serializes callers, but
        /// Send commands may be interleaved with the transaction.
        /// </summary>
        internal override string TransactSync(string msg)
        {
            if (!msg.EndsWith("\r\n"))
            {
                msg += "\r\n";
            }

            string response = null;

            lock (moTransactLock)
            {
                commandCall call = new commandCall(msg, true);
                lock (moSyncResponseLock)
                {
                    // A late reply to an earlier transaction may have filled the slot already.
                    mSyncCall = call;
                    msSyncResponse = null;
                    areResponseReady.Reset();
                }
                mWriteLock.AcquireWriterLock(-1);
                try
                {
                    mqWrite.Enqueue(call);
                    mGotNewCommandARE.Set();
                }
                catch (Exception e)
                {
                    AlienLog.WriteLine(mbAlienLog, "myClient.TransactSync()2: " + e.Message);
                }
                finally
                {
                    mWriteLock.ReleaseWriterLock();
                }

                // Checked after queuing, so when disconnected the call stays queued and the error
                // text is returned at once.
                if (!this.IsConnected)
                {
                    return "Error: Not connected.";
                }

                //  wait for response
                if (!areResponseReady.WaitOne(mTimeoutInterval, true))
                {
                    response = "Error: Timeout waiting for response from the reader.";
                }
                else
                {
                    lock (moSyncResponseLock)
                    {
                        response = msSyncResponse;
                        msSyncResponse = null;
                    }
                }
            }
            // Logged because a successful wait should always have filled msSyncResponse first.
            if (response == null)
            {
                AlienLog.WriteLine(mbAlienLog, "myClient.TransactSync()3 returns NULL.");
            }
            return response;
        }
        #endregion Transact
    }

    #region interfaces
    //  delegates
    internal delegate void ConnectDelegate();
    internal delegate void DisconnectDelegate(String msg);
    internal delegate void DataDelegate(String data);
    internal delegate void MessageDelegate(String msg);

    public delegate void DataReceivedEventHandler(string data);
    public delegate void MessageReceivedEventHandler(string msg);
    public delegate void ConnectedEventHandler();
    public delegate void DisconnectedEventHandler(string msg);
    public delegate void FirmwareUploadCompletedEventHandler(object upgradeState);
    public delegate void FirmwareUploadProgressChangedEventHandler(object upgradeState);

    /// <summary>
    /// Marker interfaces with no members; implementing one adds only the type relation.
    /// </summary>
    public interface ITagInfo { }
    public interface IReaderInfo { }
    public interface IAlienUpgradeInfo { }
    public interface IReaderCOM { }
    public interface IAlienReaderEvents { }

    /// <summary>
    /// eUnknown is the starting value of UpgradeInfo.mReaderState.
    /// </summary>
    public enum eReaderState
    {
        eUnknown,
        eNone,
        eBootInterrupted,
        ePreambleSent,
        eUploading,
        eDone,
        eRunMainApp,
        eReady
    }

    public enum eG2Bank
    {
        RESERVED,
        EPC,
        TID,
        USER
    }

    public enum eIOType
    {
        DI,
        DO,
        DIO,
        DIDO
    }

    public enum eNotifyInclude
    {
        Tags,
        All,
        DIO,
        DI,
        DO
    }

    /// <summary>
    /// Tag lists carry the protocol as its number.
    /// </summary>
    public enum RFIDProtocol
    {
        enumEPCglobalC0 = 0,
        enumEPCglobalC1 = 1,
        enumEPCglobalG2 = 2
    }

    /// <summary>
    /// Lock and Unlock send "Lock" or "Unlock" followed by the member's name.
    /// </summary>
    public enum eLockTarget
    {
        /// <summary>
        /// The member name is sent as text, so renaming a member changes the command sent to the
        /// reader.
        /// </summary>
        EPC,
        User,
        KillPwd,
        AccessPwd
    }

    /// <summary>
    /// Value type of ReaderInfo.InterfaceType, choosing between the serial and network settings.
    /// </summary>
    public enum ComInterface
    {
        enumSerial,
        enumTCPIP
    }
    #endregion
}
