using RemoteDesktop.Core.Capture;

namespace RemoteDesktop.App.Services;

public static class MicEchoNotice
{
    public const string Text = "Yankı olabilir. Kulaklık kullanın.";
    public const int Seconds = 8;

    public enum Action { None, Show, Hide }

    /// <summary>
    /// Shown once per session while echo cancellation is not applied. Any other state, including
    /// null, hides it.
    /// </summary>
    public static Action Decide(EchoCancellationState? state, bool alreadyShownThisSession)
        => state == EchoCancellationState.Unavailable
            ? (alreadyShownThisSession ? Action.None : Action.Show)
            : Action.Hide;
}
