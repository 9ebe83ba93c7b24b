/*
 * Lists paired Bluetooth devices and opens an encrypted, authenticated RFCOMM serial-port socket
 * to one of them, exposing the incoming data as a read-only Stream. Callers pick a device from
 * PairedPhonesAsync, pass its Id to ConnectAsync, read Input, then dispose the instance. The
 * returned instance owns the device, every queried service and the socket, and Dispose releases
 * them together; ConnectAsync releases them itself when connecting fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace IxriDex
{
    internal sealed class AndroidBluetooth : IDisposable
    {
        /// <summary>
        /// Compared with the name text in each service record when the phone offers more than one
        /// serial-port service.
        /// </summary>
        private const string ServiceName = "IxriDex";
        private readonly BluetoothDevice phone;
        private readonly RfcommDeviceService[] services;
        private readonly StreamSocket socket;
        internal Stream Input { get; }

        private AndroidBluetooth(
            BluetoothDevice phone, RfcommDeviceService[] services, StreamSocket socket)
        {
            this.phone = phone;
            this.services = services;
            this.socket = socket;
            Input = socket.InputStream.AsStreamForRead();
        }

        internal static async Task<DeviceInformation[]> PairedPhonesAsync(
            CancellationToken token)
        {
            var devices = await DeviceInformation.FindAllAsync(
                    BluetoothDevice.GetDeviceSelectorFromPairingState(true),
                    Array.Empty<string>(),
                    DeviceInformationKind.AssociationEndpoint)
                .AsTask(token).ConfigureAwait(false);
            // Keeps only devices still reported paired and having a non-blank name, sorted by name
            // ignoring case in the current culture.
            return devices.Where(
                    device => device.Pairing.IsPaired &&
                        !string.IsNullOrWhiteSpace(device.Name))
                .OrderBy(device => device.Name,
                    StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }

        internal static async Task<AndroidBluetooth> ConnectAsync(
            string deviceId, CancellationToken token)
        {
            BluetoothDevice phone = null;
            RfcommDeviceService[] services = Array.Empty<RfcommDeviceService>();
            StreamSocket socket = null;
            var connected = false;
            // The linked source cancels on either the caller's token or the 12-second limit; the
            // catch below uses the caller's token to tell them apart.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                try
                {
                    phone = await BluetoothDevice.FromIdAsync(deviceId)
                        .AsTask(timeout.Token).ConfigureAwait(false);
                    if (phone == null || !phone.DeviceInformation.Pairing.IsPaired)
                    {
                        throw new IOException("Telefonun Windows Bluetooth eşleştirmesini kontrol edin.");
                    }
                    var result = await phone
                        .GetRfcommServicesForIdAsync(RfcommServiceId.SerialPort,
                            BluetoothCacheMode.Uncached)
                        .AsTask(timeout.Token).ConfigureAwait(false);
                    // Captured before the error check so the finally block disposes whatever
                    // services were returned even when the query failed.
                    services = result.Services.ToArray();
                    if (result.Error != BluetoothError.Success || services.Length == 0)
                    {
                        throw new IOException("Telefonda Bluetooth paylaşımını başlatın.");
                    }
                    var service = await FindServiceAsync(services, timeout.Token)
                        .ConfigureAwait(false);
                    socket = new StreamSocket();
                    await socket.ConnectAsync(
                            service.ConnectionHostName,
                            service.ConnectionServiceName,
                            SocketProtectionLevel.BluetoothEncryptionWithAuthentication)
                        .AsTask(timeout.Token).ConfigureAwait(false);
                    // If the caller cancels just as the connect finishes, this still throws, and
                    // the finally block releases everything because connected is false.
                    token.ThrowIfCancellationRequested();
                    var connection = new AndroidBluetooth(phone, services, socket);
                    // Set only once the instance exists, handing it ownership so the finally block
                    // leaves phone, services and socket open.
                    connected = true;
                    return connection;
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    throw new TimeoutException("Bluetooth paylaşımı bekleniyor.");
                }
                finally
                {
                    if (!connected)
                    {
                        socket?.Dispose();
                        foreach (var service in services) service.Dispose();
                        phone?.Dispose();
                    }
                }
            }
        }

        private static async Task<RfcommDeviceService> FindServiceAsync(
            RfcommDeviceService[] services, CancellationToken token)
        {
            // A single service is used without checking its name.
            if (services.Length == 1) return services[0];
            foreach (var service in services)
            {
                var attributes = await service.GetSdpRawAttributesAsync(
                        BluetoothCacheMode.Cached)
                    .AsTask(token).ConfigureAwait(false);
                // Services whose raw attribute 0x0100 is absent from the cached SDP data are
                // skipped.
                if (!attributes.TryGetValue(0x0100, out var value)) continue;
                using (var reader = DataReader.FromBuffer(value))
                {
                    // The value must start with a 0x25 byte followed by a one-byte length; for
                    // ServiceName a match is 0x25, 0x07, then the seven bytes of IxriDex.
                    if (reader.UnconsumedBufferLength < 2 || reader.ReadByte() != 0x25) continue;
                    var length = reader.ReadByte();
                    // A length longer than the remaining buffer skips the service instead of
                    // reading past the end.
                    if (length <= reader.UnconsumedBufferLength &&
                        reader.ReadString(length) == ServiceName)
                    {
                        return service;
                    }
                }
            }
            throw new IOException("Telefonun IxriDex Bluetooth hizmeti bulunamadı.");
        }

        public void Dispose()
        {
            // The finally block releases the socket, services and device even if closing Input
            // throws.
            try
            {
                Input.Dispose();
            }
            finally
            {
                socket.Dispose();
                foreach (var service in services) service.Dispose();
                phone.Dispose();
            }
        }
    }
}
