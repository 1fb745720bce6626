using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using nsLanneVel;
using Xunit;

namespace LanneVel.Tests
{
    /// <summary>
    /// The network firmware upgrade. The library posts to port 80 of the reader's IPAddress,
    /// so these tests run one at a time, with the stand-in's HTTP side on 127.0.0.1:80.
    /// </summary>
    public class UpgradeTests
    {
        /// <summary>
        /// Writes a temp file of the given size, filled with zeros. The tests vary only its name
        /// and size.
        /// </summary>
        private static string Firmware(string name, int bytes)
        {
            string file = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(file, new byte[bytes]);
            return file;
        }

        private static UpgradeInfo Upgrade(clsReader reader, string file, Action whileRunning)
        {
            UpgradeInfo done = null;
            var completed = new ManualResetEvent(false);
            // The handler copies info into a new UpgradeInfo before it signals. It is never
            // unsubscribed, so it stays attached to this reader.
            reader.UpgradeComplete += info => { done = new UpgradeInfo(info); completed.Set(); };
            // UpgradeFirmware returns while the upgrade carries on, so whileRunning sees it in
            // progress. If whileRunning throws, the helper ends before it waits.
            reader.UpgradeFirmware(file);
            whileRunning();
            // Allows up to 180 seconds for the upload, the reboot and the reconnect.
            Assert.True(completed.WaitOne(180000));
            return done;
        }

        [Fact]
        public void UpgradeRestoresTheReader()
        {
            using (var standIn = StandIn.Start(80))
            {
                clsReader reader = StandIn.Connect(standIn);
                //  not saved, so the reboot after the upload loses it
                reader.Function = "Programmer";
                string file = Firmware("good.tar.aef", 200000);
                var figures = new ConcurrentQueue<int>();
                // Every progress figure is recorded so the test can later check that all of them
                // stayed between 0 and 100.
                reader.UpgradeProgress += info => figures.Enqueue(info.PercentDone);
                UpgradeInfo done = Upgrade(reader, file, () =>
                {
                    Assert.True(reader.IsUpgrading);
                    // A second UpgradeFirmware call is refused while the first upgrade is still
                    // running.
                    var e = Assert.Throws<Exception>(() => reader.UpgradeFirmware(file));
                    Assert.Contains("in progress", e.Message);
                });

                // Checks that both results are 0, that the reader reconnected and restored its
                // state, and that the last report shows 100 percent.
                Assert.Equal(0, done.UploadResult);
                Assert.Equal(0, done.UpgradeResult);
                Assert.True(done.Reconnected);
                Assert.True(done.StateRestored);
                Assert.True(done.Completed);
                Assert.Equal(100, done.PercentDone);
                Assert.NotEmpty(figures);
                Assert.All(figures, percent => Assert.InRange(percent, 0, 100));
                Assert.False(reader.IsUpgrading);
                // Function reads Programmer again even though the reboot lost it, so the restore
                // step set it back.
                Assert.Equal("Programmer", reader.Function);

                //  one reply raises DataReceived once on the reconnected client
                var data = new BlockingCollection<string>();
                reader.DataReceived += text => data.Add(text);
                reader.Send("Get ReaderName", false);
                string reply;
                // Expects one reply within 5 seconds, and any second DataReceived within the next
                // second fails the test.
                Assert.True(data.TryTake(out reply, 5000));
                Assert.False(data.TryTake(out reply, 1000));
                reader.Disconnect();
            }
        }

        [Fact]
        public void CancelDuringTheUpload()
        {
            using (var standIn = StandIn.Start(80))
            {
                clsReader reader = StandIn.Connect(standIn);
                // 64 << 20 is 67,108,864 bytes, so the upload is still running when the cancel
                // comes one second in.
                UpgradeInfo done = Upgrade(reader, Firmware("large.tar.aef", 64 << 20), () =>
                {
                    Thread.Sleep(1000);
                    reader.CancelUpgrade();
                });
                Assert.True(done.Cancelled);
                // A cancelled upload reports UploadResult -1 with the user-cancel message.
                Assert.Equal(-1, done.UploadResult);
                Assert.Equal("Operation has been cancelled by user.", done.Message);
                Assert.False(reader.IsUpgrading);

                //  with no UpgradeProgress handler the reports are queued
                IAlienUpgradeInfo[] reports;
                // A positive return shows that reports were held back for polling.
                Assert.True(reader.GetCurrentUpgradeMessages(out reports) > 0);
                reader.Disconnect();
            }
        }

        [Fact]
        public void RefusalsAndARejectedFile()
        {
            using (var standIn = StandIn.Start(80))
            {
                clsReader reader = StandIn.Connect(standIn);
                // firmware.bin is refused synchronously with a bad-name exception, before any
                // upload starts.
                var e = Assert.Throws<Exception>(() => reader.UpgradeFirmware("firmware.bin"));
                Assert.StartsWith("Bad firmware file name.", e.Message);

                // With a serial-family reader type, UpgradeFirmware throws, and UpgradeComplete
                // still fires within 10 seconds.
                reader.SendReceive("Set ReaderType = Stand-in reader, serial family", false);
                var reported = new ManualResetEvent(false);
                reader.UpgradeComplete += info => reported.Set();
                e = Assert.Throws<Exception>(() => reader.UpgradeFirmware(Firmware("other.tar.aef", 10)));
                Assert.Contains("not supported with this method", e.Message);
                Assert.True(reported.WaitOne(10000));
                Assert.False(reader.IsUpgrading);

                //  the next upgrade runs in full: the reader refuses the empty file
                reader.SendReceive("Set ReaderType = Stand-in reader, network family ALR-9900", false);
                // The type is back in the network family, so this empty file reaches the reader.
                string file = Firmware("empty.tar.aef", 0);
                UpgradeInfo done = Upgrade(reader, file, () => { });
                // The reader's refusal arrives as UploadResult 1 with its message, and the upgrade
                // counts as cancelled.
                Assert.Equal(1, done.UploadResult);
                Assert.Equal("The firmware file is empty.", done.Message);
                Assert.True(done.Cancelled);
                //  the upgrade has let go of the file
                new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Close();
                reader.Disconnect();
            }

            //  a reader that refuses the upload's connection still ends the upgrade
            using (var standIn = StandIn.Start())
            {
                clsReader reader = StandIn.Connect(standIn);
                UpgradeInfo done = Upgrade(reader, Firmware("refused.tar.aef", 10), () => { });
                Assert.True(done.Cancelled);
                Assert.False(reader.IsUpgrading);
                reader.Disconnect();
            }
        }
    }
}
