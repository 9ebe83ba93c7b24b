/*
 * Integration tests of SerialRelay, VirtualCom and BridgeWindow.LanHost. They use a real virtual
 * COM pair obtained through VirtualCom. Sentences travel from a Phone listener through a relay
 * into the pair's write port and are read back from its read port by ReadEnd. The pair tests
 * therefore need the pairing tool that VirtualCom runs to be installed where VirtualCom looks for
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyviTec;
using Xunit;

namespace IxriDex.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// Null for both ports asks VirtualCom for a pair; the last argument must not be empty, as
        /// the last test shows an empty one failing.
        /// </summary>
        internal static Task<PortPair> PairAsync() => VirtualCom.GetPairAsync(null, null, CancellationToken.None, "IxriDex Tests");

        /// <summary>
        /// Reads the pair's read end as OpenCPN does.
        /// </summary>
        internal static string[] ReadEnd(PortPair pair, int count, Action start)
        {
            // The 10 s timeout makes a missing line fail the test instead of hanging it; with CRLF
            // as NewLine, ReadLine strips it and it is added back below.
            using (var reader = new SerialPort(pair.ReadPort, BridgeWindow.Baud) { ReadTimeout = 10000, NewLine = "\r\n" })
            {
                reader.Open();
                // Bytes left from earlier tests are dropped before the relay starts, so only this
                // test's output is read.
                reader.DiscardInBuffer();
                start();
                return Enumerable.Range(0, count).Select(_ => reader.ReadLine() + "\r\n").ToArray();
            }
        }

        [Fact]
        public async Task WifiRelayCarriesThePhonesSentencesToTheReadEnd()
        {
            var pair = await PairAsync();
            var positions = new List<PhonePosition>();
            var ended = new TaskCompletionSource<bool>();
            SerialRelay relay = null;
            using (var phone = new Phone(0, Nmea.Fix + Nmea.Gsv + Nmea.Estimated + Nmea.NoFix))
            {
                // Result blocks inside the callback until the relay is running; relay keeps it for
                // the using below.
                var read = ReadEnd(pair, 3, () => relay = SerialRelay.StartPositionAsync("127.0.0.1", phone.Port, pair.WritePort,
                    BridgeWindow.Baud, CancellationToken.None, positions.Add, () => ended.TrySetResult(true)).Result);
                using (relay)
                {
                    // The GSV sent between them is not read, so the relay forwards only what
                    // counts as output.
                    Assert.Equal(new[] { Nmea.Fix, Nmea.Estimated, Nmea.NoFix }, read);
                    // The Phone closes the connection after one send, so the end callback must run
                    // within 10 s; WhenAny returns the ended task only if it did.
                    Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(10000)));
                    Assert.Equal(new List<PhonePosition> { PhonePosition.Gnss, PhonePosition.Estimated, PhonePosition.NoFix }, positions);
                }
            }
        }

        [Fact]
        public async Task DisposedRelayDoesNotReportItsEnd()
        {
            var pair = await PairAsync();
            bool ended = false;
            // With repeat the connection stays open, so only Dispose can end the relay; 500 ms
            // later the end callback still must not have run.
            using (var phone = new Phone(0, Nmea.Fix, true))
            {
                var relay = await SerialRelay.StartPositionAsync("127.0.0.1", phone.Port, pair.WritePort, BridgeWindow.Baud,
                    CancellationToken.None, _ => { }, () => ended = true);
                relay.Dispose();
                await Task.Delay(500);
                Assert.False(ended);
            }
        }

        [Fact]
        public void LanHostTakesOnlyALocalIPv4Address()
        {
            Assert.Equal("192.168.1.20", BridgeWindow.LanHost(" 192.168.1.20:50111 "));
            Assert.Equal("172.31.0.1", BridgeWindow.LanHost("172.31.0.1"));
            Assert.Equal("169.254.3.4", BridgeWindow.LanHost("169.254.3.4"));
            foreach (var invalid in new[] { "", "300.1.1.1", "10.1", "fe80::1", "192.168.1.20:8080" })
                Assert.Equal("Telefonda gösterilen yerel IPv4 adresini yazın.",
                    Assert.Throws<InvalidOperationException>(() => BridgeWindow.LanHost(invalid)).Message);
            foreach (var remote in new[] { "203.0.113.5", "172.32.0.1", "11.0.0.1" })
                Assert.Equal("Telefondaki yerel Wi-Fi, Ethernet veya hotspot adresini kullanın.",
                    Assert.Throws<InvalidOperationException>(() => BridgeWindow.LanHost(remote)).Message);
        }

        [Fact]
        public async Task PairIsPresentOnlyWithBothEnds()
        {
            var pair = await PairAsync();
            // The upper-cased write port still counts, so names are compared without regard to
            // case; a read port with "9" appended does not exist.
            Assert.True(new PortPair(pair.WritePort.ToUpperInvariant(), pair.ReadPort).Present());
            Assert.False(new PortPair(pair.WritePort, pair.ReadPort + "9").Present());
        }

        [Fact]
        public async Task GetPairAsyncUsesAPresentPairAndAsksSerialLoomOtherwise()
        {
            var pair = await PairAsync();
            // The ports are given in swapped order and come back as given, so the first argument
            // is the write port and a present pair is used without a new request.
            var given = await VirtualCom.GetPairAsync(pair.ReadPort, pair.WritePort, CancellationToken.None, "IxriDex Tests");
            Assert.Equal(new[] { pair.ReadPort, pair.WritePort }, new[] { given.WritePort, given.ReadPort });
            // One port is missing, so VirtualCom makes a new request and gets the original pair
            // back.
            var asked = await VirtualCom.GetPairAsync(pair.WritePort + "9", pair.ReadPort, CancellationToken.None, "IxriDex Tests");
            Assert.Equal(new[] { pair.WritePort, pair.ReadPort }, new[] { asked.WritePort, asked.ReadPort });
            var failed = await Assert.ThrowsAsync<IOException>(() => VirtualCom.GetPairAsync(null, null, CancellationToken.None, ""));
            Assert.StartsWith("SerialLoom COM çiftini açamadı: usage:", failed.Message);
            // From the temp directory VirtualCom cannot find the tool and must ask for it to be
            // installed; the finally block restores the directory for later tests.
            string directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                var missing = await Assert.ThrowsAsync<IOException>(() => VirtualCom.GetPairAsync(null, null, CancellationToken.None, "IxriDex Tests"));
                Assert.Contains("SerialLoom’u kurun", missing.Message);
            }
            finally { Environment.CurrentDirectory = directory; }
        }
    }
}
