/*
 * Runs backup and restore through SshBackupRestoreService against the local servers. The first
 * test writes a row, backs it up, changes the row, restores it, and checks both the data and the
 * file modes of the dumps on the server. The other tests check the refusals: no host-key pin, a
 * backup of another database or provider, and a changed archive.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.Versioning;
using TelraTor.Handkasse.Deployment;
using TelraTor.Handkasse.Deployment.Models;
using Xunit;

namespace TelraTor.Handkasse.Tests.Deployment;

public sealed class SshBackupRestoreServiceTests
{
    private readonly SshBackupRestoreService _service = new();

    [Theory]
    [InlineData(DatabaseProviderType.PostgreSql)]
    [InlineData(DatabaseProviderType.MySql)]
    [UnsupportedOSPlatform("windows")]
    public async Task Backup_then_restore_brings_the_data_back(DatabaseProviderType provider)
    {
        var profile = LocalServers.Profile(provider);
        // Recreates the table with one known row so that the test starts from the same data each
        // time.
        await LocalServers.Sql(profile.Database, "DROP TABLE IF EXISTS kasse_test; CREATE TABLE kasse_test (name VARCHAR(20)); INSERT INTO kasse_test VALUES ('gesichert');");
        // The dumps the server keeps in its /tmp (tests/run.sh moves the tests' own temporary
        // files elsewhere) must not be readable by other accounts.
        var dumpModes = new ConcurrentBag<UnixFileMode>();
        // Watches before the backup starts, so dumps created during it are seen. The events arrive
        // on another thread, which is why the bag is concurrent.
        using var watcher = new FileSystemWatcher("/tmp", "telrator-handkasse-*.dump") { EnableRaisingEvents = true };
        watcher.Created += (_, e) =>
        {
            // A dump can be gone before its mode is read. The resulting IOException is ignored.
            try { dumpModes.Add(File.GetUnixFileMode(e.FullPath)); } catch (IOException) { }
        };

        var backup = await _service.CreateBackupAsync(profile, Directory.CreateTempSubdirectory().FullName);
        // The row changes after the backup, so reading "gesichert" again shows that the restore
        // worked.
        await LocalServers.Sql(profile.Database, "UPDATE kasse_test SET name = 'geändert';");
        var restore = await _service.RestoreBackupAsync(profile, backup.BackupFilePath);

        Assert.True(backup.Succeeded, string.Join(Environment.NewLine, backup.Messages));
        Assert.True(restore.Succeeded, string.Join(Environment.NewLine, restore.Messages));
        Assert.Equal("gesichert", await LocalServers.Sql(profile.Database, "SELECT name FROM kasse_test;"));
        // At least one dump must have been seen, otherwise the check below would pass with nothing
        // to check.
        Assert.NotEmpty(dumpModes);
        // The group-read and other-read bits must both be clear.
        Assert.All(dumpModes, mode => Assert.Equal(UnixFileMode.None, mode & (UnixFileMode.GroupRead | UnixFileMode.OtherRead)));
    }

    [Fact]
    public async Task Backup_refuses_a_server_when_no_host_key_is_pinned()
    {
        var profile = LocalServers.Profile(DatabaseProviderType.PostgreSql);
        // Without a pin the backup must fail and produce no file.
        profile.Server.ExpectedHostKeySha256 = null;

        var backup = await _service.CreateBackupAsync(profile, Directory.CreateTempSubdirectory().FullName);

        Assert.False(backup.Succeeded);
        Assert.Null(backup.BackupFilePath);
    }

    [Fact]
    public async Task Restore_refuses_a_backup_of_another_database_or_provider_and_a_tampered_archive()
    {
        var profile = LocalServers.Profile(DatabaseProviderType.PostgreSql);
        var backup = await _service.CreateBackupAsync(profile, Directory.CreateTempSubdirectory().FullName);
        Assert.True(backup.Succeeded, string.Join(Environment.NewLine, backup.Messages));

        // Only the target name changes. The refusal names the database the backup was made from.
        profile.Database.DatabaseName = "andere_datenbank";
        var otherDatabase = await _service.RestoreBackupAsync(profile, backup.BackupFilePath);
        // Switches to the MySQL settings while the backup is for PostgreSql.
        profile.Database = LocalServers.Database(DatabaseProviderType.MySql);
        var otherProvider = await _service.RestoreBackupAsync(profile, backup.BackupFilePath);
        // The using blocks close the archive before the restore reads it, so the change is written
        // to the file.
        using (var archive = ZipFile.Open(backup.BackupFilePath, ZipArchiveMode.Update))
        using (var dump = archive.GetEntry("database.dump")!.Open())
        {
            // In update mode the entry stream starts at position 0, so this overwrites the first
            // byte of the dump.
            dump.WriteByte(0);
        }

        // A fresh profile matches the backup, so only the checksum can cause the refusal.
        var tampered = await _service.RestoreBackupAsync(LocalServers.Profile(DatabaseProviderType.PostgreSql), backup.BackupFilePath);

        // Each refusal is expected to report exactly one message.
        Assert.Contains("gehört zur Datenbank 'telrator_handkasse'", Assert.Single(otherDatabase.Messages));
        Assert.Contains("für 'PostgreSql' erstellt", Assert.Single(otherProvider.Messages));
        Assert.Contains("Prüfsumme", Assert.Single(tampered.Messages));
    }
}
