using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace RemoteDesktop.App;

/// <summary>
/// Uygulamanın kullandığı paketlerin lisans metinlerini gösterir. Metin diskten değil,
/// assembly'ye gömülü kaynaktan okunur.
/// </summary>
public sealed class LicensesWindow : Window
{
    public const string ResourceName = "THIRD-PARTY-NOTICES.txt";

    public LicensesWindow(Window? owner)
    {
        Title = "Üçüncü taraf lisanslar";
        Width = 720;
        Height = 560;
        Owner = owner;
        // The window centres on the owner when one is given, otherwise on the screen.
        WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;

        var box = new TextBox
        {
            Text = Load(),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            Padding = new Thickness(12),
            BorderThickness = new Thickness(0),
        };
        Content = box;
        // Screen readers announce the text box by this name.
        AutomationProperties.SetName(box, "Üçüncü taraf lisans metni");
    }

    public static string Load()
    {
        // The resource name must match the manifest name exactly. If it is absent, fallback text
        // is shown instead of an exception.
        Assembly assembly = Assembly.GetExecutingAssembly();
        using Stream? resource = assembly.GetManifestResourceStream(ResourceName);
        if (resource is null)
        {
            return "Lisans bildirimi bulunamadı.";
        }
        using var reader = new StreamReader(resource);
        return reader.ReadToEnd();
    }
}
