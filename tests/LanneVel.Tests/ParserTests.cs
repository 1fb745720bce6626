/*
 * Exercises the static parsers in AlienUtils against hand-built reader replies in both the text
 * and the XML layout, checking which fields end up in TagInfo, NotifyInfo, ReaderInfo and
 * AlienIOInfo and which replies yield nothing. It also covers the serial-port lookup through a
 * registry key, the parsing and summing of AlienStatistics lines, and the text and XML renderings
 * of UpgradeInfo. Each test builds its own input and asserts on the result. Only
 * SerialPortsFromTheRegistry touches shared state, the LocalMachine hive, and it deletes that key
 * in a finally block.
 */
using System;
using System.Collections;
using System.Linq;
using Microsoft.Win32;
using nsLanneVel;
using Xunit;

namespace LanneVel.Tests
{
    /// <summary>
    /// AlienUtils's parsers, GetRegistryComs, AlienStatistics and UpgradeInfo's reports.
    /// </summary>
    public class ParserTests
    {
        /// <summary>
        /// ParseTagList takes either layout through the same call and picks the layout from the
        /// text. It returns the number of tags and fills the out array in input order. Each sample
        /// ends in a NUL character, so the parser has to stop at or ignore the trailing \0.
        /// </summary>
        [Fact]
        public void TagListsInTextAndXml()
        {
            TagInfo[] tags;
            // Only two tags come out of three lines, so the leading '#' line is not counted. The
            // second tag has no Disc or Last pair and still parses, so those keys are optional.
            // Proto:2 gives enumEPCglobalG2 and Proto:1 gives enumEPCglobalC1, as the asserts
            // below show.
            string text = "#Tag list\r\nTag:E200 0001, Disc:2026/12/14 10:00:00, Last:2026/12/14 10:00:05, Count:3, Ant:1, Proto:2, D1:AAAA\r\n" +
                "Tag:E200 0002, Count:1, Ant:0, Proto:1\r\n\0";
            Assert.Equal(2, AlienUtils.ParseTagList(text, out tags));
            Assert.Equal("E200 0001", tags[0].TagID);
            Assert.Equal("2026/12/14 10:00:00", tags[0].DiscoveryTime);
            Assert.Equal(1, tags[0].Antenna);
            Assert.Equal(3, tags[0].ReadCount);
            Assert.Equal(RFIDProtocol.enumEPCglobalG2, tags[0].Protocol);
            // D1 lands at index 0 of TagData, so a Dn key is stored at n - 1.
            Assert.Equal("AAAA", tags[0].TagData[0]);
            Assert.Equal(RFIDProtocol.enumEPCglobalC1, tags[1].Protocol);

            // The XML form puts each field in its own element inside Alien-RFID-Tag. D2 ends up in
            // TagData[1], which is the same n - 1 rule as the text D1 key.
            string xml = "<Alien-RFID-Tag-List>\r\n<Alien-RFID-Tag>\r\n<TagID>E200 0003</TagID>\r\n<Antenna>2</Antenna>\r\n" +
                "<ReadCount>7</ReadCount>\r\n<Protocol>2</Protocol>\r\n<D2>BBBB</D2>\r\n</Alien-RFID-Tag>\r\n</Alien-RFID-Tag-List>\0";
            Assert.Equal(1, AlienUtils.ParseTagList(xml, out tags));
            Assert.Equal("E200 0003", tags[0].TagID);
            Assert.Equal(2, tags[0].Antenna);
            Assert.Equal(7, tags[0].ReadCount);
            Assert.Equal("BBBB", tags[0].TagData[1]);
        }

        /// <summary>
        /// Neither an empty-list marker, nor an error line, nor an unrelated reply counts as a tag
        /// list. Each returns 0 and leaves the out array null instead of empty, so a caller has to
        /// check for null before it indexes.
        /// </summary>
        [Fact]
        public void ReaderRepliesWithoutTagsGiveNone()
        {
            TagInfo[] tags;
            foreach (string reply in new[] { "(No Tags)\r\n\0", "Error 1: Command not understood.\r\n\0", "Reader busy\r\n\0" })
            {
                Assert.Equal(0, AlienUtils.ParseTagList(reply, out tags));
                Assert.Null(tags);
            }
        }

        /// <summary>
        /// ParseCustomTagList matches each reply line against a template with ${NAME} placeholders
        /// and returns one TagInfo per line. ${TX} fills both TxAntenna and Antenna, so a format
        /// that has no receive-antenna field still sets Antenna.
        /// </summary>
        [Fact]
        public void CustomTagListsAndTheStandardCustomFormat()
        {
            TagInfo[] tags = AlienUtils.ParseCustomTagList("Tag:${TAGID}, Ant:${TX}, Count:${COUNT}",
                "Tag:E200 0004, Ant:1, Count:9\r\nTag:E200 0005, Ant:0, Count:2\r\n");
            Assert.Equal(2, tags.Length);
            Assert.Equal("E200 0004", tags[0].TagID);
            Assert.Equal(1, tags[0].Antenna);
            Assert.Equal(1, tags[0].TxAntenna);
            Assert.Equal(9, tags[0].ReadCount);
            Assert.Equal("E200 0005", tags[1].TagID);

            //  without '$' the format is "%i, %a, %D %T, %p, %l"; NSI holds the low 9 bits of the PC word
            TagInfo tag = AlienUtils.ParseCustomTag("%i, %a, %D %T, %p, %l", "E200 0006, 2, 5, 2, 3000");
            // Here the fields are taken by position. E200 0006 becomes TagID, 2 becomes Antenna, 5
            // becomes ReadCount, 2 becomes the protocol (enumEPCglobalG2, the same as Proto:2 in a
            // text list), and 3000 is the word that NSI is built from.
            Assert.Equal("E200 0006", tag.TagID);
            Assert.Equal(2, tag.Antenna);
            Assert.Equal(5, tag.ReadCount);
            Assert.Equal(RFIDProtocol.enumEPCglobalG2, tag.Protocol);
            Assert.Equal("00 00 00 01 01 01 00 01 01", tag.NSI);
        }

        /// <summary>
        /// The two template styles fail in different ways. A line that does not fit a ${} template
        /// (';' where ',' is expected, or no "Tag:" prefix) returns null. A %-format line with two
        /// comma fields where five are expected throws a plain Exception. Callers of ParseCustomTag
        /// must handle both outcomes.
        /// </summary>
        [Fact]
        public void CustomTagsThatDoNotFitTheirFormat()
        {
            Assert.Null(AlienUtils.ParseCustomTag("Tag:${TAGID}; Ant:${TX}", "Tag:E200 0007, Ant:1"));
            Assert.Null(AlienUtils.ParseCustomTag("Tag:${TAGID}", "No Tags"));
            Assert.Throws<Exception>(() => AlienUtils.ParseCustomTag("%i, %a, %D %T, %p, %l", "E200 0008, 1"));
        }

        /// <summary>
        /// In the text notification, '#' lines carry "Key: Value" headers, tag lines follow, and
        /// #End closes the message. The return value is the tag count. CommandPort stays the string
        /// "23" here, while the heartbeat parser turns its port into an int.
        /// </summary>
        [Fact]
        public void NotificationsInTextAndXml()
        {
            NotifyInfo info;
            string text = "#Alien-RFID-Notification\r\n#ReaderName: Dock\r\n#IPAddress: 127.0.0.1\r\n#CommandPort: 23\r\n" +
                "#Time: 2026/12/14 10:00:00\r\n#Reason: TEST\r\nTag:E200 0008, Count:1, Ant:0\r\n#End\r\n\0";
            Assert.Equal(1, AlienUtils.ParseNotification(text, out info));
            Assert.Equal("Dock", info.ReaderName);
            Assert.Equal("23", info.CommandPort);
            Assert.Equal("2026/12/14 10:00:00", info.Time);
            Assert.Equal("TEST", info.Reason);
            Assert.Equal("E200 0008", info.TagList[0].TagID);

            // The XML notification may start with an XML declaration. Its tag list sits inside the
            // notification element, and each tag inside it is read with the same field names as a
            // plain tag list.
            string xml = "<?xml version=\"1.0\"?>\r\n<Alien-RFID-Notification>\r\n<ReaderName>Dock</ReaderName>\r\n<Reason>TEST</Reason>\r\n" +
                "<Alien-RFID-Tag-List>\r\n<Alien-RFID-Tag><TagID>E200 0009</TagID><Antenna>1</Antenna></Alien-RFID-Tag>\r\n" +
                "</Alien-RFID-Tag-List>\r\n</Alien-RFID-Notification>\r\n\0";
            Assert.Equal(1, AlienUtils.ParseNotification(xml, out info));
            Assert.Equal("Dock", info.ReaderName);
            Assert.Equal("TEST", info.Reason);
            Assert.Equal("E200 0009", info.TagList[0].TagID);
            Assert.Equal(1, info.TagList[0].Antenna);
        }

        [Fact]
        public void ReaderStateWithAndWithoutHelpInfo()
        {
            // Lines starting with '*' are banner lines and are not stored. Neither is the "Error"
            // line. A "Key = Value" line is split at " = ". A line with no '=' becomes a key with
            // a null value. That leaves exactly three entries: ReaderName, RFAttenuation (dB) and
            // LoneKey.
            string settings = "*\r\n* Current Settings\r\n*\r\nReaderName = Dock\r\nRFAttenuation (dB) = 30\r\n" +
                "Error 1: Command not understood.\r\nLoneKey\r\n";
            Hashtable plain = AlienUtils.ParseReaderState(settings);
            Assert.Equal("Dock", plain["ReaderName"]);
            Assert.Equal("30", plain["RFAttenuation (dB)"]);
            Assert.True(plain.ContainsKey("LoneKey"));
            Assert.Null(plain["LoneKey"]);
            Assert.Equal(3, plain.Count);

            // With true as the second argument, the parenthesised part of a key is dropped:
            // "RFAttenuation (dB)" is stored as "RFAttenuation" and the original key is not kept.
            Hashtable trimmed = AlienUtils.ParseReaderState(settings, true);
            Assert.Equal("30", trimmed["RFAttenuation"]);
            Assert.False(trimmed.ContainsKey("RFAttenuation (dB)"));
        }

        /// <summary>
        /// The heartbeat is XML, and some element names differ from the ReaderInfo members they
        /// fill. ReaderName fills Name, CommandPort fills TelnetPort as an int, and HeartbeatTime
        /// fills HeartBeatTime as an int.
        /// </summary>
        [Fact]
        public void Heartbeat()
        {
            ReaderInfo info;
            AlienUtils.ParseAlienHeartbeat("<Alien-RFID-Reader-Heartbeat>\r\n<Reader>\r\n<ReaderName>Dock</ReaderName>\r\n" +
                "<ReaderVersion>1.2</ReaderVersion>\r\n<IPAddress>127.0.0.1</IPAddress>\r\n<CommandPort>2323</CommandPort>\r\n" +
                "<HeartbeatTime>30</HeartbeatTime>\r\n<MACAddress>00:00:00:00:00:01</MACAddress>\r\n</Reader>\r\n" +
                "</Alien-RFID-Reader-Heartbeat>\0", out info);
            Assert.Equal("Dock", info.Name);
            Assert.Equal("1.2", info.ReaderVersion);
            Assert.Equal("127.0.0.1", info.IPAddress);
            Assert.Equal(2323, info.TelnetPort);
            Assert.Equal(30, info.HeartBeatTime);
            Assert.Equal("00:00:00:00:00:01", info.MACAddress);
        }

        [Fact]
        public void IOEventsInTextAndXml()
        {
            // In the text form each event is one '\n'-terminated line of "<device> IO: <type>,
            // Time: <t>, Data: <v>". The second line has no device token, but it still gets the
            // first line's device as its MACAddress, so the device is carried forward to later
            // lines. Data stays a string.
            AlienIOInfo[] events = AlienUtils.ParseMultipleIOEvents(
                "00:02:2d:33:75:af IO: DI, Time: 2026-12-14 07:25:08.426, Data: 1\nIO: DO, Time: 2026-12-14 07:25:09.000, Data: 2\n");
            Assert.Equal(2, events.Length);
            Assert.Equal(eIOType.DI, events[0].IOType);
            Assert.Equal("2026-12-14 07:25:08.426", events[0].Time);
            Assert.Equal("1", events[0].Value);
            Assert.Equal(eIOType.DO, events[1].IOType);
            Assert.Equal("00:02:2d:33:75:af", events[1].MACAddress);

            // In the XML form each IO element is one event. An element with no Time or MACAddress
            // still parses, because the second event here carries only Type and Data.
            events = AlienUtils.ParseMultipleIOEvents("<IO><Type>DI</Type><Time>t1</Time><Data>1</Data><MACAddress>m</MACAddress></IO>" +
                "<IO><Type>DO</Type><Data>4</Data></IO>");
            Assert.Equal(2, events.Length);
            Assert.Equal("m", events[0].MACAddress);
            Assert.Equal(eIOType.DO, events[1].IOType);
            Assert.Equal("4", events[1].Value);

            // ParseAlienIOEvent reads a single event. It stores the token before "IO:" in
            // MACAddress whatever form that token has, here a dotted address.
            AlienIOInfo single = AlienUtils.ParseAlienIOEvent("10.0.0.5 IO: DO, Time: t2, Data: 3");
            Assert.Equal(eIOType.DO, single.IOType);
            Assert.Equal("3", single.Value);
            Assert.Equal("10.0.0.5", single.MACAddress);

            //  the newer text layout carries the device address as a field; an XML event keeps its own
            events = AlienUtils.ParseMultipleIOEvents("192.168.2.31 IO: DI, Time: t3, Data: 1, MACAddress: 00:02:2d:51:b3:06\n");
            // The trailing MACAddress field is taken as its own pair, so Data keeps only "1"
            // instead of taking in the rest of the line.
            Assert.Equal("1", events[0].Value);
            single = AlienUtils.ParseAlienIOEvent("<IO><Type>DI</Type><Data>1</Data><MACAddress>m</MACAddress></IO>");
            Assert.Equal("m", single.MACAddress);
        }

        /// <summary>
        /// An unknown field name such as NewState or IO # makes ParseMultipleIOEvents return null
        /// for the whole input. An unknown type such as XX makes ParseAlienIOEvent return null.
        /// Neither case throws.
        /// </summary>
        [Fact]
        public void IOEventsWithAnUnknownFieldOrTypeAreRejected()
        {
            Assert.Null(AlienUtils.ParseMultipleIOEvents("00:02 IO: DI, Time: t, NewState: 1, IO #: 1"));
            Assert.Null(AlienUtils.ParseAlienIOEvent("00:02 IO: XX, Time: t, Data: 1"));
        }

        /// <summary>
        /// ParseTagData picks the layout from its input: a "Tag:" text line, an Alien-RFID-Tag
        /// element, or, when a template is passed as the first argument, a custom line. Input that
        /// fits none of these returns null.
        /// </summary>
        [Fact]
        public void TagData()
        {
            Assert.Equal("E200 000A", AlienUtils.ParseTagData("Tag:E200 000A, Ant:3").TagID);
            Assert.Equal(3, AlienUtils.ParseTagData("<Alien-RFID-Tag><TagID>E200 000B</TagID><Antenna>3</Antenna></Alien-RFID-Tag>").Antenna);
            Assert.Equal("E200 000C", AlienUtils.ParseTagData("Tag:${TAGID}", "Tag:E200 000C").TagID);
            Assert.Null(AlienUtils.ParseTagData("nothing here"));
        }

        /// <summary>
        /// The test writes three values under SERIALCOMM and then reads them back through
        /// GetRegistryComs. It needs write access to HKEY_LOCAL_MACHINE.
        /// </summary>
        [Fact]
        public void SerialPortsFromTheRegistry()
        {
            const string key = "HARDWARE\\DEVICEMAP\\SERIALCOMM";
            // CreateSubKey opens the key if it exists and creates it otherwise. The using block
            // disposes the handle before GetRegistryComs reads the key.
            using (RegistryKey comm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).CreateSubKey(key))
            {
                comm.SetValue("\\Device\\Serial0", "COM1");
                comm.SetValue("\\Device\\RasModem", "COM9");
                comm.SetValue("\\Device\\Serial2", "COM3");
            }
            try
            {
                string[] ports = AlienUtils.GetRegistryComs();
                // There is one array slot for each of the three values, but only the two Serial
                // device entries come back filled. The RasModem slot is null, so callers must skip
                // nulls. OrderBy is there because the order of the ports is not asserted.
                Assert.Equal(3, ports.Length);
                Assert.Equal(new[] { "COM1", "COM3" }, ports.Where(p => p != null).OrderBy(p => p));
            }
            finally
            {
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default).DeleteSubKeyTree(key);
            }
        }

        /// <summary>
        /// A statistics line starts with the label "A&lt;n&gt;:", and Name is the part after the A.
        /// R= has one count, T= three values, W= five, L= two and K= two. In W the first value is
        /// WriteCount and the second FailedWriteCount. In L the first is LockCount and the second
        /// FailedLockCount. In K the first is KillCount.
        /// </summary>
        [Fact]
        public void StatisticsLineAndTotals()
        {
            var antenna1 = new AlienStatistics("A1: R=12 T=-1 0 0 W=3 1 0 0 0 L=2 0 K=1 0");
            Assert.Equal("1", antenna1.Name);
            Assert.Equal(12, antenna1.ReadCount);
            Assert.Equal(3, antenna1.WriteCount);
            Assert.Equal(1, antenna1.FailedWriteCount);
            Assert.Equal(2, antenna1.LockCount);
            Assert.Equal(1, antenna1.KillCount);

            // An empty AlienStatistics takes the name of the first line added to it. Once a line
            // with a different name is added, Name becomes "Device". The counts are summed: 12 + 5
            // = 17 reads, and 0 + 4 = 4 failed locks. Add(null) throws a plain Exception.
            var total = new AlienStatistics();
            total.Add(antenna1);
            Assert.Equal("1", total.Name);
            total.Add(new AlienStatistics("A2: R=5 T=-1 0 0 W=0 0 0 0 0 L=0 4 K=0 0"));
            Assert.Equal("Device", total.Name);
            Assert.Equal(17, total.ReadCount);
            Assert.Equal(4, total.FailedLockCount);
            Assert.Throws<Exception>(() => total.Add(null));
        }

        /// <summary>
        /// Each line here breaks one rule: an antenna label that is not a number (AX), W= with two
        /// values where five are expected, the key X= where R= is expected, and a count that is not
        /// a number. All four throw a plain Exception.
        /// </summary>
        [Fact]
        public void BadStatisticsLinesThrow()
        {
            Assert.Throws<Exception>(() => new AlienStatistics("AX: R=12 T=-1 0 0 W=3 1 0 0 0 L=2 0 K=1 0"));
            Assert.Throws<Exception>(() => new AlienStatistics("A1: R=12 T=-1 0 0 W=3 1 L=2 0 K=1 0"));
            Assert.Throws<Exception>(() => new AlienStatistics("A1: X=12 T=-1 0 0 W=3 1 0 0 0 L=2 0 K=1 0"));
            Assert.Throws<Exception>(() => new AlienStatistics("A1: R=many T=-1 0 0 W=3 1 0 0 0 L=2 0 K=1 0"));
        }

        /// <summary>
        /// The constructor takes, in order, percentDone, message, canCancel, uploadResult,
        /// upgradeResult, reconnected and stateRestored. Cancelled and Completed are not
        /// constructor arguments and both render False. ToString writes every field on its own line
        /// with a "\r\n" in front, so the text starts with a line break. ToXML uses its own element
        /// names, such as msMessage for Message. Booleans render as True and False.
        /// </summary>
        [Fact]
        public void UpgradeReports()
        {
            var info = new UpgradeInfo(40, "Uploading", true, 0, -1, false, false);
            Assert.Equal("\r\nPercentDone: 40\r\nMessage: Uploading\r\nCanCancel: True\r\nUploadResult: 0\r\nUpgradeResult: -1" +
                "\r\nReconnected: False\r\nStateRestored: False\r\nCancelled: False\r\nCompleted: False", info.ToString());
            Assert.Equal("<upgradeInfo><percentDone>40</percentDone><msMessage>Uploading</msMessage><canCancel>True</canCancel>" +
                "<uploadResult>0</uploadResult><upgradeResult>-1</upgradeResult><reconnected>False</reconnected>" +
                "<stateRestored>False</stateRestored><cancelled>False</cancelled><completed>False</completed></upgradeInfo>", info.ToXML());
        }
    }
}
