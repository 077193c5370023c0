namespace RemoteDesktop.Core.Signaling;

/// <summary>One typed signal of a session (e.g. "busy", an offer or a candidate) and its text.</summary>
public sealed record SignalMessage(string Type, string Payload);
