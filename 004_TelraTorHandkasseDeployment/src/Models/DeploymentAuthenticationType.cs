/*
 * SSH authentication choice: password or private key.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public enum DeploymentAuthenticationType
{
  Password,
  PrivateKey
}
