using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Reads the update manifest that the release build publishes beside the signed installer, and
/// downloads that installer only over HTTPS and only when its SHA-256 matches the manifest.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    public string ManifestUrl => "https://software-brarefen.de/updates/telrator-handkasse-update.json";

    public async Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        // A cached manifest would hide a release that was just published.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var update = await response.Content.ReadFromJsonAsync<UpdateInfo>(cancellationToken)
            ?? throw new InvalidOperationException("Das Update-Manifest ist leer.");

        if (!TryParseVersion(update.Version, out var availableVersion))
        {
            throw new InvalidOperationException($"Das Update-Manifest nennt keine gültige Version ('{update.Version}').");
        }

        // A running version that cannot be read counts as 0.0.0, so any published update is offered.
        TryParseVersion(currentVersion, out var runningVersion);
        return availableVersion.CompareTo(runningVersion) > 0
            ? new UpdateCheckResult(true, update)
            : new UpdateCheckResult(false, null);
    }

    /// <summary>
    /// The installer is checked in memory and only written to the temp folder once its SHA-256
    /// matches, so a file that fails the check is never started.
    /// </summary>
    public async Task<string> DownloadInstallerAsync(UpdateInfo update, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(update.InstallerUrl, UriKind.Absolute, out var installerUri) ||
            installerUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException($"Der Installer wird nur über HTTPS geladen; das Manifest nennt '{update.InstallerUrl}'.");
        }

        if (string.IsNullOrWhiteSpace(update.Sha256))
        {
            throw new InvalidOperationException("Das Update-Manifest nennt keinen SHA-256-Wert für den Installer.");
        }

        using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        byte[] installer = await client.GetByteArrayAsync(installerUri, cancellationToken);
        string actualHash = Convert.ToHexString(SHA256.HashData(installer));
        if (!string.Equals(actualHash, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Der heruntergeladene Installer ist nicht der veröffentlichte: SHA-256 {actualHash} statt {update.Sha256.Trim()}. Das Update wurde nicht gestartet.");
        }

        string folder = Path.Combine(Path.GetTempPath(), "TelraTor.Handkasse-Update");
        Directory.CreateDirectory(folder);
        string fileName = Path.GetFileName(installerUri.LocalPath);
        string path = Path.Combine(
            folder,
            string.IsNullOrWhiteSpace(fileName) ? $"TelraTor.Handkasse-Setup-{update.Version}.exe" : fileName);
        await File.WriteAllBytesAsync(path, installer, cancellationToken);
        return path;
    }

    /// <summary>
    /// Drops a pre-release or build suffix ("0.6.22-beta", "0.6.22+abc") and fills missing parts
    /// with zero, so 0.6.22 and 0.6.22.0 compare equal.
    /// </summary>
    private static bool TryParseVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(value) ||
            !Version.TryParse(value.Split('-', '+')[0].Trim(), out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }
}

public sealed record UpdateCheckResult(bool UpdateAvailable, UpdateInfo? Update);

/// <summary>
/// The update manifest (telrator-handkasse-update.json): version, installer address, SHA-256 of
/// the installer and release notes.
/// </summary>
public sealed class UpdateInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("installer_url")]
    public string InstallerUrl { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("release_notes")]
    public string? ReleaseNotes { get; set; }
}
