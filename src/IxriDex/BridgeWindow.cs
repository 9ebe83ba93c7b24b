/*
 * Relays GPS position data from an Android phone into the writing end of a virtual COM port pair,
 * so another program can read NMEA sentences from the other end. The phone can be reached over LAN
 * TCP, over USB through a forwarded local port, or over Bluetooth. Connecting validates the input,
 * opens or waits for the COM pair and saves settings to the current user's registry. It then
 * loops: RelayAsync opens a transport and a SerialRelay and waits until the relay ends or is
 * cancelled, ReleaseTransport tears it down, and after a pause the loop retries. A shared
 * generation counter ties UI callbacks to one relay run, and a non-null attempt marks a connection
 * in progress.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using CyviTec;

namespace IxriDex
{
    internal sealed class BridgeWindow : Form
    {
        /// <summary>
        /// Passed to SerialRelay for the write port, and shown with 8N1 in the status text.
        /// </summary>
        internal const int Baud = 38400;
        /// <summary>
        /// TCP port for the LAN route. LanHost strips this suffix if the user typed it, and the USB
        /// route replaces it with forward.Port.
        /// </summary>
        internal const int LanPort = 50111;
        internal const string PairName = "IxriDex Android";
        /// <summary>
        /// Route indices. They must match the order of the items added to route in the constructor,
        /// and LoadSettings accepts only values from 0 to Bluetooth.
        /// </summary>
        private const int Lan = 0, Usb = 1, Bluetooth = 2;
        private const string SettingsKey = @"Software\SELLEZO\GPS Tool\Windows";
        /// <summary>
        /// Non-null exactly while ConnectAsync runs. Cancelling it through Stop ends the reconnect
        /// loop, and UpdateControls treats null as idle.
        /// </summary>
        private CancellationTokenSource attempt;
        private SerialRelay relay;
        private UsbForward forward;
        private AndroidBluetooth bluetooth;
        private PortPair pair;
        /// <summary>
        /// UTC time of the last position callback. DateTime.MinValue means none has arrived in the
        /// current relay, which keeps the monitor from warning before the first sentence.
        /// </summary>
        private DateTime lastSentence;
        /// <summary>
        /// Raised by each RelayAsync start, after each loop pass and by Stop. Dispatch runs a
        /// callback only if the id it captured still equals this value.
        /// </summary>
        private int generation;
        /// <summary>
        /// True while RefreshBluetoothAsync awaits the device list. It blocks overlapping scans and
        /// disables the phone picker.
        /// </summary>
        private bool scanning;
        private static readonly Color Navy = Color.FromArgb(15, 35, 48),
            Muted = Color.FromArgb(65, 89, 101),
            Teal = Color.FromArgb(0, 100, 91);
        private readonly ComboBox route = Picker(), writePort = Picker(), readPort = Picker(), pairedPhone = Picker();
        private readonly TextBox address = new TextBox();
        private readonly Label phoneLabel = new Label { Text = "Telefon", AutoSize = true, Anchor = AnchorStyles.Left },
                               routeHint = new Label { AutoSize = true, ForeColor = Muted, MaximumSize = new Size(505, 0) },
                               status = new Label { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10), BackColor = Color.White };
        private readonly Button connect = Button("Bağlan"), disconnect = Button("Durdur"),
                                refresh = Button("Yenile"), copy = Button("OpenCPN COM’u kopyala");
        private readonly System.Windows.Forms.Timer monitor = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// lastPhone is the Bluetooth device id read from the registry or saved on the last
        /// connect. A scan uses it to preselect that phone.
        /// </summary>
        private string lastNmea = "", lastPhone = "";

        internal BridgeWindow()
        {
            Text = "IxriDex · Windows";
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10);
            ClientSize = new Size(600, 540);
            MinimumSize = new Size(560, 575);
            ForeColor = Navy;
            BackColor = Color.FromArgb(242, 247, 249);

            var title = new Label { Text = "IxriDex", Dock = DockStyle.Top, Height = 39,
                ForeColor = Color.White, Font = new Font("Segoe UI", 22, FontStyle.Bold) };
            var subtitle = new Label { Text = "Android GPS → Windows COM → OpenCPN", Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(174, 225, 217) };
            var header = new Panel { Dock = DockStyle.Top, Height = 94, Padding = new Padding(20, 12, 18, 8), BackColor = Navy };
            // The Fill subtitle is added before the Top title so docking places the title first
            // and the subtitle takes the remaining header space; content and header are added in
            // that order for the same reason.
            header.Controls.Add(subtitle); header.Controls.Add(title);

            var content = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20, 14, 20, 14), ColumnCount = 2, RowCount = 9 };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 158));
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            route.Items.AddRange(new object[] { "Wi-Fi / LAN", "USB / ADB", "Bluetooth" });
            // Set before the change handler is attached, so this default starts no scan;
            // LoadSettings may override it.
            route.SelectedIndex = Usb;
            address.AccessibleName = "Telefonun IPv4 adresi"; address.MaxLength = 28;
            pairedPhone.AccessibleName = "Eşleşmiş telefon";
            // Holds the address box and the phone picker in one cell; UpdateControls makes only
            // one of them visible, according to the route.
            var endpoint = new Panel();
            pairedPhone.Dock = address.Dock = DockStyle.Fill;
            endpoint.Controls.Add(pairedPhone); endpoint.Controls.Add(address);
            AddInput(content, 0, "Bağlantı", route);
            // Row 1 is filled by hand, so its style is added here. Row styles are appended in
            // order, so this call must stay between the row 0 and row 2 calls.
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            endpoint.Dock = DockStyle.Fill; endpoint.Padding = new Padding(0, 5, 0, 0);
            content.Controls.Add(phoneLabel, 0, 1); content.Controls.Add(endpoint, 1, 1);
            AddInput(content, 2, "COM yazma ucu", writePort);
            AddInput(content, 3, "OpenCPN COM ucu", readPort);
            AddFull(content, 4, routeHint, SizeType.Absolute, 59);
            var guide = new LinkLabel { AutoSize = true, Text = "USB, Bluetooth ve COM kurulum yardımı", LinkColor = Teal };
            guide.LinkClicked += delegate
            {
                // Opens the help page next to the executable if it exists, otherwise a web page.
                // UseShellExecute lets the shell choose the handler, and a failure is shown as an
                // error status.
                var page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Basla.html");
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(File.Exists(page) ? page : "https://www.serialloom.com/docs/") { UseShellExecute = true }); }
                catch (Exception error) { ShowStatus(error.Message, true); }
            };
            AddFull(content, 5, guide, SizeType.Absolute, 23);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            connect.BackColor = Teal; connect.ForeColor = Color.White; connect.FlatAppearance.BorderSize = 0;
            actions.Controls.AddRange(new Control[] { connect, disconnect, refresh });
            AddFull(content, 6, actions, SizeType.Absolute, 43);
            copy.Dock = DockStyle.Left;
            AddFull(content, 7, copy, SizeType.Absolute, 34);
            AddFull(content, 8, status, SizeType.Percent, 100);
            Controls.Add(content); Controls.Add(header); AcceptButton = connect;

            // These handlers are attached before LoadSettings, so restoring a saved Bluetooth
            // route there runs UpdateControls and starts a scan.
            route.SelectedIndexChanged += async delegate { UpdateControls(); if (route.SelectedIndex == Bluetooth) await RefreshBluetoothAsync(); };
            pairedPhone.SelectedIndexChanged += delegate { UpdateControls(); };
            refresh.Click += async delegate { RefreshPorts(); if (route.SelectedIndex == Bluetooth) await RefreshBluetoothAsync(); };
            connect.Click += async delegate { await ConnectAsync(); };
            disconnect.Click += delegate { Stop("COM aktarımı durduruldu."); };
            copy.Click += delegate { if (pair != null) Clipboard.SetText(pair.ReadPort); };
            monitor.Tick += delegate
            {
                // Warns only when a relay exists, at least one sentence has arrived since it
                // started, and more than 6 s have passed. With a last sentence at t, the warning
                // appears on the first one-second tick after t+6 s.
                if (relay != null && lastSentence != DateTime.MinValue && DateTime.UtcNow - lastSentence > TimeSpan.FromSeconds(6))
                    ShowLink("NMEA akışı bekleniyor. Telefonda paylaşım durumunu kontrol edin.");
            };
            // Cancels any connection and releases the transport without writing a status message
            // to the closing window.
            FormClosing += delegate { Stop(null); };
            LoadSettings();
            // If LoadSettings already started a scan, the scanning guard makes this one return at
            // once.
            Shown += async delegate { if (route.SelectedIndex == Bluetooth) await RefreshBluetoothAsync(); };
            UpdateControls();
            ShowStatus("Telefonun paylaşım türünü seçin ve Bağlan’a basın. OpenCPN girişini ilk bağlantıda kurun.");
        }

        /// <summary>
        /// Appends a fixed 36-pixel row with the caption in column 0 and the field stretched across
        /// column 1. The caption becomes the accessible name unless one is already set. Calls must
        /// come in row order, because row styles are appended, not indexed.
        /// </summary>
        private static void AddInput(TableLayoutPanel layout, int row, string caption, Control field)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            var label = new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left };
            field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            if (String.IsNullOrEmpty(field.AccessibleName)) field.AccessibleName = caption;
            layout.Controls.Add(label, 0, row); layout.Controls.Add(field, 1, row);
        }

        /// <summary>
        /// Spans both columns and sizes the row as given. It has the same row-order requirement as
        /// AddInput.
        /// </summary>
        private static void AddFull(TableLayoutPanel layout, int row, Control control, SizeType sizing, float size)
        {
            layout.RowStyles.Add(new RowStyle(sizing, size));
            layout.Controls.Add(control, 0, row); layout.SetColumnSpan(control, 2);
        }

        private static ComboBox Picker()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        }

        private static Button Button(string text)
        {
            return new Button { Text = text, AutoSize = true, Height = 33, FlatStyle = FlatStyle.Flat };
        }

        /// <summary>
        /// Re-reads the system COM names, sorted case-insensitively. Explicit arguments win;
        /// otherwise each picker keeps its current text.
        /// </summary>
        private void RefreshPorts(string writer = null, string reader = null)
        {
            var ports = SerialPort.GetPortNames().OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
            Fill(writePort, ports, writer ?? writePort.Text);
            Fill(readPort, ports, reader ?? readPort.Text);
        }

        /// <summary>
        /// Index 0 is an empty entry meaning no port. A selection missing from the list but shaped
        /// like COMn with n &gt; 0 is appended, so a saved port that is absent now stays selected:
        /// "COM12" is added at the end, while "XYZ" or "COM0" falls back to the empty entry.
        /// </summary>
        private static void Fill(ComboBox picker, string[] ports, string selected)
        {
            picker.BeginUpdate(); picker.Items.Clear(); picker.Items.Add("");
            picker.Items.AddRange(ports);
            int found = picker.FindStringExact(selected);
            if (found < 0 && selected.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && Int32.TryParse(selected.Substring(3), out int selectedNumber) && selectedNumber > 0)
                found = picker.Items.Add(selected);
            picker.SelectedIndex = found >= 0 ? found : 0; picker.EndUpdate();
        }

        private void UpdateControls()
        {
            // Every enabled state is derived from attempt, route, scanning, the phone selection
            // and pair. Call this after any of them changes.
            bool idle = attempt == null;
            bool lan = route.SelectedIndex == Lan;
            bool bluetoothSelected = route.SelectedIndex == Bluetooth;
            route.Enabled = writePort.Enabled = readPort.Enabled = refresh.Enabled = idle;
            // A Bluetooth connect needs a selected phone. After a scan that finds several phones
            // and no remembered one, the index is -1 and Connect stays disabled.
            connect.Enabled = idle && (!bluetoothSelected || pairedPhone.SelectedIndex >= 0);
            phoneLabel.Text = lan ? "Telefon adresi" : "Telefon";
            address.Visible = lan; pairedPhone.Visible = bluetoothSelected;
            address.Enabled = idle && lan;
            pairedPhone.Enabled = idle && bluetoothSelected && !scanning;
            copy.Enabled = pair != null; disconnect.Enabled = !idle;
            routeHint.Text = lan ? "Telefonun Wi-Fi / LAN adresini girin. Ağ isteğini telefondan onaylayın."
                : bluetoothSelected ? "Eşleşmiş telefonu seçin. Telefonda Bluetooth paylaşımını açın."
                : "Veri kablosunu takın ve telefonda USB paylaşımını açın. İlk bağlantıda USB hata ayıklamayı onaylayın.";
        }

        private async Task RefreshBluetoothAsync()
        {
            // Skipped during a connection so the phone list, and the device id taken from it, stay
            // fixed.
            if (scanning || attempt != null) return;
            scanning = true;
            // Prefers the phone selected now, else the one saved in settings.
            var selected = (pairedPhone.SelectedItem as PairedPhone)?.Id ?? lastPhone;
            UpdateControls();
            try
            {
                // The scan is abandoned after 8 seconds. The resulting exception is shown only if
                // Bluetooth is still the chosen route.
                using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    var phones = await AndroidBluetooth.PairedPhonesAsync(timeout.Token);
                    // The window may have closed while the scan was awaited.
                    if (IsDisposed) return;
                    pairedPhone.Items.Clear();
                    pairedPhone.Items.AddRange(phones.Select(device => (object)new PairedPhone(device)).ToArray());
                    int selectedIndex = Array.FindIndex(phones, device => device.Id == selected);
                    // Picks the remembered id if found, else the only phone when exactly one is
                    // paired, else none.
                    pairedPhone.SelectedIndex = selectedIndex >= 0 ? selectedIndex : phones.Length == 1 ? 0 : -1;
                    if (route.SelectedIndex == Bluetooth && phones.Length == 0)
                        ShowStatus("Windows Bluetooth ayarlarından telefonu eşleştirin, ardından Yenile’ye basın.");
                }
            }
            catch (Exception error) { if (!IsDisposed && route.SelectedIndex == Bluetooth) ShowStatus(error.Message, true); }
            finally { scanning = false; if (!IsDisposed) UpdateControls(); }
        }
        /// <summary>
        /// A missing key gives null settings and all defaults. Route must be stored as a DWORD: any
        /// other type falls back to USB, as does a value outside 0..2.
        /// </summary>
        private void LoadSettings()
        {
            using (var settings = Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                int selected = (settings?.GetValue("Route") as int?) ?? Usb;
                address.Text = settings?.GetValue("Address") as string ?? "";
                // Must be set before the route changes below, because selecting Bluetooth starts a
                // scan that reads lastPhone.
                lastPhone = settings?.GetValue("BluetoothPhone") as string ?? "";
                RefreshPorts(settings?.GetValue("WritePort") as string, settings?.GetValue("ReadPort") as string);
                route.SelectedIndex = selected >= 0 && selected <= Bluetooth ? selected : Usb;
            }
        }

        /// <summary>
        /// Called only after a COM pair exists, since it reads pair. A null deviceId (LAN or USB)
        /// keeps the phone remembered before.
        /// </summary>
        private void SaveSettings(int selected, string deviceId)
        {
            if (deviceId != null) lastPhone = deviceId;
            using (var settings = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                settings.SetValue("Route", selected); settings.SetValue("Address", address.Text);
                settings.SetValue("BluetoothPhone", lastPhone);
                settings.SetValue("WritePort", pair.WritePort); settings.SetValue("ReadPort", pair.ReadPort);
            }
        }

        internal static string LanHost(string value)
        {
            value = value.Trim();
            string port = ":" + LanPort;
            if (value.EndsWith(port, StringComparison.Ordinal)) value = value.Substring(0, value.Length - port.Length);
            if (!IPAddress.TryParse(value, out IPAddress address) || address.AddressFamily != AddressFamily.InterNetwork
                || address.ToString() != value) throw new InvalidOperationException("Telefonda gösterilen yerel IPv4 adresini yazın.");
            var octets = address.GetAddressBytes();
            // Accepted ranges are 10/8, 172.16/12, 192.168/16 and 169.254/16.
            bool local = octets[0] == 10 || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
                || (octets[0] == 192 && octets[1] == 168) || (octets[0] == 169 && octets[1] == 254);
            if (!local) throw new InvalidOperationException("Telefondaki yerel Wi-Fi, Ethernet veya hotspot adresini kullanın.");
            return address.ToString();
        }

        /// <summary>
        /// The picker displays the device name through ToString, while Id is what gets saved and
        /// used to connect.
        /// </summary>
        private sealed class PairedPhone
        {
            internal readonly string Id;
            private readonly string name;
            internal PairedPhone(DeviceInformation device) { Id = device.Id; name = device.Name; }
            public override string ToString() { return name; }
        }

        /// <summary>
        /// The host is validated and the Bluetooth selection checked before any COM work, so input
        /// errors end the attempt at once. After the pair opens, settings are saved and the loop
        /// reconnects until cancelled. The finally of each pass raises generation and releases the
        /// transport.
        /// </summary>
        private async Task ConnectAsync()
        {
            if (attempt != null) return;
            // Route and device are read once; controls stay disabled while attempt is set.
            int selected = route.SelectedIndex;
            var deviceId = (pairedPhone.SelectedItem as PairedPhone)?.Id;
            using (var cancel = new CancellationTokenSource())
            {
                attempt = cancel; UpdateControls(); ShowStatus("Sanal COM uçları kontrol ediliyor…");
                try
                {
                    string host = selected == Lan ? LanHost(address.Text) : "127.0.0.1";
                    if (selected == Bluetooth && deviceId == null) throw new InvalidOperationException("Eşleşmiş telefonu seçin.");
                    pair = await OpenPairAsync(writePort.Text, readPort.Text, cancel.Token);
                    // Stop may have cancelled while the pair was opening, so this check comes
                    // before settings are saved.
                    cancel.Token.ThrowIfCancellationRequested();
                    SaveSettings(selected, deviceId);
                    RefreshPorts(pair.WritePort, pair.ReadPort); UpdateControls();
                    while (!cancel.IsCancellationRequested)
                    {
                        // A normal return from RelayAsync means the stream ended. Any error other
                        // than cancellation is shown, and the loop retries as well.
                        try { await RelayAsync(selected, host, deviceId, cancel.Token);
                            if (!cancel.IsCancellationRequested) ShowLink("Bağlantı kesildi. Yeniden bağlanılıyor…"); }
                        catch (Exception error) when (!(error is OperationCanceledException) && !cancel.IsCancellationRequested)
                        { ShowLink(error.Message + "\r\nYeniden bağlanılıyor…"); }
                        finally { generation++; ReleaseTransport(); }
                        // Pauses 1.8 s between attempts. Cancellation during the pause throws, and
                        // the outer filter swallows it.
                        await Task.Delay(1800, cancel.Token);
                    }
                }
                catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
                catch (Exception error) { if (!cancel.IsCancellationRequested) ShowStatus(error.Message, true); }
                finally { ReleaseTransport(); pair = null; attempt = null; if (!IsDisposed) UpdateControls(); }
            }
        }

        /// <summary>
        /// When both saved names are given and the pair is absent, starts the helper at
        /// VirtualCom.SerialLoomPath if that file exists and no process with the helper's name is
        /// running. It then polls up to 24 × 250 ms = 6 s for the ports, and defers to
        /// VirtualCom.GetPairAsync whether or not they appeared.
        /// </summary>
        private async Task<PortPair> OpenPairAsync(string writer, string reader, CancellationToken token)
        {
            if (!String.IsNullOrEmpty(writer) && !String.IsNullOrEmpty(reader))
            {
                var saved = new PortPair(writer, reader);
                if (!saved.Present())
                {
                    string loom = VirtualCom.SerialLoomPath;
                    if (File.Exists(loom) && System.Diagnostics.Process.GetProcessesByName("serialloom").Length == 0)
                    {
                        ShowStatus("Kayıtlı COM çifti açılıyor…");
                        var start = new System.Diagnostics.ProcessStartInfo(loom) { UseShellExecute = false,
                            CreateNoWindow = true, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden };
                        using (System.Diagnostics.Process.Start(start)) { }
                    }
                    for (int retry = 0; retry < 24 && !saved.Present(); retry++)
                        await Task.Delay(250, token);
                }
            }
            return await VirtualCom.GetPairAsync(writer, reader, token, PairName);
        }

        /// <summary>
        /// Claims a new generation, opens the transport for the route and starts the relay. It then
        /// waits until the relay signals its end, which returns normally, or until the token is
        /// cancelled, which throws.
        /// </summary>
        private async Task RelayAsync(int selected, string host, string deviceId, CancellationToken token)
        {
            int id = ++generation;
            int port = LanPort;
            // USB connects to the loopback host set by ConnectAsync on the port the forward
            // reports; LAN keeps LanPort.
            if (selected == Usb)
            {
                ShowLink("USB bağlantısı bekleniyor…");
                forward = await UsbForward.OpenUsbAsync(token);
                port = forward.Port;
            }
            else if (selected == Bluetooth)
            {
                ShowLink("Bluetooth paylaşımı bekleniyor…");
                bluetooth = await AndroidBluetooth.ConnectAsync(deviceId, token);
            }
            token.ThrowIfCancellationRequested();
            // Reset so the monitor stays quiet until this relay delivers its first sentence.
            lastSentence = DateTime.MinValue;
            lastNmea = selected == Lan ? "Telefondaki ağ isteğini onaylayın." : "Telefondan NMEA bekleniyor.";
            // Continuations run asynchronously, so the relay's ended callback does not run the
            // rest of ConnectAsync on its own thread.
            var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (token.Register(() => disconnected.TrySetCanceled()))
            {
                // Position callbacks are marshalled to the UI thread by Dispatch, which drops
                // those from an older generation.
                Action<PhonePosition> changed = position => Dispatch(id, delegate
                {
                    lastSentence = DateTime.UtcNow;
                    switch (position)
                    {
                        case PhonePosition.Gnss: lastNmea = "NMEA alınıyor · güncel GPS konumu"; break;
                        case PhonePosition.Estimated: lastNmea = "NMEA alınıyor · tahmini konum"; break;
                        default: lastNmea = "NMEA alınıyor · konum bekleniyor"; break;
                    }
                    ShowLink(lastNmea);
                });
                // TrySetResult ignores calls after the task has already completed or been
                // cancelled.
                Action ended = () => disconnected.TrySetResult(true);
                try {
                    // Bluetooth streams from the connected device's Input; LAN and USB pass the
                    // host and port instead.
                    relay = bluetooth != null
                        ? SerialRelay.StartPosition(bluetooth.Input, pair.WritePort, Baud, token, changed, ended)
                        : await SerialRelay.StartPositionAsync(host, port, pair.WritePort, Baud, token, changed, ended);
                }
                catch (UnauthorizedAccessException error)
                { throw new IOException(pair.WritePort + " yazma ucu açılamadı. OpenCPN’de "
                    + pair.WritePort + " girişini devre dışı bırakın ve " + pair.ReadPort + " üzerinden okuyun.", error); }
                // Checks cancellation again so a Stop during start-up does not leave the timer
                // running.
                token.ThrowIfCancellationRequested(); monitor.Start(); ShowLink(lastNmea);
                await disconnected.Task;
            }
        }

        /// <summary>
        /// The generation is compared on the UI thread when the action runs, not when it is queued.
        /// A callback queued with id 5 after Stop raised generation to 6 does nothing.
        /// </summary>
        private void Dispatch(int id, Action action)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(delegate { if (id == generation && !IsDisposed) action(); })); }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Shows nothing without a COM pair. Otherwise the message is prefixed with the ports, the
        /// baud rate and where to add the read port.
        /// </summary>
        private void ShowLink(string message)
        {
            if (pair != null) ShowStatus(pair.WritePort + " → " + pair.ReadPort + " · " + Baud + " baud"
                + " · 8N1\r\nOpenCPN’de Seri / NMEA 0183 girişine " + pair.ReadPort + " ekleyin.\r\n" + message);
        }

        /// <summary>
        /// Raising generation first invalidates queued callbacks. Cancelling attempt makes
        /// ConnectAsync unwind and run its own finally later. Clearing pair now disables Copy at
        /// once.
        /// </summary>
        private void Stop(string message)
        {
            generation++; attempt?.Cancel(); ReleaseTransport(); pair = null;
            if (message != null && !IsDisposed) ShowStatus(message);
            if (!IsDisposed) UpdateControls();
        }

        /// <summary>
        /// Nulls each field after disposing it, so a second call does nothing. Stop and
        /// ConnectAsync's finally can both call it for the same stop.
        /// </summary>
        private void ReleaseTransport()
        {
            monitor.Stop(); relay?.Dispose(); relay = null;
            forward?.Dispose(); forward = null; bluetooth?.Dispose(); bluetooth = null;
        }

        /// <summary>
        /// Errors use dark red and other messages navy; calls after disposal are ignored.
        /// </summary>
        private void ShowStatus(string message, bool error = false)
        {
            if (IsDisposed) return;
            status.ForeColor = error ? Color.FromArgb(145, 42, 33) : Navy;
            status.Text = message;
        }
    }
}
