using System.Windows;
using RemoteDesktop.Core.Session;

namespace RemoteDesktop.App;

/// <summary>
/// Bu bilgisayara bağlanan kişiyle sohbet (host tarafı). Bir ileti gelince pencere odağı almadan
/// açılır ve başlıkta okunmamış ileti sayısını gösterir; etkinleşince iletiler okunmuş sayılır.
/// </summary>
public partial class ChatWindow : Window
{
    private const string BaseTitle = "Sohbet";
    private readonly ChatLog _chat;

    /// <param name="send">İletiyi karşıya yollar; gönderilemezse false.</param>
    public ChatWindow(ChatLog chat, Func<string, bool> send)
    {
        InitializeComponent();
        _chat = chat;
        Chat.Bind(chat);
        Chat.SendRequested += text =>
        {
            if (!send(text)) Title = BaseTitle + " — ileti gönderilemedi";
        };
        // Lines count as read only while the window is the active one.
        Activated += (_, _) => { _chat.IsVisible = true; _chat.MarkRead(); Title = BaseTitle; };
        Deactivated += (_, _) => _chat.IsVisible = false;
        Closed += (_, _) => { _chat.IsVisible = false; Chat.Unbind(); };
    }

    /// <summary>Yeni bir ileti geldi: pencere odak çalmadan gösterilir, etkin değilse sayı başlığa yazılır.</summary>
    public void Notify()
    {
        if (!IsVisible)
        {
            ShowActivated = false;
            Show();
        }
        if (!IsActive && _chat.UnreadCount > 0) Title = $"{BaseTitle} — {_chat.UnreadCount} okunmamış ileti";
    }

    /// <summary>Pencereyi öne getirir ve yazma kutusuna odaklanır.</summary>
    public void ShowAndFocus()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        Chat.FocusInput();
    }
}
