// Part of the stand-in signalling server: it serves the self-updater's files from a folder.
namespace RemoteDesktop.Stubs.SignalingServer;

/// <summary>
/// <c>GET /api/update/{tag}/{file}</c> gives <c>{UpdatesDir}/{tag}/{file}</c> (the channel's
/// manifest.json, manifest.sig and package); 404 when the file is not there.
/// </summary>
public static class UpdateFiles
{
    public static void MapUpdateFiles(this WebApplication app, string updatesDir)
    {
        var root = Path.GetFullPath(updatesDir);
        app.MapGet("/api/update/{tag}/{file}", (string tag, string file) =>
        {
            // Plain names only, so no request reaches outside the folder.
            if (!IsPlainName(tag) || !IsPlainName(file)) return Results.NotFound();
            var path = Path.Combine(root, tag, file);
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        });
    }

    private static bool IsPlainName(string name) =>
        name is not ("" or "." or "..") && name.IndexOfAny(['/', '\\']) < 0
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
}
