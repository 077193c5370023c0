using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.App;

/// <summary>
/// Bir oturumun sohbeti: geçmiş satırlar ve bir yazma kutusu. Gönderilen metni
/// <see cref="SendRequested"/> ile bildirir; satırlar bağlı <see cref="ChatLog"/>'tan gelir.
/// </summary>
public partial class ChatPanel : UserControl
{
    private ChatLog? _chat;

    /// <summary>Kullanıcı boş olmayan bir ileti gönderdi (kırpılmış metin).</summary>
    public event Action<string>? SendRequested;

    public ChatPanel() => InitializeComponent();

    /// <summary>Günlüğün satırlarını gösterir ve <see cref="Unbind"/> çağrılana dek yenilerini izler.</summary>
    public void Bind(ChatLog chat)
    {
        Unbind();
        _chat = chat;
        chat.LineAdded += OnLineAdded;
        chat.Cleared += OnCleared;
        Refresh();
    }

    public void Unbind()
    {
        if (_chat is null) return;
        _chat.LineAdded -= OnLineAdded;
        _chat.Cleared -= OnCleared;
        _chat = null;
    }

    /// <summary>Yazma kutusuna odaklanır; odak alınabildiyse true.</summary>
    public bool FocusInput() => InputBox.Focus();

    // The log raises its events on the session's thread; the lines are redrawn on the UI thread
    // from the log's own snapshot, so no line is shown twice or lost between Bind and an event.
    private void OnLineAdded(ChatLine line) => Dispatcher.BeginInvoke(Refresh);
    private void OnCleared() => Dispatcher.BeginInvoke(Refresh);

    private void Refresh()
    {
        LinesPanel.Children.Clear();
        if (_chat is null) return;
        foreach (var line in _chat.Lines)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6), Foreground = Brushes.White };
            text.Inlines.Add(new Run((line.Mine ? "Siz" : "Karşı taraf") + " · " + line.Time.ToString("HH:mm"))
                { Foreground = Brushes.Gray, FontSize = 11 });
            text.Inlines.Add(new LineBreak());
            text.Inlines.Add(new Run(line.Text));
            LinesPanel.Children.Add(text);
        }
        LinesScroll.ScrollToEnd();
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        Send();
        InputBox.Focus();
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        Send();
        e.Handled = true;
    }

    private void Send()
    {
        var text = InputBox.Text.Trim();
        if (text.Length == 0) return;
        SendRequested?.Invoke(text);
        InputBox.Clear();
    }
}
