using System.IO.Compression;
using System.Net.Http;
using Microsoft.Win32;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Holds the WebAPI address, token and acting user that every API call depends on.
/// </summary>
public interface IWebApiConnectionService
{
    string BaseUrl { get; }

    bool HasApiToken { get; }

    string GetApiToken();

    /// <summary>Id of the user chosen to act as when accessing the WebAPI.</summary>
    long? ActingUserId { get; }

    void SaveSettings(string baseUrl, string apiToken);

    void SaveActingUser(long? userId);

    /// <summary>
    /// Alternative to SaveSettings that takes a single setup link instead of separate address and
    /// token.
    /// </summary>
    void SaveFromSetupUrl(string setupUrl);

    Task<WebApiHealthResult> CheckAsync(CancellationToken cancellationToken = default);
}
