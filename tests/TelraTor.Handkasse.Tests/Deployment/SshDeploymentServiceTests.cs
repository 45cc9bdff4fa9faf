/*
 * Runs SshDeploymentService against the local SSH, SFTP and database servers described by
 * LocalServers, so every test needs those servers up and the values LocalServers.Get reads. Each
 * test builds its server, database or profile settings fresh from LocalServers and checks only the
 * result the service returns or the files it left behind. The deployment tests cover two refusals
 * that end with a single message, and one full upload whose files, token hash and setup URL are
 * compared with the package and with WEB_ROOT and WEB_URL.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelraTor.Handkasse.Deployment;
using TelraTor.Handkasse.Deployment.Models;
using Xunit;

namespace TelraTor.Handkasse.Tests.Deployment;

public sealed class SshDeploymentServiceTests
{
    /// <summary>
    /// xUnit creates a new test class instance for each test, so each test gets its own service.
    /// </summary>
    private readonly SshDeploymentService _service = new();

    [Theory]
    [InlineData(DeploymentTargetMode.SftpWebHosting, "SFTP-Verbindung erfolgreich.")]
    [InlineData(DeploymentTargetMode.ManagedLinuxServer, "SSH-Verbindung und Remote-Kommando erfolgreich.")]
    public async Task TestServer_connects_by_sftp_or_runs_the_remote_command(DeploymentTargetMode mode, string expected)
    {
        // Only the start of the message is compared, so any text the service puts after it does
        // not affect the test.
        var result = await _service.TestServerAsync(LocalServers.Server(LocalServers.Fingerprint), mode);

        // Passing result.Message as the failure text shows the service's own reason when the
        // connection fails.
        Assert.True(result.Succeeded, result.Message);
        Assert.StartsWith(expected, result.Message);
    }

    [Fact]
    public async Task A_host_key_that_does_not_match_the_pin_or_without_a_pin_is_refused()
    {
        // A well-formed pin, "SHA256:" plus 32 bytes in unpadded base64 like the one ssh-keygen
        // prints, that is not the local server's fingerprint.
        var wrongPin = "SHA256:" + Convert.ToBase64String(new byte[32]).TrimEnd('=');

        var result = await _service.TestServerAsync(LocalServers.Server(wrongPin), DeploymentTargetMode.ManagedLinuxServer);
        // A missing pin must fail with the same message as a wrong one, and it is checked in the
        // other target mode.
        var withoutPin = await _service.TestServerAsync(LocalServers.Server(null), DeploymentTargetMode.SftpWebHosting);

        Assert.False(result.Succeeded);
        Assert.StartsWith("Die SSH-Verbindung ist fehlgeschlagen", result.Message);
        Assert.False(withoutPin.Succeeded);
        Assert.StartsWith("Die SSH-Verbindung ist fehlgeschlagen", withoutPin.Message);
    }

    [Fact]
    public async Task Discovered_fingerprint_matches_the_one_ssh_keygen_prints()
    {
        // Discovery is given no pin; its result must equal the fingerprint the connection tests
        // use as their pin.
        var result = await _service.DiscoverServerHostKeyAsync(LocalServers.Server(null));

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(LocalServers.Fingerprint, result.Sha256Fingerprint);
    }

    [Theory]
    [InlineData(DatabaseProviderType.PostgreSql, "PostgreSQL erreichbar.")]
    [InlineData(DatabaseProviderType.MySql, "MySQL erreichbar.")]
    public async Task TestDatabase_reports_the_server_reachable_and_fails_on_a_wrong_password(DatabaseProviderType provider, string expected)
    {
        var settings = LocalServers.Database(provider);

        var result = await _service.TestDatabaseAsync(settings);
        // The settings object is changed after the first call has finished, so that call still ran
        // with the right password.
        settings.AdminPassword = "falsches-Kennwort";
        var wrongPassword = await _service.TestDatabaseAsync(settings);

        Assert.True(result.Succeeded, result.Message);
        Assert.StartsWith(expected, result.Message);
        Assert.False(wrongPassword.Succeeded);
    }

    [Fact]
    public async Task Deploy_refuses_a_folder_without_setup_index_php()
    {
        var profile = LocalServers.Profile(DatabaseProviderType.PostgreSql);
        // A fresh temporary folder that holds only index.php, so setup/index.php is the one file
        // missing, and Assert.Single below requires exactly one message.
        profile.Application.LocalPublishFolder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(profile.Application.LocalPublishFolder, "index.php"), "<?php");

        var result = await _service.DeployAsync(profile);

        Assert.False(result.Succeeded);
        Assert.Contains("setup/index.php fehlt", Assert.Single(result.Messages));
    }

    [Fact]
    public async Task Deploy_takes_a_public_url_that_does_not_answer_in_time_as_not_linked()
    {
        // A listener that never answers: the probe's request runs into its timeout.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the operating system pick a free port; the listener accepts connections but
        // never reads or writes, so the HTTP request waits until it times out.
        listener.Start();
        var profile = LocalServers.Profile(DatabaseProviderType.PostgreSql);
        profile.Application.PublicUrl = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";

        var result = await _service.DeployAsync(profile);

        Assert.False(result.Succeeded);
        Assert.Contains("ist nicht mit der öffentlichen URL", Assert.Single(result.Messages));
    }

    [Fact]
    public async Task Deploy_uploads_the_package_and_setup_token_and_returns_the_setup_url()
    {
        var profile = LocalServers.Profile(DatabaseProviderType.PostgreSql);

        var result = await _service.DeployAsync(profile);

        Assert.True(result.Succeeded, string.Join(Environment.NewLine, result.Messages));
        // WEB_ROOT is both the expected remote target and a local directory the test reads, so the
        // test and the server see the same files.
        var webRoot = LocalServers.Get("WEB_ROOT");
        Assert.Equal(webRoot, result.EffectiveRemoteTargetFolder);
        foreach (var file in new[] { "index.php", "setup/index.php", "health.php" })
        {
            // Each of the three files must arrive with exactly the text it has in the local web
            // package.
            Assert.Equal(File.ReadAllText(Path.Combine(LocalServers.WebPackage, file)), File.ReadAllText(Path.Combine(webRoot, file)));
        }

        var token = profile.Application.SetupToken;
        using var tokenFile = JsonDocument.Parse(File.ReadAllText(Path.Combine(webRoot, "storage/private/setup-token.json")));
        // The token file stores the lowercase hex SHA-256 of the token's UTF-8 bytes, not the
        // token itself; Convert.ToHexString returns uppercase, hence ToLowerInvariant.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant(), tokenFile.RootElement.GetProperty("sha256").GetString());
        // The token is read from the profile after DeployAsync, and the URL is WEB_URL followed
        // directly by "setup/?token=", so WEB_URL must end with a slash.
        Assert.Equal($"{LocalServers.Get("WEB_URL")}setup/?token={token}", result.SetupUrl);
    }
}
