using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using DiagnoseFramework;
using DiagnoseFramework.KLineCanProtocols;
using Xunit;

namespace KLineCanProtocols.Tests
{
    /// <summary>
    /// Each protocol class through MicroCAN2, a socat link and the stand-in box, talking to a
    /// stand-in unit at address 12 (tester F1) that holds an identification and two records.
    /// </summary>
    public class MicroCAN2Tests
    {
        /// <summary>
        /// This is the expected reply to 21 01. It is the positive-response byte 0x61 (0x21 +
        /// 0x40), the record id, and the ten bytes of the first Data record.
        /// </summary>
        private static readonly byte[] Record = { 0x61, 0x01, 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 };

        private static string Unit(string links)
        {
            return "<Ecu style='KWP' keybytes='EF 8F'>" + links + "<Data sid='1A' id='9B' text='1037156SW1234567'/>" +
                   "<Data sid='21' id='01' hex='00 01 02 03 04 05 06 07 08 09'/><Data sid='21' id='02' hex='01 02 03 04 05 06 07 08 09'/></Ecu>";
        }

        /// <summary>
        /// SourceCanId and DeviceCanId match the request and response ids of the TP16 CAN link
        /// below.
        /// </summary>
        private static ProtocolConfig Config(string protocol, string initType = null)
        {
            return new ProtocolConfig
            {
                Protocol = protocol, InitType = initType, MessageAddress = 0x12, InitAddress = 0x12, ToolAddress = 0xF1,
                BaudRate = 10400, KLine = 1, SourceCanId = 0x740, DeviceCanId = 0x300
            };
        }

        /// <summary>
        /// The check must succeed before SetProtocolConfig, because a box that is not found cannot
        /// take a configuration.
        /// </summary>
        private static MicroCAN2 Connect(ProtocolConfig config)
        {
            var box = new MicroCAN2();
            Assert.Equal("MicroCAN2", box.IsDevicePresent());
            box.SetProtocolConfig(config);
            return box;
        }

        private static CommandContainer[] Commands(params byte[] command)
        {
            return new[] { new CommandContainer { command = command } };
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReportsNoDeviceWithoutABoxOnThePort(bool portWithoutBox)
        {
            // A using block on null is allowed and disposes nothing. The false case therefore runs
            // with no link at all, and the true case runs with a port that has no box behind it.
            using (portWithoutBox ? new SerialLink() : null)
            {
                Assert.Equal("", new MicroCAN2().IsDevicePresent());
            }
        }

        [Theory]
        [InlineData("DS1", null, "<Link protocol='DS1' address='12'/>")]
        [InlineData("KWP2000Lite", "Slow", "<Link protocol='KWP2000Lite' address='12'/>")]
        [InlineData("KWP2000Lite", "Fast", "<Link protocol='KWP2000Lite' address='12'/>")]
        [InlineData("KWP2000Lite", "KWPOnCAN", "<Link protocol='KWP2000Lite' address='12'/>")]
        [InlineData("TP16", null, "<Link protocol='TP16' request='740' response='300'/>")]
        [InlineData("TP16", null, "<Link protocol='TP16' address='12'/>")]
        [InlineData("Kwp2000", "Fast", "<Link protocol='KWP2000' address='12'/>")]
        public void InitialisesAndReadsARecord(string protocol, string initType, string link)
        {
            // TP16 is tried over both a CAN link and a K-line address. KWP2000Lite is tried with
            // each init type.
            using (new SerialLink(Unit(link)))
            {
                MicroCAN2 box = Connect(Config(protocol, initType));
                Assert.True(box.Initialize(Commands(0x1A, 0x9B)));
                Assert.Equal(Record, box.SendRead(new byte[] { 0x21, 0x01 }));
            }
        }

        // A name MicroCAN2 has no protocol class for.
        [Fact]
        public void ProtocolWithoutAClassAnswersNothing()
        {
            using (new SerialLink(Unit("<Link protocol='KWP2000' address='12'/>")))
            {
                // Initialize returns false and SendRead returns an empty array, rather than either
                // of them throwing.
                MicroCAN2 box = Connect(Config("Kwp2000Slow"));
                Assert.False(box.Initialize(Commands(0x1A, 0x9B)));
                Assert.Empty(box.SendRead(new byte[] { 0x21, 0x01 }));
            }
        }

        [Theory]
        [InlineData("<Link protocol='KWPFast' request='6F1' response='612'/>", KWPFastStatus.Can)]
        [InlineData("<Link protocol='KWPFast' address='12'/>", KWPFastStatus.Kline)]
        [InlineData("<Link protocol='DS3' address='12'/>", KWPFastStatus.BMWDS3)]
        public void KWPFastFindsTheLinkAndWritesTwelveBytes(string link, KWPFastStatus status)
        {
            using (new SerialLink(Unit(link)))
            {
                // The config object is kept so the test can read CurrentKWPFastStatus. Initialize
                // sets it according to which link answered.
                ProtocolConfig config = Config("KWPFast");
                MicroCAN2 box = Connect(config);
                Assert.True(box.Initialize(Commands(0x1A, 0x9B)));
                Assert.Equal(status, config.CurrentKWPFastStatus);
                byte[] data = { 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0xA6, 0xA7, 0xA8, 0xA9 };
                // 3B 01 plus ten data bytes is the twelve-byte write. 7B 01 is its positive reply,
                // and the read that follows shows the record now holds the written bytes.
                Assert.Equal(new byte[] { 0x7B, 0x01 }, box.SendRead(new byte[] { 0x3B, 0x01 }.Concat(data).ToArray()));
                Assert.Equal(new byte[] { 0x61, 0x01 }.Concat(data), box.SendRead(new byte[] { 0x21, 0x01 }));
            }
        }

        [Fact]
        public void KWPFastReadsAnElevenByteCanReplyWithoutWaitingForAnotherFrame()
        {
            using (new SerialLink(Unit("<Link protocol='KWPFast' request='6F1' response='612'/>")))
            {
                MicroCAN2 box = Connect(Config("KWPFast"));
                // Record 02 has nine bytes, so its reply 61 02 plus the data is eleven bytes long.
                Assert.True(box.Initialize(Commands(0x21, 0x02)));
                var watch = Stopwatch.StartNew();
                for (int i = 0; i < 3; i++)
                {
                    Assert.Equal(11, box.SendRead(new byte[] { 0x21, 0x02 }).Length);
                }
                // Three reads within 500 ms show that no read waits for a timeout.
                Assert.InRange(watch.ElapsedMilliseconds, 0, 500);
            }
        }

        [Fact]
        public void DS2ProbingBothLinesStaysOnTheLineThatAnswered()
        {
            using (new SerialLink(Unit("<Link protocol='DS2' address='12'/><MicroCan line='1'/>")))
            {
                ProtocolConfig config = Config("DS2");
                config.KLine = 3;
                var box = new MicroCAN2();
                // The result is not checked here. The call is still made so the box is open before
                // DS2 uses it.
                box.IsDevicePresent();
                var ds2 = new DS2(config, box);
                List<byte[]> results;
                Assert.True(ds2.Initialize(new List<byte[]> { new byte[] { 0x1A, 0x9B }, new byte[] { 0x10, 0x89 } }, out results));
                // Code page 28591 maps each byte to the character with the same code. "Z\x9B" is
                // therefore the bytes 5A 9B, followed by the identification text.
                Assert.Equal(new[] { "Z\x9B" + "1037156SW1234567", "\x10\x89" }, results.Select(r => Encoding.GetEncoding(28591).GetString(r)));
                // This read succeeds only if DS2 kept the line that answered during Initialize.
                Assert.Equal(Record, ds2.SendRead(new byte[] { 0x21, 0x01 }));
            }
        }
    }
}
