namespace RemoteDesktop.Core.Capture;

/// <summary>One monitor of the host, by its index in the capturer's list.</summary>
public sealed record MonitorDescriptor(int Index, int Width, int Height, bool IsPrimary);

/// <summary>The host's monitors and the index of the one being captured.</summary>
public sealed record MonitorList(IReadOnlyList<MonitorDescriptor> Monitors, int Current)
{
    public int Count => Monitors.Count;
}
