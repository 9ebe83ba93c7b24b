/*
 * Tests UsbForward with the adb program from the stubs folder placed first on PATH. ADB_PHONE_PORT
 * is set to a Phone listener's port before a forward is opened and cleared in the failure test.
 * One test relays sentences through the forward and then checks that disposing it closes its local
 * port. The other expects adb's error text to arrive unchanged as the IOException message.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyviTec;
using Xunit;

namespace IxriDex.Tests
{
    public class UsbTests
    {
        static UsbTests()
        {
            // The adb stand-in, found on PATH as Windows would find adb.
            string adb = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/adb"));
            // Prepending the folder makes it win over any installed adb; the static constructor
            // runs once, before the class's first test.
            Environment.SetEnvironmentVariable("PATH", adb + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public async Task UsbRelayCarriesThePhonesSentencesThroughTheForward()
        {
            var pair = await RelayTests.PairAsync();
            using (var phone = new Phone(0, Nmea.Fix + Nmea.Gga))
            {
                Environment.SetEnvironmentVariable("ADB_PHONE_PORT", phone.Port.ToString());
                var forward = await UsbForward.OpenUsbAsync(CancellationToken.None);
                SerialRelay relay = null;
                // The relay reads from the forward's local port on the loopback address, so the
                // sentences reach it only through the forward.
                var read = RelayTests.ReadEnd(pair, 2, () => relay = SerialRelay.StartPositionAsync("127.0.0.1", forward.Port,
                    pair.WritePort, BridgeWindow.Baud, CancellationToken.None, _ => { }, () => { }).Result);
                // After both are disposed, a connection to the forward's port must be refused,
                // which shows that disposing the forward removes its local listener.
                relay.Dispose();
                forward.Dispose();
                Assert.Equal(new[] { Nmea.Fix, Nmea.Gga }, read);
                using (var client = new TcpClient())
                    Assert.ThrowsAny<SocketException>(() => client.Connect("127.0.0.1", forward.Port));
            }
        }

        [Fact]
        public async Task AdbFailureReachesTheCallerWithItsMessage()
        {
            Environment.SetEnvironmentVariable("ADB_PHONE_PORT", null);
            // With ADB_PHONE_PORT cleared, adb is expected to fail with its "no devices" text, and
            // that text must be the exception's whole message.
            var error = await Assert.ThrowsAsync<IOException>(() => UsbForward.OpenUsbAsync(CancellationToken.None));
            Assert.Equal("error: no devices/emulators found", error.Message);
        }
    }
}
