/*
 * SSH connection settings: host, port, user, password or private key credentials, an expected host
 * key fingerprint and a timeout.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed class ServerConnectionSettings
{
  public string Host { get; set; } = string.Empty;

  public int Port { get; set; } = 22;

  public string UserName { get; set; } = string.Empty;

  public DeploymentAuthenticationType AuthenticationType { get; set; } =
    DeploymentAuthenticationType.Password;

  /// <summary>
  /// Password, key path, passphrase and expected host key are all null unless set.
  /// </summary>
  public string Password { get; set; }

  public string PrivateKeyPath { get; set; }

  public string PrivateKeyPassphrase { get; set; }

  public string ExpectedHostKeySha256 { get; set; }

  /// <summary>
  /// Defaults to 15 seconds.
  /// </summary>
  public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
}
