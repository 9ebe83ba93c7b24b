/*
 * Runs the CyviTec call named by the first argument, prints what it returns, and turns the outcome
 * into an exit code. The exit code is 0 on success and 1 when a call throws or no matching iPhone
 * is found. It is 2 for an unknown verb or a known verb with the wrong number of arguments, since
 * each case's guard checks the count and a failed guard falls through to the usage line. The token
 * is never cancelled, so every call runs until it finishes or throws.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyviTec;

namespace CyviTecExample;

/// <summary>
/// Runs one of CyviTec's calls from its arguments and prints the result or the exception's message.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var token = CancellationToken.None;
        try
        {
            // With no arguments FirstOrDefault gives null, which matches no case and leads to the
            // usage line.
            switch (args.FirstOrDefault())
            {
                case "usb" when args.Length == 1:
                    var ports = Transports.FindUsb();
                    // The ports are configured one after another; if one throws, the rest are
                    // skipped and the catch below prints the message.
                    if (ports.Count == 0) Console.WriteLine("USB’de CyviTec bulunamadı.");
                    foreach (var port in ports)
                        Console.WriteLine(port + ": " + await Transports.ConfigureUsbAsync(port, token) + " baud");
                    return 0;
                case "output" when args.Length == 3:
                    // A MODE that is not a whole number makes int.Parse throw, which ends in the
                    // catch with exit code 1.
                    await Transports.SetUsbOutputAsync(args[1], int.Parse(args[2]), token);
                    Console.WriteLine(args[1] + ": output" + args[2]);
                    return 0;
                case "wifi" when args.Length == 2:
                    await Transports.VerifyWifiAsync(args[1], token);
                    Console.WriteLine(args[1] + ":" + Transports.WifiPort + " geçerli NMEA gönderiyor.");
                    return 0;
                case "iphone" when args.Length <= 2:
                    var phones = await PhoneWifiDevice.FindAsync(token);
                    foreach (var phone in phones) Console.WriteLine(phone.Name + " " + phone.Address);
                    // With no NAME the first phone found is taken; with a NAME only a phone whose
                    // name matches exactly, including case, is taken.
                    var chosen = phones.FirstOrDefault(phone => args.Length == 1 || phone.Name == args[1]);
                    if (chosen is null)
                    {
                        Console.WriteLine("Wi-Fi’de SELLEZO iPhone bulunamadı.");
                        return 1;
                    }
                    // Disposing the transport after Enter ends the republishing on the local port.
                    using (var transport = new PhoneWifiTransport())
                    {
                        // Console.WriteLine is passed as the transport's message callback, so
                        // whatever it reports appears on the console.
                        await transport.ConnectAsync(chosen.Address, Console.WriteLine, token);
                        Console.WriteLine(chosen.Name + " NMEA: 127.0.0.1:" + transport.LocalPort + " (çıkmak için Enter)");
                        Console.ReadLine();
                    }
                    return 0;
            }
            Console.Error.WriteLine("usage: CyviTecExample usb | output PORT MODE | wifi HOST | iphone [NAME]");
            return 2;
        }
        catch (Exception error)
        {
            // Only the message is printed, and it goes to standard output rather than standard
            // error.
            Console.WriteLine(error.Message);
            return 1;
        }
    }
}
