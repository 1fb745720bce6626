/*
 * Drives clsReader over TCP against StandIn, a server that each test starts in-process on a
 * loopback port and disposes at the end of its using block. The tests cover connecting, logging in
 * and disconnecting with their events, the command wrappers and typed settings, error replies and
 * timeouts, tag programming and locking, antenna power, statistics, unsolicited replies and their
 * queue, and the keep-alive ping. Most tests get a logged-in reader from StandIn.Connect. Some
 * change StandIn directly with AddTag, Tags.Clear or Reboot to shape what the reader sees next.
 * Several tests sleep or wait for seconds, so they depend on real time passing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using nsLanneVel;
using Xunit;

namespace LanneVel.Tests
{
    /// <summary>
    /// clsReader over TCP, against the in-process reader stand-in.
    /// </summary>
    public class ReaderTests
    {
        /// <summary>
        /// Listening on port 0 makes the operating system choose an unused port. The listener is
        /// stopped at once, so nothing is listening on the returned port and a connection to it is
        /// refused. The tests use this for a failed connection and for an unreachable notify
        /// address.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Connect returns the text "Connected". By the time Login returns true the Connected event
        /// has fired once. SendReceive returns only the value of a "Get" reply, without the
        /// "ReaderName = " prefix. Disconnect raises Disconnected with "Disconnected by client".
        /// </summary>
        [Fact]
        public void NetworkSession()
        {
            using (var standIn = StandIn.Start())
            {
                var reader = new clsReader("127.0.0.1", standIn.Port);
                int connected = 0;
                var disconnected = new List<string>();
                reader.Connected += () => connected++;
                reader.Disconnected += message => disconnected.Add(message);

                Assert.Equal("Connected", reader.Connect());
                Assert.True(reader.Login("alien", "password"));
                Assert.Equal(1, connected);
                Assert.Equal("StandIn", reader.SendReceive("Get ReaderName", false));
                Assert.True(reader.IsConnected);
                reader.Disconnect();
                Assert.Contains("Disconnected by client", disconnected);
                Assert.False(reader.IsConnected);

                // The same instance can reconnect. ConnectAndLogin raises Connected again,
                // bringing the count to 2, and records the address it was given in IPAddress.
                reader.ConnectAndLogin("127.0.0.1", standIn.Port, "alien", "password");
                Assert.Equal(2, connected);
                Assert.Equal("127.0.0.1", reader.IPAddress);
                reader.Disconnect();
            }
        }

        /// <summary>
        /// A wrong password throws "Login failed.  Disconnected." (with two spaces), and the
        /// Disconnected message carries the reader's "Invalid" reply. A refused socket throws
        /// "Connection failed.". A null password is treated as a failed login, not as an argument
        /// error. The same clsReader instance is reused after each failure.
        /// </summary>
        [Fact]
        public void RefusedLoginAndRefusedConnection()
        {
            using (var standIn = StandIn.Start())
            {
                var reader = new clsReader();
                var disconnected = new List<string>();
                reader.Disconnected += message => disconnected.Add(message);
                var e = Assert.Throws<Exception>(() => reader.ConnectAndLogin("127.0.0.1", standIn.Port, "alien", "wrong"));
                Assert.Equal("Login failed.  Disconnected.", e.Message);
                Assert.Contains(disconnected, message => message.Contains("Invalid"));
                Assert.False(reader.IsConnected);

                e = Assert.Throws<Exception>(() => reader.ConnectAndLogin("127.0.0.1", FreePort(), "alien", "password"));
                Assert.Equal("Connection failed.", e.Message);

                e = Assert.Throws<Exception>(() => reader.ConnectAndLogin("127.0.0.1", standIn.Port, "alien", null));
                Assert.Equal("Login failed.  Disconnected.", e.Message);
                Assert.False(reader.IsConnected);
            }
        }

        /// <summary>
        /// Help, Ping, HeartbeatNow and the other wrappers return the reader's reply text, and Info
        /// returns the whole settings listing.
        /// </summary>
        [Fact]
        public void Commands()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                Assert.Contains("FactorySettings", reader.Help());
                Assert.Equal("OK", reader.Ping("127.0.0.1"));
                Assert.Contains("ReaderName = StandIn\r\n", reader.Info);
                Assert.Equal("OK", reader.HeartbeatNow());
                Assert.Equal("OK", reader.AutoModeTriggerNow());
                Assert.Equal("OK", reader.Service("notify", "status"));
                reader.AutoModeReset();
                reader.BlinkLED("1", "0", "100", "3");
                reader.G2Wake(2);

                // Function is saved as Programmer and then changed to Reader without saving. After
                // Reboot the old session is gone, so the reader has to be reconnected, and
                // Function reads Programmer again, because only the saved value survives.
                // FactorySettings then sets it back to Reader.
                reader.Function = "Programmer";
                Assert.Contains("have been saved to", reader.SaveSettings());
                reader.Function = "Reader";
                standIn.Reboot();
                reader = StandIn.Connect(standIn);
                Assert.Equal("Programmer", reader.Function);
                reader.FactorySettings();
                Assert.Equal("Reader", reader.Function);

                // ClearTagList forgets the reads, but the tag is still in the field, so the next
                // TagList reads it again with Count:1.
                standIn.AddTag("E200 0001", 0);
                Assert.Contains("Count:1, Ant:0", reader.TagList);
                Assert.Contains("cleared", reader.ClearTagList());
                //  the reads are forgotten, the tag is still in the field
                Assert.Matches("^Tag:E200 0001, .*, Count:1, Ant:0", reader.TagList);

                //  NotifyNow sends the tag list to NotifyAddress
                standIn.AddTag("E200 0002", 1);
                // The listener plays the notification receiver on a free loopback port. NotifyMode
                // has to be ON and NotifyAddress has the form "host:port". The message is taken
                // from a single Read of up to 8192 bytes. It lists two tags, because E200 0001
                // from earlier is still in the field.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                reader.NotifyMode = "ON";
                reader.NotifyAddress = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
                reader.NotifyNow();
                string notification;
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    var buffer = new byte[8192];
                    int n = client.GetStream().Read(buffer, 0, buffer.Length);
                    notification = Encoding.ASCII.GetString(buffer, 0, n);
                }
                listener.Stop();
                NotifyInfo info;
                Assert.Equal(2, AlienUtils.ParseNotification(notification, out info));
                Assert.Equal("StandIn", info.ReaderName);
                Assert.Equal("E200 0002", info.TagList[1].TagID);
                reader.Disconnect();
            }
        }

        /// <summary>
        /// An "Error 1:" reply becomes an Exception whose message starts with that reply text.
        /// </summary>
        [Fact]
        public void ReaderErrorsAndTheirHandling()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                var e = Assert.Throws<Exception>(() => reader.SendReceive("Get Nothing", false));
                Assert.StartsWith("Error 1:", e.Message);

                //  Error 27 is retried, with AutoMode off for the retry, only with ForceUpdates
                reader.AutoMode = "ON";
                e = Assert.Throws<Exception>(() => reader.AntennaSequence = "0 1");
                Assert.Contains("Error 27", e.Message);
                reader.ForceUpdates = true;
                reader.AntennaSequence = "0 1";
                Assert.Equal("0 1", reader.AntennaSequence);
                Assert.Equal("ON", reader.AutoMode);

                //  a notify failure is split from the reply and raised as AlienChannelDown
                string channelDown = null;
                // AlienChannelDown may be raised on another thread, so the test waits up to five
                // seconds on the event. The message starts with "Notify Error:" and leaves out the
                // NotifyNow reply that came in with it.
                var raised = new ManualResetEvent(false);
                reader.AlienChannelDown += message => { channelDown = message; raised.Set(); };
                reader.NotifyMode = "ON";
                reader.NotifyAddress = "127.0.0.1:" + FreePort();
                reader.NotifyNow();
                Assert.True(raised.WaitOne(5000));
                Assert.StartsWith("Notify Error:", channelDown);
                Assert.DoesNotContain("NotifyNow", channelDown);

                //  a reply that comes after its command timed out is not taken as the next one's (a
                //  reply can still beat a timeout of 0, so the command is sent until one times out)
                int timeout = reader.ComTimeOutInterval;
                // The loop sends the command until one call times out. The 500 ms sleep after the
                // timeout is restored gives the late reply time to come in and be dropped, so
                // ReaderType is answered with its own reply and not with the stale ReaderName.
                reader.ComTimeOutInterval = 0;
                e = null;
                while (e == null) e = Record.Exception(() => reader.SendReceive("Get ReaderName", false));
                Assert.Contains("Timeout", e.Message);
                reader.ComTimeOutInterval = timeout;
                Thread.Sleep(500);
                Assert.Equal("Stand-in reader, network family ALR-9900", reader.ReaderType);

                //  "Bye!" ends the session
                var disconnected = new List<string>();
                reader.Disconnected += message => disconnected.Add(message);
                // "Q" returns an empty string, and the reader's "Bye!" shows up in a Disconnected
                // message. After that SendReceive throws "Error: Not Connected!" instead of
                // reconnecting.
                Assert.Equal("", reader.SendReceive("Q", false));
                Assert.Contains(disconnected, message => message.Contains("Bye!"));
                e = Assert.Throws<Exception>(() => reader.SendReceive("Get ReaderName", false));
                Assert.Equal("Error: Not Connected!", e.Message);
            }
        }

        /// <summary>
        /// Typed properties round-trip through the reader. The IOType setter sends DIDO as "DI|DO".
        /// The getter also accepts the number form: a stored "2" reads back as DO.
        /// </summary>
        [Fact]
        public void Settings()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                reader.Function = "Programmer";
                Assert.Equal("Programmer", reader.Function);
                reader.RFLevel = 250;
                Assert.Equal(250, reader.RFLevel);
                reader.IOType = eIOType.DIDO;
                Assert.Equal("DI|DO", reader.SendReceive("Get IOType", false));
                Assert.Equal(eIOType.DIDO, reader.IOType);
                reader.SendReceive("Set IOType = 2", false);
                Assert.Equal(eIOType.DO, reader.IOType);
                reader.NotifyInclude = eNotifyInclude.DIO;
                Assert.Equal(eNotifyInclude.DIO, reader.NotifyInclude);
                reader.ProgEPCDataInc = "Success";
                Assert.Equal("Success", reader.ProgEPCDataInc);
                reader.NetworkTimeout = "120";
                Assert.Equal("120", reader.NetworkTimeout);

                // ReaderSettings reports an enumTCPIP interface and the port in use. WriteSettings
                // with ComPort 4 makes SerialPort read "COM4:".
                ReaderInfo info = reader.ReaderSettings;
                Assert.Equal(ComInterface.enumTCPIP, info.InterfaceType);
                Assert.Equal(standIn.Port, info.TelnetPort);
                info.ComPort = 4;
                reader.WriteSettings(info);
                Assert.Equal("COM4:", reader.SerialPort);
                reader.Disconnect();
            }
        }

        /// <summary>
        /// The setter stores a baud rate as its index in the rates table, so 38400 is sent as "2".
        /// The getter also accepts the rate written directly and returns it unchanged. A rate
        /// missing from the table (4800) throws on set, and a stored code of 5, which is past the
        /// table, throws on get.
        /// </summary>
        [Fact]
        public void TypedSettingsCheckTheirValues()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                int[] rates = { 115200, 57600, 38400, 19200, 9600 };
                for (int code = 0; code < rates.Length; code++)
                {
                    reader.ReaderBaudRate = rates[code];
                    Assert.Equal(code.ToString(), reader.SendReceive("Get BaudRate", false));
                    reader.SendReceive("Set BaudRate = " + rates[code], false);
                    Assert.Equal(rates[code], reader.ReaderBaudRate);
                }
                Assert.Throws<Exception>(() => reader.ReaderBaudRate = 4800);
                reader.SendReceive("Set BaudRate = 5", false);
                Assert.Throws<Exception>(() => reader.ReaderBaudRate);

                // An IOType value the getter does not know throws with the raw value, here "XYZ",
                // as its message. NotifyInclude and ProgEPCDataInc also throw on values they do
                // not recognise.
                reader.SendReceive("Set IOType = XYZ", false);
                Assert.Equal("XYZ", Assert.Throws<Exception>(() => reader.IOType).Message);
                reader.SendReceive("Set NotifyInclude = Some", false);
                Assert.Throws<Exception>(() => reader.NotifyInclude);
                reader.SendReceive("Set ProgEPCDataInc = sometimes", false);
                Assert.Throws<Exception>(() => reader.ProgEPCDataInc);
                reader.Disconnect();
            }
        }

        /// <summary>
        /// Each instance parser accepts only its own layout. The text list parses with ParseTagList
        /// but not with ParseXMLTagList, and after TagListFormat is set to XML it is the other way
        /// round. ReadCount is 2 because the tag was read again by the second TagList.
        /// </summary>
        [Fact]
        public void Tags()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                standIn.AddTag("E200 0001", 1);
                ITagInfo[] tags;
                string list = reader.TagList;
                Assert.True(reader.ParseTagList(list, out tags));
                Assert.Equal("E200 0001", ((TagInfo)tags[0]).TagID);
                Assert.Equal(1, ((TagInfo)tags[0]).Antenna);
                Assert.False(reader.ParseXMLTagList(list, out tags, false));
                reader.SendReceive("Set TagListFormat = XML", false);
                list = reader.TagList;
                Assert.True(reader.ParseXMLTagList(list, out tags, false));
                Assert.Equal(2, ((TagInfo)tags[0]).ReadCount);
                Assert.False(reader.ParseTagList(list, out tags));
                Assert.Equal("E200 0001", reader.ParseCustomTagList("Tag:${TAGID}, Ant:${TX}", "Tag:E200 0001, Ant:1\r\n")[0].TagID);
                Assert.Equal(1, reader.ParseCustomTag("Tag:${TAGID}, Ant:${TX}", "Tag:E200 0001, Ant:1").Antenna);

                // G2Read and G2Write take the word pointer and the word count as strings. Writing
                // "1234 5678" at word 0 puts 5678 at word 1. ProgramUser writes from word 0.
                reader.ProgramEPC("E200 0002");
                Assert.Equal("E200 0002", reader.G2Read(eG2Bank.EPC, "0", "2"));
                reader.G2Write(eG2Bank.USER, "0", "1234 5678");
                Assert.Equal("5678", reader.G2Read(eG2Bank.USER, "1", "1"));
                reader.ProgramUser("ABCD");
                Assert.Equal("ABCD", reader.G2Read(eG2Bank.USER, "0", "1"));
                reader.ProgramKillPwd("1111 2222");
                reader.ProgramAccessPwd("3333 4444");

                // Lock and Unlock take the access password that was just programmed.
                // ProgramAndLockEPC writes the EPC and locks it, so a later ProgramEPC throws
                // while TagList still shows the new EPC. ProgramAndLockUser does the same for the
                // USER bank, so G2Write on it throws.
                reader.Lock(eLockTarget.User, "3333 4444");
                Assert.Throws<Exception>(() => reader.ProgramUser("0000"));
                reader.Unlock(eLockTarget.User, "3333 4444");
                reader.ProgramUser("0000");
                reader.ProgramAndLockEPC("E200 0003");
                Assert.Throws<Exception>(() => reader.ProgramEPC("E200 0004"));
                Assert.Contains("E200 0003", reader.TagList);
                reader.ProgramAndLockUser("FFFF");
                Assert.Throws<Exception>(() => reader.G2Write(eG2Bank.USER, "0", "0000"));
                reader.ProgramAlienImage("FF");

                //  the tags leave the field; an XML list of none is no list
                standIn.Tags.Clear();
                // With the field empty, programming throws a message containing "No tag". An XML
                // list with no tags gives false and a null array, the same as a text reply with
                // none.
                Assert.Contains("No tag", Assert.Throws<Exception>(() => reader.ProgramEPC("E200 0005")).Message);
                Assert.False(reader.ParseXMLTagList(reader.TagList, out tags, false));
                Assert.Null(tags);
                reader.Disconnect();
            }
        }

        [Fact]
        public void AntennaPowerAndStatus()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                // Each row pairs the percentage sent with the RFAttenuation the reader stores: 100
                // gives 0, 50 gives 30 and 25 gives 60. Each is read back as the same percentage.
                int[,] expected = { { 100, 0 }, { 50, 30 }, { 25, 60 } };
                for (int i = 0; i < expected.GetLength(0); i++)
                {
                    reader.SetAntennaPower("1", expected[i, 0]);
                    Assert.Equal("1 " + expected[i, 1], reader.SendReceive("get RFAttenuation 1", false));
                    Assert.Equal(expected[i, 0], reader.GetAntennaPower("1"));
                }
                // At 3 percent the stored value is 150, and GetAntennaPower turns that back into
                // 0, so the round trip loses the lowest settings. An antenna name that is not a
                // number, or a power above 100, throws.
                reader.SetAntennaPower("2", 3);
                Assert.Equal("2 150", reader.SendReceive("get RFAttenuation 2", false));
                Assert.Equal(0, reader.GetAntennaPower("2"));
                Assert.Throws<Exception>(() => reader.SetAntennaPower("one", 50));
                Assert.Throws<Exception>(() => reader.SetAntennaPower("1", 101));

                // GetAllAntennaStatus returns four flags. The first two are true, which fits
                // antennas 0 and 1 being connected and antenna 2 not, as IsAntennaConnected
                // reports.
                Assert.True(reader.IsAntennaConnected("1"));
                Assert.False(reader.IsAntennaConnected("2"));
                Assert.Equal(new[] { true, true, false, false }, reader.GetAllAntennaStatus());
                reader.Disconnect();
            }
        }

        [Fact]
        public void Statistics()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                // On antenna 1 this records one read, one write, one lock and then one failed
                // write on the locked EPC. Lock accepts a null password.
                standIn.AddTag("E200 0001", 1);
                string list = reader.TagList;
                reader.ProgramEPC("E200 0002");
                reader.Lock(eLockTarget.EPC, null);
                Assert.Throws<Exception>(() => reader.ProgramEPC("E200 0003"));

                // The five entries are per-antenna lines followed by a "Device" total in the last
                // slot. Only antenna 1 was used, so the Device totals equal its counts.
                // GetStatistics with a name returns the entry with that name, and an unknown name
                // returns null.
                List<AlienStatistics> stats = reader.GetStatistics();
                Assert.Equal(5, stats.Count);
                Assert.Equal("1", stats[1].Name);
                Assert.Equal(1, stats[1].ReadCount);
                Assert.Equal(1, stats[1].WriteCount);
                Assert.Equal(1, stats[1].FailedWriteCount);
                Assert.Equal(1, stats[1].LockCount);
                Assert.Equal("Device", stats[4].Name);
                Assert.Equal(1, stats[4].ReadCount);
                Assert.Equal(1, stats[4].LockCount);

                Assert.Equal(1, reader.GetStatistics("1").WriteCount);
                Assert.Null(reader.GetStatistics("7"));
                reader.Disconnect();
            }
        }

        /// <summary>
        /// Send returns without waiting, and each reply arrives later through MessageReceived as
        /// the full line with its "\r\n\0" ending. The second call passes text that already has a
        /// leading \x01 and its own line end, and its reply comes back framed the same way.
        /// DataReceived gets the raw received text. Both handlers feed blocking queues because they
        /// may run on another thread.
        /// </summary>
        [Fact]
        public void AsynchronousMessages()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                var messages = new BlockingCollection<string>();
                var data = new BlockingCollection<string>();
                reader.MessageReceived += message => messages.Add(message);
                reader.DataReceived += text => data.Add(text);
                reader.Send("Get ReaderName", false);
                reader.Send("\x01Get Function\r\n", true);
                string message1, message2, text1;
                Assert.True(messages.TryTake(out message1, 5000));
                Assert.True(messages.TryTake(out message2, 5000));
                Assert.Equal("ReaderName = StandIn\r\n\0", message1);
                Assert.Equal("Function = Reader\r\n\0", message2);
                Assert.True(data.TryTake(out text1, 5000));
                Assert.StartsWith("ReaderName = StandIn", text1);
                reader.Disconnect();
            }
        }

        /// <summary>
        /// With no MessageReceived handler, replies to Send are queued up to MaxMessagesCount.
        /// Three replies into a queue of two leave the last two, so the oldest is dropped. The
        /// SendReceive reply is not queued. GetCurrentMessages returns the count and empties the
        /// queue, and so does ClearCurrentMessages.
        /// </summary>
        [Fact]
        public void MessagesAreQueuedWithoutAHandler()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                reader.MaxMessagesCount = 2;
                reader.Send("Get ReaderName", false);
                reader.Send("Get Function", false);
                reader.Send("Get AutoMode", false);
                //  the replies come in order, so the queued ones are in before this one
                reader.SendReceive("Get ReaderName", false);
                string[] queued;
                Assert.Equal(2, reader.GetCurrentMessages(out queued));
                Assert.Equal(new[] { "Function = Reader\r\n\0", "AutoMode = OFF\r\n\0" }, queued);
                Assert.Equal(0, reader.GetCurrentMessages(out queued));

                reader.Send("Get ReaderName", false);
                reader.SendReceive("Get ReaderName", false);
                reader.ClearCurrentMessages();
                Assert.Equal(0, reader.GetCurrentMessages(out queued));
                reader.Disconnect();
            }
        }

        /// <summary>
        /// kept keeps the default keep-alive and idle has it turned off. The 20-second Wait bounds
        /// the loop in case a call blocks. The 8-second sleep runs past the six-second idle limit,
        /// so idle and off are dropped while kept and late are still connected.
        /// </summary>
        [Fact]
        public void KeepAliveOutlivesTheNetworkTimeout()
        {
            using (var standIn = StandIn.Start())
            {
                clsReader kept = StandIn.Connect(standIn);
                clsReader idle = StandIn.Connect(standIn);
                idle.KeepNetworkConnectionAlive = false;
                bool dropped = false;
                idle.Disconnected += message => dropped = true;

                //  the stand-in closes sessions idle for 6 s; the kept one pings it every second,
                //  and at once on each change of the timeout, while commands go on, then alone
                Assert.True(Task.Run(() =>
                {
                    var watch = Stopwatch.StartNew();
                    while (watch.ElapsedMilliseconds < 2000)
                    {
                        kept.NetworkTimeout = "6";
                        Assert.Equal("StandIn", kept.SendReceive("Get ReaderName", false));
                    }
                }).Wait(20000));
                //  a reader that connects now pings as the timeout asks, unless it was told not to
                //  before it connected; one whose ping goes unanswered closes its socket
                clsReader late = StandIn.Connect(standIn);
                // The object initializer turns keep-alive off before InitOnNetwork and Connect,
                // which is the ordering the comment above requires.
                var off = new clsReader { KeepNetworkConnectionAlive = false };
                off.InitOnNetwork("127.0.0.1", standIn.Port);
                off.Connect();
                Assert.True(off.Login("alien", "password"));
                clsReader unanswered = StandIn.Connect(standIn);
                var closed = new List<string>();
                unanswered.Disconnected += message => closed.Add(message);
                // With a command timeout of 0 this reader's ping goes unanswered, so it closes its
                // own socket and reports "Watchdog failed.  Closing socket..." exactly once. The
                // check after Reboot shows that the server side closing later adds no second
                // message.
                unanswered.ComTimeOutInterval = 0;
                Thread.Sleep(8000);
                Assert.True(dropped);
                Assert.False(idle.IsConnected);
                Assert.True(kept.IsConnected);
                Assert.Equal("StandIn", kept.SendReceive("Get ReaderName", false));
                Assert.True(late.IsConnected);
                Assert.False(off.IsConnected);
                kept.Disconnect();
                late.Disconnect();
                Assert.Equal(new[] { "Watchdog failed.  Closing socket..." }, closed);
                standIn.Reboot();
                Thread.Sleep(500);
                Assert.Single(closed);
            }
        }
    }
}
