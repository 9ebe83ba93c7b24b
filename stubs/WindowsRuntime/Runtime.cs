// Stand-in for the Windows Runtime (Windows only; its contracts package is not served here): the
// async types, sockets and buffers that IxriDex and CyviTec call, in the same names and shapes.
// An RFCOMM channel is a TCP connection to a host:port on this machine (see Devices.cs).
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public interface IAsyncAction { }

    public interface IAsyncOperation<TResult> { }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    /// <summary>
    /// Starts its work at once, as the Windows Runtime does; AsTask's token cancels it.
    /// </summary>
    internal sealed class Operation<TResult> : IAsyncOperation<TResult>, IAsyncAction
    {
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private readonly Task<TResult> work;

        internal Operation(System.Func<CancellationToken, Task<TResult>> start) { work = Run(start); }

        internal Operation(TResult result) : this(_ => Task.FromResult(result)) { }

        private async Task<TResult> Run(System.Func<CancellationToken, Task<TResult>> start)
        {
            try { return await start(cancel.Token).ConfigureAwait(false); }
            catch (System.Exception) when (cancel.IsCancellationRequested) { throw new System.OperationCanceledException(cancel.Token); }
        }

        internal async Task<TResult> AsTask(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            using (token.Register(cancel.Cancel))
                return await work.ConfigureAwait(false);
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source, CancellationToken cancellationToken) =>
            ((Operation<TResult>)source).AsTask(cancellationToken);

        /// <summary>
        /// Only an Operation&lt;bool&gt; works here, while the real extension accepts any
        /// IAsyncAction.
        /// </summary>
        public static Task AsTask(this IAsyncAction source, CancellationToken cancellationToken) =>
            ((Operation<bool>)source).AsTask(cancellationToken);
    }
}

namespace System.IO
{
    public static class WindowsRuntimeStreamExtensions
    {
        /// <summary>
        /// Only a NetworkInput gets through here, and any other IInputStream fails the cast,
        /// whereas the real extension wraps any Windows Runtime input stream.
        /// </summary>
        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => ((NetworkInput)windowsRuntimeStream).Stream;
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : System.IDisposable { }

    public interface IBuffer { }

    internal sealed class NetworkInput : IInputStream
    {
        internal readonly System.IO.Stream Stream;
        internal NetworkInput(System.IO.Stream stream) { Stream = stream; }
        public void Dispose() { Stream.Dispose(); }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;
        internal ByteBuffer(byte[] bytes) { Bytes = bytes; }
    }

    public sealed class DataReader : System.IDisposable
    {
        private readonly byte[] bytes;
        private int position;

        private DataReader(byte[] bytes) { this.bytes = bytes; }

        public static DataReader FromBuffer(IBuffer buffer) => new DataReader(((ByteBuffer)buffer).Bytes);

        public uint UnconsumedBufferLength => (uint)(bytes.Length - position);

        public byte ReadByte() => bytes[position++];

        /// <summary>
        /// UTF-8, the reader's default: one code unit is one byte.
        /// </summary>
        public string ReadString(uint codeUnitCount)
        {
            var text = Encoding.UTF8.GetString(bytes, position, (int)codeUnitCount);
            position += (int)codeUnitCount;
            return text;
        }

        public void Dispose() { }
    }
}

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName) { RawName = hostName; }
        public string RawName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel { BluetoothEncryptionWithAuthentication }

    /// <summary>
    /// The service name is the TCP port that stands for the RFCOMM channel.
    /// </summary>
    public sealed class StreamSocket : System.IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        public IInputStream InputStream { get; private set; }

        /// <summary>
        /// The protection level is ignored here, unlike the real socket, which applies the
        /// requested protection. The service name must parse as a port number, or int.Parse throws
        /// FormatException.
        /// </summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName, SocketProtectionLevel protectionLevel) =>
            new Operation<bool>(async cancel =>
            {
                using (cancel.Register(client.Close))
                    await client.ConnectAsync(remoteHostName.RawName, int.Parse(remoteServiceName)).ConfigureAwait(false);
                InputStream = new NetworkInput(client.GetStream());
                return true;
            });

        public void Dispose() { client.Close(); }
    }
}
