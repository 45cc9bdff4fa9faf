/*
 * Outcome of a deployment: success flag, setup URL, the remote folder used, messages and follow-up
 * commands.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed class DeploymentResult
{
  public bool Succeeded { get; init; }

  public string SetupUrl { get; init; }

  public string EffectiveRemoteTargetFolder { get; init; }

  public IReadOnlyList<string> Messages { get; init; } = Array.Empty<string>();

  public IReadOnlyList<string> FollowUpCommands { get; init; } = Array.Empty<string>();

  /// <summary>
  /// Failed result with messages only; SetupUrl and the folder stay null, and FollowUpCommands
  /// stays empty.
  /// </summary>
  public static DeploymentResult Failure(params string[] messages)
  {
    return new DeploymentResult
    {
      Succeeded = false,
      Messages = messages
    };
  }
}
