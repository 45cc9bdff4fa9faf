/*
 * Bundles server, database, application and initial admin settings into one profile; each part
 * starts as a new non-null instance.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed class DeploymentProfile
{
  public ServerConnectionSettings Server { get; set; } = new();

  public DatabaseDeploymentSettings Database { get; set; } = new();

  public ApplicationDeploymentSettings Application { get; set; } = new();

  public InitialAdminSettings InitialAdmin { get; set; } = new();
}
