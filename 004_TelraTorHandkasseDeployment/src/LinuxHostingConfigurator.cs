/*
 * Sets up a transferred ASP.NET Core application on a Linux host over one SSH session.
 * ConfigureAsync validates the profile, connects, and then runs the enabled steps in order: the
 * systemd service with a local health probe, the NGINX site, Certbot, and a public probe through
 * NGINX. It adds one German result line for each finished step. Each remote action goes through
 * SshConnectionSupport's checked helpers with its own error text, and all interpolated values are
 * shell-quoted through Q.
 */
using TelraTor.Handkasse.Deployment.Models;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelraTor.Handkasse.Deployment;

/// <summary>
/// Starts and verifies the transferred ASP.NET Core process and optional Linux health checks.
/// </summary>
internal static partial class LinuxHostingConfigurator
{
    /// <summary>
    /// Configures systemd, an optional NGINX reverse proxy with Let's Encrypt and the health checks asynchronously.
    /// </summary>
    /// <param name="profile">Deployment profile.</param>
    /// <param name="progress">Optional progress reporter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Verification markers.</returns>
    /// <exception cref="OperationCanceledException">The operation was cancelled.</exception>
    internal static async Task<IReadOnlyList<string>> ConfigureAsync(
        DeploymentProfile profile,
        IProgress<DeploymentProgress>? progress,
        CancellationToken cancellationToken)
    {
        // Task.Run moves the blocking SSH.NET calls off the caller's thread. The token is only
        // checked before work starts and at the next line; it is not passed into the SSH steps, so
        // a running step is not interrupted.
        return await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Validation runs before connecting, so bad names or URLs fail without touching the
            // server.
            Validate(profile);
            List<string> results = [];
            using SshClient client = new(SshConnectionSupport.CreateConnectionInfo(profile.Server));
            // Host key validation is attached before Connect so it applies to this connection.
            SshConnectionSupport.ConfigureHostKeyValidation(client, profile.Server);
            client.Connect();

            if (profile.Application.ConfigureSystemd)
            {
                progress?.Report(new DeploymentProgress(92, "systemd", "Dienstkonto und systemd-Service werden eingerichtet."));
                ConfigureSystemd(client, profile);
                results.Add($"systemd-Dienst '{profile.Application.SystemdServiceName}' ist aktiviert und läuft.");

                // The local probe only runs when systemd was configured here, because it relies on
                // the service name for diagnostics.
                progress?.Report(new DeploymentProgress(95, "Health", "Lokaler Health-Check wird geprüft."));
                CheckLocalHealth(client, profile);
                results.Add("Lokaler Health-Check der Webanwendung ist erfolgreich.");
            }

            if (profile.Application.ConfigureNginx)
            {
                progress?.Report(new DeploymentProgress(97, "NGINX", "Reverse Proxy wird eingerichtet und geprüft."));
                ConfigureNginx(client, profile);
                results.Add($"NGINX-Site '{profile.Application.NginxSiteName}' ist aktiviert.");
            }

            // Runs after the NGINX step because certbot --nginx edits the server block whose
            // server_name matches the public host.
            if (profile.Application.ConfigureLetsEncrypt)
            {
                progress?.Report(new DeploymentProgress(99, "HTTPS", "Let's-Encrypt-Zertifikat wird angefordert."));
                ConfigureLetsEncrypt(client, profile);
                results.Add("Let's Encrypt wurde über Certbot eingerichtet; HTTP wird auf HTTPS umgeleitet.");
            }

            // The public probe comes after Certbot so it checks the final proxy setup, including
            // any HTTPS redirect.
            if (profile.Application.ConfigureNginx)
            {
                progress?.Report(new DeploymentProgress(99, "Public Health", "Öffentlicher Reverse-Proxy-Endpunkt wird geprüft."));
                CheckPublicHealth(client, profile);
                results.Add("Öffentlicher Health-Check über NGINX ist erfolgreich.");
            }

            // Only reached on success; on an exception the using declaration still disposes the
            // client.
            client.Disconnect();
            return results;
        }, cancellationToken);
    }

    private static void ConfigureSystemd(SshClient client, DeploymentProfile profile)
    {
        SshConnectionSupport.RunChecked(client, "command -v dotnet >/dev/null", ".NET-Laufzeit wurde auf dem Server nicht gefunden");
        // Succeeds only if some runtime line starts with "Microsoft.AspNetCore.App 10.".
        SshConnectionSupport.RunChecked(client, "dotnet --list-runtimes | grep -q '^Microsoft.AspNetCore.App 10\\.'", "ASP.NET-Core-Runtime 10 wurde auf dem Server nicht gefunden");

        ApplicationDeploymentSettings app = profile.Application;
        string serviceUser = app.LinuxServiceUser;
        string remote = app.RemoteTargetFolder.TrimEnd('/');
        string dll = $"{remote}/{app.EntryAssembly}";

        // Creates the data folder and a system group and user with a nologin shell, then adds the
        // SSH login user to that group. The usermod step ends with "|| true", so a missing user
        // does not fail. Directories get mode 2770 (setgid, so new files inherit the group) and
        // files get 0660, so both the service and the group can write.
        string prepare = $"mkdir -p {Q(remote + "/data")}; " +
                         $"getent group {Q(serviceUser)} >/dev/null 2>&1 || groupadd --system {Q(serviceUser)}; " +
                         $"id -u {Q(serviceUser)} >/dev/null 2>&1 || useradd --system --gid {Q(serviceUser)} --home-dir {Q(remote)} --shell /usr/sbin/nologin {Q(serviceUser)}; " +
                         $"id -u {Q(profile.Server.UserName)} >/dev/null 2>&1 && usermod -a -G {Q(serviceUser)} {Q(profile.Server.UserName)} || true; " +
                         $"chown -R {Q(serviceUser)}:{Q(serviceUser)} {Q(remote)}; " +
                         $"find {Q(remote)} -type d -exec chmod 2770 {{}} +; " +
                         $"find {Q(remote)} -type f -exec chmod 0660 {{}} +; " +
                         $"test ! -f {Q(remote + "/appsettings.Production.json")} || chmod 0660 {Q(remote + "/appsettings.Production.json")}";
        SshConnectionSupport.RunPrivilegedChecked(client, prepare, "Dienstkonto konnte nicht vorbereitet werden");

        // The service runs as the service account with the profile's ASPNETCORE_URLS. It restarts
        // 5 s after a failure, stops via SIGINT, and uses UMask 0027 so new files are not
        // world-readable.
        string unit = $"""
[Unit]
Description=TelraTor.Handkasse Web
Wants=network-online.target
After=network-online.target

[Service]
Type=simple
User={serviceUser}
Group={serviceUser}
WorkingDirectory={remote}
ExecStart=/usr/bin/dotnet {dll}
Restart=on-failure
RestartSec=5
KillSignal=SIGINT
SyslogIdentifier={app.SystemdServiceName}
Environment=ASPNETCORE_ENVIRONMENT=Production
Environment=ASPNETCORE_URLS={app.AspNetCoreUrls}
Environment=DOTNET_NOLOGO=true
NoNewPrivileges=true
PrivateTmp=true
ProtectHome=true
UMask=0027

[Install]
WantedBy=multi-user.target
""";
        string unitPath = $"/etc/systemd/system/{app.SystemdServiceName}.service";
        SshConnectionSupport.WritePrivilegedTextFile(client, unitPath, unit, "0644");
        // daemon-reload must come first so systemd picks up the rewritten unit; is-active then
        // confirms the restarted service is running.
        string command = $"systemctl daemon-reload && systemctl enable {Q(app.SystemdServiceName)} >/dev/null && systemctl restart {Q(app.SystemdServiceName)} && systemctl is-active --quiet {Q(app.SystemdServiceName)}";
        SshConnectionSupport.RunPrivilegedChecked(client, command, "systemd-Dienst konnte nicht gestartet werden");
    }

    private static void CheckLocalHealth(SshClient client, DeploymentProfile profile)
    {
        string localUri = new Uri(ParseInternalUri(profile.Application.AspNetCoreUrls), profile.Application.HealthPath).ToString();
        string service = profile.Application.SystemdServiceName;
        // Polls up to 20 times, one second apart, and exits 0 on the first success. If every
        // attempt fails, it dumps systemctl status and the last 40 journal lines to stderr, then
        // exits 1. If neither curl nor wget exists, it exits at once without diagnostics.
        string script = $"""
if command -v curl >/dev/null 2>&1; then
  for i in $(seq 1 20); do curl -fsS {Q(localUri)} >/dev/null && exit 0; sleep 1; done
elif command -v wget >/dev/null 2>&1; then
  for i in $(seq 1 20); do wget -q -O /dev/null {Q(localUri)} && exit 0; sleep 1; done
else
  echo 'curl oder wget fehlt' >&2; exit 1
fi
systemctl status {Q(service)} --no-pager >&2 || true
journalctl -u {Q(service)} -n 40 --no-pager >&2 || true
exit 1
""";
        SshConnectionSupport.RunChecked(client, script, "Health-Check der Webanwendung ist fehlgeschlagen");
    }

    private static void CheckPublicHealth(SshClient client, DeploymentProfile profile)
    {
        string uri = new Uri(ParsePublicUri(profile.Application.PublicUrl), profile.Application.HealthPath).ToString();
        // Runs on the server itself, so the public host name must resolve and be reachable from
        // that machine.
        string script = $"""
if command -v curl >/dev/null 2>&1; then
  for i in $(seq 1 20); do curl -fsS {Q(uri)} >/dev/null && exit 0; sleep 1; done
elif command -v wget >/dev/null 2>&1; then
  for i in $(seq 1 20); do wget -q -O /dev/null {Q(uri)} && exit 0; sleep 1; done
else
  echo 'curl oder wget fehlt' >&2; exit 1
fi
exit 1
""";
        SshConnectionSupport.RunChecked(client, script, "Öffentlicher Health-Check über NGINX ist fehlgeschlagen");
    }

    private static void ConfigureNginx(SshClient client, DeploymentProfile profile)
    {
        SshConnectionSupport.RunChecked(client, "command -v nginx >/dev/null", "NGINX wurde auf dem Server nicht gefunden");
        ApplicationDeploymentSettings app = profile.Application;
        Uri publicUri = ParsePublicUri(app.PublicUrl);
        string upstream = ParseInternalUri(app.AspNetCoreUrls).GetLeftPart(UriPartial.Authority);
        // The $$ raw string keeps single braces literal for the NGINX blocks; only {{...}} is
        // interpolated.
        string conf = $$"""
server {
    listen 80;
    listen [::]:80;
    server_name {{publicUri.Host}};

    client_max_body_size 16m;

    location / {
        proxy_pass {{upstream}};
        proxy_http_version 1.1;
        proxy_set_header Host $host;
        proxy_set_header X-Real-IP $remote_addr;
        proxy_set_header X-Forwarded-For $proxy_add_x_forwarded_for;
        proxy_set_header X-Forwarded-Proto $scheme;
        proxy_set_header X-Forwarded-Host $host;
        proxy_set_header X-Forwarded-Port $server_port;
        proxy_read_timeout 60s;
    }
}
""";
        // The GUID suffix gives each run its own temporary file, which is then installed into
        // place under root.
        string temporary = $"/tmp/{app.NginxSiteName}-{Guid.NewGuid():N}.conf";
        SshConnectionSupport.WritePrivilegedTextFile(client, temporary, conf, "0644");
        // Uses the sites-available/sites-enabled layout when present and otherwise conf.d. The
        // temporary file is removed first. nginx -t must pass before the reload, so a broken
        // config is not loaded.
        string command = $"""
if [ -d /etc/nginx/sites-available ]; then
  install -m 0644 {Q(temporary)} /etc/nginx/sites-available/{app.NginxSiteName}
  ln -sfn /etc/nginx/sites-available/{app.NginxSiteName} /etc/nginx/sites-enabled/{app.NginxSiteName}
else
  install -m 0644 {Q(temporary)} /etc/nginx/conf.d/{app.NginxSiteName}.conf
fi
rm -f {Q(temporary)}
nginx -t && systemctl reload nginx
""";
        SshConnectionSupport.RunPrivilegedChecked(client, command, "NGINX-Konfiguration konnte nicht aktiviert werden");
    }

    private static void ConfigureLetsEncrypt(SshClient client, DeploymentProfile profile)
    {
        ApplicationDeploymentSettings app = profile.Application;
        Uri publicUri = ParsePublicUri(app.PublicUrl);
        // The email is checked before any remote call, so a missing address fails without
        // contacting the server.
        if (string.IsNullOrWhiteSpace(app.LetsEncryptEmail))
        {
            throw new InvalidOperationException("Für Let's Encrypt ist eine E-Mail-Adresse erforderlich.");
        }

        SshConnectionSupport.RunChecked(client, "command -v certbot >/dev/null", "Certbot wurde auf dem Server nicht gefunden");
        // --non-interactive with --agree-tos avoids prompts, and --redirect makes Certbot add the
        // HTTP-to-HTTPS redirect.
        string command = $"certbot --nginx --non-interactive --agree-tos --redirect -m {Q(app.LetsEncryptEmail!)} -d {Q(publicUri.Host)}";
        SshConnectionSupport.RunPrivilegedChecked(client, command, "Let's-Encrypt-Zertifikat konnte nicht eingerichtet werden");
    }

    private static Uri ParsePublicUri(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            string.IsNullOrWhiteSpace(uri.Host) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("Die öffentliche URL muss eine gültige HTTP- oder HTTPS-Adresse sein.");
        }

        return uri;
    }

    private static Uri ParseInternalUri(string value)
    {
        // Bindings are ';'-separated and trimmed, and empty entries are dropped. An empty or blank
        // value leaves first null, so TryCreate fails and the method throws.
        string? first = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault();
        if (!Uri.TryCreate(first, UriKind.Absolute, out Uri? uri))
        {
            throw new InvalidOperationException("Die interne ASP.NET-Core-Bindung ist ungültig.");
        }

        return uri;
    }

    /// <summary>
    /// Short alias so the many shell commands stay readable.
    /// </summary>
    private static string Q(string value) => SshConnectionSupport.ShellQuote(value);

    private static void Validate(DeploymentProfile profile)
    {
        ApplicationDeploymentSettings app = profile.Application;
        // These names go unquoted into unit, NGINX and systemd paths and file contents, so they
        // are restricted to the pattern below.
        if (!SafeLinuxName().IsMatch(app.SystemdServiceName) ||
            !SafeLinuxName().IsMatch(app.LinuxServiceUser) ||
            !SafeLinuxName().IsMatch(app.NginxSiteName))
        {
            throw new InvalidOperationException("Service-, Benutzer- und NGINX-Name enthalten ungültige Zeichen.");
        }

        // The public URL is required only when a step uses it.
        if (app.ConfigureNginx || app.ConfigureLetsEncrypt)
        {
            _ = ParsePublicUri(app.PublicUrl);
        }

        _ = ParseInternalUri(app.AspNetCoreUrls);
    }

    /// <summary>
    /// A name must start with a letter or underscore, followed by letters, digits, '_', '.' or '-'.
    /// For example, "handkasse-web" passes, while "1web" and "a b" fail.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z_][a-zA-Z0-9_.-]*$")]
    private static partial Regex SafeLinuxName();
}
