namespace RemoteDesktop.Windows.Storage;

/// <summary>
/// Yol zincirinde bağlantı noktası (reparse point) denetimi.
/// </summary>
public static class ReparsePoints
{
	/// <summary>
	/// Yolun kendisi ya da köke kadar herhangi bir üst klasörü bağlantı noktası mı. Henüz var olmayan
	/// öğeler atlanır; öznitelikleri okunamayan bir öğe bağlantı sayılır.
	/// </summary>
	/// <param name="path">Denetlenen yol; var olması gerekmez.</param>
	public static bool AnyInChain(string path)
	{
		// The path is made absolute so the walk reaches the drive root. Run from C:\app, "data\x"
		// checks C:\app\data\x, C:\app\data, C:\app and C:\.
		string? current = Path.GetFullPath(path);

		while (!string.IsNullOrEmpty(current)) {
			try {
				if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) {
					return true;
				}
			}
			catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) {
				// Henüz yok; üst klasörle devam edilir.
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
				// Öznitelikler okunamıyorsa güvenli tarafta kalınır.
				return true;
			}

			// This returns null at the root, which ends the loop.
			current = Path.GetDirectoryName(current);
		}

		return false;
	}
}
