using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace nsLanneVel
{
    //////////////////////////////////////////////////////////////////////
    //  class CAlienComPort2
    //////////////////////////////////////////////////////////////////////
    /// <summary>
    /// The serial link to the reader, the sibling of cTcpClient. Replies end with a NUL. While the
    /// background read runs, a message that no synchronous call waits for raises DataReceived and
    /// MessageReceived; a reply that a synchronous call waits for goes to that call alone.
    /// </summary>
    internal sealed class CAlienComPort2 : CBaseConnectionToReader
    {
        private readonly char charOne = Convert.ToChar(1);
        private SerialPort mPort;
        private string msPortName = "COM1:";
        private int miBaudRate = 115200;
        private int miSyncReadTimeout = AlienUtils.DEFAULT_TIMEOUT;
        private int miRebootTimeout = 30000;
        private readonly bool mbAlienLog;

        //  what has arrived and has not been handed on yet
        private readonly StringBuilder msbReceived = new StringBuilder();
        private readonly object moReceivedLock = new object();
        private readonly object moTransactLock = new object();
        private volatile bool mbWaiting;
        private volatile bool mbListening;
        private Thread mListenThread;

        internal CAlienComPort2(bool log)
        {
            mbAlienLog = log;
        }

        #region properties
        /// <summary>
        /// The port in the "COM3:" form; the trailing ':' is not part of the name that opens.
        /// </summary>
        internal string PortName
        {
            get { return msPortName; }
            set { msPortName = value; }
        }

        internal int BaudRate
        {
            get { return miBaudRate; }
            set { miBaudRate = value; }
        }

        /// <summary>
        /// Milliseconds that SendReadTo waits.
        /// </summary>
        internal int SyncReadTimeout
        {
            get { return miSyncReadTimeout; }
            set { miSyncReadTimeout = value; }
        }

        /// <summary>
        /// Milliseconds that a reboot of the reader takes.
        /// </summary>
        internal int RebootTimeout
        {
            get { return miRebootTimeout; }
            set { miRebootTimeout = value; }
        }

        internal override bool IsConnected
        {
            get
            {
                SerialPort port = mPort;
                return port != null && port.IsOpen;
            }
        }
        #endregion

        #region events
        internal override event ConnectDelegate Connected;
        internal override event DisconnectDelegate Disconnected;
        internal override event MessageDelegate MessageReceived;
        internal override event DataDelegate DataReceived;
        #endregion

        #region Open / Close
        /// <summary>
        /// Returns 0 on success or when already open, and -1 when the port can't be opened.
        /// </summary>
        internal int Open(string portName)
        {
            if (this.IsConnected)
            {
                return 0;
            }

            msPortName = portName;
            try
            {
                SerialPort port = new SerialPort(portName.TrimEnd(':'), miBaudRate, Parity.None, 8, StopBits.One);
                //  short reads, so that waiting loops see their deadline and a stop request
                port.ReadTimeout = 100;
                port.Open();
                //  a reply left from before the port closed is not the answer to the next command
                port.DiscardInBuffer();
                mPort = port;
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "CAlienComPort2.Open(): " + e.Message);
                return -1;
            }

            lock (moReceivedLock)
            {
                msbReceived.Length = 0;
            }
            if (Connected != null)
            {
                Connected();
            }
            return 0;
        }

        internal override int Open()
        {
            return this.Open(msPortName);
        }

        internal override void Close()
        {
            this.Close(false);
        }

        /// <summary>
        /// Stops the background read and closes the port; raises Disconnected unless silent.
        /// </summary>
        internal void Close(bool silent)
        {
            StopListening();
            SerialPort port = mPort;
            mPort = null;
            if (port != null)
            {
                try
                {
                    port.Close();
                }
                catch (Exception e)
                {
                    AlienLog.WriteLine(mbAlienLog, "CAlienComPort2.Close(): " + e.Message);
                }
            }

            if (!silent && Disconnected != null)
            {
                Disconnected("Disconnected by user.");
            }
        }

        internal override void Dispose()
        {
            if (this.IsConnected)
            {
                this.Close(true);
            }
        }
        #endregion

        #region Send / Receive
        internal override void Send(string strToSend)
        {
            if (!this.IsConnected)
            {
                throw new Exception("Not connected.");
            }
            write(strToSend);
        }

        internal override string TransactSync(string strToSend)
        {
            return transact(strToSend, "\0", this.Timeout);
        }

        internal string SendReadTo(string strToSend, string readTo)
        {
            return transact(strToSend, readTo, miSyncReadTimeout);
        }

        internal string SendReadToWithTimeout(string strToSend, string readTo, int timeout)
        {
            return transact(strToSend, readTo, timeout);
        }

        internal string CommandResponseWithTimeout(string strToSend, int timeout)
        {
            return transact(strToSend, "\0", timeout);
        }

        /// <summary>
        /// Sends the reader's Reboot, then a line every half second until the boot loader prompt
        /// "Boot>" answers. Returns what the boot loader printed, or null after RebootTimeout.
        /// </summary>
        internal string RebootToBootloader()
        {
            try
            {
                Send(charOne + "Reboot\r\n");
            }
            catch (Exception e)
            {
                AlienLog.WriteLine(mbAlienLog, "CAlienComPort2.RebootToBootloader(): " + e.Message);
                return null;
            }

            DateTime end = DateTime.Now.AddMilliseconds(miRebootTimeout);
            while (DateTime.Now < end)
            {
                string s = transact("\r\n", "Boot>", 500);
                if (s != null)
                {
                    return s;
                }
            }
            return null;
        }

        private void write(string s)
        {
            AlienLog.WriteLine(mbAlienLog, "CAlienComPort2 writes: " + s.Replace("\0", @"[\0]").Replace(charOne, '•').Replace("\r\n", @"\r\n"));
            byte[] buffer = Encoding.ASCII.GetBytes(s);
            mPort.Write(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Returns what the port holds, or "" when nothing arrived within the port's ReadTimeout.
        /// </summary>
        private string readChunk()
        {
            byte[] buffer = new byte[1024];
            try
            {
                int size = mPort.Read(buffer, 0, buffer.Length);
                return Encoding.ASCII.GetString(buffer, 0, size);
            }
            catch (TimeoutException)
            {
                return "";
            }
        }

        /// <summary>
        /// Writes the command and returns what arrived through readTo, or null on timeout or when
        /// the port fails.
        /// </summary>
        private string transact(string strToSend, string readTo, int timeout)
        {
            lock (moTransactLock)
            {
                if (!this.IsConnected)
                {
                    return null;
                }

                try
                {
                    lock (moReceivedLock)
                    {
                        msbReceived.Length = 0;
                        mbWaiting = true;
                    }
                    write(strToSend);

                    DateTime end = DateTime.Now.AddMilliseconds(timeout);
                    lock (moReceivedLock)
                    {
                        while (true)
                        {
                            string s = msbReceived.ToString();
                            int i = s.IndexOf(readTo);
                            if (i >= 0)
                            {
                                msbReceived.Remove(0, i + readTo.Length);
                                return s.Substring(0, i + readTo.Length);
                            }

                            int left = (int)(end - DateTime.Now).TotalMilliseconds;
                            if (left <= 0)
                            {
                                AlienLog.WriteLine(mbAlienLog, "CAlienComPort2.transact() timed out waiting for a reply.");
                                return null;
                            }

                            //  the background read hands the data on, or this call reads it
                            if (mbListening)
                            {
                                Monitor.Wait(moReceivedLock, left);
                            }
                            else
                            {
                                msbReceived.Append(readChunk());
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    AlienLog.WriteLine(mbAlienLog, "CAlienComPort2.transact(): " + e.Message);
                    return null;
                }
                finally
                {
                    mbWaiting = false;
                }
            }
        }
        #endregion

        #region Listening
        internal void StartListening()
        {
            if (mbListening || !this.IsConnected)
            {
                return;
            }
            mbListening = true;
            mListenThread = new Thread(listen);
            mListenThread.IsBackground = true;
            mListenThread.Start();
        }

        internal void StopListening()
        {
            mbListening = false;
            Thread thread = mListenThread;
            mListenThread = null;
            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        /// <summary>
        /// Reads while listening. A waiting synchronous call gets the data; otherwise each
        /// NUL-terminated message is raised as DataReceived and MessageReceived.
        /// </summary>
        private void listen()
        {
            while (mbListening)
            {
                string s;
                try
                {
                    s = readChunk();
                }
                catch (Exception e)
                {
                    AlienLog.WriteLine(mbAlienLog, "CAlienComPort2.listen(): " + e.Message);
                    if (mbListening)
                    {
                        Close(false);
                    }
                    return;
                }
                if (s.Length == 0)
                {
                    continue;
                }

                List<string> messages = new List<string>();
                lock (moReceivedLock)
                {
                    msbReceived.Append(s);
                    if (mbWaiting)
                    {
                        Monitor.PulseAll(moReceivedLock);
                        continue;
                    }

                    int j;
                    while ((j = msbReceived.ToString().IndexOf('\0')) >= 0)
                    {
                        messages.Add(msbReceived.ToString(0, j + 1));
                        msbReceived.Remove(0, j + 1);
                    }
                }

                foreach (string message in messages)
                {
                    if (DataReceived != null)
                    {
                        DataReceived(message);
                    }
                    if (MessageReceived != null)
                    {
                        MessageReceived(message);
                    }
                }
            }
        }
        #endregion
    }
}
