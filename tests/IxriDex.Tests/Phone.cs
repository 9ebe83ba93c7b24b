/*
 * Test helpers: Nmea builds checksummed sentences and holds the sample ones, and Phone is a
 * loopback TCP server that plays a phone's NMEA feed. The assembly attribute runs all test classes
 * one after another. The tests rely on that, since they share a device file, environment
 * variables, the current directory and fixed ports.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriDex.Tests
{
    internal static class Nmea
    {
        /// <summary>
        /// The three RMC samples differ in status (A or V) and in their last field, the mode letter
        /// A, E or N.
        /// </summary>
        internal static readonly string Fix = Sentence("GPRMC,120000.00,A,4100.0000,N,02900.0000,E,5.2,90.0,161226,,,A"),
            Estimated = Sentence("GPRMC,120001.00,A,4100.0010,N,02900.0020,E,5.1,91.0,161226,,,E"),
            NoFix = Sentence("GPRMC,120002.00,V,,,,,,,161226,,,N"),
            Gga = Sentence("GPGGA,120000.00,4100.0000,N,02900.0000,E,1,08,1.0,10.0,M,35.0,M,,"),
            Gsv = Sentence("GPGSV,1,1,01,05,40,083,46");

        /// <summary>
        /// "$" + body + "*" + its checksum + CRLF.
        /// </summary>
        internal static string Sentence(string body) =>
            "$" + body + "*" + body.Aggregate(0, (check, value) => check ^ value).ToString("X2") + "\r\n";
    }

    /// <summary>
    /// The test's own phone on 127.0.0.1: sends the text to the first client, repeated every 100 ms
    /// while repeat is set, then closes that connection.
    /// </summary>
    internal sealed class Phone : IDisposable
    {
        private readonly TcpListener listener;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        internal int Port { get; }

        /// <summary>
        /// Port 0 lets the system choose a free port, which Port reads back after Start.
        /// </summary>
        internal Phone(int port, string text, bool repeat = false)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The serving task is not awaited; the constructor returns as soon as the listener is
            // up.
            _ = ServeAsync(Encoding.ASCII.GetBytes(text), repeat);
        }

        private async Task ServeAsync(byte[] bytes, bool repeat)
        {
            try
            {
                // Only the first client is accepted; later connections are never served.
                using (var client = await listener.AcceptTcpClientAsync())
                    do
                    {
                        await client.GetStream().WriteAsync(bytes, 0, bytes.Length);
                        // Without repeat the text is sent once and the connection is then closed,
                        // which the code under test sees as the end of the feed.
                        if (repeat) await Task.Delay(100, stop.Token);
                    } while (repeat);
            }
            catch (Exception) when (stop.IsCancellationRequested) { }
        }

        public void Dispose()
        {
            // Cancelling first makes the filter already see the cancellation when Stop makes the
            // pending accept throw.
            stop.Cancel();
            listener.Stop();
        }
    }
}
