/*
 * Finds phones that advertise a DNS-SD service on the local network and relays NMEA sentences from
 * a chosen phone to a local TCP bridge. FindAsync runs a device watcher for a short time, keeping
 * a live map of endpoints that Parse turns into a name and an address. PhoneWifiTransport starts a
 * background loop that connects, feeds received bytes through a framer, publishes output sentences
 * on the bridge and reconnects after each failure. ConnectAsync returns once the first sentence
 * with a fix arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;

namespace CyviTec {
internal sealed class PhoneWifiDevice {
	private const string Instance = "System.Devices.Dnssd.InstanceName";
	private const string HostName = "System.Devices.Dnssd.HostName";
	private const string IpAddress = "System.Devices.IpAddress";
	private const string PortNumber = "System.Devices.Dnssd.PortNumber";
	/// <summary>
	/// Limits the watcher to DNS-SD services in the local domain that carry PhoneGps.ServiceName.
	/// </summary>
	private const string Query = "System.Devices.AepService.ProtocolId:=\"{4526e8c1-8aac-4153-9b16-55e86ada0e54}\" AND System.Devices.Dnssd.Domain:=\"local\" AND System.Devices.Dnssd.ServiceName:=\"" + PhoneGps.ServiceName + "\"";
	internal string Name { get; }
	internal string Address { get; }
	private PhoneWifiDevice(string name, string address) { Name = name; Address = address; }
	public override string ToString() { return Name; }

	internal static async Task<IReadOnlyList<PhoneWifiDevice>> FindAsync(CancellationToken token) {
		var entries = new Dictionary<string, DeviceInformation>();
		DeviceWatcher watcher = DeviceInformation.CreateWatcher(
			Query,
			new[] { Instance, HostName, IpAddress, PortNumber },
			DeviceInformationKind.AssociationEndpointService);
		var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		// Watcher events can arrive on other threads, so every access to entries takes its lock;
		// Updated only changes entries that Added has already stored.
		watcher.Added += (_, item) => { lock (entries) entries[item.Id] = item; };
		watcher.Updated += (_, update) => { lock (entries) { DeviceInformation item; if (entries.TryGetValue(update.Id, out item)) item.Update(update); } };
		watcher.Removed += (_, update) => { lock (entries) entries.Remove(update.Id); };
		watcher.Stopped += (_, __) => done.TrySetResult(true);
		// A COMException from the watcher gives an empty list, unless the token was cancelled.
		try {
			watcher.Start();
			// Waits 3600 ms, or less if the watcher stops on its own; if the token cancels the
			// delay, the next line rethrows that cancellation.
			await Task.WhenAny(Task.Delay(3600, token), done.Task).ConfigureAwait(false);
			token.ThrowIfCancellationRequested();
			// Entries whose instance names match case-insensitively collapse to the first one, and
			// the result is sorted by name.
			lock (entries)
				return entries.Values.Select(Parse).Where(device => device != null)
					.GroupBy(device => device.Name, StringComparer.OrdinalIgnoreCase).Select(group => group.First())
					.OrderBy(device => device.Name).ToArray();
		} catch (COMException) when (!token.IsCancellationRequested) { return Array.Empty<PhoneWifiDevice>(); }
		finally {
			// Stop is only called in these two states, and the finally block runs it on every exit
			// path.
			if (watcher.Status == DeviceWatcherStatus.Started || watcher.Status == DeviceWatcherStatus.EnumerationCompleted)
				watcher.Stop();
		}
	}

	private static PhoneWifiDevice Parse(DeviceInformation item) {
		object port;
		// Compares the ports as strings, so an entry that advertises a different port is skipped;
		// an entry with no port, or a null one, still passes.
		if (item.Properties.TryGetValue(PortNumber, out port) && port != null && !string.Equals(port.ToString(), PhoneGps.WifiPort.ToString(), StringComparison.Ordinal)) return null;
		var instance = Value(item, Instance) as string ?? item.Name;
		if (string.IsNullOrWhiteSpace(instance) || !instance.StartsWith("SELLEZO-iPhone-", StringComparison.OrdinalIgnoreCase)) return null;
		var addresses = Value(item, IpAddress) as IEnumerable<string>;
		// Prefers the first IPv4 literal; if there is none it uses the host name without its
		// trailing dot, so "host.local." becomes "host.local".
		var address = addresses == null ? null : addresses.FirstOrDefault(value => { IPAddress parsed; return IPAddress.TryParse(value, out parsed) && parsed.AddressFamily == AddressFamily.InterNetwork; });
		address = address ?? (Value(item, HostName) as string)?.TrimEnd('.');
		return string.IsNullOrWhiteSpace(address) ? null : new PhoneWifiDevice(instance, address);
	}

	private static object Value(DeviceInformation item, string property) {
		object value;
		return item.Properties.TryGetValue(property, out value) ? value : null;
	}
}

internal sealed class PhoneWifiTransport : IDisposable {
	private readonly NmeaTcpBridge bridge = new NmeaTcpBridge(0);
	private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
	private Task run;
	/// <summary>
	/// Dispose swaps this from 0 to 1, so only the first call does any work.
	/// </summary>
	private int disposed;
	internal int LocalPort { get { return bridge.Port; } }

	internal async Task ConnectAsync(string host, Action<string> status, CancellationToken token) {
		var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
		var running = lifetime.Token;
		// Only lifetime can stop the loop, so it keeps reconnecting after ConnectAsync returns.
		run = Task.Run(() => ReceiveAsync(host, status, started, running));
		using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, running)) {
			deadline.CancelAfter(TimeSpan.FromSeconds(42));
			try {
				await TransportWait.WithCancellation(started.Task, deadline.Token).ConfigureAwait(false);
			}
			catch (OperationCanceledException) when (!token.IsCancellationRequested && !running.IsCancellationRequested) {
				// Only the 42-second deadline becomes a TimeoutException; if the caller's token or
				// Dispose cancels, an OperationCanceledException is thrown instead.
				throw new TimeoutException("iPhone’dan NMEA gelmedi. Aynı Wi-Fi’ye bağlanın ve iPhone’da bilgisayara izin verin.");
			}
		}
	}

	private async Task ReceiveAsync(string host, Action<string> status, TaskCompletionSource<bool> started, CancellationToken token) {
		try {
			while (!token.IsCancellationRequested) {
				using (var client = new TcpClient())
				using (token.Register(client.Close)) {
					try {
						using (var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(token)) {
							attemptTimeout.CancelAfter(TimeSpan.FromSeconds(5));
							using (attemptTimeout.Token.Register(client.Close))
								await client.ConnectAsync(host, PhoneGps.WifiPort).ConfigureAwait(false);
						}
						NetworkStream stream = client.GetStream();
						var buffer = new byte[1024];
						var framer = new NmeaFramer();
						bool receivedPosition = false;
						if (status != null) status("iPhone’da bilgisayara izin verin.");
						while (!token.IsCancellationRequested) {
							int read;
							using (var idle = CancellationTokenSource.CreateLinkedTokenSource(token)) {
								// Idle limit of 34 s before the first fix and 8 s after it; when
								// it expires the client closes, the read throws, and the loop
								// reconnects.
								idle.CancelAfter(TimeSpan.FromSeconds(receivedPosition ? 8 : 34));
								using (idle.Token.Register(client.Close))
									read = await stream.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false);
							}
							// A read of zero bytes means the phone closed the connection.
							if (read == 0) break;
							framer.Feed(buffer, read, sentence => {
								if (!PhoneGps.IsOutput(sentence)) return;
								// Any sentence with a fix completes started, and only the first
								// completion has an effect.
								if (PhoneGps.Fix(sentence).HasValue) { receivedPosition = true; started.TrySetResult(true); }
								bridge.Publish(sentence);
							});
						}
					}
					catch (Exception error) when (error is SocketException || error is IOException || error is OperationCanceledException || error is ObjectDisposedException) {
						// Transport errors end this connection only, and the loop goes on to retry
						// unless the transport is being disposed.
						if (token.IsCancellationRequested) break;
					}
				}
				if (started.Task.IsCompleted) status?.Invoke("iPhone Wi-Fi bağlantısı kesildi. Yeniden bağlanılıyor…");
				// Cancellation during this pause throws, and the outer filter catches it to end
				// the loop.
				await Task.Delay(1500, token).ConfigureAwait(false);
			}
		} catch (OperationCanceledException) when (token.IsCancellationRequested) { }
	}

	public void Dispose() {
		if (Interlocked.Exchange(ref disposed, 1) != 0) return;
		lifetime.Cancel();
		bridge.Dispose();
		if (run == null) lifetime.Dispose();
		else run.ContinueWith(completed => {
			var ignored = completed.Exception;
			lifetime.Dispose();
		}, TaskScheduler.Default);
	}
}
}
