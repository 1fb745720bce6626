// STAND-IN, not the device: a plain stand-in for the RFID reader that the library drives. It
// answers, on 127.0.0.1 only, the commands that src/ sends and reads back, over TCP (the command
// port), over a serial line (one end of a pseudo-terminal pair) and over HTTP (the firmware upload).
// Its settings, tags and counts live in memory; nothing here talks to real radio hardware.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace ReaderStandIn
{
    public sealed class StandInTag
    {
        public string Epc;
        public string User = "";
        public string KillPwd = "0000 0000";
        public string AccessPwd = "0000 0000";
        public int Antenna;
        public int Count;
        public DateTime Discovered = DateTime.Now;
        public DateTime LastSeen = DateTime.Now;
        public readonly HashSet<string> Locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class ReaderStandIn : IDisposable
    {
        private const string Prompt = "\r\nReader>";
        private const string Unknown = "Error 1: Command not understood.";
        private const string NoTag = "Error 130: No tag in the field.";
        private static readonly string[] Targets = { "EPC", "User", "KillPwd", "AccessPwd" };
        private static readonly Dictionary<string, string> ProgSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "EPC", "ProgEPCData" }, { "User", "ProgUserData" }, { "KillPwd", "ProgG2KillPwd" }, { "AccessPwd", "ProgG2AccessPwd" }
        };

        private readonly object mLock = new object();
        private readonly int mHttpPort;
        private readonly string mSerialPath;
        private int mPort;
        private Dictionary<string, string> mSettings;
        private Dictionary<string, string> mSaved;
        private readonly Dictionary<int, int> mAttenuation = new Dictionary<int, int>();
        //  per antenna: reads, writes, failed writes, locks
        private readonly Dictionary<int, long[]> mStats = new Dictionary<int, long[]>();
        private readonly List<Socket> mSessions = new List<Socket>();
        private TcpListener mListener;
        private HttpListener mHttp;
        private FileStream mSerial;
        private volatile bool mStopped;

        public readonly List<StandInTag> Tags = new List<StandInTag>();
        public readonly List<int> ConnectedAntennas = new List<int> { 0, 1 };

        /// <summary>
        /// port 0 takes a free port; httpPort 0 serves no HTTP; serialPath null serves no serial line.
        /// </summary>
        public ReaderStandIn(int port, int httpPort = 0, string serialPath = null)
        {
            mPort = port;
            mHttpPort = httpPort;
            mSerialPath = serialPath;
            mSettings = Defaults();
            mSaved = Copy(mSettings);
        }

        public int Port { get { return mPort; } }

        public void AddTag(string epc, int antenna)
        {
            lock (mLock)
            {
                Tags.Add(new StandInTag { Epc = Hex(epc), Antenna = antenna });
            }
        }

        private Dictionary<string, string> Defaults()
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            d["ReaderName"] = "StandIn";
            d["ReaderType"] = "Stand-in reader, network family ALR-9900";
            d["ReaderVersion"] = "0.1 stand-in";
            d["IPAddress"] = "127.0.0.1";
            d["CommandPort"] = mPort.ToString();
            d["MACAddress"] = "00:00:00:00:00:01";
            d["Username"] = "alien";
            d["Password"] = "password";
            d["Function"] = "Reader";
            d["NetworkTimeout"] = "90";
            d["TagListFormat"] = "Text";
            d["AutoMode"] = "OFF";
            d["NotifyMode"] = "OFF";
            d["NotifyAddress"] = "";
            d["NotifyFormat"] = "Text";
            d["BaudRate"] = "0";
            d["MaxAntenna"] = "3";
            return d;
        }

        private static Dictionary<string, string> Copy(Dictionary<string, string> d)
        {
            return new Dictionary<string, string>(d, StringComparer.OrdinalIgnoreCase);
        }

        #region start and stop
        public void Start()
        {
            mListener = new TcpListener(IPAddress.Loopback, mPort);
            mListener.Start();
            if (mPort == 0)
            {
                mPort = ((IPEndPoint)mListener.LocalEndpoint).Port;
                lock (mLock)
                {
                    mSettings["CommandPort"] = mSaved["CommandPort"] = mPort.ToString();
                }
            }
            Run(AcceptLoop);

            if (mHttpPort > 0)
            {
                mHttp = new HttpListener();
                mHttp.Prefixes.Add("http://127.0.0.1:" + mHttpPort + "/");
                mHttp.AuthenticationSchemes = AuthenticationSchemes.Basic;
                mHttp.Start();
                Run(HttpLoop);
            }

            if (mSerialPath != null)
            {
                mSerial = new FileStream(mSerialPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                Run(SerialLoop);
            }
        }

        public void Dispose()
        {
            mStopped = true;
            mListener.Stop();
            if (mHttp != null) mHttp.Close();
            if (mSerial != null) mSerial.Dispose();
            DropSessions();
        }

        private static void Run(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Drops every TCP session and reloads the saved settings.
        /// </summary>
        public void Reboot()
        {
            // This reboot only restores the saved settings and closes the TCP sessions. Tags,
            // attenuations, statistics, the serial session and the listeners carry on unchanged,
            // whereas a real reader goes through a full restart during which it answers nothing.
            lock (mLock)
            {
                mSettings = Copy(mSaved);
            }
            DropSessions();
        }

        private void DropSessions()
        {
            Socket[] sessions;
            lock (mSessions)
            {
                sessions = mSessions.ToArray();
                mSessions.Clear();
            }
            foreach (Socket s in sessions)
            {
                try { s.Shutdown(SocketShutdown.Both); } catch { }
                s.Close();
            }
        }
        #endregion

        #region sessions and framing
        private sealed class Session
        {
            public Action<string> Write;
            public int LoginStep;       //  0: user name, 1: password, 2: logged in
            public string User;
            public bool Quit, Reboot, LastCR;
            public readonly StringBuilder Line = new StringBuilder();
        }

        private void AcceptLoop()
        {
            while (!mStopped)
            {
                Socket s;
                try { s = mListener.AcceptSocket(); }
                catch { return; }
                lock (mSessions) mSessions.Add(s);
                Run(() => TcpSession(s));
            }
        }

        /// <summary>
        /// Closed after NetworkTimeout seconds without anything received.
        /// </summary>
        private void TcpSession(Socket s)
        {
            var session = new Session { Write = text => s.Send(Encoding.ASCII.GetBytes(text)) };
            try
            {
                session.Write("\r\n*** Reader stand-in ***\r\n\r\nUsername>");
                byte[] buffer = new byte[4096];
                DateTime last = DateTime.Now;
                while (true)
                {
                    if (!s.Poll(500000, SelectMode.SelectRead))
                    {
                        int timeout;
                        lock (mLock) int.TryParse(Setting("NetworkTimeout"), out timeout);
                        if ((DateTime.Now - last).TotalSeconds > timeout) break;
                        continue;
                    }
                    int n = s.Receive(buffer);
                    if (n == 0 || !Feed(session, Encoding.ASCII.GetString(buffer, 0, n))) break;
                    last = DateTime.Now;
                }
            }
            catch { }
            lock (mSessions) mSessions.Remove(s);
            try { s.Shutdown(SocketShutdown.Both); } catch { }
            s.Close();
        }

        private void SerialLoop()
        {
            var session = new Session { LoginStep = 2 };
            session.Write = text =>
            {
                byte[] b = Encoding.ASCII.GetBytes(text);
                mSerial.Write(b, 0, b.Length);
                mSerial.Flush();
            };
            byte[] buffer = new byte[1024];
            while (!mStopped)
            {
                try
                {
                    int n = mSerial.Read(buffer, 0, buffer.Length);
                    if (n == 0) Thread.Sleep(10);
                    else Feed(session, Encoding.ASCII.GetString(buffer, 0, n));
                }
                catch { return; }
            }
        }

        /// <summary>
        /// Splits the input into lines (CR, LF or CRLF); false once the session is to be closed.
        /// </summary>
        private bool Feed(Session s, string data)
        {
            foreach (char c in data)
            {
                bool crlf = c == '\n' && s.LastCR;
                s.LastCR = c == '\r';
                if (crlf) continue;
                if (c != '\r' && c != '\n')
                {
                    s.Line.Append(c);
                    continue;
                }
                string line = s.Line.ToString();
                s.Line.Length = 0;
                if (!HandleLine(s, line)) return false;
            }
            return true;
        }

        private bool HandleLine(Session s, string line)
        {
            bool hidden = line.StartsWith("\x01");
            string cmd = line.Replace("\x01", "").Trim();
            if (s.LoginStep == 0)
            {
                s.User = cmd;
                s.LoginStep = 1;
                s.Write("Password>\0");
                return true;
            }
            if (s.LoginStep == 1)
            {
                bool ok;
                lock (mLock) ok = s.User == Setting("Username") && cmd == Setting("Password");
                s.LoginStep = ok ? 2 : 0;
                s.Write(ok ? "Login accepted.\r\n\0" : "Error: Invalid username and/or password.\r\n\r\nUsername>\0");
                return true;
            }
            if (cmd.Length == 0)
            {
                s.Write(hidden ? "\0" : Prompt);
                return true;
            }

            string reply;
            lock (mLock) reply = Execute(s, cmd);
            s.Write(reply + "\r\n\0");
            if (s.Reboot)
            {
                s.Reboot = false;
                Reboot();
            }
            return !s.Quit;
        }
        #endregion

        #region commands
        private string Setting(string name)
        {
            string v;
            return mSettings.TryGetValue(name, out v) ? v : null;
        }

        private string KeyName(string name)
        {
            return mSettings.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        }

        private int MaxAntenna
        {
            get { int m; return int.TryParse(Setting("MaxAntenna"), out m) ? m : 3; }
        }

        private string Execute(Session s, string cmd)
        {
            string lower = cmd.ToLowerInvariant();
            if (lower.StartsWith("get ")) return Get(cmd.Substring(4).Trim());
            if (lower.StartsWith("set ")) return Assign(cmd.Substring(4));

            string word = new string(cmd.TakeWhile(c => c != ' ' && c != '=').ToArray());
            string args = cmd.Substring(word.Length).Trim();
            if (args.StartsWith("=")) args = args.Substring(1).Trim();
            string w = word.ToLowerInvariant();
            switch (w)
            {
                case "info":
                case "i":
                    return "*\r\n* Current Settings\r\n*\r\n" + string.Join("\r\n", mSettings.Select(kv => kv.Key + " = " + kv.Value));
                case "save":
                    mSaved = Copy(mSettings);
                    return "All current settings have been saved to flash memory.";
                case "reboot":
                    s.Reboot = true;
                    return "Rebooting the reader...";
                case "factorysettings":
                    mSettings = Defaults();
                    mSaved = Copy(mSettings);
                    return "All settings have been reset to their factory defaults.";
                case "q":
                    s.Quit = true;
                    return "Bye!";
                case "help":
                    return "Commands:\r\nGet <setting>\r\nSet <setting> (equals) <value>\r\nInfo\r\nSave\r\nReboot\r\nFactorySettings\r\nQ";
                case "ping":
                case "heartbeatnow":
                case "automodetriggernow":
                case "automodereset":
                case "blinkled":
                case "g2wake":
                case "service":
                case "programalienimage":
                    // These commands are accepted and answered with OK but do nothing in this
                    // stub; on a real reader each carries out its action.
                    return word + " = OK";
                case "clear":
                    if (args.ToLowerInvariant() != "taglist") return Unknown;
                    //  the reads are forgotten; the tags stay in the field
                    foreach (StandInTag t in Tags)
                    {
                        t.Count = 0;
                        t.Discovered = DateTime.Now;
                    }
                    return "Tag list has been cleared!";
                case "tagstats?":
                    return string.Join("\r\n", Enumerable.Range(0, MaxAntenna + 1).Select(a =>
                    {
                        long[] c = Stats(a);
                        return "A" + a + ": R=" + c[0] + " T=-1 0 0 W=" + c[1] + " " + c[2] + " 0 0 0 L=" + c[3] + " 0 K=0 0";
                    }));
                case "notifynow":
                    return NotifyNow();
                case "g2read":
                    return G2Read(args);
                case "g2write":
                    return G2Write(args);
                case "rfattenuation":
                    return Assign(cmd);
            }

            foreach (string target in Targets)
            {
                if (w == "program" + target.ToLowerInvariant()) return Program(word, target, args, false);
                if (w == "programandlock" + target.ToLowerInvariant()) return Program(word, target, args, true);
                if (w == "lock" + target.ToLowerInvariant() || w == "unlock" + target.ToLowerInvariant())
                {
                    StandInTag t = FieldTag();
                    if (t == null) return NoTag;
                    if (w.StartsWith("lock"))
                    {
                        t.Locked.Add(target);
                        Stats(t.Antenna)[3]++;
                    }
                    else
                    {
                        t.Locked.Remove(target);
                    }
                    return word + " = Success!";
                }
            }

            //  the bare form "X = v" of Set
            return cmd.Contains("=") ? Assign(cmd) : Unknown;
        }

        private string Get(string what)
        {
            string[] p = what.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = p.Length > 1 ? p[1].Trim() : null;
            int ant;
            switch (p[0].ToLowerInvariant())
            {
                case "taglist":
                    foreach (StandInTag t in Tags)
                    {
                        // Each Get TagList here counts one read of every tag in Tags, whatever its
                        // antenna and whether or not that antenna is in ConnectedAntennas. A real
                        // reader reports only the tags its radio actually picked up.
                        t.Count++;
                        t.LastSeen = DateTime.Now;
                        Stats(t.Antenna)[0]++;
                    }
                    return TagList(Setting("TagListFormat"));
                case "antennastatus":
                    if (arg == null) return "AntennaStatus = " + string.Join(" ", ConnectedAntennas);
                    if (!Antenna(arg, out ant)) return "Error 17: Invalid antenna: " + arg;
                    return "AntennaStatus " + ant + " = " + (ConnectedAntennas.Contains(ant) ? "1" : "0");
                case "rfattenuation":
                    if (arg == null) return "RFAttenuation = " + Attenuation(0);
                    if (!Antenna(arg, out ant)) return "Error 17: Invalid antenna: " + arg;
                    return "RFAttenuation = " + ant + " " + Attenuation(ant);
            }
            string v = Setting(what);
            return v == null ? Unknown : KeyName(what) + " = " + v;
        }

        /// <summary>
        /// "X = v" or "X=v": stores the setting and answers "X = v".
        /// </summary>
        private string Assign(string text)
        {
            int eq = text.IndexOf('=');
            if (eq < 0) return Unknown;
            string key = text.Substring(0, eq).Trim();
            string value = text.Substring(eq + 1).Trim();

            if (key.Equals("RFAttenuation", StringComparison.OrdinalIgnoreCase))
            {
                string[] p = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int ant = -1, att;
                if (p.Length == 0 || p.Length > 2 || !int.TryParse(p[p.Length - 1], out att) ||
                    (p.Length == 2 && !Antenna(p[0], out ant)))
                    return "Error 2: Invalid value: " + value;
                for (int a = 0; a <= MaxAntenna; a++)
                    if (ant < 0 || a == ant) mAttenuation[a] = att;
                return "RFAttenuation = " + value;
            }
            if (key.Equals("AntennaSequence", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(Setting("AutoMode"), "ON", StringComparison.OrdinalIgnoreCase))
                return "Error 27: Command not allowed while AutoMode is on.";

            key = KeyName(key);
            mSettings[key] = value;
            return key + " = " + value;
        }

        private bool Antenna(string text, out int ant)
        {
            return int.TryParse(text, out ant) && ant >= 0 && ant <= MaxAntenna;
        }

        private int Attenuation(int ant)
        {
            int att;
            return mAttenuation.TryGetValue(ant, out att) ? att : 0;
        }

        private long[] Stats(int ant)
        {
            long[] c;
            if (!mStats.TryGetValue(ant, out c)) mStats[ant] = c = new long[4];
            return c;
        }
        #endregion

        #region tags
        private StandInTag FieldTag()
        {
            return Tags.FirstOrDefault();
        }

        /// <summary>
        /// Hex words of four digits, upper case, separated by spaces; null when not such words.
        /// </summary>
        private static string Hex(string value)
        {
            string hex = (value ?? "").Replace(" ", "").ToUpperInvariant();
            if (hex.Length == 0 || hex.Length % 4 != 0 || !hex.All(Uri.IsHexDigit)) return null;
            return string.Join(" ", Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
        }

        private string Program(string word, string target, string value, bool andLock)
        {
            StandInTag t = FieldTag();
            if (t == null) return NoTag;
            string hex = Hex(value.Length > 0 ? value : Setting(ProgSettings[target]));
            if (hex == null) return "Error 2: Invalid value: " + value;
            long[] c = Stats(t.Antenna);
            if (t.Locked.Contains(target))
            {
                c[2]++;
                return "Error 135: The tag's " + target + " is locked.";
            }
            switch (target)
            {
                case "EPC": t.Epc = hex; break;
                case "User": t.User = hex; break;
                case "KillPwd": t.KillPwd = hex; break;
                default: t.AccessPwd = hex; break;
            }
            c[1]++;
            if (andLock)
            {
                t.Locked.Add(target);
                c[3]++;
            }
            return word + " = " + hex;
        }

        /// <summary>
        /// Bank 1 is the tag's EPC and bank 3 its user memory, both as hex words.
        /// </summary>
        private static string BankTarget(string bank)
        {
            return bank == "1" ? "EPC" : bank == "3" ? "User" : null;
        }

        private static List<string> Words(StandInTag t, string target)
        {
            string hex = target == "EPC" ? t.Epc : t.User;
            return hex.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private string G2Read(string args)
        {
            string[] p = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            StandInTag t = FieldTag();
            if (t == null) return NoTag;
            int ptr, len;
            string target = p.Length == 3 ? BankTarget(p[0]) : null;
            if (target == null || !int.TryParse(p[1], out ptr) || !int.TryParse(p[2], out len)) return "Error 2: Invalid value: " + args;
            List<string> words = Words(t, target);
            if (ptr < 0 || len < 1 || ptr + len > words.Count) return "Error 134: Memory address out of range.";
            return "G2Read = " + string.Join(" ", words.GetRange(ptr, len));
        }

        private string G2Write(string args)
        {
            string[] p = args.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            StandInTag t = FieldTag();
            if (t == null) return NoTag;
            int ptr;
            string target = p.Length == 3 ? BankTarget(p[0]) : null;
            string hex = p.Length == 3 ? Hex(p[2]) : null;
            if (target == null || hex == null || !int.TryParse(p[1], out ptr)) return "Error 2: Invalid value: " + args;
            List<string> words = Words(t, target);
            long[] c = Stats(t.Antenna);
            if (ptr < 0 || ptr > words.Count) return "Error 134: Memory address out of range.";
            if (t.Locked.Contains(target))
            {
                c[2]++;
                return "Error 135: The tag's " + target + " is locked.";
            }
            string[] data = hex.Split(' ');
            for (int i = 0; i < data.Length; i++)
            {
                if (ptr + i < words.Count) words[ptr + i] = data[i];
                else words.Add(data[i]);
            }
            if (target == "EPC") t.Epc = string.Join(" ", words);
            else t.User = string.Join(" ", words);
            c[1]++;
            return "G2Write = Success!";
        }

        private string TagList(string format)
        {
            const string time = "yyyy/MM/dd HH:mm:ss.fff";
            if (string.Equals(format, "XML", StringComparison.OrdinalIgnoreCase))
            {
                return "<Alien-RFID-Tag-List>\r\n" + string.Concat(Tags.Select(t =>
                    "<Alien-RFID-Tag>\r\n<TagID>" + t.Epc + "</TagID>\r\n<DiscoveryTime>" + t.Discovered.ToString(time) +
                    "</DiscoveryTime>\r\n<LastSeenTime>" + t.LastSeen.ToString(time) + "</LastSeenTime>\r\n<Antenna>" + t.Antenna +
                    "</Antenna>\r\n<ReadCount>" + t.Count + "</ReadCount>\r\n<Protocol>2</Protocol>\r\n</Alien-RFID-Tag>\r\n")) +
                    "</Alien-RFID-Tag-List>";
            }
            if (Tags.Count == 0) return "(No Tags)";
            return string.Join("\r\n", Tags.Select(t => "Tag:" + t.Epc + ", Disc:" + t.Discovered.ToString(time) +
                ", Last:" + t.LastSeen.ToString(time) + ", Count:" + t.Count + ", Ant:" + t.Antenna + ", Proto:2"));
        }

        /// <summary>
        /// With NotifyMode ON, sends the tag list to NotifyAddress (host:port) over TCP; a failure
        /// is reported on a "Notify Error:" line before the command's own reply.
        /// </summary>
        private string NotifyNow()
        {
            if (!string.Equals(Setting("NotifyMode"), "ON", StringComparison.OrdinalIgnoreCase))
                return "NotifyNow = NotifyMode is OFF";
            try
            {
                string address = Setting("NotifyAddress");
                int colon = address.LastIndexOf(':');
                using (var client = new TcpClient(address.Substring(0, colon), int.Parse(address.Substring(colon + 1))))
                {
                    byte[] b = Encoding.ASCII.GetBytes(Notification() + "\0");
                    client.GetStream().Write(b, 0, b.Length);
                }
                return "NotifyNow = OK";
            }
            catch (Exception e)
            {
                return "Notify Error: " + e.Message + "\r\nNotifyNow = OK";
            }
        }

        private string Notification()
        {
            string[] fields = { "ReaderName", "ReaderType", "IPAddress", "CommandPort", "MACAddress" };
            string time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            if (string.Equals(Setting("NotifyFormat"), "XML", StringComparison.OrdinalIgnoreCase))
            {
                return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Alien-RFID-Notification>\r\n" +
                    string.Concat(fields.Select(f => "<" + f + ">" + SecurityElement.Escape(Setting(f)) + "</" + f + ">\r\n")) +
                    "<Time>" + time + "</Time>\r\n<Reason>NotifyNow</Reason>\r\n" +
                    TagList("XML") +
                    "\r\n</Alien-RFID-Notification>\r\n";
            }
            return "#Reader notification\r\n" + string.Concat(fields.Select(f => "#" + f + ": " + Setting(f) + "\r\n")) +
                "#Time: " + time + "\r\n#Reason: NotifyNow\r\n" + TagList("Text") + "\r\n#End of notification\r\n";
        }
        #endregion

        #region firmware upload over HTTP
        private void HttpLoop()
        {
            while (!mStopped)
            {
                HttpListenerContext ctx;
                try { ctx = mHttp.GetContext(); }
                catch { return; }
                try { Upload(ctx); }
                catch { try { ctx.Response.Abort(); } catch { } }
            }
        }

        /// <summary>
        /// POST /cgi-bin/upgrade.cgi with the reader's Username and Password (Basic). A non-empty
        /// *.tar.aef file part is answered "0", "0" and a message, then the reader reboots;
        /// anything else gets "1" and the reason.
        /// </summary>
        private void Upload(HttpListenerContext ctx)
        {
            var id = ctx.User == null ? null : ctx.User.Identity as HttpListenerBasicIdentity;
            bool allowed;
            lock (mLock) allowed = id != null && id.Name == Setting("Username") && id.Password == Setting("Password");
            HttpListenerResponse response = ctx.Response;
            if (!allowed)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"reader\"");
                response.Close();
                return;
            }
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath != "/cgi-bin/upgrade.cgi")
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            var body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            //  one byte a character, so that positions in the text are positions in the body
            string text = Encoding.GetEncoding(28591).GetString(body.ToArray());
            string type = ctx.Request.ContentType ?? "";
            int b = type.IndexOf("boundary=");
            int f = text.IndexOf("filename=\"");
            string reply;
            if (b < 0 || f < 0)
            {
                reply = "1\nNo file in the upload.\n";
            }
            else
            {
                string boundary = "\r\n--" + type.Substring(b + 9);
                string name = text.Substring(f + 10, text.IndexOf('"', f + 10) - f - 10);
                int start = text.IndexOf("\r\n\r\n", f) + 4;
                int end = text.IndexOf(boundary, start);
                int length = (end < 0 ? text.Length : end) - start;
                // The uploaded bytes are only measured and then dropped, so any non-empty
                // *.tar.aef part gets a 0 reply. The reboot that follows only reloads the saved
                // settings, whereas a real reader installs the uploaded firmware.
                if (!name.EndsWith(".tar.aef")) reply = "1\nNot a firmware file: " + name + "\n";
                else if (length <= 0) reply = "1\nThe firmware file is empty.\n";
                else reply = "0\n0\nFirmware accepted (" + length + " bytes).  Rebooting...\n";
            }

            byte[] bytes = Encoding.ASCII.GetBytes(reply);
            response.ContentType = "text/plain";
            //  the reader reboots after an upgrade, so the connection is not kept for another request
            response.KeepAlive = false;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
            if (reply.StartsWith("0"))
            {
                Thread.Sleep(500);
                Reboot();
            }
        }
        #endregion

        public static int Main(string[] args)
        {
            int port = 23, httpPort = 80;
            string serial = null;
            var tags = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--http-port": httpPort = int.Parse(args[i + 1]); break;
                    case "--serial": serial = args[i + 1]; break;
                    case "--tag": tags.Add(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("usage: ReaderStandIn.exe [--port N] [--http-port N] [--serial PATH] [--tag EPC[:ANTENNA]]...");
                        return 2;
                }
            }

            var reader = new ReaderStandIn(port, httpPort, serial);
            foreach (string tag in tags)
            {
                string[] p = tag.Split(':');
                reader.AddTag(p[0], p.Length > 1 ? int.Parse(p[1]) : 0);
            }
            reader.Start();
            Console.WriteLine("Reader stand-in listening on 127.0.0.1:" + reader.Port +
                (httpPort > 0 ? ", HTTP on 127.0.0.1:" + httpPort : "") + (serial != null ? ", serial line " + serial : ""));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
