/*
 * Backs up a MySQL or PostgreSQL database reached through an SSH server into a local zip archive,
 * and restores such an archive onto that server. A backup dumps the database to a temporary file
 * in the server's /tmp, downloads it over SFTP, hashes it with SHA-256 and packs the dump together
 * with a JSON manifest. A restore runs the path backwards: it unpacks and checks the archive,
 * compares it with the target profile, uploads the dump, stops the systemd unit if one exists,
 * loads the dump, restarts the unit and probes its health URL. Each remote step opens and closes
 * its own SSH or SFTP connection, so no connection is shared between steps. Both public methods
 * turn exceptions into failed results and remove their temporary files locally and remotely on
 * every exit path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using TelraTor.Handkasse.Deployment.Backup;
using TelraTor.Handkasse.Deployment.Models;
using Renci.SshNet;

namespace TelraTor.Handkasse.Deployment;

public sealed class SshBackupRestoreService : IBackupRestoreService
{
    /// <summary>
    /// Fixed entry names inside the archive: CreateArchive writes exactly these and
    /// ExtractAndValidateArchiveAsync looks up exactly these, so changing one makes archives
    /// written before the change unreadable.
    /// </summary>
    private const string DumpEntryName = "database.dump";
    private const string ManifestEntryName = "manifest.json";

    public async Task<BackupResult> CreateBackupAsync(
        DeploymentProfile profile,
        string destinationDirectory,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the finally block can delete whatever was assigned; both
        // stay null when validation fails first, and the cleanup helpers then do nothing.
        string? remoteDump = null;
        string? localDump = null;

        try
        {
            ValidateProfile(profile);

            // Returns a failure result instead of throwing; the finally still runs but finds
            // nothing to delete yet.
            if (string.IsNullOrWhiteSpace(destinationDirectory))
            {
                return BackupResult.Failure("Bitte ein lokales Zielverzeichnis für die Sicherung auswählen.");
            }

            Directory.CreateDirectory(destinationDirectory);

            // Local time with seconds only, so two backups of the same database started within one
            // second get the same path and CreateArchive deletes the first archive before writing
            // the second.
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // Only characters invalid in file names are replaced, for example "shop/main" becomes
            // "shop_main"; the manifest keeps the unchanged name.
            var safeDatabaseName = MakeSafeFileName(profile.Database.DatabaseName);
            var backupPath = Path.Combine(destinationDirectory, $"TelraTor.Handkasse-{safeDatabaseName}-{timestamp}.cmhbackup");
            // A fresh GUID in each temporary name keeps parallel runs apart; the remote path lies
            // in the server's /tmp, not the local temp folder.
            localDump = Path.Combine(Path.GetTempPath(), $"telrator-handkasse-{Guid.NewGuid():N}.dump");
            remoteDump = $"/tmp/telrator-handkasse-{Guid.NewGuid():N}.dump";

            progress?.Report(new BackupProgress(10, "Server", "SSH-Verbindung und Datenbankwerkzeuge werden geprüft."));
            // The blocking SSH calls run on the thread pool; the token is only checked before the
            // dump starts, so a dump already running finishes before cancellation takes effect.
            await Task.Run(() => CreateRemoteDump(profile, remoteDump, cancellationToken), cancellationToken);

            progress?.Report(new BackupProgress(55, "Download", "Datenbank-Dump wird heruntergeladen."));
            await Task.Run(() => DownloadRemoteFile(profile, remoteDump, localDump, cancellationToken), cancellationToken);

            progress?.Report(new BackupProgress(75, "Integrität", "SHA-256-Prüfsumme wird berechnet."));
            // The hash is taken from the downloaded copy, so it covers the transfer as well; a
            // restore later compares against this lowercase hex string.
            var checksum = await ComputeSha256Async(localDump, cancellationToken);

            // Any provider other than MySql is recorded as PostgreSql, and RestoreBackupAsync
            // compares this stored enum name with the target profile.
            var manifest = new HandkasseBackupManifest
            {
                CreatedAtUtc = DateTimeOffset.UtcNow,
                DatabaseName = profile.Database.DatabaseName,
                DatabaseProvider = profile.Database.Provider == DatabaseProviderType.MySql ? nameof(DatabaseProviderType.MySql) : nameof(DatabaseProviderType.PostgreSql),
                DumpSha256 = checksum,
                DumpFormat = profile.Database.Provider == DatabaseProviderType.MySql ? "MySQL SQL" : "PostgreSQL custom"
            };

            progress?.Report(new BackupProgress(85, "Archiv", "Sicherungsarchiv wird erstellt."));
            CreateArchive(backupPath, localDump, manifest);

            progress?.Report(new BackupProgress(100, "Fertig", "Datensicherung wurde erfolgreich erstellt."));

            return new BackupResult
            {
                Succeeded = true,
                BackupFilePath = backupPath,
                Messages =
                [
                    $"Datenbank '{profile.Database.DatabaseName}' gesichert.",
                    $"SHA-256: {checksum}",
                    "Die Sicherungsdatei enthält keine Datenbank- oder Serverkennwörter."
                ]
            };
        }
        catch (OperationCanceledException)
        {
            return BackupResult.Failure("Die Datensicherung wurde abgebrochen.");
        }
        catch (Exception exception)
        {
            return BackupResult.Failure(ToUserMessage(exception));
        }
        finally
        {
            // Runs on success, failure and cancellation alike; the remote delete opens a new
            // connection and takes no token, so it still runs after cancellation.
            TryDeleteLocal(localDump);
            await TryDeleteRemoteAsync(profile, remoteDump);
        }
    }

    public async Task<RestoreResult> RestoreBackupAsync(
        DeploymentProfile profile,
        string backupFilePath,
        IProgress<BackupProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Missing settings throw InvalidOperationException, which the outer catch turns into a
            // failed result carrying that message.
            ValidateProfile(profile);

            if (!File.Exists(backupFilePath))
            {
                return RestoreResult.Failure("Die ausgewählte Sicherungsdatei wurde nicht gefunden.");
            }

            // These paths are chosen inside the outer try, so a validation failure or a missing
            // archive returns before any temporary file exists.
            var localDump = Path.Combine(Path.GetTempPath(), $"telrator-handkasse-restore-{Guid.NewGuid():N}.dump");
            var remoteDump = $"/tmp/telrator-handkasse-restore-{Guid.NewGuid():N}.dump";
            // True only in the window between a successful stop and a successful start; the
            // finally block restarts the service while it is set.
            var serviceStopped = false;

            try
            {
                progress?.Report(new BackupProgress(5, "Prüfung", "Sicherungsarchiv und Prüfsumme werden validiert."));
                // The dump is written to localDump before its checksum is compared, so even a
                // rejected archive leaves a file that the finally removes.
                var manifest = await ExtractAndValidateArchiveAsync(backupFilePath, localDump, cancellationToken);

                // Both checks run before anything touches the server, so a mismatch changes
                // nothing remotely; the name comparison is case-sensitive, the provider comparison
                // is not.
                if (!string.Equals(manifest.DatabaseName, profile.Database.DatabaseName, StringComparison.Ordinal))
                {
                    return RestoreResult.Failure(
                        $"Die Sicherung gehört zur Datenbank '{manifest.DatabaseName}', als Ziel ist aber '{profile.Database.DatabaseName}' eingestellt.");
                }

                var profileProvider = profile.Database.Provider == DatabaseProviderType.MySql
                    ? nameof(DatabaseProviderType.MySql)
                    : nameof(DatabaseProviderType.PostgreSql);

                if (!string.Equals(manifest.DatabaseProvider, profileProvider, StringComparison.OrdinalIgnoreCase))
                {
                    return RestoreResult.Failure(
                        $"Die Sicherung wurde für '{manifest.DatabaseProvider}' erstellt, als Ziel ist aber '{profileProvider}' eingestellt.");
                }

                progress?.Report(new BackupProgress(25, "Upload", "Datenbank-Dump wird auf den Server übertragen."));
                // Uploading while the service still runs means a failed transfer leaves the
                // application untouched.
                await Task.Run(() => UploadRemoteFile(profile, localDump, remoteDump, cancellationToken), cancellationToken);

                progress?.Report(new BackupProgress(45, "Dienst", "Webanwendung wird für die Wiederherstellung angehalten."));
                // False when no such systemd unit exists, in which case the finally never tries a
                // restart.
                serviceStopped = await Task.Run(() => StopServiceIfPresent(profile, cancellationToken), cancellationToken);

                progress?.Report(new BackupProgress(55, "Restore", "Datenbank wird wiederhergestellt."));
                // The service is down at this point, so the application does not write while the
                // dump replaces the data.
                await Task.Run(() => RestoreRemoteDump(profile, remoteDump, cancellationToken), cancellationToken);

                progress?.Report(new BackupProgress(88, "Dienst", "Webanwendung wird wieder gestartet."));
                await Task.Run(() => StartServiceIfPresent(profile, cancellationToken), cancellationToken);
                // Cleared right after a successful start so the finally does not start the service
                // twice; if the start throws, the flag stays true and the finally tries once more.
                serviceStopped = false;

                progress?.Report(new BackupProgress(95, "Health", "Lokaler Health-Check wird geprüft."));
                // A failed probe throws here, but the service is already running and the flag is
                // cleared, so the failure is reported without stopping anything.
                await Task.Run(() => CheckHealthIfConfigured(profile, cancellationToken), cancellationToken);

                progress?.Report(new BackupProgress(100, "Fertig", "Wiederherstellung wurde erfolgreich abgeschlossen."));

                return new RestoreResult
                {
                    Succeeded = true,
                    Messages =
                    [
                        $"Datenbank '{profile.Database.DatabaseName}' aus '{Path.GetFileName(backupFilePath)}' wiederhergestellt.",
                        "Die Anwendung wurde nach der Wiederherstellung wieder gestartet."
                    ]
                };
            }
            finally
            {
                // Covers every exit between stop and start, including a failed restore and
                // cancellation; errors in the restart are swallowed so the original failure
                // remains the result.
                if (serviceStopped)
                {
                    await TryStartServiceAsync(profile);
                }

                TryDeleteLocal(localDump);
                await TryDeleteRemoteAsync(profile, remoteDump);
            }
        }
        catch (OperationCanceledException)
        {
            // By the time this is reached, the inner finally has already attempted the restart and
            // the cleanup.
            return RestoreResult.Failure("Die Wiederherstellung wurde abgebrochen. Der Webdienst wird, sofern möglich, wieder gestartet.");
        }
        catch (Exception exception)
        {
            return RestoreResult.Failure(ToUserMessage(exception));
        }
    }

    private static void CreateRemoteDump(DeploymentProfile profile, string remoteDump, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The connection carries the profile's host-key validation, and the using declaration
        // disposes it even when a checked command throws before Disconnect.
        using var ssh = CreateSshClient(profile);
        ssh.Connect();

        if (profile.Database.Provider == DatabaseProviderType.MySql)
        {
            // Probing for the tool first gives a missing binary its own message instead of a
            // generic dump failure.
            SshConnectionSupport.RunChecked(ssh, "command -v mysqldump >/dev/null", "mysqldump wurde auf dem Server nicht gefunden");
            // --single-transaction takes a consistent snapshot of transactional tables without
            // locking them. --no-tablespaces avoids the PROCESS privilege that an application user
            // may lack. umask 077 keeps the dump in the shared /tmp readable by its owner only.
            var command = "umask 077; " + BuildMySqlEnvironment(profile.Database)
                + " mysqldump"
                + $" --single-transaction --triggers --no-tablespaces --default-character-set=utf8mb4 --ssl-mode={GetMySqlSslMode(profile.Database)}"
                + $" --host={Q(profile.Database.Host)} --port={profile.Database.Port}"
                + $" --user={Q(profile.Database.ApplicationUserName)} --result-file={Q(remoteDump)} {Q(profile.Database.DatabaseName)}";
            // The MYSQL_PWD prefix sets the variable for this mysqldump invocation only, not for
            // the rest of the SSH session.
            SshConnectionSupport.RunChecked(ssh, command, "MySQL-Sicherung ist fehlgeschlagen");
        }
        else
        {
            SshConnectionSupport.RunChecked(ssh, "command -v pg_dump >/dev/null", "pg_dump wurde auf dem Server nicht gefunden");
            // The custom format is what pg_restore reads back later. --no-owner and --no-acl keep
            // the dump free of role names that may not exist on the target. umask 077 keeps the
            // dump in the shared /tmp readable by its owner only.
            var command = "umask 077; " + BuildPostgresEnvironment(profile.Database)
                + " pg_dump"
                + $" --format=custom --no-owner --no-acl"
                + $" --host={Q(profile.Database.Host)} --port={profile.Database.Port}"
                + $" --username={Q(profile.Database.ApplicationUserName)} --file={Q(remoteDump)} {Q(profile.Database.DatabaseName)}";
            // PGPASSWORD and PGSSLMODE from BuildPostgresEnvironment apply to this single pg_dump
            // invocation.
            SshConnectionSupport.RunChecked(ssh, command, "PostgreSQL-Sicherung ist fehlgeschlagen");
        }

        ssh.Disconnect();
    }

    private static void RestoreRemoteDump(DeploymentProfile profile, string remoteDump, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var ssh = CreateSshClient(profile);
        ssh.Connect();

        if (profile.Database.Provider == DatabaseProviderType.MySql)
        {
            SshConnectionSupport.RunChecked(ssh, "command -v mysql >/dev/null", "mysql-Client wurde auf dem Server nicht gefunden");
            // The remote shell feeds the SQL file to mysql through input redirection; no umask is
            // needed because nothing new is created.
            var command = BuildMySqlEnvironment(profile.Database)
                + " mysql"
                + $" --ssl-mode={GetMySqlSslMode(profile.Database)} --host={Q(profile.Database.Host)} --port={profile.Database.Port} --user={Q(profile.Database.ApplicationUserName)}"
                + " " + Q(profile.Database.DatabaseName)
                + " < " + Q(remoteDump);
            SshConnectionSupport.RunChecked(ssh, command, "MySQL-Wiederherstellung ist fehlgeschlagen");
        }
        else
        {
            SshConnectionSupport.RunChecked(ssh, "command -v pg_restore >/dev/null", "pg_restore wurde auf dem Server nicht gefunden");
            // --clean --if-exists drops each object before recreating it without failing on
            // objects that are absent, and --exit-on-error stops at the first failing statement
            // rather than continuing with a partial restore.
            var command = BuildPostgresEnvironment(profile.Database)
                + " pg_restore"
                + $" --clean --if-exists --no-owner --no-acl --exit-on-error"
                + $" --host={Q(profile.Database.Host)} --port={profile.Database.Port}"
                + $" --username={Q(profile.Database.ApplicationUserName)} --dbname={Q(profile.Database.DatabaseName)} {Q(remoteDump)}";
            SshConnectionSupport.RunChecked(ssh, command, "PostgreSQL-Wiederherstellung ist fehlgeschlagen");
        }

        ssh.Disconnect();
    }

    private static bool StopServiceIfPresent(DeploymentProfile profile, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var ssh = CreateSshClient(profile);
        ssh.Connect();

        var service = Q(profile.Application.SystemdServiceName);
        // The quoted name is followed directly by .service, which the shell joins into one word;
        // grep -q turns the listing into an exit status that is 0 only when the unit is known.
        var exists = ssh.RunCommand($"systemctl list-unit-files {service}.service --no-legend 2>/dev/null | grep -q {service}.service");

        // A missing unit is not an error: the caller gets false and later skips the restart.
        if (exists.ExitStatus != 0)
        {
            ssh.Disconnect();
            return false;
        }

        // Reached only when the unit exists; the true result tells RestoreBackupAsync that it owns
        // the restart.
        SshConnectionSupport.RunPrivilegedChecked(ssh, $"systemctl stop {service}", "Webdienst konnte nicht angehalten werden");
        ssh.Disconnect();
        return true;
    }

    private static void StartServiceIfPresent(DeploymentProfile profile, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        using var ssh = CreateSshClient(profile);
        ssh.Connect();

        var service = Q(profile.Application.SystemdServiceName);
        var exists = ssh.RunCommand($"systemctl list-unit-files {service}.service --no-legend 2>/dev/null | grep -q {service}.service");

        if (exists.ExitStatus == 0)
        {
            // Adding is-active --quiet makes the command fail when the unit stops again right
            // after starting, not only when the start itself is rejected.
            SshConnectionSupport.RunPrivilegedChecked(
                ssh,
                $"systemctl start {service} && systemctl is-active --quiet {service}",
                "Webdienst konnte nach der Wiederherstellung nicht gestartet werden");
        }

        ssh.Disconnect();
    }

    private static void CheckHealthIfConfigured(DeploymentProfile profile, CancellationToken cancellationToken)
    {
        // The probe is skipped entirely when the profile does not manage systemd, before any
        // connection is opened.
        if (!profile.Application.ConfigureSystemd)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();

        using var ssh = CreateSshClient(profile);
        ssh.Connect();

        var service = Q(profile.Application.SystemdServiceName);
        var exists = ssh.RunCommand($"systemctl list-unit-files {service}.service --no-legend 2>/dev/null | grep -q {service}.service");

        if (exists.ExitStatus != 0)
        {
            ssh.Disconnect();
            return;
        }

        var healthUri = BuildInternalHealthUri(profile.Application);
        var command = $"if command -v curl >/dev/null; then curl --fail --silent --show-error {Q(healthUri)} >/dev/null; else wget --quiet --spider {Q(healthUri)}; fi";
        SshConnectionSupport.RunChecked(ssh, command, "Health-Check nach der Wiederherstellung ist fehlgeschlagen");

        ssh.Disconnect();
    }

    private static void DownloadRemoteFile(DeploymentProfile profile, string remotePath, string localPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // SFTP uses a separate client built from the same connection info and host-key validation
        // as the SSH clients.
        using var sftp = new SftpClient(SshConnectionSupport.CreateConnectionInfo(profile.Server));
        SshConnectionSupport.ConfigureHostKeyValidation(sftp, profile.Server);
        sftp.Connect();

        // File.Create truncates any existing file, and the inner using closes the local file
        // before the SFTP session ends.
        using (var output = File.Create(localPath))
        {
            sftp.DownloadFile(remotePath, output);
        }

        sftp.Disconnect();
    }

    private static void UploadRemoteFile(DeploymentProfile profile, string localPath, string remotePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The file is first created empty under umask 077, so the dump uploaded into it is
        // readable by its owner only; the upload keeps the mode of an existing file.
        using (var ssh = CreateSshClient(profile))
        {
            ssh.Connect();
            // ": >" is a shell no-op whose redirection creates the file, or empties it if it
            // already exists.
            SshConnectionSupport.RunChecked(ssh, "umask 077; : > " + Q(remotePath), "Temporäre Datei konnte auf dem Server nicht angelegt werden");
        }

        using var sftp = new SftpClient(SshConnectionSupport.CreateConnectionInfo(profile.Server));
        SshConnectionSupport.ConfigureHostKeyValidation(sftp, profile.Server);
        sftp.Connect();

        using (var input = File.OpenRead(localPath))
        {
            // canOverride has to be true because the empty file created above already exists at
            // this path.
            sftp.UploadFile(input, remotePath, canOverride: true);
        }

        sftp.Disconnect();
    }

    private static async Task<HandkasseBackupManifest> ExtractAndValidateArchiveAsync(
        string backupFilePath,
        string targetDumpPath,
        CancellationToken cancellationToken)
    {
        // Both entries must exist before anything is read; a missing one throws
        // InvalidDataException, whose text ToUserMessage passes through unchanged.
        using var archive = ZipFile.OpenRead(backupFilePath);
        var manifestEntry = archive.GetEntry(ManifestEntryName)
            ?? throw new InvalidDataException("Das Sicherungsarchiv enthält kein Manifest.");
        var dumpEntry = archive.GetEntry(DumpEntryName)
            ?? throw new InvalidDataException("Das Sicherungsarchiv enthält keinen Datenbank-Dump.");

        HandkasseBackupManifest manifest;
        await using (var manifestStream = manifestEntry.Open())
        {
            manifest = await JsonSerializer.DeserializeAsync<HandkasseBackupManifest>(
                manifestStream,
                cancellationToken: cancellationToken)
                ?? throw new InvalidDataException("Das Sicherungsmanifest ist ungültig.");
        }

        // Only format version 1 with this exact product string is accepted, and the check runs
        // before the dump is extracted.
        if (manifest.FormatVersion != 1 || !string.Equals(manifest.Product, "TelraTor.Handkasse", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Das Sicherungsformat wird von dieser Version nicht unterstützt.");
        }

        await using (var dumpStream = dumpEntry.Open())
        await using (var output = File.Create(targetDumpPath))
        {
            // The dump is decompressed to the temporary path, and the checksum below is computed
            // from that file rather than from the compressed entry.
            await dumpStream.CopyToAsync(output, cancellationToken);
        }

        var actualChecksum = await ComputeSha256Async(targetDumpPath, cancellationToken);

        // Case-insensitive, so an uppercase hex string in the manifest still matches the lowercase
        // value from ComputeSha256Async.
        if (!string.Equals(actualChecksum, manifest.DumpSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Die SHA-256-Prüfsumme des Datenbank-Dumps stimmt nicht mit dem Manifest überein.");
        }

        return manifest;
    }

    private static void CreateArchive(string backupPath, string localDump, HandkasseBackupManifest manifest)
    {
        // Opening in ZipArchiveMode.Create fails on an existing file, so a leftover at the same
        // path is deleted first.
        if (File.Exists(backupPath))
        {
            File.Delete(backupPath);
        }

        using var archive = ZipFile.Open(backupPath, ZipArchiveMode.Create);
        archive.CreateEntryFromFile(localDump, DumpEntryName, CompressionLevel.Optimal);

        var manifestEntry = archive.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
        // Declared after the archive, so the writer is disposed first and flushes the manifest
        // into its entry before the archive itself is finalised.
        using var manifestWriter = new StreamWriter(manifestEntry.Open());
        manifestWriter.Write(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        using var algorithm = SHA256.Create();
        var hash = await algorithm.ComputeHashAsync(stream, cancellationToken);
        // 32 hash bytes become a 64-character lowercase hex string, which is the form stored in
        // and compared against the manifest.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string BuildPostgresEnvironment(DatabaseDeploymentSettings database)
    {
        // With RequireSsl the connection fails unless TLS is used; without it TLS is tried first
        // and an unencrypted connection is accepted.
        var sslMode = database.RequireSsl ? "require" : "prefer";
        return $"PGPASSWORD={Q(database.ApplicationPassword)} PGSSLMODE={Q(sslMode)}";
    }

    private static string BuildMySqlEnvironment(DatabaseDeploymentSettings database) =>
        $"MYSQL_PWD={Q(database.ApplicationPassword)}";

    /// <summary>
    /// Mirrors the PostgreSQL choice: REQUIRED refuses connections without TLS, while PREFERRED
    /// falls back to an unencrypted one.
    /// </summary>
    private static string GetMySqlSslMode(DatabaseDeploymentSettings database) =>
        database.RequireSsl
            ? "REQUIRED"
            : "PREFERRED";

    private static SshClient CreateSshClient(DeploymentProfile profile)
    {
        var ssh = new SshClient(SshConnectionSupport.CreateConnectionInfo(profile.Server));
        SshConnectionSupport.ConfigureHostKeyValidation(ssh, profile.Server);
        return ssh;
    }

    private static string BuildInternalHealthUri(ApplicationDeploymentSettings application)
    {
        var firstUri = application.AspNetCoreUrls
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault() ?? "http://127.0.0.1:5090";

        if (!Uri.TryCreate(firstUri, UriKind.Absolute, out var baseUri))
        {
            throw new InvalidOperationException("Die interne ASP.NET-Core-URL ist ungültig.");
        }

        return new Uri(baseUri, application.HealthPath.TrimStart('/')).ToString();
    }

    private static void ValidateProfile(DeploymentProfile profile)
    {
        // The password is only checked for null or empty, so a password of spaces passes, while
        // the other fields must contain a non-whitespace character.
        if (string.IsNullOrWhiteSpace(profile.Server.Host) || string.IsNullOrWhiteSpace(profile.Server.UserName))
        {
            throw new InvalidOperationException("Servername und SSH-Benutzer sind erforderlich.");
        }

        if (string.IsNullOrWhiteSpace(profile.Database.Host) ||
            string.IsNullOrWhiteSpace(profile.Database.DatabaseName) ||
            string.IsNullOrWhiteSpace(profile.Database.ApplicationUserName) ||
            string.IsNullOrEmpty(profile.Database.ApplicationPassword))
        {
            throw new InvalidOperationException("Datenbankhost, Datenbankname, Anwendungsbenutzer und Datenbankkennwort sind erforderlich.");
        }
    }

    private static string MakeSafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Path.GetInvalidFileNameChars depends on the operating system, so the same name can
        // produce different file names on Windows and Linux.
        return new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
    }

    private static string Q(string value) => SshConnectionSupport.ShellQuote(value);

    private static async Task TryDeleteRemoteAsync(DeploymentProfile profile, string? remotePath)
    {
        // Null when CreateBackupAsync failed before choosing a path.
        if (string.IsNullOrWhiteSpace(remotePath))
        {
            return;
        }

        try
        {
            await Task.Run(() =>
            {
                using var ssh = CreateSshClient(profile);
                ssh.Connect();
                // The exit status is ignored, and -f keeps an already missing file from counting
                // as an error.
                ssh.RunCommand("rm -f " + Q(remotePath));
                ssh.Disconnect();
            });
        }
        catch
        {
            // Temporary-file cleanup must not mask the original backup result.
        }
    }

    private static async Task TryStartServiceAsync(DeploymentProfile profile)
    {
        // Starts the unit without checking that it exists, because it is only called after
        // StopServiceIfPresent returned true.
        try
        {
            await Task.Run(() =>
            {
                using var ssh = CreateSshClient(profile);
                ssh.Connect();
                var service = Q(profile.Application.SystemdServiceName);
                SshConnectionSupport.RunPrivilegedChecked(ssh, $"systemctl start {service}", "Webdienst konnte nicht wieder gestartet werden");
                ssh.Disconnect();
            });
        }
        catch
        {
            // The original restore error remains the primary user-visible result.
        }
    }

    private static void TryDeleteLocal(string? path)
    {
        try
        {
            // File.Exists returns false for null, so a path that was never assigned needs no
            // separate check.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Temporary-file cleanup must not mask the original backup result.
        }
    }

    /// <summary>
    /// Only UnauthorizedAccessException gets a prefix; every other exception, InvalidDataException
    /// included, yields its message unchanged.
    /// </summary>
    private static string ToUserMessage(Exception exception) =>
        exception switch
        {
            UnauthorizedAccessException => $"Zugriff verweigert: {exception.Message}",
            InvalidDataException => exception.Message,
            _ => exception.Message
        };
}
