/*
 * Contract for the deployment steps: checking that the server and database are reachable,
 * discovering the server's SSH host key fingerprint, and running a full deployment of a profile
 * with optional progress reports.
 */
using TelraTor.Handkasse.Deployment.Models;

namespace TelraTor.Handkasse.Deployment;

public interface IDeploymentService
{
  Task<ConnectivityResult> TestServerAsync(
    ServerConnectionSettings settings,
    DeploymentTargetMode targetMode,
    CancellationToken cancellationToken = default);

  Task<HostKeyDiscoveryResult> DiscoverServerHostKeyAsync(
    ServerConnectionSettings settings,
    CancellationToken cancellationToken = default);

  Task<ConnectivityResult> TestDatabaseAsync(
    DatabaseDeploymentSettings settings,
    CancellationToken cancellationToken = default);

  Task<DeploymentResult> DeployAsync(
    DeploymentProfile profile,
    IProgress<DeploymentProgress> progress = null,
    CancellationToken cancellationToken = default);
}
