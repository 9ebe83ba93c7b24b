namespace CyviTec;

/// <summary>
/// What an RMC sentence says about the phone's position. Autonomous (mode A or D) is the same
/// value as Gnss, so callers that name only Gnss treat both alike.
/// </summary>
internal enum PhonePosition
{
    NoFix,
    Gnss,
    Estimated,
    Autonomous = Gnss
}
