/*
 * Contract for writing a backup of a profile's database into a directory and restoring one from a
 * backup file, with optional progress reports and cancellation.
 */
using TelraTor.Handkasse.Deployment.Models;

namespace TelraTor.Handkasse.Deployment;

public interface IBackupRestoreService
{
  Task<BackupResult> CreateBackupAsync(
    DeploymentProfile profile,
    string destinationDirectory,
    IProgress<BackupProgress> progress = null,
    CancellationToken cancellationToken = default);

  Task<RestoreResult> RestoreBackupAsync(
    DeploymentProfile profile,
    string backupFilePath,
    IProgress<BackupProgress> progress = null,
    CancellationToken cancellationToken = default);
}
