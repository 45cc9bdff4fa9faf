/*
 * Describes one database backup: format and application versions, creation time, database name and
 * provider, plus the dump's SHA-256 hash and dump format.
 */
namespace TelraTor.Handkasse.Deployment.Backup;

internal sealed class HandkasseBackupManifest
{
  public int FormatVersion { get; set; } = 1;

  public string Product { get; set; } = "TelraTor.Handkasse";

  public string ApplicationVersion { get; set; } = "0.3.0";

  public DateTimeOffset CreatedAtUtc { get; set; }

  public string DatabaseName { get; set; } = string.Empty;

  public string DatabaseProvider { get; set; } = "PostgreSql";

  public string DumpSha256 { get; set; } = string.Empty;

  public string DumpFormat { get; set; } = "PostgreSQL custom";
}
