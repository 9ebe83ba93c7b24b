// Stand-in for Windows' Bluetooth stack, device enumeration and DNS-SD browsing. The devices come
// from the text file that the environment variable WINDOWS_DEVICES names, read at each query; one
// entry a line, fields separated by '|', '#' starting a comment:
//   bluetooth|ID|NAME                                  a paired phone
//   rfcomm|PHONE ID|SERVICE NAME|HOST:PORT              one of its RFCOMM serial-port services; the
//                                                      name may be empty; HOST:PORT on this machine
//                                                      stands for the channel
//   dnssd|SERVICE TYPE|INSTANCE|HOST NAME|IPV4,...|PORT  a DNS-SD service instance
// Without the variable there are no devices.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Networking;
using Windows.Storage.Streams;

namespace Windows.Devices.Enumeration
{
    internal static class DeviceFile
    {
        internal static IEnumerable<string[]> Entries(string kind, int fieldCount)
        {
            string path = Environment.GetEnvironmentVariable("WINDOWS_DEVICES");
            if (string.IsNullOrEmpty(path)) return Enumerable.Empty<string[]>();
            var entries = File.ReadAllLines(path).Select(line => line.Trim())
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split('|').Select(field => field.Trim()).ToArray())
                .Where(fields => fields[0] == kind).ToArray();
            var wrong = entries.FirstOrDefault(fields => fields.Length != fieldCount);
            if (wrong != null) throw new FormatException(path + ": " + string.Join("|", wrong));
            return entries;
        }

        /// <summary>
        /// A DNS-SD query names its service type; the paired-phone selector lists the Bluetooth phones.
        /// </summary>
        internal static DeviceInformation[] Query(string aqs)
        {
            var service = Regex.Match(aqs, "System\\.Devices\\.Dnssd\\.ServiceName:=\"([^\"]*)\"");
            if (service.Success)
                return Entries("dnssd", 6).Where(fields => fields[1] == service.Groups[1].Value)
                    .Select(fields => new DeviceInformation("dnssd#" + fields[2], fields[2], false, new Dictionary<string, object>
                    {
                        ["System.Devices.Dnssd.InstanceName"] = fields[2],
                        ["System.Devices.Dnssd.HostName"] = fields[3],
                        ["System.Devices.IpAddress"] = fields[4].Split(',').Select(address => address.Trim()).ToArray(),
                        ["System.Devices.Dnssd.PortNumber"] = ushort.Parse(fields[5])
                    })).ToArray();
            if (aqs == BluetoothDevice.GetDeviceSelectorFromPairingState(true))
                return Entries("bluetooth", 3).Select(fields => Phone(fields)).ToArray();
            return new DeviceInformation[0];
        }

        internal static DeviceInformation Phone(string[] fields) =>
            new DeviceInformation(fields[1], fields[2], true, new Dictionary<string, object>());
    }

    public enum DeviceInformationKind { AssociationEndpoint, AssociationEndpointService }

    /// <summary>
    /// Windows also has Stopping and Aborted states; here a watcher goes straight from Started or
    /// EnumerationCompleted to Stopped.
    /// </summary>
    public enum DeviceWatcherStatus { Created, Started, EnumerationCompleted, Stopped }

    public sealed class DeviceInformationPairing
    {
        internal DeviceInformationPairing(bool paired) { IsPaired = paired; }
        public bool IsPaired { get; }
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> devices) : base(devices) { }
    }

    public sealed class DeviceInformationUpdate
    {
        public string Id { get; }
        public IReadOnlyDictionary<string, object> Properties { get; }
    }

    public sealed class DeviceInformation
    {
        private readonly Dictionary<string, object> properties;

        internal DeviceInformation(string id, string name, bool paired, Dictionary<string, object> properties)
        {
            Id = id; Name = name; Pairing = new DeviceInformationPairing(paired); this.properties = properties;
        }

        public string Id { get; }
        public string Name { get; }
        public DeviceInformationPairing Pairing { get; }
        public IReadOnlyDictionary<string, object> Properties => properties;

        public void Update(DeviceInformationUpdate updateInfo)
        {
            foreach (var property in updateInfo.Properties) properties[property.Key] = property.Value;
        }

        /// <summary>
        /// Only the filter is used here; additionalProperties and kind are ignored, whereas Windows
        /// uses them to choose which properties and what kind of object it returns.
        /// </summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter,
            IEnumerable<string> additionalProperties, DeviceInformationKind kind) =>
            new Operation<DeviceInformationCollection>(_ => Task.Run(() => new DeviceInformationCollection(DeviceFile.Query(aqsFilter))));

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) =>
            new DeviceWatcher(aqsFilter);
    }

    public sealed class DeviceWatcher
    {
        private readonly string query;
        internal DeviceWatcher(string query) { this.query = query; }

        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
#pragma warning disable CS0067 // The device file does not change while it is watched.
        /// <summary>
        /// Updated and Removed are never raised here, unlike Windows, which raises them as devices
        /// change.
        /// </summary>
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
#pragma warning restore CS0067
        public event TypedEventHandler<DeviceWatcher, object> Stopped;
        public DeviceWatcherStatus Status { get; private set; } = DeviceWatcherStatus.Created;

        /// <summary>
        /// The file is read here, so its errors reach the caller; the instances are added on another thread.
        /// </summary>
        public void Start()
        {
            var found = DeviceFile.Query(query);
            Status = DeviceWatcherStatus.Started;
            Task.Run(() =>
            {
                lock (this)
                {
                    foreach (var device in found.TakeWhile(_ => Status == DeviceWatcherStatus.Started)) Added?.Invoke(this, device);
                    // The status reaches EnumerationCompleted without any event, whereas the
                    // Windows watcher also raises its EnumerationCompleted event.
                    if (Status == DeviceWatcherStatus.Started) Status = DeviceWatcherStatus.EnumerationCompleted;
                }
            });
        }

        public void Stop()
        {
            // Stopped is set and raised at once on the calling thread, unlike Windows, which
            // passes through Stopping and raises Stopped later.
            lock (this) Status = DeviceWatcherStatus.Stopped;
            Stopped?.Invoke(this, null);
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothError { Success, DeviceNotConnected }

    public sealed class BluetoothDevice : IDisposable
    {
        private BluetoothDevice(DeviceInformation information) { DeviceInformation = information; }

        public DeviceInformation DeviceInformation { get; }

        public static string GetDeviceSelectorFromPairingState(bool pairingState) =>
            "System.Devices.Aep.IsPaired:=" + pairingState;

        /// <summary>
        /// Null when no listed phone has that id.
        /// </summary>
        public static IAsyncOperation<BluetoothDevice> FromIdAsync(string deviceId)
        {
            var fields = DeviceFile.Entries("bluetooth", 3).FirstOrDefault(phone => phone[1] == deviceId);
            return new Operation<BluetoothDevice>(fields == null ? null : new BluetoothDevice(DeviceFile.Phone(fields)));
        }

        /// <summary>
        /// Every listed service is a serial-port one. A phone with none answers with an error.
        /// </summary>
        public IAsyncOperation<RfcommDeviceServicesResult> GetRfcommServicesForIdAsync(RfcommServiceId serviceId, BluetoothCacheMode cacheMode)
        {
            // cacheMode is ignored and every listed entry counts as a serial-port service, whereas
            // Windows matches services by their service ID.
            var services = DeviceFile.Entries("rfcomm", 4)
                .Where(fields => fields[1] == DeviceInformation.Id && serviceId == RfcommServiceId.SerialPort)
                .Select(fields => new RfcommDeviceService(fields[2], fields[3])).ToArray();
            return new Operation<RfcommDeviceServicesResult>(new RfcommDeviceServicesResult(
                services.Length > 0 ? BluetoothError.Success : BluetoothError.DeviceNotConnected, services));
        }

        public void Dispose() { }
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId
    {
        private RfcommServiceId() { }
        public static RfcommServiceId SerialPort { get; } = new RfcommServiceId();
    }

    public sealed class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(BluetoothError error, IReadOnlyList<RfcommDeviceService> services) { Error = error; Services = services; }
        public BluetoothError Error { get; }
        public IReadOnlyList<RfcommDeviceService> Services { get; }
    }

    public sealed class RfcommDeviceService : IDisposable
    {
        private readonly string name;

        internal RfcommDeviceService(string name, string endpoint)
        {
            this.name = name;
            int colon = endpoint.LastIndexOf(':');
            ConnectionHostName = new HostName(endpoint.Substring(0, colon));
            ConnectionServiceName = endpoint.Substring(colon + 1);
        }

        public HostName ConnectionHostName { get; }
        public string ConnectionServiceName { get; }

        /// <summary>
        /// Attribute 0x0100, the service name, as a text element: 0x25, its length, its UTF-8 bytes.
        /// A service without a name has no such attribute.
        /// </summary>
        public IAsyncOperation<IReadOnlyDictionary<uint, IBuffer>> GetSdpRawAttributesAsync(BluetoothCacheMode cacheMode)
        {
            // Only the service-name attribute is returned, whereas Windows returns every attribute
            // of the service's SDP record.
            var attributes = new Dictionary<uint, IBuffer>();
            var text = Encoding.UTF8.GetBytes(name);
            if (text.Length > 0)
                attributes[0x0100] = new ByteBuffer(new byte[] { 0x25, (byte)text.Length }.Concat(text).ToArray());
            return new Operation<IReadOnlyDictionary<uint, IBuffer>>(attributes);
        }

        public void Dispose() { }
    }
}
