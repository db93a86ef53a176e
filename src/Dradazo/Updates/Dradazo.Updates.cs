/*
 * Fetches the latest release of one of three allowed applications from the store API, and accepts
 * it only if its download link stays on the API's HTTPS host and port. Callers compare the result
 * with IsNewer and then pass it to Download.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace Dradazo.Updates;

public static class AppUpdates
{
    public static async Task<AppRelease?> CheckAsync(
        string apiBase, string application, CancellationToken cancellationToken = default,
        HttpClientHandler? handler = null)
    {
        // api is kept so the download link can later be matched to its host and port.
        if (!Uri.TryCreate(apiBase, UriKind.Absolute, out var api)
            || api.Scheme != Uri.UriSchemeHttps
            || api.UserInfo.Length != 0)
            throw new InvalidOperationException("Configure o endereço HTTPS da loja para verificar atualizações.");

        var allowed = application is "desktop-windows" or "agente-windows" or "agente-linux";
        if (!allowed) throw new InvalidOperationException("Aplicativo inválido.");

        // The default handler disables redirects, so a 3xx reply fails at EnsureSuccessStatusCode.
        using var http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(10)
        };
        using var response = await http.GetAsync(apiBase.TrimEnd('/') + "/app-releases/" + application, cancellationToken);
        // A 404 means nothing is published and gives null; other errors throw.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        var root = document.RootElement;
        // A missing version or download_url property throws from GetProperty.
        if (!Version.TryParse(root.GetProperty("version").GetString(), out var version)
            || !Uri.TryCreate(root.GetProperty("download_url").GetString(), UriKind.Absolute, out var download)
            || download.Scheme != Uri.UriSchemeHttps
            || download.Host != api.Host || download.Port != api.Port || download.UserInfo.Length != 0
            || download.AbsolutePath != "/apps/instaladores/" + application
            || download.Query.Length != 0 || download.Fragment.Length != 0)
            throw new InvalidOperationException("O servidor retornou uma atualização inválida.");

        return new AppRelease(version,
            root.TryGetProperty("notes", out var notes) ? notes.GetString() ?? "" : "",
            download);
    }

    public static bool IsNewer(AppRelease release, Version installed) =>
        release.Version > new Version(installed.Major, installed.Minor, Math.Max(0, installed.Build));

    /// <summary>
    /// Hands the link to the system shell instead of fetching the file here.
    /// </summary>
    public static void Download(AppRelease release) =>
        Process.Start(new ProcessStartInfo(release.Download.AbsoluteUri) { UseShellExecute = true });
}

public sealed record AppRelease(Version Version, string Notes, Uri Download);
