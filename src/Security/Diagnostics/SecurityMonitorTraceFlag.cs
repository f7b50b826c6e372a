namespace Security.Diagnostics;

/// <summary>
/// Marker type with no members. Only its type identity matters.
/// </summary>
public class SecurityMonitorTraceFlag
{
}
