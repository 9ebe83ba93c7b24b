using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CyviTec;

/// <summary>
/// Copies the phone's accepted NMEA sentences, unchanged, to the write end of a COM pair (8N1) and
/// reports the position kind of each sentence that has one.
/// </summary>
internal sealed class SerialRelay : IDisposable
{
    private readonly Stream input;
    private readonly SerialPort port;
    private readonly CancellationTokenSource stop;
    private readonly Task run;

    private SerialRelay(Stream input, SerialPort port, CancellationToken token, Action<PhonePosition> changed, Action ended)
    {
        this.input = input;
        this.port = port;
        stop = CancellationTokenSource.CreateLinkedTokenSource(token);
        // A pending read ignores its token on .NET Framework; closing the input ends it.
        stop.Token.Register(input.Dispose);
        run = Task.Run(() => RelayAsync(stop.Token, changed, ended));
    }

    /// <summary>
    /// A busy port's UnauthorizedAccessException reaches the caller.
    /// </summary>
    internal static SerialRelay StartPosition(Stream input, string writePort, int baud, CancellationToken token,
        Action<PhonePosition> changed, Action ended) =>
        new(input, Open(writePort, baud), token, changed, ended);

    internal static async Task<SerialRelay> StartPositionAsync(string host, int port, string writePort, int baud,
        CancellationToken token, Action<PhonePosition> changed, Action ended)
    {
        var serial = Open(writePort, baud);
        var client = new TcpClient();
        try
        {
            await TransportWait.WithCancellation(client.ConnectAsync(host, port), token).ConfigureAwait(false);
            return new SerialRelay(client.GetStream(), serial, token, changed, ended);
        }
        catch
        {
            client.Close();
            serial.Dispose();
            throw;
        }
    }

    private static SerialPort Open(string name, int baud)
    {
        var port = new SerialPort(name, baud, Parity.None, 8, StopBits.One);
        port.Open();
        return port;
    }

    private async Task RelayAsync(CancellationToken token, Action<PhonePosition> changed, Action ended)
    {
        var buffer = new byte[1024];
        var framer = new NmeaFramer();
        try
        {
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                framer.Feed(buffer, read, sentence =>
                {
                    if (!PhoneGps.IsOutput(sentence)) return;
                    port.Write(sentence, 0, sentence.Length);
                    if (PhoneGps.Position(sentence) is PhonePosition position) changed(position);
                });
        }
        // A failed input or port ends the relay like a closed input; the caller reconnects.
        catch (Exception) { }
        // Dispose and cancellation end the relay without reporting it.
        if (!token.IsCancellationRequested) ended();
    }

    public void Dispose()
    {
        stop.Cancel();
        port.Dispose();
        // The reading task still holds the token, so the source is released after it ends.
        run.ContinueWith(_ => stop.Dispose(), TaskScheduler.Default);
    }
}
