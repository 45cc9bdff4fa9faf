/*
 * Result of a reachability check: a success flag plus a message, built through the Success and
 * Failure factories.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed record ConnectivityResult(bool Succeeded, string Message)
{
  public static ConnectivityResult Success(string message)
  {
    return new ConnectivityResult(true, message);
  }

  public static ConnectivityResult Failure(string message)
  {
    return new ConnectivityResult(false, message);
  }
}
