/*
 * Outcome of a restore: success flag and messages; Failure builds an unsuccessful result from the
 * given messages.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed class RestoreResult
{
  public bool Succeeded { get; init; }

  public IReadOnlyList<string> Messages { get; init; } = Array.Empty<string>();

  public static RestoreResult Failure(params string[] messages)
  {
    return new RestoreResult
    {
      Succeeded = false,
      Messages = messages
    };
  }
}
