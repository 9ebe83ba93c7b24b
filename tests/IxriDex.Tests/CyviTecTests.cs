/*
 * Unit tests of CyviTec's parsing and checks: the iPhone Wi-Fi republisher, the Wi-Fi NMEA check,
 * NmeaFramer, PhoneGps's sentence classification, the USB JSON reader and SetUsbOutputAsync's
 * argument check. The network tests use the Phone listener on the fixed ports that CyviTec
 * connects to. The USB reader is fed from an in-memory byte queue instead of a port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyviTec;
using Xunit;

namespace IxriDex.Tests
{
    public class CyviTecTests
    {
        private static byte[] Bytes(string text) => Encoding.ASCII.GetBytes(text);

        [Fact]
        public async Task IphoneSentencesAreRepublishedOnTheLocalPort()
        {
            using (var phone = new Phone(PhoneGps.WifiPort, Nmea.Gsv + Nmea.Fix + Nmea.Gga, true))
            using (var transport = new PhoneWifiTransport())
            {
                await transport.ConnectAsync("127.0.0.1", null, CancellationToken.None);
                using (var client = new TcpClient("127.0.0.1", transport.LocalPort))
                {
                    var reader = new StreamReader(client.GetStream());
                    // Six lines are three rounds of the two sentences that pass; only membership
                    // is checked, so it does not matter where in the cycle reading begins.
                    var lines = Enumerable.Range(0, 6).Select(_ => reader.ReadLine() + "\r\n").ToArray();
                    Assert.Contains(Nmea.Fix, lines);
                    Assert.Contains(Nmea.Gga, lines);
                    Assert.DoesNotContain(Nmea.Gsv, lines);
                }
            }
        }

        [Fact]
        public async Task WifiCheckNeedsValidNmea()
        {
            // A junk line before a valid GGA must not stop the check from passing.
            using (new Phone(Transports.WifiPort, "noise\r\n" + Nmea.Gga))
                await Transports.VerifyWifiAsync("127.0.0.1", CancellationToken.None);
            // Replacing "*" with "*0" gives the GGA a three-digit checksum, so no valid sentence
            // arrives and the check must fail.
            using (new Phone(Transports.WifiPort, "noise\r\n" + Nmea.Gga.Replace("*", "*0")))
                Assert.Equal("Wi-Fi bağlantısı geçerli NMEA verisi göndermedi.",
                    (await Assert.ThrowsAsync<IOException>(() => Transports.VerifyWifiAsync("127.0.0.1", CancellationToken.None))).Message);
        }

        [Fact]
        public void FramerEmitsOnlyWholeValidSentences()
        {
            var framer = new NmeaFramer();
            var sentences = new List<string>();
            Action<byte[]> emit = sentence => sentences.Add(Encoding.ASCII.GetString(sentence));
            // The sentence ends in LF only and is split at byte 20 across two Feed calls, after
            // junk; the expected output is Nmea.Fix with CRLF, so the halves are joined, the junk
            // dropped and the line emitted with CRLF.
            var split = Bytes("noise" + Nmea.Fix.TrimEnd('\r', '\n') + "\n");
            framer.Feed(split, 20, emit);
            framer.Feed(split.Skip(20).ToArray(), split.Length - 20, emit);
            // The expected list holds one GGA, the one after the overlong sentence, so this copy
            // with an altered checksum must be dropped.
            framer.Feed(Bytes(Nmea.Gga.Replace("*5F", "*5E")), Nmea.Gga.Length, emit);
            // A GPTXT body of 160 characters must be discarded without losing the GGA that follows
            // it in the same buffer.
            var overlong = Bytes(Nmea.Sentence("GPTXT," + new string('x', 160)) + Nmea.Gga);
            framer.Feed(overlong, overlong.Length, emit);
            Assert.Equal(new[] { Nmea.Fix, Nmea.Gga }, sentences);
        }

        [Fact]
        public void PhoneGpsReadsOutputFixAndPosition()
        {
            // Per these cases, RMC, GGA, VTG and true-heading HDT count as output; GSV, an RMC
            // with status A but no position, and magnetic HDM do not.
            Assert.All(new[] { Nmea.Fix, Nmea.Gga, Nmea.Sentence("GPVTG,90.0,T,,M,5.2,N,9.6,K,A"), Nmea.Sentence("HCHDT,90.0,T") },
                sentence => Assert.True(PhoneGps.IsOutput(Bytes(sentence))));
            Assert.DoesNotContain(new[] { Nmea.Gsv, Nmea.Sentence("GNRMC,120000.00,A,,,,,,,161226,,,A"), Nmea.Sentence("HCHDM,90.0,M") },
                sentence => PhoneGps.IsOutput(Bytes(sentence)));
            // Fix gives true for an RMC with status A, false for status V, and null for a sentence
            // that is not RMC.
            Assert.Equal(new bool?[] { true, false, null }, new[] { Nmea.Fix, Nmea.NoFix, Nmea.Gga }.Select(sentence => PhoneGps.Fix(Bytes(sentence))));
            // Position follows the RMC mode letter, with A giving Gnss, E giving Estimated and N
            // giving NoFix; an RMC with status A and no mode field gives Gnss, and GGA gives null.
            Assert.Equal(new PhonePosition?[] { PhonePosition.Gnss, PhonePosition.Estimated, PhonePosition.NoFix, PhonePosition.Gnss, null },
                new[] { Nmea.Fix, Nmea.Estimated, Nmea.NoFix, Nmea.Sentence("GPRMC,120000.00,A,4100.0000,N,02900.0000,E,5.2,90.0,161226,,"), Nmea.Gga }
                    .Select(sentence => PhoneGps.Position(Bytes(sentence))).ToList());
        }

        /// <summary>
        /// Each call yields the next byte; once the text runs out, every call throws
        /// TimeoutException.
        /// </summary>
        private static Func<int> Source(string text)
        {
            var bytes = new Queue<byte>(Bytes(text));
            return () => bytes.Count > 0 ? bytes.Dequeue() : throw new TimeoutException();
        }

        [Fact]
        public void UsbJsonFollowsItsMarker()
        {
            // Bytes before the "P02 JSON 8" line are skipped, and 8 is the payload length: {"a":1}
            // plus its newline, so "rest" is never returned.
            Assert.Equal("{\"a\":1}\n", Encoding.ASCII.GetString(
                Transports.ReadUsbJson(Source("boot\nxx P02 JSON 8\n{\"a\":1}\nrest"), TimeSpan.FromSeconds(2), CancellationToken.None)));
            // A one-byte payload "{" is expected to be rejected with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Transports.ReadUsbJson(Source("P02 JSON 1\n{"), TimeSpan.FromSeconds(2), CancellationToken.None));
            // Only 2 of the 8 promised bytes arrive, then every read times out, so a
            // TimeoutException is expected within 200 ms.
            Assert.Throws<TimeoutException>(() => Transports.ReadUsbJson(Source("P02 JSON 8\n{}"), TimeSpan.FromMilliseconds(200), CancellationToken.None));
        }

        [Fact]
        public void UsbOutputModeIsCheckedAtOnce()
        {
            // Thrown by the call itself, not by the task it would return.
            Assert.IsType<ArgumentOutOfRangeException>(Record.Exception(() => { Transports.SetUsbOutputAsync("COM3", 4, CancellationToken.None); }));
        }
    }
}
