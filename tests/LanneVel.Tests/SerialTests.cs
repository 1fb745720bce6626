using System;
using System.Diagnostics;
using System.IO;
using nsLanneVel;
using Xunit;

namespace LanneVel.Tests
{
    /// <summary>
    /// A pseudo-terminal pair from socat: "COM7" in the working directory for the library, the
    /// other end for the reader stand-in. Mono's SerialPort needs stubs/serial's shim preloaded.
    /// </summary>
    public sealed class SerialLine : IDisposable
    {
        /// <summary>
        /// The socat process holds both pseudo-terminals open, and Dispose kills it to end the
        /// line.
        /// </summary>
        private readonly Process mSocat;
        internal readonly ReaderStandIn.ReaderStandIn StandIn;

        public SerialLine()
        {
            string readerEnd = Path.Combine(Environment.CurrentDirectory, "COM7.reader");
            //  links that a killed socat left behind
            File.Delete("COM7");
            File.Delete(readerEnd);
            // Both ends are raw with echo off, so bytes pass through unchanged in both directions,
            // and link= names the two ends.
            mSocat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM7 pty,raw,echo=0,link=" + readerEnd)
            {
                UseShellExecute = false,
                WorkingDirectory = Environment.CurrentDirectory
            });
            Assert.True(LanneVel.Tests.StandIn.WaitFor(() => File.Exists("COM7") && File.Exists(readerEnd), 5000));
            // Passes HTTP port 0 and serves reader commands on the serial path.
            StandIn = LanneVel.Tests.StandIn.Start(0, readerEnd);
        }

        public void Dispose()
        {
            StandIn.Dispose();
            mSocat.Kill();
        }
    }

    /// <summary>
    /// One SerialLine is created for the whole class and disposed after its last test.
    /// </summary>
    public class SerialTests : IClassFixture<SerialLine>
    {
        private readonly SerialLine mLine;

        public SerialTests(SerialLine line)
        {
            mLine = line;
        }

#pragma warning disable 618
        [Fact]
        public void SerialSession()
        {
            var reader = new clsReader();
            reader.InitOnCom(7);
            Assert.Equal("Connected", reader.Connect());
            Assert.True(reader.IsConnected);
            Assert.True(reader.Login("any", "thing"));
            Assert.Equal("StandIn", reader.SendReceive("Get ReaderName", false));
            reader.Function = "Programmer";
            Assert.Equal("Programmer", reader.Function);
            reader.Disconnect();
            Assert.False(reader.IsConnected);

            // Reopens the port with an explicit baud rate, and ReaderSettings.ComPort then reports
            // port 7.
            reader.InitOnCom(7, 115200);
            Assert.Equal("Connected", reader.Connect());
            Assert.Equal(7, reader.ReaderSettings.ComPort);
            reader.Disconnect();

            reader.OpenCOMport("COM7");
            Assert.True(reader.IsConnected);
            Assert.Equal("Programmer", reader.Function);
            reader.Disconnect();

            // ConnectEasy also reports Connected, and Function is set to Reader before the
            // disconnect.
            Assert.Equal("Connected", reader.ConnectEasy());
            reader.Function = "Reader";
            reader.Disconnect();
        }
#pragma warning restore 618

        [Fact]
        public void ConnectWithNothingOnThePortReturnsItsFailure()
        {
            var reader = new clsReader();
            // Nothing is linked as COM8, so Connect returns the open failure as its status string
            // rather than throwing.
            reader.InitOnCom(8);
            string status = reader.Connect();
            Assert.Contains("Can't open COM8:", status);
            Assert.False(reader.IsConnected);
        }

        [Fact]
        public void SerialBaudRateRebootsTheReaderAndReopens()
        {
            var reader = new clsReader();
            reader.InitOnCom(7, 115200);
            Assert.Equal("Connected", reader.Connect());
            Assert.Equal("115200", reader.SerialBaudRate);
            // The HostBaudRate setter throws while the reader is connected.
            Assert.Throws<Exception>(() => reader.HostBaudRate = 57600);

            // Setting SerialBaudRate to 9600 also moves the host side to 9600, and the link still
            // answers commands afterwards.
            reader.SerialBaudRate = "9600";
            Assert.Equal(9600, reader.HostBaudRate);
            Assert.Equal("StandIn", reader.SendReceive("Get ReaderName", false));
            Assert.Equal("9600", reader.SerialBaudRate);
            // Once the reader rate differs from the host rate, SerialBaudRate reads as the pair:
            // reader 115200, then host 9600.
            reader.ReaderBaudRate = 115200;
            Assert.Equal("115200,9600", reader.SerialBaudRate);
            reader.Disconnect();
            // After Disconnect, HostBaudRate can be set again.
            reader.HostBaudRate = 115200;
            Assert.Equal(115200, reader.HostBaudRate);
        }

        [Fact]
        public void UpgradeFirmwareRefusesASerialLink()
        {
            // The name carries the .tar.aef suffix, so the refusal below comes from the serial
            // link and not from the file-name check.
            string file = Path.Combine(Path.GetTempPath(), "serial.tar.aef");
            File.WriteAllText(file, "firmware");
            var reader = new clsReader();
            reader.InitOnCom(7);
            Assert.Equal("Connected", reader.Connect());
            var e = Assert.Throws<Exception>(() => reader.UpgradeFirmware(file));
            Assert.Contains("not supported on serial connection", e.Message);
            reader.Disconnect();
        }
    }
}
