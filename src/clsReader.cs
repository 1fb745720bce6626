using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.ComponentModel;
using System.Net;
using System.Collections.Generic;

namespace nsLanneVel
{
    /// <summary>
    /// COM-visible reader. Every property getter and setter is a live command round trip through
    /// SendReceive, so each access needs an open connection and may throw on a reader error or a
    /// timeout.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("F3B524A4-A1FE-44d7-8838-CBEB7E500942")]
    [ComSourceInterfaces(typeof(IAlienReaderEvents))]
    public class clsReader : nsLanneVel.CBaseReader, nsLanneVel.IReaderCOM
    {
        #region CLASS EVENTS
        public override event DataReceivedEventHandler DataReceived;
        public override event MessageReceivedEventHandler MessageReceived;
        public override event ConnectedEventHandler Connected;
        public override event DisconnectedEventHandler Disconnected;
        #endregion events
        #region PRIVATE DATA MEMBERS

        private const char zeroChar = '\0';

        /// <summary>
        /// These transports are replaced, not reused, on each Connect and openCOMport. Event
        /// subscriptions therefore have to be moved off the old instance before the new one is
        /// created.
        /// </summary>
        private CAlienComPort2 mSerialCom = new CAlienComPort2(false);
        private CAlienComPort2 mSecondaryCom = new CAlienComPort2(false);
        private cTcpClient mTelnetCom = new cTcpClient(false);

        private int miConnectionTime;

        private ReaderInfo mReaderInfo = new ReaderInfo();

        /// <summary>
        /// Set only by secureLogin and cleared by disconnect. The post-upgrade reconnect reads it
        /// to decide whether the login took.
        /// </summary>
        private volatile bool mbLoggedIn;

        private System.Security.SecureString mssPassword;
        private string msPassword;
        private volatile bool mbKeepNetworkConnectionAlive = true;
        private volatile bool mbAccumulateTags = false;
        private volatile bool mbForceUpdates;
        /// <summary>
        /// Guards against overlapping firmware upgrades. It is set under moUpgradeInfoLock in
        /// UpgradeFirmware and cleared either when the reporter's completion runs or when the
        /// upgrade throws.
        /// </summary>
        internal volatile bool mbUpgradeWaitFlag = false;

        /// <summary>
        /// Commands sent without a prompt are prefixed with this 0x01 character, as the comment in
        /// SendReceive describes.
        /// </summary>
        private char oneChar = Convert.ToChar(0x01);

        /// <summary>
        /// Holds the reader settings captured before an upgrade, keyed by setting name. It is null
        /// outside an upgrade and is cleared by the reporter's completion handler.
        /// </summary>
        private Hashtable mhtStateBeforeUpgrade;

        /// <summary>
        /// Bounded queues for messages that arrive while no handler is subscribed. When a queue is
        /// full, the oldest entry is dropped.
        /// </summary>
        private Queue mqAccumulatedMessages = new Queue();
        private volatile int miMaxMessagesCount = 1000;
        private Queue mqAccumulatedUpgradeMessages = new Queue();
        private volatile int miMaxUpgradeMessagesCount = 1000;

        /// <summary>
        /// Time to wait when the reader is busy.
        /// </summary>
        private int miTimeWaitWhenBusy = 100;
        /// <summary>
        /// Stored and exposed through the obsolete properties only. No send path shown here reads
        /// these two values.
        /// </summary>
        private int miRetriesWhenBusy = 10; //this should be 10 times BTW, so that the wait time will be 1000 ms

        private BackgroundWorker mProgressReporter;
        private UpgradeInfo mUpgradeInfo;

        private readonly object moAsyncLock = new object();
        /// <summary>
        /// moSyncLock serialises raw transport transactions. moSendReceiveLock wraps a whole
        /// SendReceive, including its Error 27 retries, so the retry sequence stays atomic with
        /// respect to other SendReceive callers.
        /// </summary>
        private readonly object moSyncLock = new object();
        private readonly object moSendReceiveLock = new object();

        private clsReader.UpgradeProgressEventHandler UpgradeProgressEvent;
        private clsReader.UpgradeCompleteEventHandler UpgradeCompleteEvent;
        private clsReader.AlienChannelDownEventHandler AlienChannelDownEvent;
        
        //upgrader:
        private CAlienUpgrader mUpgrader = new CAlienUpgrader(false);
        private volatile int miCurrentProgress;
        private readonly object moCurrentProgressLock = new object();
        private volatile bool mbUpgradeCompleted;
        private volatile bool mbUpgradeException;
        private readonly object moUpgradeCompleteLock = new object();
        private readonly object moUpgradeInfoLock = new object();
        private volatile bool mbIsUpgrading;
        private readonly object moIsUpgradingLock = new object();

        //log:
        private WaitCallback mCallback;
        private bool mbAlienLog;
        #endregion private data

        #region CONSTRUCTORS
        public clsReader()
        {
            // mbAlienLog still holds its default of false at this point, so this overload starts
            // with logging off.
            commonCtor(mbAlienLog);
        }

        public clsReader(bool log)
        {
            commonCtor(log);
        }

        public clsReader(string ipAddress, int port)
        {
            commonCtor(false);
            InitOnNetwork(ipAddress, port);
        }

        public clsReader(string ipAddress, int port, bool log)
        {
            commonCtor(log);
            InitOnNetwork(ipAddress, port);
        }

        private void commonCtor(bool log)
        {
            mbAlienLog = log;
            // This delegate is created here, but the notify paths queue their own new WaitCallback
            // to myPooledEvent instead.
            mCallback = new WaitCallback(myPooledEvent);
            Thread.Sleep(1);
        }

        /// <summary>
        /// Raises the AlienChannelDown event on a pooled thread.
        /// </summary>
        /// <param name="state">the notification error message</param>
        private void myPooledEvent(object state)
        {
            // This runs on a thread-pool thread. A throwing AlienChannelDown handler is logged and
            // swallowed so it cannot take down the pool thread.
            AlienLog.WriteLine(mbAlienLog, "In 'myPooledEvent()' with : " + state + "...");
            if (AlienChannelDownEvent != null)
            {
                try
                {
                    // The state is a string in every place this callback is queued; anything else
                    // would reach the handler as null.
                    AlienChannelDownEvent(state as string);
                }
                catch (Exception e)
                {
                    AlienLog.WriteLine(mbAlienLog, "\tException in myPooledEvent(): " + e.Message);
                }
            }
            AlienLog.WriteLine(mbAlienLog, "Out of 'myPooledEvent()' - OK.");
        }

        /// <summary>
        /// Setting mbDisposing first makes the data and message handlers return early while the
        /// transports are being torn down.
        /// </summary>
        public override void Dispose()
        {
            mbDisposing = true;
            // Disconnect also raises Disconnected with "Disconnected by client", even during
            // disposal.
            Disconnect();
            if (mSerialCom != null)
            {
                mSerialCom.Dispose();
            }
            if (mTelnetCom != null)
            {
                mTelnetCom.Dispose();
            }
            if (mSecondaryCom != null)
            {
                // Unhooks and closes the notification port before disposing it.
                CloseSerialPortForNotifications();
                mSecondaryCom.Dispose();
            }
        }
        #endregion constructors

        #region EVENTS

        #region CApiClass  events
        private void mSerialCom_Connected()
        {
            // Subscriber exceptions are swallowed in these transport callbacks so a faulty handler
            // cannot break the transport's receive loop.
            mbConnected = true;
            if (Connected != null)
            {
                try
                {
                    Connected();
                }
                catch { }
            }
        }

        private void mSerialCom_Disconnected(string message)
        {
            mbConnected = false;
            if (Disconnected != null)
            {
                try
                {
                    Disconnected(message);
                }
                catch { }
            }
        }

        private void mSerialCom_DataReceived(string data)
        {
            // Data arriving after Dispose has started is dropped without raising any event.
            if (mbDisposing) return;
            
            if (DataReceived != null)
            {
                try
                {
                    DataReceived(data);
                    // The log shows CR, LF and NUL as visible markers so that framing problems can
                    // be read in the log. It is written only after DataReceived has returned.
                    AlienLog.WriteLine (mbAlienLog, "clsReader.DataReceived() with data:\r\n" + 
                            data.Replace("\r","[\\r]").Replace("\n", "[\\n]").Replace("\0", "[\\0]"));
                }
                catch { }
            }

            // Notify failures reported by the reader are forwarded on a pool thread as
            // AlienChannelDown, in addition to the DataReceived event above.
            if (data.IndexOf("Notify Error:") != -1 ||
                data.IndexOf("Error: Notify retries exceeded.") != -1)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(myPooledEvent), data);
                // A 1 ms yield that gives the queued work item a chance to start before this
                // receive thread continues.
                Thread.Sleep(1);    //somewhat adjusts the threading behaviour
            }
        }

        private void mSerialCom_MessageReceived(string data)
        {
            if (mbDisposing) return;

            // Notify failures are routed only to AlienChannelDown and are never passed to
            // MessageReceived or queued. Note that this check matches a shorter phrase than the
            // one in the data path.
            if (data.IndexOf("Notify Error:") != -1 ||
                data.IndexOf("Notify retries exceeded") != -1)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(myPooledEvent), data);
                Thread.Sleep(1);    //somewhat adjusts the threading behaviour
                return;
            }

            if (MessageReceived != null)
            {
                try
                {
                    MessageReceived(data);
                }
                catch { }
            }
            else
            {
                // With no MessageReceived subscriber, messages are kept for GetCurrentMessages
                // instead of being lost.
                enqueueMessage(data);
            }
        }
        #endregion CApiClass  events

        #region queue support

        /// <summary>
        /// Only strings and UpgradeInfo objects are queued; any other type is ignored. When a queue
        /// is at its limit, the oldest entry is dequeued before the new one is added, so the queue
        /// never grows past its limit. For example, with a limit of 1000 the 1001st message pushes
        /// out the first.
        /// </summary>
        private void enqueueMessage(object data)
        {
            if (data is string)
            {
                lock (mqAccumulatedMessages.SyncRoot)
                {
                    try
                    {
                        // If the limit has been lowered below the current count, only one old item
                        // is dropped per new item, so the queue shrinks toward the new limit
                        // gradually.
                        if (mqAccumulatedMessages.Count >= miMaxMessagesCount)
                        {
                            mqAccumulatedMessages.Dequeue();
                        }
                        mqAccumulatedMessages.Enqueue(data);
                    }
                    catch { }
                }
            }
            else if (data is UpgradeInfo)
            {
                lock (mqAccumulatedUpgradeMessages.SyncRoot)
                {
                    try
                    {
                        if (mqAccumulatedUpgradeMessages.Count >= miMaxUpgradeMessagesCount)
                        {
                            mqAccumulatedUpgradeMessages.Dequeue();
                        }
                        mqAccumulatedUpgradeMessages.Enqueue(data);
                    }
                    catch { }
                }
            }
        }
        #endregion queue suport

        #region CTcpClient events
        private void mTelnetCom_DataReceived(string data)
        {
            if (mbDisposing) return;

            // Unsolicited telnet data is suppressed while a SendReceive is in flight, or before
            // the connection is up, so that command replies are not reported as tag data.
            if (!mbInSendReceive && mbConnected)
            {
                if (DataReceived != null)
                {
                    try
                    {
                        DataReceived(data);
                    }
                    catch { }
                }
            }

        }

        private void mTelnetCom_MessageReceived(string data)
        {
            if (mbDisposing) return;

            if (MessageReceived != null)
            {
                try
                {
                    MessageReceived(data);
                }
                catch { }
            }
            else
            {
                enqueueMessage(data);
            }
        }

        /// <summary>
        /// Marks the reader disconnected before raising the event, so handlers that query
        /// IsConnected-related state see the new value.
        /// </summary>
        private void mTelnetCom_Disconnected(string msg)
        {
            mbConnected = false;
            AlienLog.WriteLine(mbAlienLog, "in mTelnetCom_Disconnected() with msg = " + msg);
            if (Disconnected != null)
            {
                try
                {
                    Disconnected(msg);
                }
                catch (Exception e)
                { 
                    AlienLog.WriteLine(mbAlienLog, e.Message);
                }
            }
        }
        #endregion CTcpClient events

        #region NEW EVENTS

        /// <summary>
        /// The custom add and remove accessors are synchronized, so subscribing from several
        /// threads cannot lose a handler. Raising the event reads the backing field directly.
        /// </summary>
        public delegate void UpgradeProgressEventHandler(UpgradeInfo upgradeState);
        public event clsReader.UpgradeProgressEventHandler UpgradeProgress
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { UpgradeProgressEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { UpgradeProgressEvent -= value; }
        }

        public delegate void UpgradeCompleteEventHandler(UpgradeInfo upgradeState);
        public event clsReader.UpgradeCompleteEventHandler UpgradeComplete
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { UpgradeCompleteEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { UpgradeCompleteEvent -= value; }
        }

        public delegate void AlienChannelDownEventHandler(string message);
        public event clsReader.AlienChannelDownEventHandler AlienChannelDown
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { AlienChannelDownEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { AlienChannelDownEvent -= value; }
        }

        #endregion
        #endregion EVENTS

        #region PUBLIC METHODS
        /// <summary>
        /// Initializes the object on network, connects and logs in.
        /// </summary>
        /// <param name="password">either SecureString or string password</param>
        public void ConnectAndLogin(string ipaddress, int iport, string username, object password)
        {
            // Any existing connection is dropped by InitOnNetwork before reconnecting.
            this.InitOnNetwork(ipaddress, iport);
            string ret = this.Connect();
            // Connect reports failure as a status string rather than an exception, so only the
            // exact text "Connected" counts as success.
            if (ret == "Connected")
            {
                //login:
                bool bLogin = this.secureLogin(username, password);
                if (!bLogin)
                {
                    // After a failed login the connection is closed again, so the object never
                    // stays connected but unauthenticated through this method.
                    this.Disconnect();
                    throw new Exception("Login failed.  Disconnected.");
                }
                // The keep-alive ping is timed from the reader's NetworkTimeout, as Login does.
                if (mbKeepNetworkConnectionAlive)
                    adjustNetworkRenewInterval(null);
            }
            else
            {
                throw new Exception("Connection failed.");
            }
        }

        /// <summary>
        /// Login with username and password
        /// </summary>
        public bool Login(string username, string password)
        {
            bool bRet = false;
            if (!this.mbConnected)
            {
                bRet = false;
            }
            else if (this.mReaderInfo.InterfaceType == ComInterface.enumTCPIP)
            {
                bRet = secureLogin(username, password);
                if (bRet)
                {
                    try
                    {
                        adjustNetworkRenewInterval(null);
                    }
                    catch (Exception)
                    {
                        // A failure to read NetworkTimeout turns a successful login into a false
                        // return here. The SecureString overload below lets the same failure throw
                        // instead.
                        bRet = false;
                    }
                }
            }
            else
            {
                // On a connected serial link this returns true without sending anything to the
                // reader.
                bRet = true;    //only a TCP connection can be login protected.
            }

            return bRet;
        }

        /// <summary>
        /// Login with username and secure password
        /// </summary>
        public bool Login(string username, System.Security.SecureString password)
        {
            bool bRet = false;
            if (!this.mbConnected)
            {
                bRet = false;
            }
            else if (this.mReaderInfo.InterfaceType == ComInterface.enumTCPIP)
            {
                bRet = secureLogin(username, password);
                if (bRet)
                {
                    adjustNetworkRenewInterval(null);
                }
            }
            else
            {
                bRet = true;    //only a TCP connection can be login protected.
            }

            return bRet;
        }

        /// <summary>
        /// Adjusts the network renew interval. 
        /// </summary>
        /// <param name="sTimeout">NetworkTimeout setting</param>
        private void adjustNetworkRenewInterval(string sTimeout)
        {
            string dbg = "NULL";
            if (!string.IsNullOrEmpty(sTimeout)) dbg = sTimeout;
            AlienLog.WriteLine (mbAlienLog, "In adjustNetworkRenewInterval() with sTimeout = " + dbg);

            try
            {
                if (string.IsNullOrEmpty(sTimeout))
                    sTimeout = this.SendReceive("Get NetworkTimeout", false);

                // The renew interval is set 5 s before the reader's own timeout and converted to
                // ms. For example, a NetworkTimeout of 90 gives (90 - 5) * 1000 = 85000 ms.
                // Non-numeric text throws and is wrapped below.
                long rsec = ((long.Parse(sTimeout) - 5) * 1000); //5 secs before reader timeout i.e. before truly forced disconnect
                // The client's RenewInterval is written only when it actually changes.
                if (rsec != this.mTelnetCom.RenewInterval)
                {
                    this.mTelnetCom.RenewInterval = rsec;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to adjustNetworkRenewInterval.  Reason: " + e.Message);
            }
        }

        /// <summary>
        /// Provides login using secure password
        /// </summary>
        private bool secureLogin(object username, object password)
        {
            bool bRet = false;
            // Stays as it is when no login is made (a null password) or the login throws, and
            // then counts as a rejected login.
            string response = "Invalid login.";
            string sUname = username as string;
            string sPasswd = null;
            // Tracks the unmanaged BSTR copy of a SecureString so the finally block can wipe and
            // free it.
            IntPtr ip = IntPtr.Zero;    //does not auto get zero

            try
            {
                if (password != null)
                {
                    if (password is System.Security.SecureString)
                    {
                        // The secure password is copied into an unmanaged BSTR, and from there
                        // into a managed string for the login call.
                        ip = Marshal.SecureStringToBSTR(password as System.Security.SecureString);
                        sPasswd = Marshal.PtrToStringUni(ip);
                        // The password objects are kept on the instance.
                        this.mssPassword = password as System.Security.SecureString;
                    }
                    else
                    {
                        sPasswd = password as string;
                        this.msPassword = password as string;
                    }

                    response = mTelnetCom.login(sUname, sPasswd);
                }
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "Exception in secureLogin(): " + e.Message);
            }
            finally
            {
                // The unmanaged copy is zeroed before it is freed, even when the login threw.
                if (ip != IntPtr.Zero)
                    Marshal.ZeroFreeBSTR(ip);
                sPasswd = null;
                ip = IntPtr.Zero;
            }

            // Only a reply containing "invalid", in any case, counts as a rejected login. A null
            // response is login's answer to a successful login.
            if (response != null && response.ToLower().IndexOf("invalid") != -1)
            {
                if (Disconnected != null)
                {
                    try
                    {
                        Disconnected(response);
                    }
                    catch { }
                }
                bRet = false;
            }
            else
            {
                bRet = true;
            }

            // mbLoggedIn mirrors the outcome, and the upgrade reconnect path reads it afterwards.
            mbLoggedIn = bRet;
            return bRet;
        }

        #region unimplemented
        [Obsolete("This method is obsolete.")]
        public string ClearCommBuffer()
        {
            string response = null;
            return response;
        }
        /// <summary>
        /// Save reader's settings on the reader's flash.
        /// </summary>
        public string SaveSettings()
        {
            // Persists the current settings to the reader's flash; without this, Set commands last
            // only until the next reboot.
            return SendReceive("Save", false);
        }
        #endregion unimplemented

        #region PUBLIC INTERFACE METHODS
        /// <summary>
        /// Writes settings to reader.
        /// </summary>
        public void WriteSettings([In]IReaderInfo readerInfo)
        {
            // Assigning ReaderSettings also rewrites SerialPort from the info's ComPort.
            ReaderSettings = (ReaderInfo)readerInfo;
        }

        /// <summary>
        /// Initialization function for reader.  This function intializes the object to COM0 interface.
        /// </summary>
        public void InitOnCom()
        {
            // Switching the interface drops any live connection first. The caller must then call
            // Connect.
            if (mbConnected)
                Disconnect();
            mReaderInfo.InterfaceType = ComInterface.enumSerial;
            mbConnected = false;
        }

        /// <summary>
        /// Initialization function for reader.  This function intializes the interface type to the supplied value.
        /// </summary>
        /// <param name="portnum">Com port number.  For example 0 for COM0:</param>
        public void InitOnCom(int portnum)
        {
            if (mbConnected)
                Disconnect();
            mReaderInfo.ComPort = portnum;
            // The port name is built as "COM" + number + ":". For example, 3 becomes "COM3:".
            msComPort = "COM" + portnum.ToString() + ":";
            mReaderInfo.InterfaceType = ComInterface.enumSerial;
            mbConnected = false;
        }

        /// <summary>
        /// Initialization function for reader.  This function intializes the interface type to the supplied value.
        /// </summary>
        /// <param name="portnum">Com port number.  For example 0 for COM0:</param>
        /// <param name="baudrate">Baud Rate such as 115200</param>
        public void InitOnCom(int portnum, int baudrate)
        {
            if (mbConnected)
                Disconnect();

            mReaderInfo.ComPort = portnum;
            msComPort = "COM" + portnum.ToString() + ":";
            miBaudRate = baudrate;
            // The baud rate is stored both on this object, for opening the port, and in
            // ReaderInfo.
            mReaderInfo.BaudRate = baudrate;
            mReaderInfo.InterfaceType = ComInterface.enumSerial;
            mbConnected = false;
        }

        /// <summary>
        /// Initialization function for reader.  This function intializes the object to network interface.
        /// </summary>
        public void InitOnNetwork(string ipaddress, int iport)
        {
            if (mbConnected)
                Disconnect();
            mReaderInfo.IPAddress = ipaddress;
            mReaderInfo.TelnetPort = iport;
            mReaderInfo.InterfaceType = ComInterface.enumTCPIP;
            mbConnected = false;
        }

        [Obsolete("This method is obsolete since if connected the TCP client is always listening.")]
        public void StartListen()
        {
        }
        [Obsolete("This method is obsolete since if connected the TCP client is always listening.")]
        public void StopListen()
        {
        }

        /// <summary>
        /// Disconnects from reader and stops listening.
        /// </summary>
        /// <returns>A string indicating the status of close operation is returned.</returns>
        public override string Disconnect()
        {
            // This overload sends the logout character, does not close silently, and then raises
            // Disconnected.
            string s = disconnect ();
            #region event
            if (Disconnected != null)
            {
                try
                {
                    Disconnected("Disconnected by client");
                }
                catch { }
            }
            #endregion //event
            return s;
        }

        /// <summary>
        /// Disconnects from reader and stops listening.
        /// </summary>
        /// <param name="sendQ">If set to true, a Q character is sent to the channel to cause logout on server side (if channel is up)</param>
        /// <param name="silent">When set to true no events are generated as a sign of logout (typically when logging out upon user's request)</param>
        public void Disconnect(bool sendQ, bool silent)
        {
            disconnect(sendQ, silent);
        }

        private string disconnect()
        {
            return disconnect(true, false);
        }

        private string disconnect(bool sendQ, bool silent)
        {
            string strStatus = "";
            try
            {
                // The secondary notification port is closed regardless of which interface is in
                // use.
                CloseSerialPortForNotifications();
                switch (mReaderInfo.InterfaceType)
                {
                    case ComInterface.enumSerial:
                        if (mSerialCom != null)
                        {
                            // Handlers are removed before Close so the transport's own disconnect
                            // callback does not raise a second event.
                            mSerialCom.Connected -= new ConnectDelegate(mSerialCom_Connected);
                            mSerialCom.Disconnected -= new DisconnectDelegate(mSerialCom_Disconnected);
                            mSerialCom.DataReceived -= new DataDelegate(mSerialCom_DataReceived);
                            mSerialCom.MessageReceived -= new MessageDelegate(mSerialCom_MessageReceived);
                            mSerialCom.Close(silent);
                        }
                        break;
                    default:
                        if (mTelnetCom != null)
                        {
                            mTelnetCom.DataReceived -= new DataDelegate(mTelnetCom_DataReceived);
                            mTelnetCom.MessageReceived -= new MessageDelegate(mTelnetCom_MessageReceived);
                            mTelnetCom.Disconnected -= new DisconnectDelegate(mTelnetCom_Disconnected);
                            mTelnetCom.Close(sendQ, silent);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                strStatus = "Alien caught exception: " + e.Message;
                AlienLog.WriteLine(mbAlienLog, "clsReader.Close() caught Exception : " + e.Message);
            }
            finally
            {
                // The connected and logged-in flags are cleared even if Close threw.
                mbConnected = false;
                mbLoggedIn = false;
            }

            return strStatus;
        }

        /// <summary>
        /// Sends a string of commands and receives back a response.
        /// </summary>
        /// <param name="strToSend">A string of commands.  Example Get AntennaSequence</param>
        public override string SendReceive(string strToSend, bool bPrompt)
        {
            // Checks the cached flag only; it does not probe the link.
            if (!mbConnected)
                throw new Exception("Error: Not Connected!");

            string str = null;
            string response = null;
            string response1 = null;

            lock (moSendReceiveLock)
            {
                // While this flag is set, unsolicited telnet data is not raised as DataReceived.
                // It is cleared on both the success and the throw paths.
                mbInSendReceive = true;

                str = strToSend;
                // With bPrompt false, the command gets a trailing CRLF if it lacks one and a 0x01
                // prefix. For example, "Get Antenna" goes out as 0x01 "Get Antenna\r\n".
                if (bPrompt == false) //hack for now to prevent ">" response in T'Scan mode
                {
                    if (!strToSend.EndsWith("\r\n"))
                        str = str + "\r\n";
                }
                response = "";
                response1 = "";

                try
                {
                    #region preprocess command for prompt
                    if (bPrompt == false)
                    {
                        str = "" + oneChar + str;       //sent string starting with 0x01 to hide it from the reader.
                    }
                    #endregion

                    response = commandResponse(str);

                    // Both a null and an empty reply are treated as a timeout.
                    if (response == null || response == "")
                    {
                        throw new Exception("Request timeout.");
                    }

                    // "Bye!" means the reader closed the session. The call returns an empty string
                    // instead of throwing, and raises Disconnected.
                    if (response.IndexOf("Bye!") != -1)
                    {
                        mbConnected = false;
                        if (Disconnected != null)
                        {
                            try
                            {
                                Disconnected(response);
                            }
                            catch { }
                        }
                        response1 = "";
                    }
                    else if (response.IndexOf("Error") >= 0)
                    {
                        // Reboot and FactorySettings replies, and setting dumps, can contain the
                        // word "Error" as ordinary text. They are formatted and returned instead
                        // of thrown.
                        if (str.ToUpper().IndexOf("REBOOT") >= 0 ||
                            str.ToUpper().IndexOf("FACTORYSETTINGS") >= 0 ||
                            response.IndexOf("* Current Settings") >= 0)
                        {
                            response1 = formatResponse(response);
                        }
                        //notify error handling:
                        else if (response.StartsWith("Notify Error:"))
                        {
                            // The reply is a notify error followed by the command's own reply. The
                            // last CRLF before the final three characters separates them: the tail
                            // is returned as the answer and the head goes to AlienChannelDown.
                            int iPart1endpos = response.LastIndexOf("\r\n", response.Length - 3);
                            response1 = formatResponse(response.Substring(iPart1endpos + 2));
                            ThreadPool.QueueUserWorkItem(new WaitCallback(myPooledEvent), response.Substring(0, iPart1endpos));

                            Thread.Sleep(1);    //somewhat adjusts the threading behaviour
                        }
                        //Set AutoMode = ON, and various Error 27 messages:
                        else if (response.IndexOf("Error 27") >= 0 && mbForceUpdates)
                        {
                            // The check uses > 0, so the phrase has to appear after the start of
                            // the reply, which holds for text following "Error 27".
                            if (response.ToLower().IndexOf("while automode is on") > 0)
                            {
                                // AutoMode is switched off, the command is retried, and AutoMode
                                // is switched back on, all under the same lock. The replies to the
                                // toggle commands are ignored.
                                commandResponse("" + oneChar + "Set AutoMode = OFF\r\n");
                                response = commandResponse(str);
                                commandResponse("" + oneChar + "Set AutoMode = ON\r\n");
                            }
                            else if (response.ToLower().IndexOf("with dhcp active") > 0)
                            {
                                // DHCP is switched off and the command is retried. DHCP is not
                                // switched back on afterwards.
                                commandResponse("" + oneChar + "Set DHCP = OFF\r\n");
                                response = commandResponse(str);
                            }

                            if (response == null || response == "")
                            {
                                throw new Exception("Request timeout.");
                            }

                            response1 = formatResponse(response);
                        }
                        else
                        {
                            // Any other error reply is thrown with the reader's raw text as the
                            // message.
                            throw new Exception(response);
                        }
                    }
                    else
                    {
                        response1 = formatResponse(response);
                    }

                }
                catch (Exception)
                {
                    mbInSendReceive = false;
                    throw;
                }

                mbInSendReceive = false;
            }//eof lock

            return response1;
        }

        /// <summary>
        /// Sends a command to reader and receives back raw string.
        /// </summary>
        private string commandResponse(string command)
        {
            // All interfaces other than serial go through the telnet client.
            string response = null;
            lock (moSyncLock)
            {
                switch (mReaderInfo.InterfaceType)
                {
                    case ComInterface.enumSerial:
                        response = mSerialCom.TransactSync(command);
                        break;
                    default:
                        response = mTelnetCom.TransactSync(command);
                        break;
                }
            }
            return response;
        }

        /// <summary>
        /// Provides post-processing for response coming from reader. 
        /// </summary>
        private string formatResponse(string response)
        {
            try
            {
                if (response == null) return null;

                string response1 = null;
                // A one-line reply "Name = value" gives its value, even when the value holds '='.
                string[] responses = response.Trim('\0', '\r', '\n').IndexOf('\n') < 0 ? response.Split(new char[] { '=' }, 2) : response.Split('=');
                if (responses.Length == 0)
                {
                    response1 = response.Replace("" + zeroChar, "");
                }
                else if (responses.GetUpperBound(0) == 1)
                {
                    response1 = responses[1].Replace("\r\n" + zeroChar, "").Trim();
                }
                else
                {
                    response1 = response.Replace("\r\n" + zeroChar, "");
                }

                return response1;
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "clsReader.formatResponse() rethrowing Exception: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Sends the data asynchronously.
        /// </summary>
        /// <param name="rawsend">if true, data is sent as is, otherwise it is pre-pended with 0x01, and "\r\n" suffix appended</param>
        public void Send(string data, bool rawsend)
        {
            lock (moAsyncLock)
            {
                if (!mbConnected)
                {
                    throw new Exception("Not connected");
                }

                string s = "";
                if (rawsend)
                {
                    s = data;
                }
                else
                {
                    // Non-raw data gets the same 0x01 prefix and CRLF ending as SendReceive, with
                    // CRLF added only if missing.
                    if (data.EndsWith("\r\n"))
                    {
                        s = oneChar + data;
                    }
                    else
                    {
                        s = oneChar + data + "\r\n";
                    }
                }
                try
                {
                    switch (mReaderInfo.InterfaceType)
                    {
                        case ComInterface.enumSerial:
                            mSerialCom.Send(s);
                            break;
                        default:
                            mTelnetCom.Send(s);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // The wrapping keeps the inner exception of the transport error rather than
                    // the transport error itself.
                    throw new Exception("Exception sending data: " + e.Message, e.InnerException);
                }
            }//eof sync
        }

        /// <summary>
        /// Attaches or detaches this object's handlers. The type of the transport argument only
        /// selects which field is used; the handlers are always added to or removed from the
        /// current mSerialCom or mTelnetCom.
        /// </summary>
        private void subscribeToTransportEvents(object transport, bool state)
        {
            if (transport is CAlienComPort2)
            {
                if (state)
                {
                    mSerialCom.Connected += new ConnectDelegate(mSerialCom_Connected);
                    mSerialCom.Disconnected += new DisconnectDelegate(mSerialCom_Disconnected);
                    mSerialCom.DataReceived += new DataDelegate(mSerialCom_DataReceived);
                    mSerialCom.MessageReceived += new MessageDelegate(mSerialCom_MessageReceived);
                }
                else
                {
                    mSerialCom.Connected -= new ConnectDelegate(mSerialCom_Connected);
                    mSerialCom.Disconnected -= new DisconnectDelegate(mSerialCom_Disconnected);
                    mSerialCom.DataReceived -= new DataDelegate(mSerialCom_DataReceived);
                    mSerialCom.MessageReceived -= new MessageDelegate(mSerialCom_MessageReceived);
                }
            }
            else //cTcpClient:
            {
                if (state)
                {
                    mTelnetCom.DataReceived += new DataDelegate(mTelnetCom_DataReceived);
                    mTelnetCom.MessageReceived += new MessageDelegate(mTelnetCom_MessageReceived);
                    mTelnetCom.Disconnected += new DisconnectDelegate(mTelnetCom_Disconnected);
                }
                else
                {
                    mTelnetCom.DataReceived -= new DataDelegate(mTelnetCom_DataReceived);
                    mTelnetCom.MessageReceived -= new MessageDelegate(mTelnetCom_MessageReceived);
                    mTelnetCom.Disconnected -= new DisconnectDelegate(mTelnetCom_Disconnected);
                }
            }
        }
        #endregion public interface methods

        #region Reader Commands
        public string Help()
        {
            return SendReceive("Help", false);
        }

        /// <summary>
        /// Restores the reader's factory settings.  Uses a longer timeout for the operation.
        /// </summary>
        public string FactorySettings()
        {
            // FactorySettings can take far longer than a normal command, so the timeout is raised
            // to 60 s for this one call and set back afterwards.
            int oldTimeout = ComTimeOutInterval;
            ComTimeOutInterval = 60000;
            try
            {
                return SendReceive("FactorySettings", false);
            }
            finally
            {
                ComTimeOutInterval = oldTimeout;
            }
        }

        public string Ping(string saddress)
        {
            return SendReceive("Ping " + saddress.Trim(), false);
        }

        /// <summary>
        /// Parses a text formatted tag list.  Returns false if the reader's TagListFormat is not Text.
        /// </summary>
        public bool ParseTagList(string sTagList, out ITagInfo[] aTagList)
        {
            aTagList = null;
            // The reader's TagListFormat is queried on every call. The input string is parsed only
            // if the format contains "Text".
            if (SendReceive("Get TagListFormat", false).IndexOf("Text") == -1)
                return false;

            TagInfo[] tags;
            // Returns false both for a format mismatch and for a list that parses to zero tags.
            if (AlienUtils.ParseTextTagList(sTagList, out tags) > 0)
            {
                aTagList = new ITagInfo[tags.Length];
                for (int i = 0; i < tags.Length; i++)
                {
                    aTagList[i] = new TagInfo(tags[i]);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Parses an XML formatted tag list.  Returns false if the reader's TagListFormat is not XML.
        /// </summary>
        public bool ParseXMLTagList(string data, out ITagInfo[] aTagList, bool bAppendList)
        {
            aTagList = null;
            if (SendReceive("Get TagListFormat", false).IndexOf("XML") == -1)
                return false;

            TagInfo[] tags;
            if (AlienUtils.ParseXMLTagList(data, out tags) > 0)
            {
                aTagList = new ITagInfo[tags.Length];
                for (int i = 0; i < tags.Length; i++)
                {
                    aTagList[i] = new TagInfo(tags[i]);
                }
                return true;
            }
            return false;
        }

        public TagInfo[] ParseCustomTagList(string customFormat, string taglist)
        {
            return AlienUtils.ParseCustomTagList(customFormat, taglist);
        }

        public TagInfo ParseCustomTag(string customFormat, string tag)
        {
            return AlienUtils.ParseCustomTag(customFormat, tag);
        }

        public string ClearTagList()
        {
            return SendReceive("Clear TagList", false);
        }

        public string AutoModeTriggerNow()
        {
            return SendReceive("AutoModeTriggerNow", false);
        }

        public void AutoModeReset()
        {
            SendReceive("AutoModeReset", false);
        }

        public void NotifyNow()
        {
            SendReceive("NotifyNow", false);
        }

        public string ProgramEPC(string epcBytes)
        {
            // A null or blank argument sends the bare command, which programs the value already
            // set on the reader. Otherwise " = value" is appended. The same pattern is used by the
            // Program* methods below.
            return SendReceive("ProgramEPC" + (epcBytes == null || epcBytes.Trim() == "" ? "" : " = " + epcBytes), false);
        }

        public string ProgramUser(string userBytes)
        {
            return SendReceive("ProgramUser" + (userBytes == null || userBytes.Trim() == "" ? "" : " = " + userBytes), false);
        }

        public string ProgramAndLockEPC(string epcBytes)
        {
            return SendReceive("ProgramAndLockEPC" + (epcBytes == null || epcBytes.Trim() == "" ? "" : " = " + epcBytes), false);
        }

        public string ProgramAndLockUser(string userBytes)
        {
            return SendReceive("ProgramAndLockUser" + (userBytes == null || userBytes.Trim() == "" ? "" : " = " + userBytes), false);
        }

        public string ProgramKillPwd(string killPwdBytes)
        {
            return SendReceive("ProgramKillPwd" + (killPwdBytes == null || killPwdBytes.Trim() == "" ? "" : " = " + killPwdBytes), false);
        }

        public string ProgramAccessPwd(string accessPwdBytes)
        {
            return SendReceive("ProgramAccessPwd" + (accessPwdBytes == null || accessPwdBytes.Trim() == "" ? "" : " = " + accessPwdBytes), false);
        }

        public string Lock(eLockTarget lockTarget, string accessPwd)
        {
            string pwd = (accessPwd == null || accessPwd.Trim() == "") ? "" : " = " + accessPwd;
            // The command name is "Lock" or "Unlock" joined to the enum member's name, so renaming
            // an eLockTarget member changes the command sent.
            string cmd = "Lock" + lockTarget.ToString();
            return SendReceive(cmd + pwd, false);
        }

        public string Unlock(eLockTarget lockTarget, string accessPwd)
        {
            string pwd = (accessPwd == null || accessPwd.Trim() == "") ? "" : " = " + accessPwd;
            string cmd = "Unlock" + lockTarget.ToString();
            return SendReceive(cmd + pwd, false);
        }

        public string ClearIOList()
        {
            return SendReceive("Clear IOList", false);
        }

        /// <summary>
        /// Returns the antenna power in percent, calculated from the reader's RF attenuation.
        /// </summary>
        public int GetAntennaPower(string antennaName)
        {
            // A null antenna name sends the query with no antenna.
            if (antennaName == null)
                antennaName = "";

            int percent = -1;
            string response = null;
            // The reply is read as attenuation in the reader's units. When it contains a space,
            // for example "0 60", the text after the first space is parsed.
            response = SendReceive("get RFAttenuation " + antennaName, false);
            if (response.ToLower().IndexOf("error") != -1)
                throw new Exception(response);

            double attenuation;
            int pos = response.Trim().IndexOf(" ");
            if (pos > 0)
            {
                attenuation = double.Parse(response.Substring(pos + 1));
            }
            else
            {
                attenuation = double.Parse(response.Trim());
            }

            // percent = 2^(-attenuation/30) * 100, truncated. For example, 0 gives 100, 30 gives
            // 50 and 60 gives 25. A negative attenuation would exceed 100 and throws below.
            percent = (int)(Math.Pow(2d, -(attenuation / 30d)) * 100d);
            if (percent > 100)
                throw new Exception("Error calculating percent value: " + percent.ToString() + " for attenuation = " + attenuation.ToString());
            // Anything below 4 % is reported as 0. This starts at an attenuation of about 140,
            // which matches the fixed minimum-power values used by SetAntennaPower.
            if (percent < 4)
                percent = 0;

            return percent;
        }

        /// <summary>
        /// Sets the antenna power in percent by setting the reader's RF attenuation.
        /// </summary>
        public void SetAntennaPower(string antennaName, int percent)
        {
            int attenuation = 0;
            if (percent > 100)
                throw new Exception("Value for 'percent' must be <= 100.");

            // Below 4 % a fixed attenuation is used instead of the formula: 160 for reader types
            // containing "780" or "640", otherwise 150. This also covers 0 and negative
            // percentages, where the logarithm would fail. On this path the antenna name is not
            // checked.
            if (percent < 4)
            {
                string readerType = SendReceive("Get ReaderType", false);
                if (readerType.IndexOf("780") != -1 || readerType.IndexOf("640") != -1)
                    attenuation = 160;
                else
                    attenuation = 150;
            }
            else if (string.IsNullOrEmpty(antennaName))
            {
                antennaName = "";
            }
            else
            {
                // A given antenna name must parse as an integer. Note that "-1" is rejected along
                // with non-numeric text.
                int antenna = -1;
                try
                {
                    antenna = int.Parse(antennaName);
                }
                catch { }
                if (antenna == -1)
                    throw new Exception("Invalid antenna name: " + antennaName);
            }

            if (attenuation == 0)
            {
                double ratio = percent / 100d;
                // The inverse of GetAntennaPower: attenuation = -30 * log2(percent/100),
                // truncated. For example, 100 gives 0, 50 gives 30 and 25 gives 60.
                attenuation = (int)(-30d * (Math.Log10(ratio) / Math.Log10(2d)));
            }

            // With no antenna name this sends "RFAttenuation =  <value>" with a double space.
            string cmd = "RFAttenuation = " + antennaName + " " + attenuation.ToString();
            SendReceive(cmd, false);
        }

        public bool IsAntennaConnected(string antenna)
        {
            string response = SendReceive("Get AntennaStatus " + antenna, false);
            // Only the exact reply "1" counts as connected.
            return response == "1";
        }

        /// <summary>
        /// Returns the connection state of every antenna, indexed by antenna number.
        /// </summary>
        public bool[] GetAllAntennaStatus()
        {
            // The array is sized MaxAntenna + 1 so that it can be indexed directly by antenna
            // number, starting at 0.
            int maxAntenna = int.Parse(SendReceive("Get MaxAntenna", false).Trim());
            bool[] status = new bool[maxAntenna + 1];
            string connected = SendReceive("Get AntennaStatus", false);
            for (int i = 0; i <= maxAntenna; i++)
            {
                // Each antenna number is looked for as a substring anywhere in the status reply,
                // not as a separate token.
                if (connected.IndexOf(i.ToString()) != -1)
                    status[i] = true;
            }
            return status;
        }

        public string HeartbeatNow()
        {
            return SendReceive("HeartbeatNow", false);
        }

        public void G2Wake(int times)
        {
            string cmd = "G2Wake";
            // A count of zero or less sends the plain G2Wake command with no count.
            if (times > 0)
            {
                SendReceive(cmd + " " + times.ToString(), false);
                return;
            }
            SendReceive(cmd, false);
        }

        public string Service(string serviceName, string command)
        {
            return SendReceive("Service " + serviceName + " " + command, false);
        }

        public string G2Read(eG2Bank bank, string wordPtr, string wordLen)
        {
            string sBank = AlienUtils.convertBank2String(bank);
            // A bank with no string mapping is rejected before anything is sent.
            if (sBank == null)
                throw new Exception("Invalid parameter: bank.");

            return SendReceive("G2Read=" + sBank + " " + wordPtr + " " + wordLen, false);
        }

        public void G2Write(eG2Bank bank, string wordPtr, string data)
        {
            string sBank = AlienUtils.convertBank2String(bank);
            if (sBank == null)
                throw new Exception("Invalid parameter: bank.");

            SendReceive("G2Write=" + sBank + " " + wordPtr + " " + data, false);
        }

        public void ProgramAlienImage(string map)
        {
            if (map == null || map.Trim() == "")
            {
                SendReceive("ProgramAlienImage", false);
                return;
            }
            SendReceive("ProgramAlienImage=" + map, false);
        }

        /// <summary>
        /// Returns the statistics of each antenna, followed by the device totals.
        /// </summary>
        public List<AlienStatistics> GetStatistics()
        {
            List<AlienStatistics> stats = new List<AlienStatistics>(5);
            string response = getStatistics();
            string[] lines = response.Trim().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            long readCount = 0, uniqueReadCount = 0, failedReadCount = 0,
                writeCount = 0, failedWriteCount = 0, lockCount = 0,
                failedLockCount = 0, killCount = 0, failedKillCount = 0;

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("A"))
                {
                    try
                    {
                        AlienStatistics antennaStats = new AlienStatistics(lines[i]);
                        // The counts are summed into long totals for the final "Device" entry.
                        readCount += antennaStats.ReadCount;
                        uniqueReadCount += antennaStats.UniqueReadCount;
                        failedReadCount += antennaStats.FailedReadCount;
                        writeCount += antennaStats.WriteCount;
                        failedWriteCount += antennaStats.FailedWriteCount;
                        lockCount += antennaStats.LockCount;
                        failedLockCount += antennaStats.FailedLockCount;
                        killCount += antennaStats.KillCount;
                        failedKillCount += antennaStats.FailedKillCount;
                        stats.Add(antennaStats);
                    }
                    catch (Exception e)
                    {
                        AlienLog.WriteLine(mbAlienLog, e.Message);
                        // Logs and rethrows, so one malformed antenna line fails the whole call.
                        throw;
                    }
                }
            }

            stats.Add(new AlienStatistics("Device", readCount, uniqueReadCount, failedReadCount,
                writeCount, failedWriteCount, lockCount, failedLockCount, killCount, failedKillCount));
            return stats;
        }

        /// <summary>
        /// Returns the statistics of the given antenna, or null if not found.
        /// </summary>
        public AlienStatistics GetStatistics(string antenna)
        {
            if (antenna == null)
                return null;

            AlienStatistics stats = null;
            string response = getStatistics();
            string[] lines = response.Trim().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; i++)
            {
                // The antenna is identified by the single character after the leading letter. For
                // example, "A1 …" gives "1", so only one-character names can ever match.
                string name = lines[i].Substring(1, 1);
                if (antenna == name)
                {
                    stats = new AlienStatistics(lines[i]);
                    break;
                }
            }
            return stats;
        }

        private string getStatistics()
        {
            return SendReceive("TagStats?", false);
        }

        public void BlinkLED(string mask1, string mask2, string duration, string count)
        {
            SendReceive("BlinkLED = " + mask1 + " " + mask2 + " " + duration + " " + count, false);
        }
        #endregion Reader Commands

        #region  Multi-Serial Notifications

        /// <summary>
        /// Opens a second serial port that only delivers notification messages, through the same
        /// handler as the main port. Any earlier notification port is closed first, and the new
        /// port uses the current baud rate and timeout.
        /// </summary>
        internal void OpenSerialPortForNotifications(string com)
        {
            CloseSerialPortForNotifications();

            mSecondaryCom = new CAlienComPort2(mbAlienLog);
            mSecondaryCom.PortName = com;
            mSecondaryCom.BaudRate = miBaudRate;
            mSecondaryCom.Timeout = miComTimeout;
            mSecondaryCom.MessageReceived += new MessageDelegate(mSerialCom_MessageReceived);
            mSecondaryCom.Open();
        }

        internal string SerialNotifyPortName
        {
            get
            {
                // Returns null when no notification port is open.
                if (mSecondaryCom.IsConnected) return mSecondaryCom.PortName;
                return null;
            }
        }

        internal void CloseSerialPortForNotifications()
        {
            if (mSecondaryCom != null && mSecondaryCom.IsConnected)
            {
                // The handler is removed before the silent close, so no late message gets through.
                mSecondaryCom.MessageReceived -= new MessageDelegate(mSerialCom_MessageReceived);
                mSecondaryCom.Close(true);
            }
        }

        #endregion

        #region deprecated
        public void OpenCOMport(string com)
        {
            openCOMport(com, this.miBaudRate);
        }

        public void OpenCOMport(string com, int baudrate)
        {
            openCOMport(com, baudrate);
        }

        private void openCOMport(string com, int baudrate)
        {
            miBaudRate = baudrate;
            // A trailing ':' is added if missing. For example, "COM2" becomes "COM2:".
            if (com.EndsWith(":"))
            {
                msComPort = com;
            }
            else
            {
                msComPort = com + ":";
            }
            if (mbConnected)
                Disconnect();

            mReaderInfo.InterfaceType = ComInterface.enumSerial;

            // Handlers are removed from the old port before it is replaced, so the old instance
            // cannot call back into this object.
            if (mSerialCom != null)
            {
                mSerialCom.Connected -= new ConnectDelegate(mSerialCom_Connected);
                mSerialCom.Disconnected -= new DisconnectDelegate(mSerialCom_Disconnected);
                mSerialCom.DataReceived -= new DataDelegate(mSerialCom_DataReceived);
                mSerialCom.MessageReceived -= new MessageDelegate(mSerialCom_MessageReceived);
            }
            mSerialCom = new CAlienComPort2(mbAlienLog);
            mSerialCom.BaudRate = miBaudRate;
            mSerialCom.PortName = msComPort;
            mSerialCom.Timeout = this.miComTimeout;

            if (mSerialCom.Open(this.SerialPort) != 0)
            {
                throw new Exception("Can't open " + msComPort);
            }
            // The port number is read from the single character after "COM". For example, "COM3:"
            // gives 3, so only one-digit port numbers are stored correctly.
            mReaderInfo.ComPort = int.Parse(msComPort.Substring(3, 1));
            // This path marks the reader connected without any test exchange, unlike Connect.
            mbConnected = true;

            if (Connected != null)
            {
                try
                {
                    Connected();
                }
                catch { }
            }

            // Handlers are attached only after Connected has been raised, so the transport's own
            // connect callback cannot raise it a second time.
            mSerialCom.Connected += new ConnectDelegate(mSerialCom_Connected);
            mSerialCom.Disconnected += new DisconnectDelegate(mSerialCom_Disconnected);
            mSerialCom.DataReceived += new DataDelegate(mSerialCom_DataReceived);
            mSerialCom.MessageReceived += new MessageDelegate(mSerialCom_MessageReceived);
        }
        #endregion deprecated

        #region Connection Setup Methods
        /// <summary>
        /// This function uses the reader interface properties to connect to the reader.  This function
        /// should be called after the reader object is initialized with one of InitOnCom() or InitOnNetwork()
        /// functions.
        /// </summary>
        /// <returns>Returns "Connected" if successful, otherwise a description of the failure.</returns>
        public override string Connect()
        {
            string strStatus = null;

            // A second call while connected does nothing and returns a status string.
            if (mbConnected) return "Already connected";
            try
            {
                switch (mReaderInfo.InterfaceType)
                {
                    case ComInterface.enumSerial:
                        if (mSerialCom != null)
                        {
                            AlienLog.WriteLine (mbAlienLog, "Disposing mSerialCom.");
                            subscribeToTransportEvents(mSerialCom, false);
                            // The old port is disposed and the code waits 1 s before the same port
                            // name is reopened.
                            mSerialCom.Dispose();
                            Thread.Sleep(1000);
                        }
                        mSerialCom = new CAlienComPort2(mbAlienLog);
                        mSerialCom.BaudRate = miBaudRate;
                        mSerialCom.PortName = msComPort;
                        mSerialCom.Timeout = this.miComTimeout;
                        int n = mSerialCom.Open(SerialPort);
                        if (n != 0)
                        {
                            throw new Exception("Can't open " + msComPort);
                        }
                        mReaderInfo.ComPort = int.Parse(this.msComPort.Substring(3, 1));

                        // A bare CRLF must get the ">" prompt back within 10 s. Otherwise the port
                        // is closed and the exception below is reported as the status.
                        strStatus = mSerialCom.SendReadToWithTimeout("\r\n", ">", 10000);

                        if (strStatus == null)
                        {
                            mSerialCom.Close(true);
                            mbConnected = false;
                            throw new Exception("Can't initiate communication with reader.");
                        }

                        System.Threading.Thread.Sleep(20);

                        // The flag is raised early so the test command can go through. It is
                        // recomputed from the reply right after.
                        this.mbConnected = true; //we are lying slightly so the transaction could succeed below

                        string testcmd = "" + oneChar + "Get Readername\r\n";
                        // The test reply must end with CRLF followed by NUL within 1 s.
                        string tmpResponse = mSerialCom.SendReadToWithTimeout(testcmd, "\r\n" + zeroChar, 1000);
                        mbConnected = tmpResponse != null;

                        if (mbConnected == false)
                        {
                            mSerialCom.Close(true);
                            mbConnected = false;
                            AlienLog.WriteLine (mbAlienLog, "\tclsReader.Connect(): Testing command timed out! - Disconnected.");
                            return "Testing command timed out! - Disconnected.";
                        }

                        int iPos = tmpResponse.IndexOf("=");
                        // A reply containing "=" or "command not understood" proves a reader is
                        // answering. Any other text is treated as a failed connection.
                        if (iPos >= 0 || tmpResponse.ToLower().IndexOf("command not understood") != -1)
                        {
                            strStatus = "Connected";
                            #region event
                            if (Connected != null)
                            {
                                try
                                {
                                    Connected();
                                }
                                catch { }
                            }
                            // Handlers and the listener start only after the test exchange, so the
                            // test reply is not delivered as an event.
                            subscribeToTransportEvents(mSerialCom, true);
                            mSerialCom.StartListening(); //Start Listening
                            #endregion //event
                        }
                        else
                        {
                            mSerialCom.Close(true);
                            mbConnected = false;
                            AlienLog.WriteLine (mbAlienLog, "\tclsReader.Connect(): Invalid response to testing command: " + 
                                tmpResponse + " - Disconnected.");
                            return "Can't connect.  Test command returned: " + tmpResponse;
                        }

                        break;
                    default:
                        //Telnet interface:
                        if (mTelnetCom != null)
                        {
                            // Handlers are detached from the old client, which is then replaced
                            // without being disposed.
                            subscribeToTransportEvents(mTelnetCom, false);
                        }
                        mTelnetCom = new cTcpClient(mbAlienLog);
                        mTelnetCom.Timeout = this.miComTimeout;
                        mTelnetCom.KeepNetworkConnectionAlive = mbKeepNetworkConnectionAlive;
                        // The client's Open returns 0 on success.
                        int j = mTelnetCom.Open(mReaderInfo.IPAddress, mReaderInfo.TelnetPort);
                        if (j == 0)
                        {
                            mbConnected = true;
                            strStatus = "Connected";
                            // Waits ConnectionTime ms, which defaults to 0, before announcing the
                            // connection.
                            System.Threading.Thread.Sleep(miConnectionTime);
                            #region event
                            if (Connected != null)
                            {
                                try
                                {
                                    Connected();
                                }
                                catch { }
                            }
                            #endregion //event
                            subscribeToTransportEvents(mTelnetCom, true);
                        }
                        else
                        {
                            strStatus = "Can't connect";
                            mbConnected = false;
                        }
                        break;
                }//eof switch
            }
            catch (Exception e)
            {
                #region Close socket if failed
                // On an exception, only a serial port that is still open is closed. The returned
                // status carries the exception message.
                if (mSerialCom != null && mSerialCom.IsConnected)
                {
                    mSerialCom.Close(true);
                }
                #endregion
                mbConnected = false;
                strStatus = "Alien caught exception: " + e.Message;
                AlienLog.WriteLine (mbAlienLog, "clsReader.Open() caught: " + e.Message);
            }

            return strStatus;
        }

        [ObsoleteAttribute("This method is obsolete.")]
        public string ConnectEasy()
        {
            string strStatus = "";
            if (mbConnected) return "Already connected";
            try
            {
                switch (mReaderInfo.InterfaceType)
                {
                    case ComInterface.enumSerial:
                        if (mSerialCom != null)
                        {
                            subscribeToTransportEvents(mSerialCom, false);
                        }
                        mSerialCom = new CAlienComPort2(mbAlienLog);
                        mSerialCom.BaudRate = miBaudRate;
                        mSerialCom.PortName = msComPort;
                        mSerialCom.Timeout = this.miComTimeout;

                        mSerialCom.Open(this.SerialPort);
                        mReaderInfo.ComPort = int.Parse(this.msComPort.Substring(3, 1));
                        System.Threading.Thread.Sleep(10);

                        this.mbConnected = true; //we are lying slightly so the transaction will succeed below
                        string s = mSerialCom.TransactSync("" + oneChar + "Get Readername\r\n"); //synchronous check
                        if (mbConnected && !string.IsNullOrEmpty(s))
                        {
                            int iPos = s.IndexOf("=");
                            if (iPos >= 0)
                            {
                                strStatus = "Connected";
                                #region event
                                if (Connected != null)
                                {
                                    try
                                    {
                                        Connected();
                                    }
                                    catch { }
                                }
                                subscribeToTransportEvents(mSerialCom, true);
                                #endregion //event
                            }
                            else
                            {
                                mbConnected = false;
                                mSerialCom.Close(true);
                                AlienLog.WriteLine (mbAlienLog, "\tclsReaderOpent(): No Response on open " + 
                                    mSerialCom.PortName + " - Disconnected.");
                                return "Can't connect";
                            }
                        }
                        else
                        {
                            mbConnected = false;
                            mSerialCom.Close(true);
                            return "Testing string failed when connecting - Disconnected.";
                        }
                        break;
                    default:
                        if (mTelnetCom != null)
                        {
                            subscribeToTransportEvents(mTelnetCom, false);
                            mTelnetCom.Dispose();
                        }
                        mTelnetCom = new cTcpClient(mbAlienLog);
                        mTelnetCom.Timeout = this.miComTimeout;
                        mTelnetCom.KeepNetworkConnectionAlive = mbKeepNetworkConnectionAlive;
                        mTelnetCom.Open(mReaderInfo.IPAddress, mReaderInfo.TelnetPort);
                        mbConnected = mTelnetCom.IsConnected;
                        if (mbConnected)
                        {
                            strStatus = "Connected";
                            System.Threading.Thread.Sleep(this.miConnectionTime);
                            #region event
                            if (Connected != null)
                            {
                                try
                                {
                                    Connected();
                                }
                                catch { }
                            }
                            #endregion //event
                            subscribeToTransportEvents(mTelnetCom, true);
                        }
                        else
                        {
                            strStatus = "Can't connect";
                            mbConnected = false;
                        }
                        break;
                }//eof switch
            }
            catch (Exception e)
            {
                #region Close socket if failed
                if (mSerialCom != null && mSerialCom.IsConnected)
                {
                    mSerialCom.Close(true);
                }
                #endregion
                mbConnected = false;
                strStatus = "Alien caught exception: " + e.Message;
                AlienLog.WriteLine (mbAlienLog, "clsReader.Open()caught Exception: " + e.Message);
            }
            return strStatus;
        }

        #endregion
        #endregion PUBLIC METHODS


        #region Properties

        public string Function
        {
            get
            {
                return SendReceive("Get Function", false);
            }
            set
            {
                SendReceive("Set Function = " + value, false);
            }
        }

        #region Network Server and DHCP Settings
        public string Info
        {
            get
            {
                // "I" is the short info command. Its reply is the settings dump that
                // ParseReaderState reads during upgrades.
                return SendReceive("I", false);
            }
        }

        public string UserName
        {
            get
            {
                return SendReceive("Get UserName", false);
            }
            set
            {
                SendReceive("Set UserName=" + value, false);
            }
        }

        public string Password
        {
            get
            {
                return SendReceive("Get Password", false);
            }
            set
            {
                SendReceive("Set Password=" + value, false);
            }
        }

        #region Antennas

        public string Antenna
        {
            get
            {
                return SendReceive("Get Antenna", false);
            }
            set
            {
                SendReceive("Set Antenna=" + value, false);
            }
        }

        public int MaxAntenna
        {
            get
            {
                return int.Parse(SendReceive("Get MaxAntenna", false));
            }
        }

        public string AntennaSequence
        {
            get
            {
                return SendReceive("Get AntennaSequence", false);
            }
            set
            {
                SendReceive("Set AntennaSequence=" + value, false);
            }
        }

        public string ProgAntenna
        {
            get
            {
                return SendReceive("Get ProgAntenna", false);
            }
            set
            {
                SendReceive("Set ProgAntenna=" + value, false);
            }
        }
        #endregion //Antennas

        public string DHCP
        {
            get
            {
                return SendReceive("Get DHCP", false);
            }
            set
            {
                SendReceive("Set DHCP=" + value, false);
            }
        }

        public string IPAddress
        {
            get
            {
                return SendReceive("Get IPAddress", false);
            }
            set
            {
                SendReceive("Set IPAddress=" + value, false);
            }
        }

        public string Gateway
        {
            get
            {
                return SendReceive("Get Gateway", false);
            }
            set
            {
                SendReceive("Set Gateway=" + value, false);
            }
        }

        public string Netmask
        {
            get
            {
                return SendReceive("Get Netmask", false);
            }
            set
            {
                SendReceive("Set Netmask=" + value, false);
            }
        }

        public string DNS
        {
            get
            {
                return SendReceive("Get DNS", false);
            }
            set
            {
                SendReceive("Set DNS=" + value, false);
            }
        }

        public string MACAddress
        {
            get
            {
                return SendReceive("Get MACAddress", false);
            }
        }

        public string NetworkTimeout
        {
            get
            {
                return SendReceive("Get NetworkTimeout", false);
            }
            set
            {
                // A telnet session with keep-alive enabled also moves its renew interval to 5 s
                // before the new timeout.
                SendReceive("Set NetworkTimeout = " + value, false);
                if (this.mReaderInfo.InterfaceType == ComInterface.enumTCPIP && mbKeepNetworkConnectionAlive)
                {
                    adjustNetworkRenewInterval(value);
                }
            }
        }

        public string CommandPort
        {
            get
            {
                return SendReceive("Get CommandPort", false);
            }
            set
            {
                SendReceive("Set CommandPort=" + value, false);
            }
        }

        public string UpgradeIPAddress
        {
            get
            {
                return SendReceive("Get UpgradeIPAddress", false);
            }
            set
            {
                SendReceive("Set UpgradeIPAddress=" + value, false);
            }
        }

        public int UpgradePort
        {
            get
            {
                return int.Parse(SendReceive("Get UpgradePort", false));
            }
            set
            {
                SendReceive("Set UpgradePort=" + value.ToString(), false);
            }
        }

        public string NetworkUpgrade
        {
            get
            {
                return SendReceive("Get NetworkUpgrade", false);
            }
            set
            {
                SendReceive("Set NetworkUpgrade=" + value, false);
            }
        }

        public string HeartbeatPort
        {
            get
            {
                return SendReceive("Get HeartbeatPort", false);
            }
            set
            {
                SendReceive("Set HeartbeatPort=" + value, false);
            }
        }
        public string HeartbeatTime
        {
            get
            {
                return SendReceive("Get HeartbeatTime", false);
            }
            set
            {
                SendReceive("Set HeartbeatTime=" + value, false);
            }
        }

        public string HeartbeatAddress
        {
            get
            {
                return SendReceive("Get HeartbeatAddress", false);
            }
            set
            {
                SendReceive("Set HeartbeatAddress=" + value, false);
            }
        }

        public string TimeServer
        {
            get
            {
                return SendReceive("Get TimeServer", false);
            }
            set
            {
                SendReceive("Set TimeServer=" + value, false);
            }
        }

        public string TimeZone
        {
            get
            {
                return SendReceive("Get TimeZone", false);
            }
            set
            {
                SendReceive("Set TimeZone=" + value, false);
            }
        }
        #endregion//Network Server and DHCP Settings

        #region External IO Setting
        public string ExternalOutput
        {
            get
            {
                return SendReceive("Get ExternalOutput", false);
            }
            set
            {
                SendReceive("Set ExternalOutput=" + value, false);
            }
        }

        public string ExternalInput
        {
            get
            {
                return SendReceive("Get ExternalInput", false);
            }
        }

        public int InitExternalOutput
        {
            get
            {
                return int.Parse(SendReceive("Get InitExternalOutput", false));
            }
            set
            {
                SendReceive("Set InitExternalOutput=" + value.ToString(), false);
            }
        }

        public string InvertExternalInput
        {
            get
            {
                return SendReceive("Get InvertExternalInput", false);
            }
            set
            {
                SendReceive("Set InvertExternalInput=" + value, false);
            }
        }

        public string InvertExternalOutput
        {
            get
            {
                return SendReceive("Get InvertExternalOutput", false);
            }
            set
            {
                SendReceive("Set InvertExternalOutput=" + value, false);
            }
        }
        #endregion//External IO Setting

        #region Tag Acquisition Settings

        public string TagList
        {
            get
            {
                string tl = SendReceive("Get TagList", false);
                // The parse result is not used further; this getter always returns the raw tag
                // list.
                if (mbAccumulateTags)
                {
                    TagInfo[] ta = null;
                    AlienUtils.ParseTagList(tl, out ta);
                }
                return tl;
            }
        }


        public string TagListCustomFormat
        {
            get
            {
                return SendReceive("Get TagListCustomFormat", false);
            }
            set
            {
                SendReceive("Set TagListCustomFormat=" + value, false);
            }
        }

        public string TagListAntennaCombine
        {
            get
            {
                return SendReceive("Get TagListAntennaCombine", false);
            }
            set
            {
                SendReceive("Set TagListAntennaCombine=" + value, false);
            }
        }

        /// <summary>
        /// The Auto Mode property controls the operation of the Auto Mode feature. When “off”, the reader
        /// can be controlled by the IO lines, but will not run in auto mode.
        /// Initial setting:  "ON" (From v.1.2 on).
        /// </summary>
        public string AutoMode
        {
            get
            {
                return SendReceive("Get AutoMode", false);
            }
            set
            {
                SendReceive("Set AutoMode=" + value, false);
            }
        }

        public string AutoWaitOutput
        {
            get
            {
                return SendReceive("Get AutoWaitOutput", false);
            }
            set
            {
                SendReceive("Set AutoWaitOutput=" + value, false);
            }
        }

        /// <summary>
        /// The Auto Mode Start Trigger property controls how the reader will be triggered to
        /// start operating.The Pin 1 starts the reader when the pin is turned low. The
        /// Pin 0 starts the reader when the pin is turned high. The None feature is not
        /// supported in the v1.2 or v1.3 firmware, and allows the reader to run continuously,
        /// stopping with the time-out value.
        /// </summary>
        public string AutoStartTrigger
        {
            get
            {
                return SendReceive("Get AutoStartTrigger", false);
            }
            set
            {
                SendReceive("Set AutoStartTrigger=" + value, false);
            }
        }

        public string AutoWorkOutput
        {
            get
            {
                return SendReceive("Get AutoWorkOutput", false);
            }
            set
            {
                SendReceive("Set AutoWorkOutput=" + value, false);
            }
        }

        /// <summary>
        /// The Auto Mode Action property controls how the reader tags data. Inventory tags
        /// EPC IDs. An Inventory+Access also collects the TID if available. Inventory+Access+
        /// Program adds that the reader will also load tags with new ID’s if the write ID is nonzero.
        /// </summary>
        public string AutoAction
        {
            get
            {
                return SendReceive("Get AutoAction", false);
            }
            set
            {
                SendReceive("Set AutoAction=" + value, false);
            }
        }

        /// <summary>
        /// The Auto Mode Stop Trigger property controls how the reader can be stopped.
        /// It also stops when the stop-time expires. The Pin 1 stops the reader when the pin is turned low.
        /// The Pin 0 starts the reader when the pin is turned high.
        /// </summary>
        public string AutoStopTrigger
        {
            get
            {
                return SendReceive("Get AutoStopTrigger", false);
            }
            set
            {
                SendReceive("Set AutoStopTrigger=" + value, false);
            }
        }

        /// <summary>
        /// Default autostoptimer value: 30 seconds
        /// </summary>
        public string AutoStopTimer
        {
            get
            {
                return SendReceive("Get AutoStopTimer", false);
            }
            set
            {
                SendReceive("Set AutoStopTimer=" + value, false);
            }
        }

        public string AutoTruePause
        {
            get
            {
                return SendReceive("Get AutoTruePause", false);
            }
            set
            {
                SendReceive("Set AutoTruePause=" + value, false);
            }
        }

        public string AutoTrueOutput
        {
            get
            {
                return SendReceive("Get AutoTrueOutput", false);
            }
            set
            {
                SendReceive("Set AutoTrueOutput=" + value, false);
            }
        }

        public string AutoFalsePause
        {
            get
            {
                return SendReceive("Get AutoFalsePause", false);
            }
            set
            {
                SendReceive("Set AutoFalsePause=" + value, false);
            }
        }

        public string AutoFalseOutput
        {
            get
            {
                return SendReceive("Get AutoFalseOutput", false);
            }
            set
            {
                SendReceive("Set AutoFalseOutput=" + value, false);
            }
        }

        /// <summary>
        /// Auto Mode Status property indicates whether the Auto Mode feature is on and the current
        /// operating state of the reader.Operating States: Idle, WaitingStart, Running, WaitingStop,
        /// True, or False. Auto Mode can be turned on while the reader is running, but will not become
        /// active until the reader goes idle. Enabling Auto Mode causes the “Start Trigger” on and
        /// “Wait” outputs to be active.
        /// </summary>
        public string AutoModeStatus
        {
            get
            {
                return SendReceive("Get AutoModeStatus", false);
            }
        }

        public string NotifyMode
        {
            get
            {
                return SendReceive("Get NotifyMode", false);
            }
            set
            {
                SendReceive("Set NotifyMode=" + value, false);
            }
        }

        public string NotifyFormat
        {
            get
            {
                return SendReceive("Get NotifyFormat", false);
            }
            set
            {
                SendReceive("Set NotifyFormat=" + value, false);
            }
        }

        public string NotifyTime
        {
            get
            {
                return SendReceive("Get NotifyTime", false);
            }
            set
            {
                SendReceive("Set NotifyTime=" + value, false);
            }
        }

        public string NotifyHeader
        {
            get
            {
                return SendReceive("Get NotifyHeader", false);
            }
            set
            {
                SendReceive("Set NotifyHeader=" + value, false);
            }
        }

        public string NotifyAddress
        {
            get
            {
                return SendReceive("Get NotifyAddress", false);
            }
            set
            {
                SendReceive("Set NotifyAddress=" + value, false);
            }
        }


        public string NotifyTrigger
        {
            get
            {
                return SendReceive("Get NotifyTrigger", false);
            }
            set
            {
                SendReceive("Set NotifyTrigger=" + value, false);
            }
        }

        /// <summary>
        /// The NotifyKeepAliveTime property sets the interval between sending unique Alien Notify keep-alive strings 
        /// IMPORTANT: Since readers v.2.3.02f the method returns string, while older versions returned int
        /// </summary>
        public string NotifyKeepAliveTime
        {
            get
            {
                return SendReceive("Get NotifyKeepAliveTime", false);
            }
            set
            {
                SendReceive("Set NotifyKeepAliveTime=" + value, false);
            }
        }

        /// <summary>
        /// The NotifyRetryCount property specifies the number of retries for Alien Notify strings. For
        /// instance, with a value of “3”, the reader will attempt to establish connection and deliver the
        /// message four times.
        /// </summary>
        public int NotifyRetryCount
        {
            get
            {
                return int.Parse(SendReceive("Get NotifyRetryCount", false));
            }
            set
            {
                SendReceive("Set NotifyRetryCount=" + value.ToString(), false);
            }
        }

        /// <summary>
        /// The NotifyRetryPause property specifies the pause (in seconds) between retry attempts for Alien Notify strings.
        /// </summary>
        public int NotifyRetryPause
        {
            get
            {
                return int.Parse(SendReceive("Get NotifyRetryPause", false));
            }
            set
            {
                SendReceive("Set NotifyRetryPause=" + value.ToString(), false);
            }
        }

        /// <summary>
        /// The Mail Server property specifies the server name for e-mail messages.
        /// </summary>
        public string MailServer
        {
            get
            {
                return SendReceive("Get MailServer", false);
            }
            set
            {
                SendReceive("Set MailServer=" + value, false);
            }
        }

        /// <summary>
        ///  The Mail from property specifies the “From” value for e-mail messages
        /// </summary>
        public string MailFrom
        {
            get
            {
                return SendReceive("Get MailFrom", false);
            }
            set
            {
                SendReceive("Set MailFrom=" + value, false);
            }
        }

        /// <summary>
        /// The Program pass code specifies the DLL “open” sequence for the T-Scan reader. If the
        /// DLL is not open after a pass code (one or more bytes), then the T-Scan reader cannot
        /// accept reader commands. After six seconds, the reader closes the DLL. sets the interval between sending unique Alien Notify keep-alive strings.
        /// </summary>
        public string ProgramPassCode
        {
            get
            {
                return SendReceive("Get ProgramPassCode", false);
            }
            set
            {
                SendReceive("Set ProgramPassCode=" + value, false);
            }
        }

        /// <summary>
        /// The Program ID property specifies the ID of the reader. This is a number assigned to
        /// identify the reader, which can also be the programming ID used to program new
        /// tags. Note that this is not the ALN-9840 reader number or the T-Scan reader number.
        /// </summary>
        public string ProgramID
        {
            get
            {
                return SendReceive("Get ProgramID", false);
            }
            set
            {
                SendReceive("Set ProgramID=" + value, false);
            }
        }

        /// <summary>
        /// Incrementing of the PID occurs immediately after a successful program operation, before
        /// proceeding to the next tag. When set to “success”, the reader increments the PID on tag
        /// programming successes. When set to “off”, the reader does not increment the PID. When
        /// set to “fail”, the reader increments on any tag program failure. The “always” feature is
        /// not supported in the v1.2 or v1.3 firmware.
        /// </summary>
        public string ProgIncrementOnFail
        {
            get
            {
                return SendReceive("Get ProgIncrementOnFail", false);
            }
            set
            {
                SendReceive("Set ProgIncrementOnFail=" + value, false);
            }
        }

        /// <summary>
        /// The “Prog Success Format” property controls the formatting for the programming success
        /// TagList entries. When set to the hexadecimal version, the reader displays the new
        /// hexadecimal ID for tags that are written. When set to the decimal version, the reader
        /// displays the new decimal ID for tags that are written. 
        /// Note: Decimal formatting is not supported in v1.2.20 firmware.
        /// </summary>
        public int ProgSuccessFormat
        {
            get
            {
                return int.Parse(SendReceive("Get ProgSuccessFormat", false));
            }
            set
            {
                SendReceive("Set ProgSuccessFormat=" + value.ToString(), false);
            }
        }

        /// <summary>
        /// The Heartbeat Count property controls the number of heartbeat messages sent out by a
        /// reader. When set to zero, the heartbeat is on, but no messages are sent. When set to
        /// –1, the heartbeat is turned off. When the count is set to a positive number, the interval
        /// between heartbeat packets becomes one second, for the noted count.
        /// </summary>
        public int HeartbeatCount
        {
            get
            {
                return int.Parse(SendReceive("Get HeartbeatCount", false));
            }
            set
            {
                SendReceive("Set HeartbeatCount=" + value.ToString(), false);
            }
        }

        /// <summary>
        /// The Auto Mode Start Pause property controls the Trigger Pause feature. When set to zero,
        /// the trigger pause is off. When set to a non-zero number, the Auto Mode Start Trigger
        /// must remain valid for this amount of time before it will take affect. This prevents false
        /// triggers on the start trigger. Default is 5.
        /// </summary>
        public int AutoStartPause
        {
            get
            {
                return int.Parse(SendReceive("Get AutoStartPause", false));
            }
            set
            {
                SendReceive("Set AutoStartPause=" + value.ToString(), false);
            }
        }

        /// <summary>
        /// The Auto Mode Stop Pause property controls the Trigger Pause feature. When set to zero,
        /// the trigger pause is off.When set to a non-zero number, the Auto Mode Stop Trigger
        /// must remain valid for this amount of time before it will take affect. This prevents false
        /// triggers on the start trigger. Default is 5.
        /// Change in firmware version 1.3.2 (new)
        /// </summary>
        public int AutoStopPause
        {
            get
            {
                return int.Parse(SendReceive("Get AutoStopPause", false));
            }
            set
            {
                SendReceive("Set AutoStopPause=" + value.ToString(), false);
            }
        }

        /// <summary>
        /// The RF Level property sets the default power up state for the transmitter. Default is
        /// 300.
        /// </summary>
        public int RFLevel
        {
            get
            {
                return int.Parse(SendReceive("Get RFLevel", false));
            }
            set
            {
                SendReceive("Set RFLevel=" + value.ToString(), false);
            }
        }

        /// <summary>
        /// Controls the range of the RF channel spectrum from narrowband to wideband.
        /// </summary>
        public string RFModulation
        {
            get
            {
                return SendReceive("Get RFModulation", false);
            }
            set
            {
                SendReceive("Set RFModulation=" + value, false);
            }
        }

        /// <summary>
        /// Turns on or off Listen Before Talk, allowing the reader to sense if other channels are
        /// being used before it transmits. Default is OFF.
        /// </summary>
        public string LBT
        {
            get
            {
                return SendReceive("Get LBT", false);
            }
            set
            {
                SendReceive("Set LBT=" + value, false);
            }
        }

        /// <summary>
        /// The LBT Value property returns the current power, in dBm, seen by the receiver. Use this
        /// attribute and the LBT Limit to determine when the channel is free in an environment
        /// with Listen Before Talk (LBT) enabled. Applicable to European models only.
        /// </summary>
        public int LBTvalue
        {
            get
            {
                return int.Parse(SendReceive("Get LBTvalue", false));
            }
        }

        /// <summary>
        /// The LBT Limit property sets the power limit to sense when the channel is free. If the
        /// LBT Value is below this limit, the reader can send information. This limit only applies
        /// when LBT is turned on. The value should always be in negative dBm. If the value is a
        /// positive integer, the reader uses a default value of –80 dBm. The values are in dBm, so
        /// that -80 dBm is higher than–70 dBm. Applicable to European models only.
        /// </summary>
        public int LBTlimit
        {
            get
            {
                return int.Parse(SendReceive("Get LBTlimit", false));
            }
            set
            {
                SendReceive("Set LBTlimit=" + value.ToString(), false);
            }
        }

        /// <summary>
        /// Returns the time in milliseconds between when the taglist was read and last updated.  
        /// This is useful information when looping over the taglist.
        /// </summary>
        public string TagListMillis
        {
            get
            {
                return SendReceive("Get TagListMillis", false);
            }
            set
            {
                SendReceive("Set TagListMillis=" + value, false);
            }
        }

        /// <summary>
        /// Controls the how the reader writes programmable tags.
        /// 0=Gen 2
        /// 1=ISO1800-1
        /// 2=Gen2 only if tag responds otherwise try ISO
        /// 3=Run Gen2 operation and then ISO if text parameter =ISO1800-1i375
        /// </summary>
        public int ProgProtocol
        {
            get
            {
                return int.Parse(SendReceive("Get ProgProtocol", false));
            }
            set
            {
                SendReceive("Set ProgProtocol=" + value.ToString(), false);
            }
        }
        
        #endregion //Tag Acquisition Settings

        #region User Information
        public string HostName
        {
            get
            {
                return SendReceive("Get HostName", false);
            }
            set
            {
                SendReceive("Set HostName=" + value, false);
            }
        }

        public string ProgEPCData
        {
            get
            {
                return SendReceive("Get ProgEPCData", false);
            }
            set
            {
                SendReceive("Set ProgEPCData = " + value, false);
            }
        }

        public string ProgUserData
        {
            get
            {
                return SendReceive("Get ProgUserData", false);
            }
            set
            {
                SendReceive("Set ProgUserData = " + value, false);
            }
        }

        public string ProgEPCDataInc
        {
            get
            {
                string r = SendReceive("Get ProgEPCDataInc", false);
                // The reply is accepted only if it is one of off, success, fail or always, in any
                // case. Any other reply, including an error text, is thrown.
                if (checkProgIncrement(r.ToLower()))
                    return r;
                
                throw new Exception (r);
            }
            set
            {
                string s = SendReceive("Set ProgEPCDataInc = " + value, false);
                // An error in the reply is thrown here rather than being returned like the other
                // setters.
                if (s.ToLower().IndexOf("error") != -1)
                    throw new Exception (s);
            }
        }

        private bool checkProgIncrement(string s)
        {
            if (s == "off" || s == "success" || s == "fail" || s == "always")
                return true;

            return false;
        }
    
        public string ProgUserDataInc
        {
            get
            {
                string r = SendReceive("Get ProgUserDataInc", false);
                if (checkProgIncrement(r.ToLower()))
                    return r;

                throw new Exception (r);
            }
            set
            {
                string s = SendReceive("Set ProgUserDataInc = " + value.ToString(), false);
                if (s.ToLower().IndexOf("error") != -1)
                    throw new Exception(s);
            }
        }

        /// <summary>
        /// ProgG2LockType.. Off, Lock, Permalock, User_Permalock, Kill ... Permalock is only legal in EPC..
        /// </summary>
        public string ProgG2LockType
        {
            get
            {
                return SendReceive("Get ProgG2LockType", false);
            }
            set
            {
                SendReceive("Set ProgG2LockType = " + value, false);
            }
        }

        public string ProgC1KillPwd
        {
            get
            {
                return SendReceive("Get ProgC1KillPwd", false);
            }
            set
            {
                SendReceive("Set ProgC1KillPwd = " + value, false);
            }
        }
        
        /// <summary>
        /// A32, B8 or AAA255555555 - AAA= AccessPwd and 255=Kill Pwd 
        /// </summary>
        public string ProgG2KillPwd
        {
            get
            {
                return SendReceive("Get ProgG2KillPwd", false);
            }
            set
            {
                SendReceive("Set ProgG2KillPwd = " + value, false);
            }
        }

        /// <summary>
        /// Hex 8 digits
        /// </summary>
        public string ProgG2AccessPwd
        {
            get
            {
                return SendReceive("Get ProgG2AccessPwd", false);
            }
            set
            {
                SendReceive("Set ProgG2AccessPwd = " + value, false);
            }
        }

        /// <summary>
        /// G2 Pwd .. optional for Commands such as G2WRITE and Select
        /// </summary>
        public string AcqG2AccessPwd
        {
            get
            {
                return SendReceive("Get AcqG2AccessPwd", false);
            }
            set
            {
                SendReceive("Set AcqG2AccessPwd = " + value, false);
            }
        }
        
        #endregion//User Information

        #region Streaming
        public string TagStreamMode
        {
            get
            {
                return SendReceive("Get TagStreamMode", false);
            }
            set
            {
                SendReceive("Set TagStreamMode=" + value, false);
            }
        }

        public string IOStreamMode
        {
            get
            {
                return SendReceive("Get IOStreamMode", false);
            }
            set
            {
                SendReceive("Set IOStreamMode=" + value, false);
            }
        }

        public string TagStreamAddress
        {
            get
            {
                return SendReceive("Get TagStreamAddress", false);
            }
            set
            {
                SendReceive("Set TagStreamAddress=" + value, false);
            }
        }

        public string IOStreamAddress
        {
            get
            {
                return SendReceive("Get IOStreamAddress", false);
            }
            set
            {
                SendReceive("Set IOStreamAddress=" + value, false);
            }
        }

        public string TagStreamFormat
        {
            get
            {
                return SendReceive("Get TagStreamFormat", false);
            }
            set
            {
                SendReceive("Set TagStreamFormat=" + value, false);
            }
        }

        public string IOStreamFormat
        {
            get
            {
                return SendReceive("Get IOStreamFormat", false);
            }
            set
            {
                SendReceive("Set IOStreamFormat=" + value, false);
            }
        }

        public string TagStreamKeepAliveTime
        {
            get
            {
                return SendReceive("Get TagStreamKeepAliveTime", false);
            }
            set
            {
                SendReceive("Set TagStreamKeepAliveTime=" + value, false);
            }
        }

        public string IOStreamKeepAliveTime
        {
            get
            {
                return SendReceive("Get IOStreamKeepAliveTime", false);
            }
            set
            {
                SendReceive("Set IOStreamKeepAliveTime=" + value, false);
            }
        }

        /// <summary>
        /// This is the customer format that we return when TagListFormat is set to custom
        /// and TagListatream or NotifyMode is enabled.:  In this configuration, custom formatting for the tag list and notify strings are enabled.
        /// </summary>
        public string TagStreamCustomFormat
        {
            get
            {
                return SendReceive("Get TagStreamCustomFormat", false);
            }
            set
            {
                SendReceive("Set TagStreamCustomFormat=" + value, false);
            }
        }

        public string IOStreamCustomFormat
        {
            get
            {
                return SendReceive("Get IOStreamCustomFormat", false);
            }
            set
            {
                SendReceive("Set IOStreamCustomFormat=" + value, false);
            }
        }
        #endregion

        public eIOType IOType
        {
            get
            {
                string ret = SendReceive("Get IOType", false);
                // The reader may answer with either a name or a number. Both forms map to the same
                // value, and anything else is thrown with the raw reply.
                switch (ret.ToLower())
                {
                    case "di":
                    case "1":
                        return eIOType.DI;
                    case "do":
                    case "2":
                        return eIOType.DO;
                    case "dio":
                    case "3":
                        return eIOType.DIO;
                    case "di|do":
                    case "4":
                        return eIOType.DIDO;
                    default:
                        throw new System.Exception(ret);
                }
            }
            set
            {
                string s = null;
                if (value == eIOType.DIDO)
                {
                    // DIDO is written to the reader as "DI|DO", and every other member is written
                    // as its enum name.
                    s = "DI|DO";
                }
                else
                {
                    s = value.ToString();
                }
                SendReceive("Set IOType=" + s, false);
            }
        }

        public string IOListFormat
        {
            get
            {
                return SendReceive("Get IOListFormat", false);
            }
            set
            {
                SendReceive("Set IOListFormat=" + value, false);
            }
        }

        public string IOListCustomFormat
        {
            get
            {
                return SendReceive("Get IOListCustomFormat", false);
            }
            set
            {
                SendReceive("Set IOListCustomFormat=" + value, false);
            }
        }

        public eNotifyInclude NotifyInclude
        {
            get
            {
                // The reply is already lower-cased here, so the switch compares against lower-case
                // names.
                string ret = SendReceive("Get NotifyInclude", false).ToLower();
                switch (ret.ToLower())
                {
                    case "tags":
                        return eNotifyInclude.Tags;
                    case "all":
                        return eNotifyInclude.All;
                    case "dio":
                        return eNotifyInclude.DIO;
                    case "di":
                        return eNotifyInclude.DI;
                    case "do":
                        return eNotifyInclude.DO;
                    default:
                        throw new Exception(ret);
                }
            }
            set
            {
                SendReceive("Set NotifyInclude=" + value.ToString(), false);
            }
        }

        public int NotifyQueueLimit
        {
            get
            {
                return int.Parse(SendReceive("Get NotifyQueueLimit", false));
            }
            set
            {
                SendReceive("Set NotifyQueueLimit = " + value.ToString(), false);
            }
        }
        #region Language
        public string IOList
        {
            get
            {
                return SendReceive("Get IOList", false);
            }
        }
        #endregion//Language

        public string DSPVersion
        {
            get
            {
                return this.SendReceive("Get DspVersion", false);
            }
        }
        #region CTscan
        public string ETSIMode
        {
            get
            {
                return SendReceive("Get ETSIMode", false);
            }
            set
            {
                SendReceive("Set ETSIMode = " + value.ToString(), false);
            }
        }

        public int DHCPTimeout
        {
            get
            {
                return int.Parse(SendReceive("Get DHCPTimeout", false));
            }
            set
            {
                SendReceive("Set DHCPTimeout=" + value.ToString(), false);
            }
        }

        public int WWWPort
        {
            get
            {
                return int.Parse(SendReceive("Get WWWPort", false));
            }
            set
            {
                SendReceive("Set WWWPort=" + value.ToString(), false);
            }
        }

        public string HostLog
        {
            get
            {
                return SendReceive("Get HostLog", false);
            }
        }

        public string DebugHost
        {
            get
            {
                return SendReceive("Get DebugHost", false);
            }
            set
            {
                SendReceive("Set DebugHost=" + value, false);
            }
        }

        #region Alien Image
        /// <summary>
        /// Specifies a hexadecimal map of tags to read or write when using the Program Alien ID feature.
        /// Each byte in the hexadecimal attribute can represent up to eight tags.
        /// The left most bit represents the most significant bit in the byte and the right most bit
        /// represents the least significant bit . A hexadecimal byte value = “00” Program Alien ID nothing
        /// A hexadecimal byte value = “FF” programs 8 tags, one bit for each value.
        /// </summary>
        public string ProgAlienImageMap
        {
            get
            {
                return SendReceive("Get ProgAlienImageMap", false);
            }
            set
            {
                SendReceive("Set ProgAlienImageMap = " + value, false);
            }
        }

        /// <summary>
        /// Specifies a hexadecimal map of tags to read or write when using the Program Alien ID feature.
        /// Each byte in the hexadecimal attribute can represent up to eight tags.
        /// The left most bit represents the most significant bit in the byte and the right most bit
        /// represents the least significant bit . A hexadecimal byte value = “00” Program Alien ID nothing
        /// A hexadecimal byte value = “FF” programs 8 tags, one bit for each value.
        /// </summary>
        public string ProgAlienImageNSI
        {
            get
            {
                return SendReceive("Get ProgAlienImageNSI", false);
            }
            set
            {
                SendReceive("Set ProgAlienImageNSI = " + value, false);
            }
        }

        public string AcqG2TagData
        {
            get
            {
                return this.SendReceive("Get AcqG2TagData", false);
            }
            set
            {
                this.SendReceive("Set AcqG2TagData = " + value, false);
            }
        }
        #endregion//Alien Image
        #region T-Scan Only Commands
        public string SpeedFilter
        {
            get
            {
                return SendReceive("Get SpeedFilter", false);
            }
            set
            {
                SendReceive("Set SpeedFilter = " + value, false);
            }
        }

        public string RSSIFilter
        {
            get
            {
                return SendReceive("Get RSSIFilter", false);
            }
            set
            {
                SendReceive("Set RSSIFilter = " + value, false);
            }
        }

        /// <summary>
        /// Specifies the operation of the antenna combining feature.Byte value :valid range 0x00 – 0x255. 
        /// LSB..Global Mode, 2nd LSB..T-Scan, 3rd Digital I/O, 4th External I/O, 5th Heartbeat
        /// Target Mode
        /// 0 – (0000) None.
        /// 1 – (0001) Combined Mode
        /// 2 – (0010) Multiple match mode
        /// 4 – (0100) Multiple and Combined Match
        /// Operation Mode
        /// 0 – (0000) Green or Red Flash
        /// 1 – (0001) Single Button. invert presses whenever we go XON or XOFF.
        /// 2 – (0010) Double Button. one button controls XON the other
        /// controls XOFF.
        /// 3 – (0011) Single Button Flip Flop. invert presses whenever we go
        /// XON or XOFF.
        /// 4 – (0100) Double Button Flip Flop. one XON, one XOFF
        /// </summary>
        public string AcqG2AntennaCombine
        {
            get
            {
                return SendReceive("Get AcqG2AntennaCombine", false);
            }
            set
            {
                SendReceive("Set AcqG2AntennaCombine = " + value, false);
            }
        }

        public string AcqG2Target
        {
            get
            {
                return SendReceive("Get AcqG2Target", false);
            }
            set
            {
                SendReceive("Set AcqG2Target = " + value, false);
            }
        }

        /// <summary>
        /// User defined data store-able in Reader. 32 byte ints
        /// </summary>
        public string MyData
        {
            get
            {
                return SendReceive("Get MyData", false);
            }
            set
            {
                SendReceive("Set MyData = " + value, false);
            }
        }

        public string ProgDataUnit
        {
            get
            {
                return SendReceive("Get ProgDataUnit", false);
            }
            set
            {
                SendReceive("Set ProgDataUnit = " + value, false);
            }
        }

        #endregion //T-Scan Only Commands
        //These are available on the reader...
        internal string AutoModeType
        {
            get
            {
                return SendReceive("Get AutoModeType", false);
            }
            set
            {
                SendReceive("Set AutoModeType = " + value, false);
            }
        }

        internal string AutoSeekTimer
        {
            get
            {
                return SendReceive("Get AutoSeekTimer", false);
            }
            set
            {
                SendReceive("Set AutoSeekTimer = " + value, false);
            }
        }

        internal string AutoSeekPause
        {
            get
            {
                return SendReceive("Get AutoSeekPause", false);
            }
            set
            {
                SendReceive("Set AutoSeekPause = " + value, false);
            }
        }

        internal string AutoSeekRFLevel
        {
            get
            {
                return SendReceive("Get AutoSeekRFLevel", false);
            }
            set
            {
                SendReceive("Set AutoSeekRFLevel = " + value, false);
            }
        }
        #endregion//CTscan

        /// <summary>
        /// Switches the logging on and off
        /// </summary>
        public bool Logging
        {
            get { return mbAlienLog; }
            set { mbAlienLog = value; }
        }

        /// <summary>
        /// A way to access the reader information at once
        /// </summary>
        public ReaderInfo ReaderSettings
        {
            get
            {
                return mReaderInfo;
            }
            set
            {
                mReaderInfo = value;
                // SerialPort is rebuilt from ComPort, which also stores the same port number back
                // into the new ReaderInfo.
                this.SerialPort = "COM" + mReaderInfo.ComPort.ToString() + ":";
            }
        }

        /// <summary>
        /// Use this attribute to determine whether the reader is connected.
        /// </summary>
        [Obsolete("This property is obsolete.  Please use IsConnected instead.", false)]
        public bool IsListening
        {
            get
            {
                return mbConnected;
            }
        }

        /// <summary>
        /// Used to determine internal connection state
        /// </summary>
        public bool IsConnected
        {
            // Reading this property refreshes the cached connection flag from the transport, so it
            // can turn false here without any event.
            get
            {
                switch (mReaderInfo.InterfaceType)
                {
                    case ComInterface.enumSerial:
                        mbConnected = mSerialCom.IsConnected; //true if not failed..
                        break;
                    default:
                        mbConnected = mTelnetCom.IsConnected;
                        break;
                }//eof switch
                return mbConnected;
            }
        }

        [Obsolete("This property is obsolete.", true)]
        public Hashtable ReaderState
        {
            get
            {
                return null;
            }
        }

        [Obsolete("This property is obsolete.", true)]
        public bool ReaderStateMonitoring
        {
            get
            {
                return false;
            }
        }

        [Obsolete("This property is obsolete.", true)]
        public int ReaderStateUpdateInterval
        {
            get
            {
                return 0;
            }
        }

        [Obsolete("This property is obsolete.", false)]
        public int TimeWaitWhenBusy
        {
            get
            {
                return miTimeWaitWhenBusy;
            }
            set
            {
                miTimeWaitWhenBusy = value;
            }
        }

        [Obsolete("This property is obsolete.", false)]
        public int RetriesWhenBusy
        {
            get
            {
                return miRetriesWhenBusy;
            }
            set
            {
                miRetriesWhenBusy = value;
            }
        }

        /// <summary>
        /// Communication timeout, applied to both the serial and the network transport.
        /// </summary>
        public int ComTimeOutInterval
        {
            get
            {
                return miComTimeout;
            }
            set
            {
                // The new timeout also applies to the current transports right away. Connect
                // passes it on when it creates new ones.
                miComTimeout = value;
                if (mSerialCom != null)
                {
                    mSerialCom.Timeout = value;
                }
                if (mTelnetCom != null)
                {
                    mTelnetCom.Timeout = value;
                }
            }
        }

        /// <summary>
        /// Time to wait after a network connection is established.
        /// </summary>
        public int ConnectionTime
        {
            get
            {
                return miConnectionTime;
            }
            set
            {
                miConnectionTime = value;
            }
        }

        public override string SerialPort
        {
            get
            {
                return msComPort;
            }
            set
            {
                // A missing ':' is added. The port number is then taken from the fourth character,
                // so "COM12" would be stored as 1.
                if (!value.EndsWith(":"))
                {
                    msComPort = value + ":";
                }
                else
                {
                    msComPort = value;
                }
                mReaderInfo.ComPort = int.Parse(msComPort.Substring(3, 1));
            }
        }

        [Obsolete ("This property is obsolete.  The TCP client will always quit on a socket failure.",false)]
        public bool QuitOnSocketFailure
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Sets whether the setting need to be updated on reader everytime or not.
        /// If set False, then it only updates the setting if the current setting
        /// is not the same as what user wants.
        /// </summary>
        public bool ForceUpdates
        {
            get
            {
                return mbForceUpdates;
            }
            set
            {
                mbForceUpdates = value;
            }
        }

        /// <summary>
        /// Returns reader and host baud rates
        /// </summary>
        public string SerialBaudRate
        {
            // Returns one value when the reader and host rates match, otherwise "reader,host". For
            // example, "9600,115200".
            get
            {
                int readerBR = this.ReaderBaudRate;
                if (readerBR != this.miBaudRate)
                    return "" + readerBR + "," + this.miBaudRate;

                return readerBR.ToString();
            }
            set
            {
                // Changing the rate saves the settings and reboots the reader. The code then waits
                // the port's reboot timeout and reopens at the new rate. The serial reopen happens
                // even when the current interface is telnet, which only sets mSerialCom's rate.
                int iBaudrate = int.Parse(value);
                ReaderBaudRate = iBaudrate;
                SaveSettings();
                Send("Reboot", false);

                int time_BeforeReconnect = this.mSerialCom.RebootTimeout;

                switch (mReaderInfo.InterfaceType)
                {
                    case ComInterface.enumSerial:
                        try
                        {
                            mSerialCom.Close(true);
                        }
                        catch { }
                        System.Threading.Thread.Sleep(time_BeforeReconnect);

                        #region update host's baudrate to the requested one.

                        this.miBaudRate = iBaudrate;
                        mSerialCom.BaudRate = iBaudrate;
                        mSerialCom.Open();
                        #endregion
                        break;

                    default:
                        try
                        {
                            mTelnetCom.Close(false, true);
                        }
                        catch { }
                        System.Threading.Thread.Sleep(time_BeforeReconnect);

                        #region update host's baudrate to the requested one.

                        this.miBaudRate = iBaudrate;
                        mSerialCom.BaudRate = iBaudrate;
                        mTelnetCom.Open();
                        #endregion
                        break;
                }
            }
        }

        /// <summary>
        /// Sets the host's desired Baud Rate (Valid when connected over serial)
        /// </summary>
        public int HostBaudRate
        {
            get
            {
                return miBaudRate;
            }
            set
            {
                // The host rate can be changed only while disconnected. Setting the same value
                // while connected is allowed.
                if (mbConnected && value != this.miBaudRate)
                {
                    throw new Exception("Can't change host Baud Rate when connected to reader.");
                }
                else
                {
                    miBaudRate = value;
                }
            }
        }

        /// <summary>
        /// Sets and reads the reader's baud rate.  This is a persistent
        /// setting on the reader and does not require a save.  The reboot command is required for
        /// this attribute setting to become active.
        /// </summary>
        public int ReaderBaudRate
        {
            get
            {
                // The reader may report either a code from 0 to 4 or the rate itself. Both map to
                // the rate in bit/s, for example "2" or "38400" give 38400.
                string r = SendReceive("Get BaudRate", false);

                int i = 0;

                switch (r.Trim())
                {
                    case "0":
                        i = 115200;
                        break;
                    case "1":
                        i = 57600;
                        break;
                    case "2":
                        i = 38400;
                        break;
                    case "3":
                        i = 19200;
                        break;
                    case "4":
                        i = 9600;
                        break;
                    case "115200":
                        i = 115200;
                        break;
                    case "57600":
                        i = 57600;
                        break;
                    case "38400":
                        i = 38400;
                        break;
                    case "19200":
                        i = 19200;
                        break;
                    case "9600":
                        i = 9600;
                        break;
                    default:
                        throw new Exception("Unknown value received from reader: " + r);
                }

                return i;
            }
            set
            {
                string s = null;
                // Only the five supported rates are accepted. They are sent as codes 0 to 4, with
                // 115200 as "0" and 9600 as "4".
                switch (value)
                {
                    case 115200:
                        s = "0";
                        break;
                    case 57600:
                        s = "1";
                        break;
                    case 38400:
                        s = "2";
                        break;
                    case 19200:
                        s = "3";
                        break;
                    case 9600:
                        s = "4";
                        break;
                    default:
                        throw new Exception("Unknown value : " + value);
                }

                SendReceive("Set BaudRate = " + s, false);
            }
        }

        public bool KeepNetworkConnectionAlive
        {
            get
            {
                return this.mbKeepNetworkConnectionAlive;
            }
            set
            {
                // The telnet client is updated even when it is not connected. The renew interval
                // is re-synced only for a live telnet session.
                mTelnetCom.KeepNetworkConnectionAlive = value;
                this.mbKeepNetworkConnectionAlive = value;

                if (value)
                {
                    if (this.mReaderInfo.InterfaceType == ComInterface.enumTCPIP && mbConnected)
                    {
                        adjustNetworkRenewInterval(null);
                    }
                }
            }
        }

        /// <summary>
        /// Optional settings: Gets or sets the maximum number of tag-list formatted messages
        /// that will be queued up in the array, in case these messages arrive unexpectedly
        /// while sending some other commands to the reader, i.e. when events are not handled
        /// by the client application.
        /// The internal queue is emptied when the sendcommand returns the call's output
        /// If exceeded, the least recent messages are discarded..
        /// </summary>
        public int MaxMessagesCount
        {
            get
            {
                return this.miMaxMessagesCount;
            }
            set
            {
                this.miMaxMessagesCount = value;
            }
        }

        /// <summary>
        /// Gets all tag-list formatted messages thad were queued since
        /// the last call to send_command, and empties the queue of such messages..
        /// </summary>
        /// <param name="sa">An array of unexpected responses, tag-list formatted, 
        /// that arrived from the reader since the last call to send-command</param>
        /// <returns>The number of series of the reader's responses
        /// written into the sa object</returns>
        public int GetCurrentMessages (out string [] sa)
        {
            // Drains the queue in arrival order. An empty queue yields a zero-length array rather
            // than null.
            int iRet = 0;

            lock (mqAccumulatedMessages.SyncRoot)
            {
                iRet = mqAccumulatedMessages.Count;
                sa = new string[iRet];
                if (iRet > 0)
                {
                    for (int i = 0; i < iRet; i++)
                    {
                        sa[i] = mqAccumulatedMessages.Dequeue() as string;
                    }
                }
            }

            return iRet;
        }

        public void ClearCurrentMessages()
        {
            lock(mqAccumulatedMessages.SyncRoot)
            {
                mqAccumulatedMessages.Clear();
            }
        }

        /// <summary>
        /// Optional settings: Gets or sets the maximum number of firmware upgrade-formatted messages
        /// that will be queued up in the array, in case these messages arrive unexpectedly
        /// while sending some other commands to the reader, i.e. when events are not handled
        /// by the client application.
        /// The internal queue is emptied when the sendcommand returns the call's output
        /// If exceeded, the least recent messages are discarded..
        /// </summary>
        public int MaxUpgradeMessagesCount
        {
            get
            {
                return this.miMaxUpgradeMessagesCount;
            }
            set
            {
                this.miMaxUpgradeMessagesCount = value;
            }
        }

        /// <summary>
        /// Gets all firmware upgrade messages that were queued since
        /// the last call, and empties the queue of such messages..
        /// </summary>
        /// <param name="oa">An array of upgrade messages
        /// that arrived from the reader since the last call</param>
        /// <returns>The number of messages written into the oa object</returns>
        public int GetCurrentUpgradeMessages(out IAlienUpgradeInfo[] oa)
        {
            int iRet = 0;

            lock (mqAccumulatedUpgradeMessages.SyncRoot)
            {
                iRet = mqAccumulatedUpgradeMessages.Count;
                oa = new UpgradeInfo[iRet];
                if (iRet > 0)
                {
                    for (int i = 0; i < iRet; i++)
                    {
                        // Each queued item is copied before it is returned.
                        oa[i] = new UpgradeInfo ((UpgradeInfo)mqAccumulatedUpgradeMessages.Dequeue());
                    }
                }
            }

            return iRet;
        }

        /// <summary>
        /// Clears internal queue containing all firmware upgrade-formatted
        /// messages (UpgradeInfo) that had arrived from the reader.
        /// </summary>
        public void ClearCurrentUpgradeMessages()
        {
            lock (mqAccumulatedUpgradeMessages.SyncRoot)
            {
                mqAccumulatedUpgradeMessages.Clear();
            }
        }
        #endregion//Properties

        #region Upgrade firmware

        /// <summary>
        /// Stores a setting to be restored after the upgrade, replacing any earlier value.
        /// </summary>
        private void addSettingBeforeUpgrade(string key, string value)
        {
            if (mhtStateBeforeUpgrade != null)
            {
                if (!mhtStateBeforeUpgrade.ContainsKey(key))
                {
                    mhtStateBeforeUpgrade.Add(key, value);
                    return;
                }
                mhtStateBeforeUpgrade[key] = value;
            }
        }

        /// <summary>
        /// Upgrades firmware over network (Requires v.2.3.0)
        /// </summary>
        public void UpgradeFirmware(string fullPath)
        {
            // The name is checked before the existence check below, and the match ignores case.
            // A null path is left to the check for it below.
            if(fullPath != null && !fullPath.ToLower().EndsWith("tar.aef"))
            {
                throw new Exception("Bad firmware file name.  Must end with '.tar.aef'");
            }

            if (!IsConnected)
                throw new Exception("Not connected.");

            if (ReaderSettings.InterfaceType == ComInterface.enumSerial)
                throw new Exception("This method is not supported on serial connection.  For serial upgrade of older readers please use API v.1.3.8");

            if (fullPath == null || fullPath.Trim() == "")
                throw new Exception("Parameter required: fullpath");

            if (!System.IO.File.Exists(fullPath.Trim()))
                throw new Exception("Bad parameter: fullpath.  File doesn't exist.");

            //save panel's settings brefore upgrade:
            string functionSettingBeforeUpgrade = null,
                networkTimeoutSettingBeforeUpgrade = null;

            lock (this.moUpgradeInfoLock)
            {
                // Only one upgrade may run at a time. The check and the set of the wait flag
                // happen under the same lock.
                if (mUpgradeInfo != null || this.mbUpgradeWaitFlag)
                {
                    throw new Exception("Upgrade is in progress.  Please wait until its completion...");
                }
                mbUpgradeWaitFlag = true;
            }

            AlienLog.WriteLine(mbAlienLog, "UpgradeFirmware requested with the file: " + fullPath);
            //Start reporting:
            lock (this.moUpgradeInfoLock)
            {
                mUpgradeInfo = new UpgradeInfo ();
                mUpgradeInfo.Message = "Starting firmware upgrade...";
                // A failure after an earlier upgrade's reporter had ended leaves this flag set,
                // and the new reporter would stop at once.
                mbUpgradeException = false;

                // The reporter polls mUpgradeInfo and raises UpgradeProgress from its
                // ProgressChanged event. It is started before any reader work begins.
                mProgressReporter = new BackgroundWorker();
                mProgressReporter.WorkerReportsProgress = true;

                //make sure to unsubscribe first
                mProgressReporter.DoWork -= new DoWorkEventHandler(mProgressReporter_doWork);
                mProgressReporter.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(mProgressReporter_runWorkerCompleted);
                mProgressReporter.ProgressChanged -= new ProgressChangedEventHandler(mProgressReporter_progressChanged);

                mProgressReporter.DoWork += new DoWorkEventHandler(mProgressReporter_doWork);
                mProgressReporter.RunWorkerCompleted += new RunWorkerCompletedEventHandler(mProgressReporter_runWorkerCompleted);
                mProgressReporter.ProgressChanged += new ProgressChangedEventHandler(mProgressReporter_progressChanged);

                try
                {
                    mProgressReporter.RunWorkerAsync();
                    System.Threading.Thread.Sleep(1);
                    AlienLog.WriteLine(mbAlienLog, "Started ProgressReporter - OK.");
                }
                catch (Exception e)
                {
                    AlienLog.WriteLine(mbAlienLog, "Exception starting ProgressReporter: " + e.Message);
                }
            }

            //Set up the workspace:
            IsUpgrading = true;
            mUpgrader = new CAlienUpgrader(true);
            // Unsubscribing before subscribing ensures the upgrader's events are attached exactly
            // once.
            subscribeUpgrader(false);
            subscribeUpgrader(true);
            lock (mUpgrader.SyncRoot)
            {
                try
                {
                    #region BEGIN WORK

                    mhtStateBeforeUpgrade = null;    //this is the reader state to be restored once the upgrade is complete:
                    Hashtable htState = null;       //result of Info response
                    //save some stuff before the work begins, in case the upgrade fails, we need to restore the reader's state

                    try //getting of Info
                    {
                        // Unsolicited data is not reported while the upgrade runs. It is
                        // re-attached on the failure path and in the completion handler.
                        mTelnetCom.DataReceived -= new DataDelegate(mTelnetCom_DataReceived);    //evt handler for DataVeceived

                        #region Info:
                        try
                        {
                            //"Get Function" - we can't proceed if the Function is not "Alien" therefore first grab it and then set it
                            functionSettingBeforeUpgrade = this.Function;
                            // The upgrade requires Function "Alien". The previous value is
                            // remembered so it can be restored later.
                            if (functionSettingBeforeUpgrade != null && functionSettingBeforeUpgrade != "Alien")
                            {
                                this.Function = "Alien";
                            }
                            //save network setting as well
                            networkTimeoutSettingBeforeUpgrade = this.NetworkTimeout;
                        }
                        catch
                        {
                        }

                        // The full settings dump is taken raw, without SendReceive's formatting,
                        // so it can be parsed into key/value pairs.
                        string cmd = "" + oneChar + "Info" + "\r\n";
                        string response = null;
                        if (ReaderSettings.InterfaceType == ComInterface.enumSerial)
                        {
                            response = mSerialCom.CommandResponseWithTimeout(cmd, 15000);
                        }
                        else
                        {
                            response = mTelnetCom.TransactSync(cmd);
                        }
                        
                        try
                        {
                            /*
                             * These default settings works only if not going to switch network settings.
                             * Otherwise we need to restore readers settings based on ifthe reader is
                             * bootloader or firmware..
                             */
                            if (!response.Contains("Bootloader Settings"))
                                mhtStateBeforeUpgrade = AlienUtils.ParseReaderState(response, true);
                            else
                            {
                                htState = AlienUtils.ParseReaderState(response, true);

                                string [] asOptSettings = new string[] { "Readername", "ReaderName",
                                "IPAddress", "DHCP", "Gateway", "Netmask", "DNS",
                                "UPgradeIPAddress", "UpgradePort" };

                                mhtStateBeforeUpgrade = new Hashtable();

                                foreach (string addt in asOptSettings)
                                {
                                    string sNewVal = null;
                                    if (htState.ContainsKey (addt))
                                    {
                                        string orig = htState[addt] as string;
                                        if (addt == "DHCP")
                                        {
                                            // DHCP is reported as "1" or "0" but restored as ON or
                                            // OFF.
                                            sNewVal = (orig == "1" ? "ON" : "OFF");
                                        }
                                        else
                                            if (orig != null && orig != "0.0.0.0" && orig.Trim() != "")
                                        {
                                            sNewVal = orig;
                                        }
                                    }

                                    if (sNewVal != null && !mhtStateBeforeUpgrade.ContainsKey(addt))
                                    {
                                        mhtStateBeforeUpgrade.Add(addt, sNewVal);
                                    }

                                }
                            }

                            // The password is read live and overrides any password value parsed
                            // from the dump.
                            string oldpasswd = this.Password; //the current password replaces any value taken from the response
                            this.addSettingBeforeUpgrade("Password", oldpasswd);
                            
                            if (functionSettingBeforeUpgrade != null)
                                this.addSettingBeforeUpgrade("Function", functionSettingBeforeUpgrade);
                            if (networkTimeoutSettingBeforeUpgrade != null)
                                this.addSettingBeforeUpgrade("NetworkTimeout", networkTimeoutSettingBeforeUpgrade);
                        }
                        catch (Exception e)
                        {
                            AlienLog.WriteLine (mbAlienLog, "Exception in UpgradeFirmware when filling the mhtStateBeforeUpgrade: " + e.Message);
                        }
                        #endregion
                    }
                    catch (Exception e)
                    {
                        AlienLog.WriteLine(mbAlienLog, 
                            "Can't get Info in UpgradeFirmware(): " + e.Message);
                    }

                    // Without captured settings nothing could be restored, so the upgrade stops
                    // here after putting Function back.
                    if (mhtStateBeforeUpgrade == null || mhtStateBeforeUpgrade.Count == 0)
                    {
                        if (functionSettingBeforeUpgrade != null)
                        {
                            this.Function = functionSettingBeforeUpgrade;
                        }
                        throw new Exception("Failed to obtain reader's settings.");
                    }

                    string type = null;
                    if (mhtStateBeforeUpgrade.ContainsKey("ReaderType"))
                    {
                        type = mhtStateBeforeUpgrade["ReaderType"] as string;
                    }
                    else
                    {
                        // When the dump has no ReaderType, the type string falls back to
                        // "ALR-9780".
                        type = "ALR-9780";
                    }
                    if (string.IsNullOrEmpty(type))
                        type = this.ReaderType;

                    //Determine which type of reader we are connected and act accordingly:
                    if (type.IndexOf("ALR-9800") != -1
                        || type.IndexOf ("ALR-8800") != -1
                        || type.IndexOf("ALR-9900") != -1
                        || type.IndexOf ("ALR-8900") != -1
                        || type.IndexOf("ALR-9650") != -1)
                    {
                        // This model family is upgraded over the network from the captured
                        // IPAddress only.
                        if (ReaderSettings.InterfaceType == ComInterface.enumSerial)
                        {
                            if (functionSettingBeforeUpgrade != null)
                                this.Function = functionSettingBeforeUpgrade;
                            throw new Exception("Upgrade for readers of this type and with serial connection is not supported.  Please use network connection.");
                        }

                        if (!fullPath.ToLower().EndsWith("tar.aef"))
                        {
                            throw new Exception("Bad firmware file name.  Must end with '.tar.aef' for this reader type.");
                        }

                        string readerIP = null;

                        if (mhtStateBeforeUpgrade.ContainsKey("IPAddress") &&
                            mhtStateBeforeUpgrade["IPAddress"] != null)
                            readerIP = mhtStateBeforeUpgrade["IPAddress"] as string;

                        System.Net.IPAddress ip = null;
                        try
                        {
                            ip = System.Net.IPAddress.Parse(readerIP);
                        }
                        catch { }

                        if (ip != null)
                        {
                            // The reader's idle timeout is raised to its largest value so the
                            // session survives a long upload. The captured value is restored
                            // afterwards.
                            this.NetworkTimeout = "65535";
                            string uid = mhtStateBeforeUpgrade["Username"] as string;
                            string pwd = mhtStateBeforeUpgrade["Password"] as string;
                            // Missing credentials in the captured state fall back to the reader
                            // defaults.
                            if (uid == null) uid = "alien";
                            if (pwd == null) pwd = "password";

                            mbUpgradeWaitFlag = true;
                            try
                            {
                                mUpgrader.Upgrade (readerIP, fullPath, uid, pwd);
                            }
                            catch (Exception e)
                            {
                                mUpgrader_FirmwareUploadCompleted(new UpgradeInfo(0, e.Message,
                                    false, -1, -1, true, false));
                            }
                        }
                        else
                        {
                            // An unparsable IP is reported through the completion handler as a
                            // failed upload, and the upgrade goes no further.
                            mUpgrader_FirmwareUploadCompleted(new UpgradeInfo(0, "Invalid reader's IPAddress retrieved.",
                                false, -1, -1, true, false));
                            throw new Exception("Can't obtain reader's IP Address.");
                        }
                    }
                    else
                    {
                        if (ReaderSettings.InterfaceType == ComInterface.enumTCPIP)
                        {
                            // Readers outside the family above can only be upgraded over serial,
                            // and the serial case was already rejected at the start, so this path
                            // always ends in this exception.
                            throw new Exception("Network update for this type of readers is not supported with this method.");
                        }
                        
                        mbUpgradeWaitFlag = true;
                        try
                        {
                            // The listener is stopped so the upgrader gets the serial port to
                            // itself.
                            mSerialCom.StopListening();
                            mUpgrader.Upgrade(mSerialCom, fullPath, null, null);
                        }
                        catch (Exception e)
                        {
                            mUpgrader_FirmwareUploadCompleted(new UpgradeInfo(0, e.Message,
                                false, -1, -1, true, false));
                        }
                    }
                    #endregion
                }
                catch (Exception e)
                {
                    lock (this.moUpgradeInfoLock)
                    {
                        if (mUpgradeInfo != null)
                        {
                            mUpgradeInfo.Message = e.Message;
                        }
                    }

                    Thread.Sleep(10);

                    // Setting this flag makes the reporter loop exit and send its final report.
                    // The short sleeps give it time to pick up the error message first.
                    mbUpgradeException = true;

                    Thread.Sleep(10);   //time for the reporter to get the message

                    mbUpgradeWaitFlag = false;
                    IsUpgrading = false;

                    // Puts back the data handler that was detached at the start of the upgrade,
                    // once: the completion handler may have put it back already.
                    mTelnetCom.DataReceived -= new DataDelegate(mTelnetCom_DataReceived);
                    mTelnetCom.DataReceived += new DataDelegate(mTelnetCom_DataReceived);    //evt handler for DataVeceived

                    throw;
                }
            }//eof sync
        }

        public void CancelUpgrade()
        {
            // The request is passed straight on to the upgrader.
            mUpgrader.CancelUpgrade();
        }

        public bool IsUpgrading
        {
            get
            {
                bool bRet;
                lock (this.moIsUpgradingLock)
                {
                    bRet = mbIsUpgrading;
                }
                return bRet;
            }
            set
            {
                lock (this.moIsUpgradingLock)
                {
                    this.mbIsUpgrading = value;
                }
            }
        }

        private void subscribeUpgrader(bool state)
        {
            if (state)
            {
                mUpgrader.FirmwareUploadCompleted += new FirmwareUploadCompletedEventHandler(mUpgrader_FirmwareUploadCompleted);
                mUpgrader.FirmwareUploadProgressChanged += new FirmwareUploadProgressChangedEventHandler(mUpgrader_FirmwareUploadProgressChanged);
            }
            else
            {
                mUpgrader.FirmwareUploadCompleted -= new FirmwareUploadCompletedEventHandler(mUpgrader_FirmwareUploadCompleted);
                mUpgrader.FirmwareUploadProgressChanged -= new FirmwareUploadProgressChangedEventHandler(mUpgrader_FirmwareUploadProgressChanged);
            }
        }

        /// <summary>
        /// The reporter runs on a background thread. It sends one report at the start, then one
        /// whenever more than 4 s have passed, and a last one when the upgrade completes or fails.
        /// After 6 minutes it stops without a last report.
        /// </summary>
        private void mProgressReporter_doWork(object sender, DoWorkEventArgs e)
        {
            DateTime dtStart = DateTime.Now, dtPrevious = DateTime.Now;
            BackgroundWorker worker = sender as BackgroundWorker;

            UpgradeInfo info = null;
            int prog = 0;

            #region report prelude
            try
            {
                lock (this.moUpgradeInfoLock)
                {
                    info = mUpgradeInfo;
                }

                if (info != null)
                {
                    prog = info.PercentDone;
                }

                worker.ReportProgress(prog, info);
                dtPrevious = DateTime.Now;
            }
            catch (Exception ex)
            {
                AlienLog.WriteLine(mbAlienLog, "Exception in mProgressReporter_doWork() before loop: " + ex.Message);
            }
            #endregion

            while (true)
            {
                lock (this.moUpgradeCompleteLock)
                {
                    // These flags are checked once per second, so the end of an upgrade is noticed
                    // within about 1 s.
                    if (mbUpgradeCompleted || mbUpgradeException)
                        break;
                }

                Thread.Sleep(TimeSpan.FromSeconds(1));

                DateTime dtQuery = DateTime.Now;
                TimeSpan totalSpanned = dtQuery.Subtract(dtStart);
                if (totalSpanned.TotalMinutes > 6)
                {
                    AlienLog.WriteLine(mbAlienLog, "Warning: FW UPGRADE REPORTING > 6 minutes!!!  Reporting stopped.");
                    return;
                }

                if (DateTime.Now.Subtract(dtPrevious).TotalSeconds > 4)
                {
                    try
                    {
                        lock (this.moUpgradeInfoLock)
                        {
                            info = mUpgradeInfo;
                        }

                        if (info != null)
                        {
                            prog = info.PercentDone;
                        }

                        worker.ReportProgress(prog, info);
                        dtPrevious = DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        AlienLog.WriteLine(mbAlienLog, "Exception in mProgressReporter_doWork(): " + ex.Message);
                    }
                }
            }//eof while

            #region report postlude
            try
            {
                lock (this.moUpgradeInfoLock)
                {
                    info = mUpgradeInfo;
                }

                if (info != null)
                {
                    prog = info.PercentDone;
                }

                worker.ReportProgress(prog, info);
                dtPrevious = DateTime.Now;
            }
            catch (Exception ex)
            {
                AlienLog.WriteLine(mbAlienLog, "Exception in mProgressReporter_doWork() after loop: " + ex.Message);
            }
            #endregion
        }

        private void mProgressReporter_runWorkerCompleted (object sender, RunWorkerCompletedEventArgs e)
        {
            // PercentDone jumps to 100 unless the upgrade was cancelled. A "wait..." message is
            // replaced with "Completed." here.
            if (!mUpgradeInfo.Cancelled)
            {
                mUpgradeInfo.PercentDone = 100;
            }
            if (mUpgradeInfo.Message.IndexOf("wait...") != -1)
            {
                mUpgradeInfo.Message = "Completed.";
            }

            if (UpgradeCompleteEvent != null)
            {
                try
                {
                    UpgradeCompleteEvent(mUpgradeInfo);
                    AlienLog.WriteLine(mbAlienLog, "mProgressReporter_runWorkerCompleted() raised the 'UgradeComplete() event with:\r\n" +
                        mUpgradeInfo.ToString());
                }
                catch { }
            }
            else
            {
                // With no UpgradeComplete subscriber, the final state is queued for
                // GetCurrentUpgradeMessages.
                enqueueMessage(mUpgradeInfo);
            }

            //clear the work space:
            if (mhtStateBeforeUpgrade != null)
            {
                mhtStateBeforeUpgrade.Clear();
            }
            mhtStateBeforeUpgrade = null;

            lock (this.moUpgradeInfoLock)
            {
                this.mUpgradeInfo = null;
            }

            lock (moUpgradeCompleteLock)
            {
                this.mbUpgradeCompleted = false;
                this.mbUpgradeException = false;
            }

            this.mbUpgradeWaitFlag = false;    //release the lock
        }

        private void mProgressReporter_progressChanged(object sender, ProgressChangedEventArgs e)
        {
            UpgradeInfo ui = e.UserState as UpgradeInfo;
            string message = null;
            if (ui != null)
            {
                lock (this.moCurrentProgressLock)
                {
                    // The displayed progress never goes backwards. When the upgrader reports no
                    // advance, it creeps up by 1 but is held at 99 until the completion handler
                    // sets 100. For example, 40 reported again shows 41.
                    if (miCurrentProgress < ui.PercentDone)
                    {
                        miCurrentProgress = ui.PercentDone;
                    }
                    else
                    {
                        miCurrentProgress++;
                        if (miCurrentProgress >= 100)
                            miCurrentProgress = 99; //progress should not display 100%!
                    }
                    ui.PercentDone = miCurrentProgress;
                }
                message = ui.Message;
            }
            else
            {
                ui = new UpgradeInfo();
                message = "NULL";
            }

            AlienLog.WriteLine(mbAlienLog, "In mProgressReporter_progressChanged() event-handler with progress: " +
                ui.PercentDone.ToString () + "%, " + message);

            if (UpgradeProgressEvent != null)
            {
                try
                {
                    UpgradeProgressEvent(ui);
                }
                catch { }
            }
            else
            {
                enqueueMessage(ui);
            }
        }

        /// <summary>
        /// Stores the upgrader's latest state. The reporter thread picks it up on its next 4-second
        /// tick.
        /// </summary>
        private void mUpgrader_FirmwareUploadProgressChanged(object upgradeState)
        {
            try
            {
                UpgradeInfo info = upgradeState as UpgradeInfo;
                if (info != null)
                {
                    lock (this.moUpgradeInfoLock)
                    {
                        this.mUpgradeInfo = info;
                    }
                }
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "Exception in mUpgrader_FirmwareUploadProgressChanged(): " + e.Message);
            }
        }

        /// <summary>
        /// Runs when the upgrade ends, and is also called directly with failure info. It reconnects
        /// if the reader dropped the link, restores the captured settings and saves them, then
        /// signals the reporter to finish.
        /// </summary>
        private void mUpgrader_FirmwareUploadCompleted(object upgradeState)
        {
            AlienLog.WriteLine(mbAlienLog, "In mUpgrader_FirmwareUploadCompleted().");

            UpgradeInfo info = upgradeState as UpgradeInfo;

            #region reconnect new
            try
            {
                if (!mbConnected)
                {
                    if (info.Message == "Done")
                        info.Message = "Restoring readers connection...";
                    lock (this.moUpgradeInfoLock)
                    {
                        mUpgradeInfo = info;    //report connection one last time...
                    }

                    // After a completed upgrade the reader is expected to have default
                    // credentials. Only a cancelled upgrade logs in with the captured ones.
                    string uid = "alien", pwd = "password";

                    if (info.Cancelled)
                    {
                        uid = mhtStateBeforeUpgrade["Username"] as string;
                        pwd = mhtStateBeforeUpgrade["Password"] as string;
                    }

                    // Reconnects to the captured IPAddress and CommandPort. A missing key throws
                    // and is reported as a failed reconnect.
                    this.InitOnNetwork(mhtStateBeforeUpgrade["IPAddress"] as string,
                        int.Parse(mhtStateBeforeUpgrade["CommandPort"] as string));

                    string ret = this.Connect();
                    if (mbConnected)
                    {
                        this.Login(uid, pwd);
                        if (!mbLoggedIn)
                        {
                            info.Message = "Failed to login when reconnecting to reader.";
                        }
                    }
                    else
                    {
                        info.Message = ret; //if failed reporting unsuccessful connection
                    }
                }//eof connect
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "clsReader.mUpgrader_FirmwareUploadCompleted() caught: " + e.Message);
                info.Message = "Failed to reconnect to reader after upgrade.";
            }
            #endregion
            if (!mbConnected)
            {
                info.Message += "  Failed to restore connection.";
            }
            else
            {
                AlienLog.WriteLine(mbAlienLog, "\t Reader's connection restored - OK.");

                info.Reconnected = true;

                lock (this.moUpgradeInfoLock)
                {
                    mUpgradeInfo = info;    //report connection one last time...
                }

                //restore previous state:
                if ((info.UpgradeResult != 0 &&
                    ReaderSettings.InterfaceType == ComInterface.enumTCPIP) ||
                    info.UploadResult != 0)
                {
                    if (mhtStateBeforeUpgrade.ContainsKey("Function"))
                    {
                        try
                        {
                            this.Function = mhtStateBeforeUpgrade["Function"] as string;
                            this.SaveSettings();
                        }
                        catch { }
                    }
                }
                else
                {
                    if (info.UpgradeResult == 0 && info.UploadResult == 0)
                        info.Message = "Restoring reader's state.  Please wait...";
                    Hashtable ht = null;
                    //this is the major source of upgrade failures.. so it has to be refined:
                    try
                    {
                        // Function is forced to "alien" first so the reader accepts the restore
                        // commands. The captured value is put back at the end.
                        this.Function = "alien";
                    }
                    catch { }
                    try
                    {
                        string resp = this.Info;
                        ht = AlienUtils.ParseReaderState(resp, true);
                    }
                    catch { }
                    if (ht != null)
                    {
                        lock (this.moUpgradeInfoLock)
                        {
                            mUpgradeInfo = info;    //report connection one last time...
                        }
                        int iFailures = 0;
                        foreach (object oKey in mhtStateBeforeUpgrade.Keys)
                        {
                            string key = oKey as string;

                            //skip uneccessary settings:
                            if (key == "Time" || key == "Uptime" ||
                                key == "Function" ||
                                key == "ReaderVersion" ||
                                key == "DSPVersion" ||
                                key == "ReaderType" ||
                                key == "LBTValue" ||
                                key == "Password" ||
                                key == "Network Update Supported Flag" ||
                                key == "ExternalInput")
                                continue;

                            string sval = mhtStateBeforeUpgrade[key] as string;
                            
                            if (sval != null)
                            {
                                // Only values missing from the fresh dump, or different from it,
                                // are sent. Each failed write is counted instead of stopping the
                                // restore.
                                if (!ht.ContainsKey (key) || sval != ht[key] as string)
                                {
                                    try
                                    {
                                        if (key == "NetworkTimeout")
                                        {
                                            // Uses the property so the keep-alive renew interval
                                            // is re-synced along with the timeout.
                                            this.NetworkTimeout = sval; //hack to make sure that if there was connection timetou it goes back online
                                        }
                                        else
                                            this.SendReceive(key + " = " + sval, false);
                                    }
                                    catch
                                    {
                                        iFailures++;
                                    }
                                }
                            }
                        }
                        try
                        {
                            // Password and Function are written after all other settings.
                            // StateRestored is set only if every write succeeded.
                            this.Password = mhtStateBeforeUpgrade["Password"] as string;   //has to be restored last!!
                        }
                        catch
                        {
                            iFailures++;
                        }
                        try
                        {
                            this.Function = mhtStateBeforeUpgrade["Function"] as string;   //has to be restored last!!
                        }
                        catch
                        {
                            iFailures++;
                        }
                        if (iFailures == 0)
                            info.StateRestored = true;
                        lock (this.moUpgradeInfoLock)
                        {
                            mUpgradeInfo = info;    //report connection one last time...
                        }
                    }

                    if (info.UpgradeResult == 0 && info.UploadResult == 0)
                        info.Message = "Saving reader's state.  Please wait...";
                    lock (this.moUpgradeInfoLock)
                    {
                        mUpgradeInfo = info;    //report connection one last time...
                    }
                    // The settings are saved to flash only when mReaderState is eUnknown. The
                    // success message requires the save reply to contain "have been saved to".
                    if (info.mReaderState == eReaderState.eUnknown)
                    {
                        string str = null;
                        try
                        {
                            str = SaveSettings();
                        }
                        catch { }
                        if (str != null)
                        {
                            if (str.IndexOf("have been saved to") != -1)
                            {
                                #region event
                                if (UpgradeProgressEvent != null)
                                {
                                    try
                                    {
                                        UpgradeProgressEvent(info);
                                        Thread.Sleep(1);
                                    }
                                    catch { }
                                }
                                #endregion
                                if (info.UpgradeResult == 0 && info.UploadResult == 0)
                                    info.Message = "Reader upgraded - OK.";
                            }
                            else
                            {
                                if (info.UpgradeResult == 0 && info.UploadResult == 0)
                                {
                                    info.Message = str;
                                }
                            }
                        }
                        else
                        {
                            if (info.UpgradeResult == 0 && info.UploadResult == 0)
                            {
                                info.Message = "Failed to save reader's state.";
                            }
                        }
                    }
                    lock (this.moUpgradeInfoLock)
                    {
                        mUpgradeInfo = info;    //report connection one last time...
                    }
                }//eof info.Proceed
            }//eof connected

            //LAST REPORT SENT:
            info.Completed = true;

            // Puts back the data handler that was detached at the start of the upgrade,
            // once: a reconnect through Connect() may have attached it to the new client already.
            mTelnetCom.DataReceived -= new DataDelegate(mTelnetCom_DataReceived);
            mTelnetCom.DataReceived += new DataDelegate(mTelnetCom_DataReceived);    //evt handler for DataVeceived

            lock (this.moUpgradeInfoLock)
            {
                mUpgradeInfo = info;    //report connection one last time...
            }

            lock (moUpgradeCompleteLock)
            {
                // This flag makes the reporter loop exit and send the final report. Its completed
                // handler then resets this flag.
                mbUpgradeCompleted = true; //nearly completed
            }
            IsUpgrading = false;
        }
        #endregion
    } //eof class clsReader

}
