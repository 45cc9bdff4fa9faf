/*
 * Database settings: admin credentials on a maintenance database, plus the name, user and password
 * for the application's own database.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed class DatabaseDeploymentSettings
{
  public DatabaseProviderType Provider { get; set; } = DatabaseProviderType.PostgreSql;

  public string Host { get; set; } = "localhost";

  /// <summary>
  /// Default 5432 matches the default PostgreSql provider; this class does not change it when
  /// Provider is set to MySql.
  /// </summary>
  public int Port { get; set; } = 5432;

  public string MaintenanceDatabase { get; set; } = "postgres";

  public string AdminUserName { get; set; } = "postgres";

  public string AdminPassword { get; set; } = string.Empty;

  public string DatabaseName { get; set; } = "telrator_handkasse";

  public string ApplicationUserName { get; set; } = "telrator_handkasse";

  public string ApplicationPassword { get; set; } = string.Empty;

  public bool RequireSsl { get; set; } = true;
}
