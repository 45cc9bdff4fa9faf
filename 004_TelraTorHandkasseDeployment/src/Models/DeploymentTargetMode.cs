/*
 * Where the application goes: SFTP web hosting or a managed Linux server.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public enum DeploymentTargetMode
{
  SftpWebHosting,
  ManagedLinuxServer
}
