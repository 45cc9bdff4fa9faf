/*
 * Exposes a manifest URL, checks the passed current version for updates, and downloads the
 * installer for a given UpdateInfo, returning a string.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelraTor.Handkasse.Backoffice.Services;

public interface IUpdateService
{
    string ManifestUrl { get; }

    Task<UpdateCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken = default);

    Task<string> DownloadInstallerAsync(UpdateInfo update, CancellationToken cancellationToken = default);
}
