/*
 * Outcome of a backup: success flag, backup file path and messages.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed class BackupResult
{
  public bool Succeeded { get; init; }

  public string BackupFilePath { get; init; }

  public IReadOnlyList<string> Messages { get; init; } = Array.Empty<string>();

  /// <summary>
  /// Builds a failed result from the given messages; BackupFilePath stays null.
  /// </summary>
  public static BackupResult Failure(params string[] messages)
  {
    return new BackupResult
    {
      Succeeded = false,
      Messages = messages
    };
  }
}
