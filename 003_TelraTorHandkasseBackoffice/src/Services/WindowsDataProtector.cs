using System.Security.Cryptography;
using System.Text;

namespace TelraTor.Handkasse.Backoffice.Services;

/// <summary>
/// Windows data protection for the current user: a protected value can only be read back by the
/// same Windows user, and it is stored as Base64 text in the settings files.
/// </summary>
internal static class WindowsDataProtector
{
    /// <summary>
    /// The description names the secret for the reader of the call; the protected data holds only
    /// the value.
    /// </summary>
    public static string Protect(string value, string description)
    {
        byte[] protectedBytes = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(value),
            null,
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Throws when the value is not Base64 or was protected for another user; callers fall back to
    /// an empty secret.
    /// </summary>
    public static string Unprotect(string value)
    {
        byte[] plainBytes = ProtectedData.Unprotect(
            Convert.FromBase64String(value),
            null,
            DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }
}
