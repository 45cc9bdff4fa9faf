/*
 * Builds SSH.NET connection settings from deployment settings, pins server host keys to a
 * configured SHA-256 fingerprint, and runs remote shell commands that throw on a non-zero exit
 * status. Callers create the connection info, attach host-key validation to the client before
 * connecting so the handshake checks the pin, then use the command helpers. Privileged helpers
 * look up the remote user on each call and run the command either directly or through sudo.
 */
using System.Security.Cryptography;
using System.Text;
using TelraTor.Handkasse.Deployment.Models;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TelraTor.Handkasse.Deployment;

internal static class SshConnectionSupport
{
    internal static ConnectionInfo CreateConnectionInfo(ServerConnectionSettings settings)
    {
        AuthenticationMethod authenticationMethod;
        // Password authentication uses an empty password when none is set. A null or empty
        // passphrase selects the key-file constructor without a passphrase. Any other
        // authentication type throws.
        switch (settings.AuthenticationType)
        {
            case DeploymentAuthenticationType.Password:
                authenticationMethod = new PasswordAuthenticationMethod(
                    settings.UserName, settings.Password ?? string.Empty);
                break;
            case DeploymentAuthenticationType.PrivateKey:
                var keyFile = string.IsNullOrEmpty(settings.PrivateKeyPassphrase)
                    ? new PrivateKeyFile(settings.PrivateKeyPath)
                    : new PrivateKeyFile(settings.PrivateKeyPath, settings.PrivateKeyPassphrase);
                authenticationMethod = new PrivateKeyAuthenticationMethod(settings.UserName, keyFile);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(settings.AuthenticationType));
        }

        return new ConnectionInfo(
            settings.Host,
            settings.Port,
            settings.UserName,
            authenticationMethod)
        {
            Timeout = settings.Timeout
        };
    }

    internal static void ConfigureHostKeyValidation(
        SshClient client,
        ServerConnectionSettings settings)
    {
        // Kein Pin konfiguriert -> keine Verbindung (TOFU ist im Deployment verboten).
        if (string.IsNullOrWhiteSpace(settings.ExpectedHostKeySha256))
        {
            // With no pin, every host key is rejected, so the connection fails during the
            // handshake.
            client.HostKeyReceived += (_, args) => args.CanTrust = false;
            return;
        }

        client.HostKeyReceived += (_, args) =>
            args.CanTrust = MatchesExpectedHostKey(args.HostKey, settings.ExpectedHostKeySha256);
    }

    internal static void ConfigureHostKeyValidation(
        SftpClient client,
        ServerConnectionSettings settings)
    {
        // Kein Pin konfiguriert -> keine Verbindung (TOFU ist im Deployment verboten).
        if (string.IsNullOrWhiteSpace(settings.ExpectedHostKeySha256))
        {
            client.HostKeyReceived += (_, args) => args.CanTrust = false;
            return;
        }

        client.HostKeyReceived += (_, args) =>
            args.CanTrust = MatchesExpectedHostKey(args.HostKey, settings.ExpectedHostKeySha256);
    }

    /// <summary>
    /// Closes the quote, emits a double-quoted single quote, then reopens, so it's becomes
    /// 'it'"'"'s' and stays one shell word.
    /// </summary>
    internal static string ShellQuote(string value)
    {
        return "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
    }

    internal static SshCommand RunChecked(
        SshClient client,
        string command,
        string description)
    {
        var result = client.RunCommand(command);
        if (result.ExitStatus != 0)
        {
            // Prefers stderr for the message and falls back to stdout when stderr is blank.
            var detail = string.IsNullOrWhiteSpace(result.Error) ? result.Result : result.Error;
            throw new InvalidOperationException($"{description}: {detail.Trim()}");
        }

        return result;
    }

    internal static SshCommand RunPrivilegedChecked(
        SshClient client,
        string command,
        string description)
    {
        // Runs id -u on every call. Uid 0 runs the command under sh -c directly. Otherwise sudo -n
        // fails instead of prompting for a password. The command is quoted as one argument so
        // pipes and && run inside the same elevated shell.
        var userId = RunChecked(client, "id -u", "Benutzer-ID konnte nicht ermittelt werden");
        var effectiveCommand = userId.Result.Trim() == "0"
            ? "sh -c " + ShellQuote(command)
            : "sudo -n sh -c " + ShellQuote(command);
        return RunChecked(client, effectiveCommand, description);
    }

    internal static void WritePrivilegedTextFile(
        SshClient client,
        string targetPath,
        string content,
        string mode = "0644")
    {
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
        // umask 077 means a newly created file is never readable by others before chmod applies
        // the final mode. Base64 keeps quotes and newlines in the content out of shell parsing.
        // chmod runs only after a complete write, so a failed write fails the command.
        var command =
            $"umask 077; printf %s {ShellQuote(encoded)} | base64 -d > {ShellQuote(targetPath)} && " +
            $"chmod {mode} {ShellQuote(targetPath)}";
        RunPrivilegedChecked(client, command, $"Datei '{targetPath}' konnte nicht geschrieben werden");
    }

    /// <summary>
    /// Accepts an optional SHA256: prefix, as in OpenSSH fingerprints, with or without base64
    /// padding.
    /// </summary>
    private static bool MatchesExpectedHostKey(byte[] hostKey, string expected)
    {
        var normalized = expected.Trim();
        if (normalized.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring("SHA256:".Length);
        }
        // Padding is stripped and then rebuilt, so any amount of padding normalizes the same way.
        // For a 43-character unpadded value, 43 % 4 = 3 and (4 - 3) % 4 = 1, so one '=' is added
        // to make 44 characters (32 bytes). A 44-character value gets no padding.
        normalized = normalized.TrimEnd('=');
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');

        try
        {
            var expectedBytes = Convert.FromBase64String(normalized);
            var actualBytes = SHA256.HashData(hostKey);
            // Compares the digests in constant time once their lengths match.
            return expectedBytes.Length == actualBytes.Length &&
                   CryptographicOperations.FixedTimeEquals(expectedBytes, actualBytes);
        }
        catch (FormatException)
        {
            // A malformed fingerprint counts as a mismatch, so the host is rejected.
            return false;
        }
    }
}
