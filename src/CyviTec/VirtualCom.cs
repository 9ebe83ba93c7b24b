using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyviTec;

/// <summary>
/// The two ends of a virtual null-modem pair: the relay writes to WritePort, OpenCPN reads ReadPort.
/// </summary>
internal sealed class PortPair
{
    internal string WritePort { get; }
    internal string ReadPort { get; }

    internal PortPair(string writer, string reader)
    {
        WritePort = writer;
        ReadPort = reader;
    }

    internal bool Present()
    {
        var ports = SerialPort.GetPortNames();
        return ports.Contains(WritePort, StringComparer.OrdinalIgnoreCase)
            && ports.Contains(ReadPort, StringComparer.OrdinalIgnoreCase);
    }
}

internal static class VirtualCom
{
    /// <summary>
    /// The port-pair helper, SerialLoom, under Program Files.
    /// </summary>
    internal static string SerialLoomPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SerialLoom", "serialloom.exe");

    /// <summary>
    /// A given pair that is present is used as it is. Otherwise SerialLoom is asked for the pair of
    /// that name ("pair NAME" prints its write end, then its read end) and both ends are awaited.
    /// </summary>
    internal static async Task<PortPair> GetPairAsync(string writer, string reader, CancellationToken token, string name)
    {
        if (!string.IsNullOrEmpty(writer) && !string.IsNullOrEmpty(reader))
        {
            var given = new PortPair(writer, reader);
            if (given.Present()) return given;
        }
        string loom = SerialLoomPath;
        if (!File.Exists(loom))
            throw new IOException("Sanal COM çifti için SerialLoom’u kurun. Kurulum yardımına bakın.");
        string[] ends;
        try
        {
            ends = (await HelperProcess.RunAsync(loom, "pair \"" + name + "\"", token).ConfigureAwait(false))
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        }
        catch (IOException error)
        {
            throw new IOException("SerialLoom COM çiftini açamadı: " + error.Message + " Kurulum yardımına bakın.", error);
        }
        if (ends.Length != 2) throw new IOException("SerialLoom COM çiftini bildirmedi. Kurulum yardımına bakın.");
        var pair = new PortPair(ends[0], ends[1]);
        // The ports may appear a little after the answer: up to 40 × 250 ms = 10 s.
        for (int retry = 0; retry < 40 && !pair.Present(); retry++)
            await Task.Delay(250, token).ConfigureAwait(false);
        if (!pair.Present())
            throw new IOException(pair.WritePort + " / " + pair.ReadPort + " COM çifti görünmedi. Kurulum yardımına bakın.");
        return pair;
    }
}

internal static class HelperProcess
{
    /// <summary>
    /// Runs a helper program to its end and returns what it printed. A failure to start or a
    /// non-zero exit becomes an IOException with the program's own message; cancellation ends it.
    /// </summary>
    internal static async Task<string> RunAsync(string file, string arguments, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo(file, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        Process process;
        try { process = Process.Start(start); }
        catch (Win32Exception error) { throw new IOException(file + ": " + error.Message, error); }
        using (process)
        using (token.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
        {
            var error = process.StandardError.ReadToEndAsync();
            string output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
            string message = (await error.ConfigureAwait(false) + output).Trim();
            process.WaitForExit();
            token.ThrowIfCancellationRequested();
            if (process.ExitCode != 0) throw new IOException(message);
            return output;
        }
    }
}
