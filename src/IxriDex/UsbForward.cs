using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyviTec;

namespace IxriDex
{
    /// <summary>
    /// An adb forward from a free local TCP port to the phone's LanPort over USB.
    /// </summary>
    internal sealed class UsbForward : IDisposable
    {
        /// <summary>
        /// Windows finds adb beside IxriDex.exe or on PATH.
        /// </summary>
        private const string Adb = "adb";
        internal int Port { get; }

        private UsbForward(int port)
        {
            Port = port;
        }

        /// <summary>
        /// adb's own message (no device, unauthorized, not found) comes back as an IOException.
        /// </summary>
        internal static async Task<UsbForward> OpenUsbAsync(CancellationToken token)
        {
            string output = (await HelperProcess.RunAsync(Adb, "forward tcp:0 tcp:" + BridgeWindow.LanPort, token)
                .ConfigureAwait(false)).Trim();
            if (!Int32.TryParse(output, NumberStyles.None, CultureInfo.InvariantCulture, out int port))
                throw new IOException(output);
            return new UsbForward(port);
        }

        /// <summary>
        /// A forward that can no longer be removed (the phone was unplugged) is left to adb.
        /// </summary>
        public void Dispose()
        {
            try { HelperProcess.RunAsync(Adb, "forward --remove tcp:" + Port, CancellationToken.None).Wait(); }
            catch (AggregateException) { }
        }
    }
}
