/*
 * Settings for placing the application on the server: target mode, local publish folder, remote
 * folder, public URL, health path, and switches for systemd, nginx and Let's Encrypt setup.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed class ApplicationDeploymentSettings
{
  public DeploymentTargetMode TargetMode { get; set; } = DeploymentTargetMode.SftpWebHosting;

  public string LocalPublishFolder { get; set; } = string.Empty;

  public string RemoteTargetFolder { get; set; } = "/telrator-handkasse";

  public string PublicUrl { get; set; } = string.Empty;

  public string EntryAssembly { get; set; } = "index.php";

  public string AspNetCoreUrls { get; set; } = "http://127.0.0.1:5090";

  public bool ConfigureSystemd { get; set; } = true;

  public string SystemdServiceName { get; set; } = "telrator-handkasse";

  public string LinuxServiceUser { get; set; } = "telrator-handkasse";

  public bool ConfigureNginx { get; set; } = true;

  public string NginxSiteName { get; set; } = "telrator-handkasse";

  /// <summary>
  /// Defaults to false, while the systemd and nginx switches default to true.
  /// </summary>
  public bool ConfigureLetsEncrypt { get; set; }

  public string LetsEncryptEmail { get; set; }

  public string HealthPath { get; set; } = "health.php";

  /// <summary>
  /// Starts as null, as does LetsEncryptEmail, unlike the other strings, which start empty or with
  /// fixed values.
  /// </summary>
  public string SetupToken { get; set; }
}
