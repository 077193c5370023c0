namespace RemoteDesktop.Windows.Storage;

/// <summary>Güvenli veri klasörünü hazırlama işleminin sonucu.</summary>
/// <param name="Ok">İşlem başarılı mı.</param>
/// <param name="Error">Başarısızlıkta (<c>Ok == false</c>) hata iletisi.</param>
/// <param name="Created">Klasör bu çalışmada oluşturuldu mu.</param>
/// <param name="MovedTo">Önceki içerik taşındıysa taşındığı yol.</param>
/// <param name="Warning">Varsa uyarı iletisi.</param>
/// <param name="Leftover">Geride kalan bir öğe varsa yolu.</param>
public sealed record SecureDataFolderResult(
	bool Ok,
	string Error,
	bool Created = false,
	string? MovedTo = null,
	string? Warning = null,
	string? Leftover = null);
