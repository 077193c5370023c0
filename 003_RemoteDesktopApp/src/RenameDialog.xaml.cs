using System.Windows;

namespace RemoteDesktop.App;

public partial class RenameDialog : Window
{
    // Kullanıcının yazdığı ad — MainWindow dialog kapandıktan sonra okur.
    public string NewName => NameBox.Text.Trim();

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
