/*
 * Outcome of SSH host key discovery, carrying a SHA-256 fingerprint on success.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed record HostKeyDiscoveryResult(bool Succeeded, string Message, string Sha256Fingerprint)
{
  public static HostKeyDiscoveryResult Success(string fingerprint)
  {
    return new HostKeyDiscoveryResult(
      true,
      "SSH-Hostschlüssel wurde ermittelt.",
      fingerprint);
  }

  /// <summary>
  /// Failure leaves the fingerprint null, so callers must check Succeeded before reading it.
  /// </summary>
  public static HostKeyDiscoveryResult Failure(string message)
  {
    return new HostKeyDiscoveryResult(false, message, null);
  }
}
