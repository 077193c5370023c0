namespace RemoteDesktop.Core.Session;

/// <summary>The local clipboard: reports what the user copies and takes text from the other side.</summary>
public interface IClipboard : IDisposable
{
    event Action<string>? TextCopied;
    /// <summary>Full paths of files the user copied.</summary>
    event Action<IReadOnlyList<string>>? FilesCopied;
    void Start();
    void SetText(string text);
}
