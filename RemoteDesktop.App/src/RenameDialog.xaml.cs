using System.Windows;

namespace RemoteDesktop.App;

/// <summary>Bir cihazın görünen adını düzenleme diyalogu.</summary>
public partial class RenameDialog : Window
{
    /// <summary>
    /// Trimmed on read, so a name with only surrounding spaces comes back shortened; the text box
    /// itself is left untouched.
    /// </summary>
    // Kullanıcının yazdığı ad — MainWindow dialog kapandıktan sonra okur.
    public string NewName => NameBox.Text.Trim();

    /// <param name="currentName">Bugünkü görünen ad.</param>
    /// <param name="deviceId">Cihaz kodu — başlığın altında bilgi olarak gösterilir.</param>
    public RenameDialog(string currentName, string deviceId)
    {
        InitializeComponent();
        NameBox.Text = currentName;
        SubtitleText.Text = deviceId;
        // pencere gösterilince adı seç ve alana odaklan
        Loaded += (_, _) =>
        {
            // Selecting all lets typing replace the current name outright.
            NameBox.SelectAll();
            NameBox.Focus();
        };
    }

    /// <summary>
    /// Blank or whitespace-only input keeps the dialog open and returns focus to the box instead of
    /// closing with an empty name.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // boş ad kabul edilmez — alanda odaklan
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            NameBox.Focus();
            return;
        }
        // Only a name with non-whitespace text gets here, so the trimmed NewName is never empty.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
