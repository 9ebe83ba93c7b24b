using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace CyviTec;

/// <summary>
/// Republishes sentences to every client connected to a loopback TCP port.
/// </summary>
internal sealed class NmeaTcpBridge : IDisposable
{
    private readonly TcpListener listener;
    private readonly List<TcpClient> clients = new();
    internal int Port { get; }

    /// <summary>
    /// Port 0 takes a free port.
    /// </summary>
    internal NmeaTcpBridge(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        // Stopping the listener ends the loop through the filtered catch.
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                lock (clients) clients.Add(client);
            }
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// A client whose write fails is closed and dropped.
    /// </summary>
    internal void Publish(byte[] sentence)
    {
        lock (clients)
            clients.RemoveAll(client =>
            {
                try { client.GetStream().Write(sentence, 0, sentence.Length); return false; }
                catch (Exception error) when (error is IOException or InvalidOperationException or ObjectDisposedException)
                {
                    client.Close();
                    return true;
                }
            });
    }

    public void Dispose()
    {
        listener.Stop();
        lock (clients)
        {
            foreach (var client in clients) client.Close();
            clients.Clear();
        }
    }
}
