using System;

namespace CyviTec;

internal static class PhoneGps
{
    internal const int WifiPort = 50111;
    internal const int Baud = 9600;
    internal const string ServiceName = "_smcphonegps._tcp";

    // "$GPRMC,...", i.e. a talker with the conventional three-letter type.
    internal static bool IsPosition(byte[] sentence) =>
        HasType(sentence, 'R', 'M', 'C') || HasType(sentence, 'G', 'G', 'A');

    // Accepted receiver output: positions, VTG and HCHDT/HCHDG headings.
    internal static bool IsOutput(byte[] sentence) =>
        IsPosition(sentence) || HasType(sentence, 'V', 'T', 'G') ||
        (sentence.Length > 9 && sentence[0] == '$' && sentence[1] == 'H' &&
         sentence[2] == 'C' && sentence[3] == 'H' && sentence[4] == 'D' &&
         (sentence[5] == 'T' || sentence[5] == 'G') && sentence[6] == ',');

    // RMC field 2 is A(ctive) only when the receiver has a current fix.
    internal static bool? Fix(byte[] sentence)
    {
        if (!HasType(sentence, 'R', 'M', 'C')) return null;
        // The search starts at 7, past the comma that ends "$GPRMC", so it finds the comma after
        // the time field.
        int status = Array.IndexOf(sentence, (byte)',', 7);
        if (status < 0 || status + 2 >= sentence.Length || sentence[status + 2] != ',')
            return null;
        return sentence[status + 1] switch { (byte)'A' => true, (byte)'V' => false, _ => null };
    }

    // RMC field 12 is the A/D/E mode; an E marks an estimated position.
    internal static PhonePosition? Position(byte[] sentence)
    {
        bool? fix = Fix(sentence);
        if (fix is null) return null;
        if (!fix.Value) return PhonePosition.NoFix;
        int mode = -1;
        // The twelfth comma sits just before the mode field. A sentence with fewer fields is
        // treated as plain GNSS.
        for (int field = 0; field < 12; field++)
        {
            mode = Array.IndexOf(sentence, (byte)',', mode + 1);
            if (mode < 0) return PhonePosition.Gnss;
        }
        return mode + 2 < sentence.Length && sentence[mode + 1] == 'E'
            && (sentence[mode + 2] == '*' || sentence[mode + 2] == ',')
                ? PhonePosition.Estimated : PhonePosition.Autonomous;
    }

    /// <summary>
    /// Only the GP talker matches. The length minimum keeps every index checked here inside the
    /// array.
    /// </summary>
    private static bool HasType(byte[] sentence, char a, char b, char c) =>
        sentence.Length > 9 && sentence[0] == '$' && sentence[1] == 'G' && sentence[2] == 'P' &&
        sentence[3] == a && sentence[4] == b && sentence[5] == c && sentence[6] == ',';
}
