/*
 * Finds the receiver's COM ports through WMI and the Windows configuration manager, talks to it
 * over USB serial, and checks its Wi-Fi TCP output for NMEA. Each USB command first re-runs the
 * port search, then opens the port, writes a "P02" line and reads back a length-prefixed JSON
 * status. ConfigureUsbAsync and SetUsbOutputAsync run these blocking steps on the thread pool.
 * VerifyWifiAsync connects under an eight-second deadline, using TransportWait to stop waiting on
 * the connect and NmeaFramer, through ContainsNmeaAsync, to accept the first sentence whose
 * checksum is correct.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CyviTec;

internal static class Transports
{
    internal const int WifiPort = 10110;
    private const int DefaultUsbBaud = 9600;
    /// <summary>
    /// Matches a complete instance id: vendor 303A, product 0002 or 1001, and an instance part of
    /// "GPSA" plus exactly 12 hex digits.
    /// </summary>
    private static readonly Regex ApplicationId = new(
        @"^USB\\VID_303A&PID_(?:0002|1001)\\GPSA[0-9A-F]{12}$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches only the vendor/product prefix, which may carry extra &amp;-separated segments
    /// before the first backslash, so it accepts interface nodes as well as the device node.
    /// </summary>
    private static readonly Regex EspInterface = new(
        @"^USB\\VID_303A&PID_(?:0002|1001)(?:&[^\\]+)?\\", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Takes the trailing "(COMn)" from a PnP display name, e.g. "USB Serial Device (COM7)" gives
    /// "COM7".
    /// </summary>
    private static readonly Regex ComCaption = new(
        @"\((COM[0-9]+)\)\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// DataContractJsonSerializer leaves absent members at their defaults, so the nullable fields
    /// stay null and UsbAutoNmea reads as false when the device omits them.
    /// </summary>
    [DataContract]
    private sealed class UsbStatus
    {
        [DataMember(Name = "usbBaud")] public int? UsbBaud { get; set; }
        [DataMember(Name = "usbAutoNmea")] public bool UsbAutoNmea { get; set; }
        [DataMember(Name = "baud")] public int? LegacyBaud { get; set; }
        [DataMember(Name = "outputMode")] public int? OutputMode { get; set; }
        [DataMember(Name = "outputError")] public bool? OutputError { get; set; }
    }

    /// <summary>
    /// The cfgmgr32 calls below return zero on success, and every caller treats any nonzero value
    /// as a failed lookup.
    /// </summary>
    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Locate_DevNodeW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int CM_Locate_DevNode(out uint instance, string id, int flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint instance, int flags);

    [DllImport("cfgmgr32.dll", EntryPoint = "CM_Get_Device_IDW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int CM_Get_Device_ID(uint instance, StringBuilder id, int length, int flags);

    /// <summary>
    /// Keeps only ports that both exist now and belong to a PnP Ports entry tracing back to the
    /// application receiver, and returns them ordered by length and then ordinally, so {COM10,
    /// COM3} comes back as COM3, COM10.
    /// </summary>
    internal static IReadOnlyList<string> FindUsb()
    {
        var present = new HashSet<string>(SerialPort.GetPortNames(), StringComparer.OrdinalIgnoreCase);
        if (present.Count == 0) return Array.Empty<string>();
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var search = new ManagementObjectSearcher(
            "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass = 'Ports'"))
        using (var devices = search.Get())
            foreach (ManagementBaseObject deviceObject in devices)
                using (deviceObject)
                {
                    if (deviceObject["PNPDeviceID"] is not string id || !EspInterface.IsMatch(id)) continue;
                    string port = ComCaption.Match(deviceObject["Name"] as string ?? "").Groups[1].Value;
                    if (present.Contains(port) && IsApplicationReceiver(id)) result.Add(port.ToUpperInvariant());
                }
        return result.OrderBy(port => port.Length).ThenBy(port => port, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Accepts the id itself, or walks at most six parents; the walk stops with false on any API
    /// error or on an ancestor without the 303A vendor/product prefix.
    /// </summary>
    private static bool IsApplicationReceiver(string id)
    {
        if (ApplicationId.IsMatch(id)) return true;
        // A full SerialNumber can exceed the CM API buffer; the standard parent is
        // the device USB\VID_303A&PID_*\GPSA<12 hex> serial container.
        if (CM_Locate_DevNode(out uint node, id, 0) != 0) return false;
        var parentId = new StringBuilder(512);
        for (int depth = 0; depth < 6; depth++)
        {
            if (CM_Get_Parent(out uint parent, node, 0) != 0) return false;
            node = parent;
            parentId.Clear();
            if (CM_Get_Device_ID(node, parentId, parentId.Capacity, 0) != 0) return false;
            if (!EspInterface.IsMatch(parentId.ToString())) return false;
            if (ApplicationId.IsMatch(parentId.ToString())) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads STATUS first and, only when usbAutoNmea is false, sends mode 0 for reported modes 2 or
    /// 4 and mode 1 for mode 3. The baud falls back from usbBaud to baud to 9600, so a reply of
    /// {"baud":115200} alone yields 115200.
    /// </summary>
    internal static Task<int> ConfigureUsbAsync(string port, CancellationToken token) => Task.Run(() =>
    {
        var status = QueryUsb(port, "STATUS", token);
        if (!status.UsbAutoNmea)
        {
            if (status.OutputMode is 2 or 4)
                status = ChangeUsbOutput(port, 0, token);
            else if (status.OutputMode == 3)
                status = ChangeUsbOutput(port, 1, token);
        }
        int baud = status.UsbBaud ?? status.LegacyBaud ?? DefaultUsbBaud;
        if (baud is < 1200 or > 1_000_000)
            throw new InvalidDataException("Aygıtın bildirdiği USB baud değeri geçersiz.");
        return baud;
    }, token);

    internal static Task SetUsbOutputAsync(string port, int mode, CancellationToken token)
    {
        // The mode is checked before Task.Run, so a bad value throws directly to the caller rather
        // than inside the returned task.
        if (mode is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(mode));
        return Task.Run(() =>
        {
            ChangeUsbOutput(port, mode, token);
        }, token);
    }

    /// <summary>
    /// Sends "VIEW output&lt;n&gt;" and fails unless the reply reports the same mode and no
    /// outputError.
    /// </summary>
    private static UsbStatus ChangeUsbOutput(string port, int mode, CancellationToken token)
    {
        var status = QueryUsb(port, "VIEW output" + mode.ToString(System.Globalization.CultureInfo.InvariantCulture), token);
        if (status.OutputMode != mode || status.OutputError == true)
            throw new IOException("Cihaz NMEA çıkış değişikliğini doğrulamadı.");
        return status;
    }

    private static UsbStatus QueryUsb(string portName, string command, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The port is searched again so a command is written only to a port still identified as
        // the receiver.
        if (!FindUsb().Contains(portName, StringComparer.OrdinalIgnoreCase))
            throw new IOException("Seçilen COM bağlantısında CyviTec bulunamadı.");
        // The short ReadTimeout makes each read return quickly, letting ReadUsbJson check
        // cancellation and its own deadline between bytes.
        using (var port = new SerialPort(portName, DefaultUsbBaud, Parity.None, 8, StopBits.One)
        { DtrEnable = true, RtsEnable = false, ReadTimeout = 150, WriteTimeout = 800 })
        {
            port.Open();
            // Let the ESP32 USB CDC stack attach the reopened endpoint before the
            // first status line is parsed as a transient JSON response.
            if (token.WaitHandle.WaitOne(150)) token.ThrowIfCancellationRequested();
            // The leading newline puts the command on a line of its own.
            port.Write("\nP02 " + command + "\n");
            return DecodeUsbStatus(ReadUsbJson(port.ReadByte, TimeSpan.FromSeconds(3), token));
        }
    }

    /// <summary>
    /// Collects text lines until one contains "P02 JSON &lt;n&gt;" and then returns exactly the
    /// next n raw bytes; text before the marker is ignored, so "log P02 JSON 42" leads to a 42-byte
    /// payload.
    /// </summary>
    internal static byte[] ReadUsbJson(Func<int> readByte, TimeSpan timeout, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        var line = new StringBuilder(128);
        byte[]? payload = null;
        int offset = 0;
        while (clock.Elapsed < timeout)
        {
            token.ThrowIfCancellationRequested();
            int value;
            // A per-read timeout is retried until the overall timeout; a negative value ends the
            // loop and produces a TimeoutException.
            try { value = readByte(); }
            catch (TimeoutException) { continue; }
            if (value < 0) break;
            if (payload is not null)
            {
                payload[offset++] = (byte)value;
                if (offset == payload.Length) return payload;
            }
            else if (value == '\n')
            {
                string text = line.ToString().TrimEnd('\r');
                int marker = text.LastIndexOf("P02 JSON ", StringComparison.Ordinal);
                if (marker >= 0)
                {
                    // NumberStyles.None rejects signs and spaces, and lengths outside 2 to 16384
                    // are refused before any buffer is allocated.
                    if (!int.TryParse(text.Substring(marker + "P02 JSON ".Length), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out int length)
                        || length is < 2 or > 16_384)
                        throw new InvalidDataException("Cihazın USB durum yanıtı geçersiz.");
                    payload = new byte[length];
                }
                line.Clear();
            }
            else
            {
                // Caps line memory: at 256 characters the first 128 are dropped, so a marker at
                // the end of a long line is still found.
                if (line.Length == 256) line.Remove(0, 128);
                line.Append((char)value);
            }
        }
        // If cancellation caused the exit, the caller gets OperationCanceledException instead of
        // the timeout.
        token.ThrowIfCancellationRequested();
        throw new TimeoutException("ESP USB durum yanıtı alınamadı.");
    }

    private static UsbStatus DecodeUsbStatus(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes, false);
            var serializer = new DataContractJsonSerializer(typeof(UsbStatus));
            var status = (UsbStatus?)serializer.ReadObject(stream);
            if (status is not null) return status;
        }
        catch (SerializationException) { }
        throw new InvalidDataException("Cihazın USB durum yanıtı okunamadı.");
    }

    internal static async Task VerifyWifiAsync(string host, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("GPS adresi boş.", nameof(host));
        using var client = new TcpClient();
        // Cancel the blocking socket immediately on either caller cancellation or the
        // protocol deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        // Closing the client makes any pending connect or read fail at once when either token
        // fires.
        using var closeOnCancel = deadline.Token.Register(() => client.Close());
        try
        {
            await TransportWait.WithCancellation(client.ConnectAsync(host.Trim(), WifiPort), deadline.Token)
                .ConfigureAwait(false);
            if (!await ContainsNmeaAsync(client.GetStream(), deadline.Token).ConfigureAwait(false))
                throw new IOException("Wi-Fi bağlantısı geçerli NMEA verisi göndermedi.");
        }
        catch (Exception) when (deadline.IsCancellationRequested)
        {
            // Any failure after the linked token fired is reported as caller cancellation if the
            // caller's token is set, otherwise as the eight-second timeout.
            token.ThrowIfCancellationRequested();
            throw new TimeoutException("GPS Wi-Fi üzerinden geçerli NMEA verisi göndermedi.");
        }
    }

    /// <summary>
    /// Returns true once one complete valid sentence has been framed and false if the stream ends
    /// first; the rest of that chunk is still fed.
    /// </summary>
    internal static async Task<bool> ContainsNmeaAsync(Stream stream, CancellationToken token)
    {
        var framer = new NmeaFramer();
        var buffer = new byte[1024];
        bool found = false;
        while (!found)
        {
            int read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
            if (read == 0) return false;
            framer.Feed(buffer, read, _ => found = true);
        }
        return true;
    }
}

internal static class TransportWait
{
    /// <summary>
    /// Stops waiting when the token fires without cancelling the task itself; if the task finishes
    /// first, awaiting it passes on its result or exception.
    /// </summary>
    internal static async Task WithCancellation(Task task, CancellationToken token)
    {
        if (!task.IsCompleted)
        {
            var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (token.Register(() => cancelled.TrySetResult(true)))
                if (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false) != task)
                {
                    // The abandoned task may still fault later, so this continuation reads its
                    // exception to keep it from going unobserved.
                    task.ContinueWith(static failed => _ = failed.Exception,
                        TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled |
                        TaskContinuationOptions.NotOnRanToCompletion);
                    token.ThrowIfCancellationRequested();
                }
        }
        await task.ConfigureAwait(false);
    }
}

/// <summary>
/// The partial sentence and its length survive between Feed calls, so a sentence split across
/// chunks is reassembled. A '$' or '!' always restarts it, bytes before any start are skipped, and
/// anything longer than 161 bytes is dropped.
/// </summary>
internal sealed class NmeaFramer
{
    private const int MaxSentence = 160;
    private readonly byte[] partial = new byte[MaxSentence + 1];
    private int length;

    internal void Feed(byte[] chunk, int count, Action<byte[]> emit)
    {
        for (int i = 0; i < count; i++)
        {
            byte value = chunk[i];
            if (value is (byte)'$' or (byte)'!') { partial[0] = value; length = 1; continue; }
            if (length > 0 && value == '\n')
            {
                // A trailing '\r' is removed before validation and CR LF is appended afterwards,
                // so every sentence is emitted with the same ending.
                int size = partial[length - 1] == '\r' ? length - 1 : length;
                length = 0;
                if (!IsValid(size)) continue;
                var exact = new byte[size + 2];
                Buffer.BlockCopy(partial, 0, exact, 0, size);
                exact[size] = (byte)'\r'; exact[size + 1] = (byte)'\n';
                emit(exact);
                continue;
            }
            if (length == 0) continue;
            if (length < partial.Length) partial[length++] = value;
            else length = 0;
        }
    }

    private bool IsValid(int size)
    {
        // Size spans the start character through the second checksum digit. Example: "$A*41" has
        // size 5, '*' at index 2, and the XOR of 'A' is 0x41, so it is accepted.
        if (size < 5 || size > MaxSentence || partial[size - 3] != (byte)'*') return false;
        int high = Hex(partial[size - 2]), low = Hex(partial[size - 1]);
        if (high < 0 || low < 0) return false;
        int check = 0;
        for (int i = 1; i < size - 3; i++)
        {
            byte value = partial[i];
            if (value < 32 || value > 126 || value == (byte)'*') return false;
            check ^= value;
        }
        return check == ((high << 4) | low);
    }

    private static int Hex(byte value)
    {
        if (value is >= (byte)'0' and <= (byte)'9') return value - (byte)'0';
        // Setting bit 0x20 folds uppercase to lowercase, so 'F' (0x46) becomes 'f' (0x66) and
        // gives 15.
        value |= 0x20;
        if (value is < (byte)'a' or > (byte)'f') return -1;
        return value - (byte)'a' + 10;
    }
}
