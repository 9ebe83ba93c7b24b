/*
 * Tests the Android Bluetooth path by writing a device file for the Windows Runtime stub and
 * serving NMEA from local Phone listeners at the HOST:PORT that the file gives each rfcomm
 * service. One test relays a phone's sentences through SerialRelay into a virtual COM pair. The
 * other checks which service ConnectAsync picks and which errors it raises when none fits.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyviTec;
using Xunit;

namespace IxriDex.Tests
{
    public class BluetoothTests
    {
        /// <summary>
        /// Lists the phones in the Windows Runtime stand-in's device file.
        /// </summary>
        private static void Devices(params string[] lines)
        {
            // The file name is fixed, so each call replaces the previous list; Phone.cs disables
            // parallel tests for the assembly, so tests never rewrite it under one another.
            string file = Path.Combine(Path.GetTempPath(), "ixridex-devices.txt");
            File.WriteAllLines(file, lines);
            Environment.SetEnvironmentVariable("WINDOWS_DEVICES", file);
        }

        [Fact]
        public async Task BluetoothRelayCarriesThePhonesSentences()
        {
            var pair = await RelayTests.PairAsync();
            // The Other service serves GGA; reading Fix and Estimated at the end shows that the
            // service named IxriDex was chosen.
            using (var other = new Phone(0, Nmea.Gga))
            using (var phone = new Phone(0, Nmea.Fix + Nmea.Estimated))
            {
                Devices("bluetooth|BT-P|Pixel 7", "rfcomm|BT-P|Other|127.0.0.1:" + other.Port,
                    "rfcomm|BT-P|IxriDex|127.0.0.1:" + phone.Port, "bluetooth|BT-G|Galaxy A54");
                var phones = await AndroidBluetooth.PairedPhonesAsync(CancellationToken.None);
                // The file lists Pixel 7 first but the expected order puts Galaxy A54 first, so
                // phones[1] is Pixel 7 (BT-P).
                Assert.Equal(new[] { "Galaxy A54", "Pixel 7" }, phones.Select(device => device.Name));
                using (var bluetooth = await AndroidBluetooth.ConnectAsync(phones[1].Id, CancellationToken.None))
                {
                    SerialRelay relay = null;
                    // The relay is started inside ReadEnd's callback, after the read end is open
                    // and emptied, so no relayed line is missed.
                    var read = RelayTests.ReadEnd(pair, 2, () => relay = SerialRelay.StartPosition(bluetooth.Input, pair.WritePort,
                        BridgeWindow.Baud, CancellationToken.None, _ => { }, () => { }));
                    relay.Dispose();
                    Assert.Equal(new[] { Nmea.Fix, Nmea.Estimated }, read);
                }
            }
        }

        [Fact]
        public async Task ConnectPicksTheSerialPortService()
        {
            using (var phone = new Phone(0, Nmea.Fix))
            {
                // BT-1's only service has no name and is still used; BT-2 has two services,
                // neither named IxriDex, and must fail with the not-found message; BT-3 has none,
                // so the stub answers DeviceNotConnected and the other message is expected.
                Devices("bluetooth|BT-1|One", "rfcomm|BT-1||127.0.0.1:" + phone.Port,
                    "bluetooth|BT-2|None matching", "rfcomm|BT-2|Other|127.0.0.1:1", "rfcomm|BT-2||127.0.0.1:1",
                    "bluetooth|BT-3|No services");
                using (var single = await AndroidBluetooth.ConnectAsync("BT-1", CancellationToken.None))
                    Assert.Equal(Nmea.Fix, new StreamReader(single.Input).ReadLine() + "\r\n");
                Assert.Equal("Telefonun IxriDex Bluetooth hizmeti bulunamadı.",
                    (await Assert.ThrowsAsync<IOException>(() => AndroidBluetooth.ConnectAsync("BT-2", CancellationToken.None))).Message);
                Assert.Equal("Telefonda Bluetooth paylaşımını başlatın.",
                    (await Assert.ThrowsAsync<IOException>(() => AndroidBluetooth.ConnectAsync("BT-3", CancellationToken.None))).Message);
            }
        }
    }
}
