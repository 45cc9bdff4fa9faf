/*
 * One progress report during a backup or restore: percentage, step name and message.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed record BackupProgress(int Percent, string Step, string Message);
