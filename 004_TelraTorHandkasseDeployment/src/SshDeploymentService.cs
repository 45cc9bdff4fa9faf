/*
 * Deploys a packaged PHP web application to a remote server over SFTP, and checks server and
 * database connectivity beforehand. DeployAsync validates the profile and makes sure a setup token
 * exists. It then checks the local package and tests the SSH or SFTP login. In web-hosting mode it
 * proves which remote folder the public URL serves by uploading a random probe file and fetching
 * it over HTTP. It then uploads every file, stores a hash of the setup token, and confirms over
 * HTTP that the health endpoint reports the expected version. Each SSH and SFTP session is built
 * by CreateConnectionInfo and gets host key validation configured before Connect.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Npgsql;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using TelraTor.Handkasse.Deployment.Models;

namespace TelraTor.Handkasse.Deployment;

/// <summary>
/// Produktionsimplementierung für Server- und Datenbankprüfung sowie Deployment per SSH.NET.
/// </summary>
public sealed partial class SshDeploymentService : IDeploymentService
{
	/// <summary>
	/// The health endpoint must report exactly this version string, with case ignored, or
	/// VerifyPublishedPhpVersionAsync fails the deployment after the upload.
	/// </summary>
	private const string ExpectedWebVersion = "0.6.22";
	/// <summary>
	/// Overall time budget for the directory search. It is checked only before each directory is
	/// taken from the queue, so one slow listing can overrun it by up to the per-operation timeout
	/// below.
	/// </summary>
	private static readonly TimeSpan MaximumSftpDiscoveryDuration = TimeSpan.FromSeconds(20);
	/// <summary>
	/// Per-operation SFTP timeout used only by the discovery client, so a hanging Exists or
	/// ListDirectory call on an unreadable hosting path fails quickly and is swallowed.
	/// </summary>
	private static readonly TimeSpan SftpDiscoveryOperationTimeout = TimeSpan.FromSeconds(5);
	/// <summary>
	/// Counts every distinct path taken from the queue, including paths that turn out not to exist
	/// or cannot be listed.
	/// </summary>
	private const int MaximumSftpDiscoveryDirectories = 36;
	/// <summary>
	/// Roots have depth 0. Directories at depth 3 are still inspected for health.php and index.php,
	/// but their children are not queued.
	/// </summary>
	private const int MaximumSftpDiscoveryDepth = 3;
	/// <summary>
	/// The search stops as soon as this many folders holding both health.php and index.php have
	/// been found.
	/// </summary>
	private const int MaximumSftpDiscoveryCandidates = 6;

	/// <inheritdoc/>
	public async Task<ConnectivityResult> TestServerAsync(
		ServerConnectionSettings settings,
		DeploymentTargetMode targetMode,
		CancellationToken cancellationToken = default)
	{
		try
		{
			ValidateServerSettings(settings);
			// SSH.NET calls are synchronous, so the work runs on a pool thread. A token that is
			// already cancelled keeps the lambda from starting, and the resulting cancellation
			// exception is caught below and turned into a failure result like any other error.
			return await Task.Run(() =>
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Web-hosting accounts often allow SFTP but no shell, so this mode only proves
				// that login works and the SFTP session answers.
				if (targetMode == DeploymentTargetMode.SftpWebHosting)
				{
					using var sftp = new SftpClient(CreateConnectionInfo(settings));
					ConfigureHostKeyValidation(sftp, settings);
					sftp.Connect();
					// Reading the working directory forces a round trip to the SFTP subsystem, so
					// a server that accepts the login but serves no SFTP fails here rather than
					// during the upload.
					_ = sftp.WorkingDirectory;
					sftp.Disconnect();
					return ConnectivityResult.Success("SFTP-Verbindung erfolgreich. Ein SSH-Shell-Zugang ist für PHP-Webhosting nicht erforderlich.");
				}

				using var client = new SshClient(CreateConnectionInfo(settings));
				ConfigureHostKeyValidation(client, settings);
				client.Connect();
				// A fixed marker is printed and searched for in the output. Both exit status 0 and
				// the marker are required, so extra banner text still passes while a shell that
				// rejects commands fails.
				var command = client.RunCommand("printf 'TelraTor.Handkasse:OK'");
				client.Disconnect();
				return command.ExitStatus == 0 && command.Result.Contains("TelraTor.Handkasse:OK", StringComparison.Ordinal)
					? ConnectivityResult.Success("SSH-Verbindung und Remote-Kommando erfolgreich.")
					: ConnectivityResult.Failure($"SSH-Verbindung hergestellt, Testkommando fehlgeschlagen: {command.Error}");
			}, cancellationToken);
		}
		catch (Exception exception)
		{
			// Every exception, including validation errors and rejected host keys, becomes a
			// failure result with a message from ToUserMessage, so this method does not throw.
			return ConnectivityResult.Failure(ToUserMessage(exception));
		}
	}

	/// <inheritdoc/>
	public async Task<HostKeyDiscoveryResult> DiscoverServerHostKeyAsync(
		ServerConnectionSettings settings,
		CancellationToken cancellationToken = default)
	{
		try
		{
			ValidateServerSettings(settings);
			return await Task.Run(() =>
			{
				cancellationToken.ThrowIfCancellationRequested();
				using var client = new SshClient(CreateConnectionInfo(settings));
				// No host key validation is configured on this client. The handler below records
				// the fingerprint and accepts the key, because the point of this method is to show
				// the fingerprint so it can be entered as the expected value for later
				// connections.
				string? fingerprint = null;
				client.HostKeyReceived += (_, eventArgs) =>
				{
					byte[] hash = SHA256.HashData(eventArgs.HostKey);
					// Same form as OpenSSH prints: "SHA256:" plus the unpadded Base64 of the
					// 32-byte hash. The 44 Base64 characters end in one '=', which is dropped,
					// leaving 43; TryDecodeSha256Fingerprint accepts exactly this form back.
					fingerprint = "SHA256:" + Convert.ToBase64String(hash).TrimEnd('=');
					// Without CanTrust the connect would fail. The key is accepted only for this
					// single connect and disconnect, and the client is disposed afterwards.
					eventArgs.CanTrust = true;
				};
				client.Connect();
				client.Disconnect();
				// The fingerprint stays null unless HostKeyReceived fired during Connect; that
				// case yields the failure result.
				return string.IsNullOrWhiteSpace(fingerprint)
					? HostKeyDiscoveryResult.Failure("Der SSH-Hostschlüssel konnte nicht ermittelt werden.")
					: HostKeyDiscoveryResult.Success(fingerprint);
			}, cancellationToken);
		}
		catch (Exception exception)
		{
			return HostKeyDiscoveryResult.Failure(ToUserMessage(exception));
		}
	}

	/// <inheritdoc/>
	public async Task<ConnectivityResult> TestDatabaseAsync(
		DatabaseDeploymentSettings settings,
		CancellationToken cancellationToken = default)
	{
		try
		{
			// Validation also enforces the identifier pattern and a 12-character application
			// password. A connection test therefore fails on incomplete settings even though only
			// the admin account is used to connect.
			ValidateDatabaseSettings(settings);

			if (settings.Provider == DatabaseProviderType.MySql)
			{
				// Connects with the administrator account to the maintenance database, which falls
				// back to "mysql" when blank, not to the application database.
				await using var connection = new MySqlConnection(BuildAdminConnectionString(settings));
				await connection.OpenAsync(cancellationToken);
				await using var command = new MySqlCommand("SELECT DATABASE(), CURRENT_USER(), VERSION();", connection);
				await using var reader = await command.ExecuteReaderAsync(cancellationToken);
				await reader.ReadAsync(cancellationToken);
				return ConnectivityResult.Success(
					$"MySQL erreichbar. Datenbank: {reader.GetString(0)}, Benutzer: {reader.GetString(1)}, Version: {reader.GetString(2)}.");
			}

			// Every provider value other than MySql is treated as PostgreSQL. Its success message
			// leaves out the server version even though the query selects it.
			await using (var connection = new NpgsqlConnection(BuildAdminConnectionString(settings)))
			{
				await connection.OpenAsync(cancellationToken);
				await using var command = new NpgsqlCommand("SELECT current_database(), current_user, version();", connection);
				await using var reader = await command.ExecuteReaderAsync(cancellationToken);
				await reader.ReadAsync(cancellationToken);
				return ConnectivityResult.Success(
					$"PostgreSQL erreichbar. Datenbank: {reader.GetString(0)}, Benutzer: {reader.GetString(1)}.");
			}
		}
		catch (Exception exception)
		{
			return ConnectivityResult.Failure(ToUserMessage(exception));
		}
	}

	/// <inheritdoc/>
	public async Task<DeploymentResult> DeployAsync(
		DeploymentProfile profile,
		IProgress<DeploymentProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		// Collects success messages in order. On any failure they are discarded and only the
		// failure message is returned.
		var messages = new List<string>();
		try
		{
			ValidateProfile(profile);
			// A token already set on the profile is reused, so repeated deployments with the same
			// profile keep the same setup link. Otherwise 32 random bytes give a 64-character
			// lowercase hex token, which is written back into the caller's profile object.
			if (profile.Application.SetupToken is null)
			{
				profile.Application.SetupToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
			}

			progress?.Report(new DeploymentProgress(5, "Prüfung", "Lokales PHP-Webverzeichnis wird geprüft."));
			// Resolved to an absolute path, so a relative folder is read against the process
			// working directory and GetRelativePath in the upload yields paths inside the package.
			string publishFolder = Path.GetFullPath(profile.Application.LocalPublishFolder);
			string marker = Path.Combine(publishFolder, "index.php");
			string setupMarker = Path.Combine(publishFolder, "setup", "index.php");
			if (!Directory.Exists(publishFolder))
			{
				return DeploymentResult.Failure(["Das lokale PHP-Webverzeichnis wurde nicht gefunden."]);
			}

			// Both marker files must exist. A folder with only index.php is rejected before any
			// network connection is made.
			if (!File.Exists(marker) || !File.Exists(setupMarker))
			{
				return DeploymentResult.Failure(["Das ausgewählte Verzeichnis ist kein TelraTor.Handkasse-PHP-Webpaket (index.php bzw. setup/index.php fehlt)."]);
			}

			string targetModeName = profile.Application.TargetMode == DeploymentTargetMode.SftpWebHosting ? "SFTP" : "SSH";
			progress?.Report(new DeploymentProgress(15, "Server", $"{targetModeName}-Verbindung wird geprüft."));
			// The server test uses the same settings as the later sessions. A bad credential or
			// rejected host key therefore stops the deployment before the remote target is
			// touched.
			ConnectivityResult serverResult = await TestServerAsync(profile.Server, profile.Application.TargetMode, cancellationToken);
			if (!serverResult.Succeeded)
			{
				return DeploymentResult.Failure([serverResult.Message]);
			}

			messages.Add(serverResult.Message);
			// Only web-hosting mode proves the target folder through the public URL; in the other
			// mode the configured folder is used unchanged. Both modes then upload through the
			// same direct SFTP routine.
			if (profile.Application.TargetMode == DeploymentTargetMode.SftpWebHosting)
			{
				progress?.Report(new DeploymentProgress(22, "Zuordnung", "SFTP-Zielverzeichnis und öffentliche URL werden abgeglichen."));
				string configuredTarget = NormalizeRemotePath(profile.Application.RemoteTargetFolder);
				string resolvedTarget = await ResolvePublishedSftpTargetAsync(profile, progress, cancellationToken);
				// The profile is updated in place with the resolved folder. The upload, the
				// messages and the returned EffectiveRemoteTargetFolder all use the verified path,
				// even when it differs from the configured one.
				profile.Application.RemoteTargetFolder = resolvedTarget;
				if (!string.Equals(configuredTarget, resolvedTarget, StringComparison.Ordinal))
				{
					messages.Add($"Das konfigurierte SFTP-Ziel '{configuredTarget}' gehört nicht zur öffentlichen URL. " +
						$"Die geprüfte Zuordnung '{resolvedTarget}' wird verwendet und für künftige Deployments gespeichert.");
				}
				else
				{
					messages.Add($"SFTP-Ziel '{resolvedTarget}' ist der öffentlichen URL eindeutig zugeordnet.");
				}
			}

			progress?.Report(new DeploymentProgress(30, "SFTP", $"PHP-Webanwendung wird direkt nach '{profile.Application.RemoteTargetFolder}' übertragen."));
			// Progress jumps from 30 into the range of 40 to 88, which the upload reports per
			// file.
			await UploadApplicationDirectAsync(profile, publishFolder, progress, cancellationToken);
			messages.Add($"PHP-Webanwendung per SFTP direkt nach '{profile.Application.RemoteTargetFolder}' übertragen.");
			messages.Add("PHP-Webhosting: dotnet, Kestrel, systemd, NGINX und sudo werden nicht benötigt.");

			progress?.Report(new DeploymentProgress(92, "Verifikation", "Veröffentlichte Webversion wird geprüft."));
			// Runs after the upload, so a server that still delivers an older version fails the
			// deployment even though every file was transferred.
			string publishedVersion = await VerifyPublishedPhpVersionAsync(profile.Application, cancellationToken);
			messages.Add($"Veröffentlichte Webversion geprüft: {publishedVersion}.");

			// The setup link carries the plain token in its query, while only its SHA-256 hash was
			// written to the server.
			string setupUri = BuildSetupUri(profile.Application);
			messages.Add("Die Datenbank wird nicht vom Backoffice eingerichtet. Die Ersteinrichtung erfolgt jetzt geschützt in der Webanwendung.");
			messages.Add($"Setup-Adresse: {setupUri}");

			progress?.Report(new DeploymentProgress(100, "Fertig", "Deployment abgeschlossen. Web-Setup kann gestartet werden."));
			string healthUri = BuildHealthUri(profile.Application);
			var followUp = new List<string>
			{
				$"Health prüfen: {healthUri}",
				$"Web-Setup öffnen: {setupUri}"
			};

			return new DeploymentResult
			{
				Succeeded = true,
				Messages = messages,
				FollowUpCommands = followUp,
				SetupUrl = setupUri,
				EffectiveRemoteTargetFolder = profile.Application.RemoteTargetFolder
			};
		}
		catch (OperationCanceledException)
		{
			// Cancellation that reaches this point yields a fixed message. The server test turns
			// its own cancellation into a failure result, which is returned as an ordinary failure
			// above.
			return DeploymentResult.Failure(["Das Deployment wurde abgebrochen."]);
		}
		catch (Exception exception)
		{
			// Validation exceptions and wrapped upload or verification errors end here. The outer
			// message already contains the inner server message for the wrapped cases.
			return DeploymentResult.Failure([ToUserMessage(exception)]);
		}
	}

	/// <summary>
	/// Creates or updates the application login and creates the database when it is missing. MySQL
	/// goes to its own routine, and any other provider is treated as PostgreSQL. A second run only
	/// resets the role's password; an existing database, including its owner, is left as it is.
	/// </summary>
	private static async Task PrepareDatabaseAsync(
		DatabaseDeploymentSettings settings,
		CancellationToken cancellationToken)
	{
		if (settings.Provider == DatabaseProviderType.MySql)
		{
			await PrepareMySqlDatabaseAsync(settings, cancellationToken);
			return;
		}

		await using var connection = new NpgsqlConnection(BuildAdminConnectionString(settings));
		await connection.OpenAsync(cancellationToken);

		// DDL statements cannot take bind parameters for names or passwords. The server's
		// quote_ident and quote_literal therefore produce the quoted text that is spliced into the
		// SQL below.
		string quotedRole = await QuoteIdentifierAsync(connection, settings.ApplicationUserName, cancellationToken);
		string quotedPassword = await QuoteLiteralAsync(connection, settings.ApplicationPassword, cancellationToken);
		string quotedDatabase = await QuoteIdentifierAsync(connection, settings.DatabaseName, cancellationToken);

		await using (var roleExistsCommand = new NpgsqlCommand(
			"SELECT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = @name);",
			connection))
		{
			roleExistsCommand.Parameters.AddWithValue("name", settings.ApplicationUserName);
			// A null scalar counts as "does not exist", which selects CREATE ROLE.
			bool exists = (bool?)await roleExistsCommand.ExecuteScalarAsync(cancellationToken) ?? false;
			string roleSql = exists
				? $"ALTER ROLE {quotedRole} WITH LOGIN PASSWORD {quotedPassword};"
				: $"CREATE ROLE {quotedRole} WITH LOGIN PASSWORD {quotedPassword};";
			await using var roleCommand = new NpgsqlCommand(roleSql, connection);
			await roleCommand.ExecuteNonQueryAsync(cancellationToken);
		}

		await using (var databaseExistsCommand = new NpgsqlCommand(
			"SELECT EXISTS (SELECT 1 FROM pg_database WHERE datname = @name);",
			connection))
		{
			databaseExistsCommand.Parameters.AddWithValue("name", settings.DatabaseName);
			bool exists = (bool?)await databaseExistsCommand.ExecuteScalarAsync(cancellationToken) ?? false;
			if (!exists)
			{
				// The new database is owned by the application role and created with UTF8
				// encoding.
				string databaseSql = $"CREATE DATABASE {quotedDatabase} OWNER {quotedRole} ENCODING 'UTF8';";
				await using var databaseCommand = new NpgsqlCommand(databaseSql, connection);
				await databaseCommand.ExecuteNonQueryAsync(cancellationToken);
			}
		}
	}

	private static async Task PrepareMySqlDatabaseAsync(
		DatabaseDeploymentSettings settings,
		CancellationToken cancellationToken)
	{
		await using var connection = new MySqlConnection(BuildAdminConnectionString(settings));
		await connection.OpenAsync(cancellationToken);

		// Names are escaped on the client: backticks are doubled inside identifiers, so a`b
		// becomes `a``b`, and literals go through MySqlHelper.EscapeString.
		// ValidateDatabaseSettings already limits both names to letters, digits and underscores.
		string database = QuoteMySqlIdentifier(settings.DatabaseName);
		string user = QuoteMySqlLiteral(settings.ApplicationUserName);
		string password = QuoteMySqlLiteral(settings.ApplicationPassword);

		// IF NOT EXISTS keeps an existing database and its character set untouched.
		// utf8mb4_0900_ai_ci is a collation of MySQL 8.0 and later.
		await using (var createDatabase = new MySqlCommand(
			$"CREATE DATABASE IF NOT EXISTS {database} CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci;",
			connection))
		{
			await createDatabase.ExecuteNonQueryAsync(cancellationToken);
		}

		// The account may connect from any host ('%').
		string account = $"{user}@'%'";
		await using (var createUser = new MySqlCommand(
			$"CREATE USER IF NOT EXISTS {account} IDENTIFIED BY {password};",
			connection))
		{
			await createUser.ExecuteNonQueryAsync(cancellationToken);
		}

		// CREATE USER IF NOT EXISTS leaves an existing account's password unchanged, so this ALTER
		// USER sets the configured password in both cases.
		await using (var alterUser = new MySqlCommand(
			$"ALTER USER {account} IDENTIFIED BY {password};",
			connection))
		{
			await alterUser.ExecuteNonQueryAsync(cancellationToken);
		}

		// The grant covers every object in the application database only, not the whole server.
		await using (var grant = new MySqlCommand(
			$"GRANT ALL PRIVILEGES ON {database}.* TO {account};",
			connection))
		{
			await grant.ExecuteNonQueryAsync(cancellationToken);
		}
	}

	/// <summary>
	/// Uploads straight into the live target folder. Files are overwritten one by one, and remote
	/// files absent from the package stay in place. The setup token file is written after all
	/// application files.
	/// </summary>
	private static async Task UploadApplicationDirectAsync(
		DeploymentProfile profile,
		string publishFolder,
		IProgress<DeploymentProgress>? progress,
		CancellationToken cancellationToken)
	{
		await Task.Run(() =>
		{
			using var client = new SftpClient(CreateConnectionInfo(profile.Server));
			ConfigureHostKeyValidation(client, profile.Server);
			client.Connect();

			string destination = NormalizeRemotePath(profile.Application.RemoteTargetFolder);
			try
			{
				// EnsureRemoteDirectory checks every segment from the root, and this Exists check
				// skips that walk when the target already exists.
				if (!client.Exists(destination))
				{
					EnsureRemoteDirectory(client, destination);
				}

				// Excludes any file, in any subfolder, whose name ends with
				// appsettings.Development.json, with case ignored. Everything else is sent,
				// including hidden files.
				string[] files = Directory.EnumerateFiles(publishFolder, "*", SearchOption.AllDirectories)
					.Where(path => !path.EndsWith("appsettings.Development.json", StringComparison.OrdinalIgnoreCase))
					.ToArray();

				for (int index = 0; index < files.Length; index++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					string localFile = files[index];
					// Windows separators are converted so the relative path can be appended to the
					// POSIX-style destination; for example, setup\index.php becomes
					// setup/index.php.
					string relativePath = Path.GetRelativePath(publishFolder, localFile).Replace('\\', '/');
					string remoteFile = CombineRemote(destination, relativePath);
					// Parent folders are ensured for every file, so the order in which files are
					// enumerated does not matter.
					EnsureRemoteDirectory(client, GetRemoteDirectory(remoteFile));

					using FileStream stream = File.OpenRead(localFile);
					client.UploadFile(stream, remoteFile, canOverride: true);
					// Maps the file count onto 40 to 88. After file 1 of 10 this gives 40 +
					// round(0.1 × 48) = 45, and after the last file 88. Math.Max keeps the
					// division defined for an empty package.
					int percent = 40 + (int)Math.Round((index + 1d) / Math.Max(1, files.Length) * 48d);
					progress?.Report(new DeploymentProgress(percent, "SFTP", relativePath));
				}

				string token = profile.Application.SetupToken
					?? throw new InvalidOperationException("Das Setup-Token wurde nicht erzeugt.");
				// Only the lowercase SHA-256 hex hash of the token is stored, with completed set
				// to false and a round-trip UTC timestamp; the plain token is not written to the
				// server.
				string tokenFile = JsonSerializer.Serialize(new
				{
					sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant(),
					completed = false,
					createdUtc = DateTimeOffset.UtcNow.ToString("O")
				}, new JsonSerializerOptions { WriteIndented = true });
				// The token file goes below storage/private inside the target folder, and that
				// folder chain is created if missing.
				string privateFolder = CombineRemote(destination, "storage/private");
			EnsureRemoteDirectory(client, privateFolder);
				string setupTokenFile = CombineRemote(privateFolder, "setup-token.json");
				using var tokenStream = new MemoryStream(Encoding.UTF8.GetBytes(tokenFile));
				client.UploadFile(tokenStream, setupTokenFile, canOverride: true);

				client.Disconnect();
			}
			catch (Exception exception) when (exception is not OperationCanceledException)
			{
				// Cancellation passes through unchanged, so DeployAsync reports it as an abort.
				// Every other error is wrapped with the destination and a hint about write
				// permissions, keeping the server's message.
				throw new InvalidOperationException(
					$"Der direkte SFTP-Upload nach '{destination}' ist fehlgeschlagen. " +
					$"Bitte prüfen, ob das Zielverzeichnis im SFTP-Konto existiert und für den angemeldeten Benutzer beschreibbar ist. Servermeldung: {exception.Message}",
					exception);
			}
			finally
			{
				// This also runs after success, where the explicit Disconnect above has already
				// closed the session, so it only acts on the error path.
				if (client.IsConnected)
				{
					client.Disconnect();
				}
			}
		}, cancellationToken);
	}

	/// <summary>
	/// Stages the package in a fresh /tmp folder named with a 32-hex-digit GUID, then adds
	/// appsettings.Production.json from BuildProductionSettings. It returns the staging path for
	/// PromoteApplicationAsync to copy into place.
	/// </summary>
	private static async Task<string> UploadApplicationAsync(
		DeploymentProfile profile,
		string publishFolder,
		IProgress<DeploymentProgress>? progress,
		CancellationToken cancellationToken)
	{
		return await Task.Run(() =>
		{
			using var client = new SftpClient(CreateConnectionInfo(profile.Server));
			ConfigureHostKeyValidation(client, profile.Server);
			client.Connect();
			string stagingFolder = $"/tmp/telrator-handkasse-deploy-{Guid.NewGuid():N}";
			try
			{
				EnsureRemoteDirectory(client, stagingFolder);
				string[] files = Directory.EnumerateFiles(publishFolder, "*", SearchOption.AllDirectories)
					.Where(path => !path.EndsWith("appsettings.Development.json", StringComparison.OrdinalIgnoreCase))
					.ToArray();
				for (int index = 0; index < files.Length; index++)
				{
					cancellationToken.ThrowIfCancellationRequested();
					string localFile = files[index];
					string relativePath = Path.GetRelativePath(publishFolder, localFile).Replace('\\', '/');
					string remoteFile = CombineRemote(stagingFolder, relativePath);
					EnsureRemoteDirectory(client, GetRemoteDirectory(remoteFile));
					using FileStream stream = File.OpenRead(localFile);
					client.UploadFile(stream, remoteFile, canOverride: true);
					// Same mapping as the direct upload, but onto 40 to 78.
					int percent = 40 + (int)Math.Round((index + 1d) / Math.Max(1, files.Length) * 38d);
					progress?.Report(new DeploymentProgress(percent, "Upload", relativePath));
				}

				string productionSettings = BuildProductionSettings(profile);
				using var settingsStream = new MemoryStream(Encoding.UTF8.GetBytes(productionSettings));
				// The generated settings are written after the package files, so they replace any
				// appsettings.Production.json the package contains.
				client.UploadFile(settingsStream, CombineRemote(stagingFolder, "appsettings.Production.json"), canOverride: true);
				client.Disconnect();
				return stagingFolder;
			}
			catch (Exception exception)
			{
				// On any failure, cancellation included, the partly filled staging folder is
				// removed while the session is still up. Errors in this cleanup are ignored, and
				// the original error is wrapped and rethrown.
				try
				{
					if (client.IsConnected && client.Exists(stagingFolder))
					{
						DeleteRemoteTree(client, stagingFolder);
					}
				}
				catch
				{
					// Das Staging-Verzeichnis ist temporär; die ursprüngliche Upload-Ausnahme bleibt maßgeblich.
				}

				throw new InvalidOperationException(
					$"Der SFTP-Upload in das temporäre Serververzeichnis ist fehlgeschlagen: {exception.Message}",
					exception);
			}
		}, cancellationToken);
	}

	/// <summary>
	/// Copies the staged folder into the target over SSH, first as the login user. If that fails,
	/// it retries through SshConnectionSupport.RunPrivilegedChecked, optionally stopping a systemd
	/// unit first.
	/// </summary>
	private static async Task PromoteApplicationAsync(
		DeploymentProfile profile,
		string stagingFolder,
		CancellationToken cancellationToken)
	{
		await Task.Run(() =>
		{
			cancellationToken.ThrowIfCancellationRequested();
			using var client = new SshClient(CreateConnectionInfo(profile.Server));
			ConfigureHostKeyValidation(client, profile.Server);
			client.Connect();
			string destination = NormalizeRemotePath(profile.Application.RemoteTargetFolder);
			string source = NormalizeRemotePath(stagingFolder);
			// Durch das Deployment erstellte Unterverzeichnisse werden ergänzt. Bestehende, nicht im Paket
			// enthaltene Dateien innerhalb des SSH-Zielverzeichnisses bleiben erhalten. Die temporäre
			// Quelle wird erst nach erfolgreichem Kopieren gelöscht.
			string promoteCommand =
				$"mkdir -p {ShellQuote(destination)} && " +
				$"cp -a {ShellQuote(source + "/.")} {ShellQuote(destination + "/")} && " +
				$"rm -rf {ShellQuote(source)}";
			// cp -a with source/. copies the folder's contents, hidden files included, into the
			// destination while keeping modes and timestamps.
			SshCommand directCommand = client.RunCommand(promoteCommand);
			if (directCommand.ExitStatus == 0)
			{
				client.Disconnect();
				return;
			}

			// The direct attempt's stderr, or its stdout when stderr is empty, is kept for the
			// final error message.
			string directFailure = string.IsNullOrWhiteSpace(directCommand.Error)
				? directCommand.Result
				: directCommand.Error;

			try
			{
				// Dienst nur stoppen, wenn der Anzeigename dieses Deployments tatsächlich registriert ist.
				string stopCommand = profile.Application.ConfigureSystemd
					? $"if systemctl list-unit-files {ShellQuote(profile.Application.SystemdServiceName + ".service")} --no-legend 2>/dev/null | grep -q {ShellQuote(profile.Application.SystemdServiceName + ".service")}; then systemctl stop {ShellQuote(profile.Application.SystemdServiceName)} || true; fi; "
					: string.Empty;
				// The stop prefix ends with "|| true; fi;", so a failed stop does not prevent the
				// copy that follows in the same privileged command.
				SshConnectionSupport.RunPrivilegedChecked(
					client,
					stopCommand + promoteCommand,
					$"Zielverzeichnis '{destination}' konnte nicht mit erhöhten Rechten beschrieben werden");
			}
			catch (Exception exception)
			{
				// The staging folder is removed before throwing; the result of this cleanup
				// command is not checked.
				client.RunCommand($"rm -rf {ShellQuote(source)}");
				throw new InvalidOperationException(
					$"Das Zielverzeichnis '{destination}' ist für den SSH-Benutzer nicht beschreibbar. " +
					$"Die Übernahme über sudo ist ebenfalls fehlgeschlagen. Direkter Zugriff: {directFailure.Trim()} " +
					$"Sudo: {exception.Message}",
					exception);
			}
			finally
			{
				if (client.IsConnected)
				{
					client.Disconnect();
				}
			}
		}, cancellationToken);
	}

	/// <summary>
	/// Runs the deployed .NET entry assembly once with --initialize over SSH, passing the first
	/// administrator and department through environment variables. It then limits the production
	/// settings file to its owner.
	/// </summary>
	private static async Task<string> InitializeRemoteApplicationAsync(
		DeploymentProfile profile,
		CancellationToken cancellationToken)
	{
		return await Task.Run(() =>
		{
			cancellationToken.ThrowIfCancellationRequested();
			using var client = new SshClient(CreateConnectionInfo(profile.Server));
			ConfigureHostKeyValidation(client, profile.Server);
			client.Connect();
			// Every value spliced into the shell line goes through ShellQuote, so spaces and
			// quotes in paths, names or the password stay within one argument.
			string destination = ShellQuote(profile.Application.RemoteTargetFolder);
			string productionSettingsFile = ShellQuote(CombineRemote(profile.Application.RemoteTargetFolder, "appsettings.Production.json"));
			string entryAssembly = ShellQuote(profile.Application.EntryAssembly);

			// Only the exit status of the runtime listing is checked; any installed runtime
			// passes.
			SshCommand runtimeProbe = client.RunCommand("dotnet --list-runtimes");
			if (runtimeProbe.ExitStatus != 0)
			{
				throw new InvalidOperationException(
					"Auf dem Zielserver ist keine verwendbare .NET-Laufzeit verfügbar.");
			}

			// Double underscores in environment variable names map to nested configuration keys in
			// .NET, so InitialSetup__AdminEmail is read as InitialSetup:AdminEmail. The variables
			// apply to this one command only.
			string command = string.Join(
				" ",
				"cd " + destination + " &&",
				"ASPNETCORE_ENVIRONMENT=Production",
				"InitialSetup__DepartmentName=" + ShellQuote(profile.InitialAdmin.DepartmentName),
				"InitialSetup__DepartmentShortName=" + ShellQuote(profile.InitialAdmin.DepartmentShortName),
				"InitialSetup__AdminEmail=" + ShellQuote(profile.InitialAdmin.Email),
				"InitialSetup__AdminDisplayName=" + ShellQuote(profile.InitialAdmin.DisplayName),
				"InitialSetup__AdminPassword=" + ShellQuote(profile.InitialAdmin.Password),
				"dotnet", entryAssembly, "--initialize");

			var initializeCommand = client.RunCommand(command);
			if (initializeCommand.ExitStatus != 0)
			{
				throw new InvalidOperationException($"Die Remote-Initialisierung ist fehlgeschlagen: {initializeCommand.Error.Trim()}");
			}

			// chmod 600 leaves the settings file readable and writable by its owner only. It runs
			// after initialization has succeeded.
			var permissionsCommand = client.RunCommand($"chmod 600 {productionSettingsFile}");
			if (permissionsCommand.ExitStatus != 0)
			{
				throw new InvalidOperationException($"Die Berechtigungen der Produktionskonfiguration konnten nicht gesetzt werden: {permissionsCommand.Error.Trim()}");
			}

			client.Disconnect();
			// The command's standard output becomes the message whenever it has any text.
			return string.IsNullOrWhiteSpace(initializeCommand.Result)
				? "Datenbankstruktur, Rollen und Administratorkonto wurden initialisiert."
				: initializeCommand.Result;
		}, cancellationToken);
	}

	private static async Task<string> VerifyPublishedPhpVersionAsync(
		ApplicationDeploymentSettings settings,
		CancellationToken cancellationToken)
	{
		// A unique query parameter plus no-cache request headers keep caches and proxies from
		// answering with an older health response.
		string healthUri = AddCacheBuster(BuildHealthUri(settings));

		try
		{
			using HttpClient client = CreateVerificationHttpClient();
			using HttpRequestMessage request = CreateNoCacheRequest(healthUri);
			using HttpResponseMessage response = await client.SendAsync(request, cancellationToken);
			// The body is read before the status check. Only a 2xx status together with a JSON
			// object holding a non-empty string "version" passes.
			string payload = await response.Content.ReadAsStringAsync(cancellationToken);
			if (!response.IsSuccessStatusCode)
			{
				throw new InvalidOperationException($"Healthcheck antwortet mit HTTP {(int)response.StatusCode}.");
			}

			using JsonDocument document = JsonDocument.Parse(payload);
			if (!document.RootElement.TryGetProperty("version", out JsonElement versionProperty) ||
				versionProperty.ValueKind != JsonValueKind.String ||
				string.IsNullOrWhiteSpace(versionProperty.GetString()))
			{
				throw new InvalidOperationException("Der Healthcheck liefert keine Versionsnummer.");
			}

			string actualVersion = versionProperty.GetString()!;
			// For example, a response of {"version":"0.6.21"} does not match and leads to the
			// error below, which also names the probe-confirmed target.
			if (!string.Equals(actualVersion, ExpectedWebVersion, StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(
					$"Auf der öffentlichen URL wird weiterhin Version {actualVersion} ausgeliefert; erwartet wird {ExpectedWebVersion}. " +
					$"Das SFTP-Ziel '{settings.RemoteTargetFolder}' wurde zuvor per Prüfdatei bestätigt. " +
					"Falls der Webserver PHP-OPcache ohne Zeitstempelprüfung verwendet, muss dieser serverseitig geleert werden.");
			}

			return actualVersion;
		}
		catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
		{
			// The filter lets a cancellation of the caller's token through unchanged. An
			// HttpClient timeout also surfaces as a cancellation exception but with the token not
			// cancelled, so it is wrapped here with the health URL like any other error.
			throw new InvalidOperationException(
				$"Die veröffentlichte PHP-Webanwendung konnte nach dem Upload nicht als Version {ExpectedWebVersion} verifiziert werden ({healthUri}): {exception.Message}",
				exception);
		}
	}

	/// <summary>
	/// Finds the SFTP folder that the public URL actually serves. It tries, in order, the
	/// configured folder, a sibling named after the URL's last path segment, and then folders found
	/// by the discovery search. The first folder whose probe file comes back over HTTP wins. Each
	/// probe creates its folder chain if it is missing.
	/// </summary>
	private static async Task<string> ResolvePublishedSftpTargetAsync(
		DeploymentProfile profile,
		IProgress<DeploymentProgress>? progress,
		CancellationToken cancellationToken)
	{
		string configuredTarget = NormalizeRemotePath(profile.Application.RemoteTargetFolder);
		progress?.Report(new DeploymentProgress(22, "Zuordnung", $"Konfiguriertes SFTP-Ziel wird geprüft: {configuredTarget}"));

		TargetMappingProbe configuredProbe = await ProbePublishedSftpTargetAsync(
			profile.Server, configuredTarget, profile.Application.PublicUrl, cancellationToken);
		if (configuredProbe.Matches)
		{
			return configuredTarget;
		}

		// Records every probed path, so a suggested or discovered folder equal to one already
		// tried is not probed twice.
		var checkedTargets = new HashSet<string>(StringComparer.Ordinal) { configuredTarget };
		// For example, a configured /home/u/htdocs and a public URL path of /kasse/ give
		// /home/u/kasse.
		string? suggestedTarget = SuggestSftpTargetFromPublicUrl(configuredTarget, profile.Application.PublicUrl);
		if (!string.IsNullOrWhiteSpace(suggestedTarget) && checkedTargets.Add(suggestedTarget))
		{
			progress?.Report(new DeploymentProgress(23, "Zuordnung", $"Aus der Webadresse abgeleitetes Ziel wird geprüft: {suggestedTarget}"));
			TargetMappingProbe suggestedProbe = await ProbePublishedSftpTargetAsync(
				profile.Server, suggestedTarget, profile.Application.PublicUrl, cancellationToken);
			if (suggestedProbe.Matches)
			{
				return suggestedTarget;
			}
		}

		SftpInstallationDiscovery discovery = await DiscoverExistingPhpInstallationsAsync(
			profile.Server, configuredTarget, profile.Application.PublicUrl, progress, cancellationToken);
		foreach (string candidate in discovery.Candidates)
		{
			if (!checkedTargets.Add(candidate))
			{
				continue;
			}

			progress?.Report(new DeploymentProgress(26, "Zuordnung", $"Gefundene Installation wird öffentlich geprüft: {candidate}"));
			TargetMappingProbe candidateProbe = await ProbePublishedSftpTargetAsync(
				profile.Server, candidate, profile.Application.PublicUrl, cancellationToken);
			if (candidateProbe.Matches)
			{
				return candidate;
			}
		}

		// Reached only when no probe matched. No application files have been uploaded at this
		// point, only temporary probe files.
		string discoverySummary = discovery.Candidates.Count == 0
			? "Es wurde keine vorhandene TelraTor-Handkasse-Installation mit health.php gefunden."
			: $"{discovery.Candidates.Count} vorhandene Installation(en) wurden gefunden, aber keine war unter der öffentlichen URL erreichbar.";
		throw new InvalidOperationException(
			$"Das konfigurierte SFTP-Ziel '{configuredTarget}' ist nicht mit der öffentlichen URL " +
			$"'{profile.Application.PublicUrl}' verknüpft ({configuredProbe.Detail}). " +
			$"Die SFTP-Suche begann in '{discovery.WorkingDirectory}'. {discoverySummary} " +
			"Es wurden noch keine Anwendungsdateien übertragen. Bitte im Hosting-Panel das Dokumentenstammverzeichnis der Domain prüfen.");
	}

	/// <summary>
	/// Breadth-first search over the SFTP account for folders that already contain both health.php
	/// and index.php, bounded by the directory, depth, candidate and time limits above. The roots
	/// are the session's working directory, the parent of the configured target, and the filesystem
	/// root.
	/// </summary>
	private static async Task<SftpInstallationDiscovery> DiscoverExistingPhpInstallationsAsync(
		ServerConnectionSettings server,
		string configuredTarget,
		string publicUrl,
		IProgress<DeploymentProgress>? progress,
		CancellationToken cancellationToken)
	{
		return await Task.Run(() =>
		{
			cancellationToken.ThrowIfCancellationRequested();
			using var client = new SftpClient(CreateConnectionInfo(server))
			{
				OperationTimeout = SftpDiscoveryOperationTimeout
			};
			ConfigureHostKeyValidation(client, server);
			client.Connect();

			string workingDirectory = NormalizeRemotePath(client.WorkingDirectory);
			// The last segment of the public URL path. Folders with this name are listed first at
			// every level and are still followed beyond depth 2.
			string? applicationFolderName = GetPublicApplicationFolderName(publicUrl);
			var pending = new Queue<(string Path, int Depth)>();
			var explored = new HashSet<string>(StringComparer.Ordinal);
			var candidates = new List<string>();
			var discoveryWatch = Stopwatch.StartNew();

			EnqueueDiscoveryRoot(pending, workingDirectory);
			// For a target directly under the root this parent is "/". It is then queued twice,
			// and the explored set skips the second entry.
			EnqueueDiscoveryRoot(pending, GetRemoteDirectory(configuredTarget));
			if (!string.Equals(workingDirectory, "/", StringComparison.Ordinal))
			{
				EnqueueDiscoveryRoot(pending, "/");
			}

			while (pending.Count > 0 &&
				explored.Count < MaximumSftpDiscoveryDirectories &&
				candidates.Count < MaximumSftpDiscoveryCandidates &&
				discoveryWatch.Elapsed < MaximumSftpDiscoveryDuration)
			{
				cancellationToken.ThrowIfCancellationRequested();
				(string path, int depth) = pending.Dequeue();
				string normalizedPath = NormalizeRemotePath(path);
				// Duplicates are skipped before they count, so a folder reachable from two roots
				// uses only one slot of the directory budget.
				if (!explored.Add(normalizedPath))
				{
					continue;
				}

				progress?.Report(new DeploymentProgress(
					24,
					"Zuordnung",
					$"Öffentliches Webverzeichnis wird gesucht ({explored.Count}/{MaximumSftpDiscoveryDirectories}): {normalizedPath}"));

				try
				{
					// A path that does not exist still uses a slot, because it was added to
					// explored above.
					if (!client.Exists(normalizedPath))
					{
						continue;
					}

					ISftpFile[] entries = client.ListDirectory(normalizedPath).ToArray();
					bool hasHealth = entries.Any(entry => !entry.IsDirectory &&
						string.Equals(entry.Name, "health.php", StringComparison.OrdinalIgnoreCase));
					bool hasIndex = entries.Any(entry => !entry.IsDirectory &&
						string.Equals(entry.Name, "index.php", StringComparison.OrdinalIgnoreCase));
					if (hasHealth && hasIndex)
					{
						candidates.Add(normalizedPath);
					}

					if (depth >= MaximumSftpDiscoveryDepth)
					{
						continue;
					}

					// Child order decides which folders the budget reaches first: a folder named
					// like the URL segment, then names that look like web roots, then the rest
					// alphabetically.
					foreach (ISftpFile directory in entries
						.Where(entry => entry.IsDirectory &&
							entry.Name is not "." and not "..")
						.OrderByDescending(entry => string.Equals(
							entry.Name, applicationFolderName, StringComparison.OrdinalIgnoreCase))
						.ThenByDescending(entry => IsLikelyWebRootDirectory(entry.Name))
						.ThenBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase))
					{
						if (ShouldSkipDiscoveryDirectory(directory.Name))
						{
							continue;
						}

						// Below a folder at depth 2, only children named like the URL segment or
						// looking like web roots are queued. For example, "docs" is dropped there,
						// while "public_html" is queued at depth 3.
						if (depth >= 2 &&
							!string.Equals(directory.Name, applicationFolderName, StringComparison.OrdinalIgnoreCase) &&
							!IsLikelyWebRootDirectory(directory.Name))
						{
							continue;
						}

						pending.Enqueue((NormalizeRemotePath(directory.FullName), depth + 1));
					}
				}
				catch
				{
					// Nicht lesbare Verzeichnisse sind im Hosting-Adressraum normal und blockieren
					// die Suche nicht; ihre Fehlermeldung wird außerdem nicht nach außen geleitet.
				}
			}

			client.Disconnect();
			// Final order puts folders whose last segment equals the URL segment first, then
			// shallower paths by slash count, then ordinal path order. For example, with segment
			// kasse, /a/b/kasse comes before /htdocs.
			string[] orderedCandidates = candidates
				.Distinct(StringComparer.Ordinal)
				.OrderByDescending(candidate => string.Equals(
					candidate.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault(),
					applicationFolderName,
					StringComparison.OrdinalIgnoreCase))
				.ThenBy(candidate => candidate.Count(character => character == '/'))
				.ThenBy(candidate => candidate, StringComparer.Ordinal)
				.ToArray();
			// The working directory is returned for the error message built when no candidate
			// matches.
			return new SftpInstallationDiscovery(workingDirectory, orderedCandidates);
		}, cancellationToken);
	}

	/// <summary>
	/// Substring tests, except www and web, which must equal the whole name. For example,
	/// public_html matches through "html", while webapp matches none of the tests.
	/// </summary>
	private static bool IsLikelyWebRootDirectory(string name)
	{
		return name.Contains("html", StringComparison.OrdinalIgnoreCase) ||
			name.Contains("htdocs", StringComparison.OrdinalIgnoreCase) ||
			name.Contains("httpdocs", StringComparison.OrdinalIgnoreCase) ||
			name.Contains("public", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("www", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("web", StringComparison.OrdinalIgnoreCase) ||
			name.Contains("wordpress", StringComparison.OrdinalIgnoreCase) ||
			name.Contains("website", StringComparison.OrdinalIgnoreCase) ||
			name.Contains("tv-sylaro", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Blank paths are ignored, and roots always start at depth 0.
	/// </summary>
	private static void EnqueueDiscoveryRoot(Queue<(string Path, int Depth)> queue, string path)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return;
		}

		queue.Enqueue((NormalizeRemotePath(path), 0));
	}

	/// <summary>
	/// Compares whole names with case ignored, plus any name starting with a dot. This applies only
	/// to children, so a root is searched even if its name is on this list.
	/// </summary>
	private static bool ShouldSkipDiscoveryDirectory(string name)
	{
		return name.StartsWith(".", StringComparison.Ordinal) ||
			name.Equals("app", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("storage", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("database", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("vendor", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("node_modules", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("cache", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("logs", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("tmp", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("temp", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("backup", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("backups", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("wp-admin", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("wp-content", StringComparison.OrdinalIgnoreCase) ||
			name.Equals("wp-includes", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Proves that targetFolder is served at publicUrl. It uploads a 48-hex-character random token
	/// under a GUID file name, fetches that file through the URL and compares the trimmed body.
	/// Every error except cancellation of the caller's token becomes a non-matching result instead
	/// of an exception.
	/// </summary>
	private static async Task<TargetMappingProbe> ProbePublishedSftpTargetAsync(
		ServerConnectionSettings server,
		string targetFolder,
		string publicUrl,
		CancellationToken cancellationToken)
	{
		string probeName = $"telrator-deployment-probe-{Guid.NewGuid():N}.txt";
		string probeToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
		string remoteProbePath = CombineRemote(targetFolder, probeName);
		bool uploaded = false;

		try
		{
			await Task.Run(() =>
			{
				cancellationToken.ThrowIfCancellationRequested();
				using var client = new SftpClient(CreateConnectionInfo(server))
				{
					OperationTimeout = TimeSpan.FromSeconds(8)
				};
				ConfigureHostKeyValidation(client, server);
				client.Connect();

				// Fehlende Zielordner werden vor dem Hochladen der Prüfdatei angelegt.
				EnsureRemoteDirectory(client, targetFolder);
				using var stream = new MemoryStream(Encoding.UTF8.GetBytes(probeToken));
				client.UploadFile(stream, remoteProbePath, canOverride: true);
				client.Disconnect();
			}, cancellationToken);
			// Set only after the upload task completes, so the finally block deletes the probe
			// only when it was actually written.
			uploaded = true;

			// An invalid URL is reported as a mismatch after the probe was uploaded, and the
			// finally block still removes the file.
			if (!Uri.TryCreate(publicUrl, UriKind.Absolute, out Uri? applicationBaseUri))
			{
				return new TargetMappingProbe(false, "öffentliche URL ungültig");
			}

			// The probe name is appended below the application URL; for example, a URL path of
			// /kasse gives /kasse/telrator-deployment-probe-<guid>.txt plus a cache-busting query.
			string probeUri = AddCacheBuster(CombineBaseUri(applicationBaseUri, probeName).ToString());
			using HttpClient http = CreateVerificationHttpClient(TimeSpan.FromSeconds(6));
			using HttpRequestMessage request = CreateNoCacheRequest(probeUri);
			using HttpResponseMessage response = await http.SendAsync(request, cancellationToken);
			string payload = await response.Content.ReadAsStringAsync(cancellationToken);
			if (!response.IsSuccessStatusCode)
			{
				return new TargetMappingProbe(false, $"Prüfdatei antwortet mit HTTP {(int)response.StatusCode}");
			}

			// Trim tolerates surrounding whitespace added by the server. Any other content, such
			// as an error page served with status 200, counts as a mismatch.
			return string.Equals(payload.Trim(), probeToken, StringComparison.Ordinal)
				? new TargetMappingProbe(true, "Prüfdatei erreichbar")
				: new TargetMappingProbe(false, "öffentliche URL liefert nicht den Inhalt der SFTP-Prüfdatei");
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// A timeout from HttpClient or SSH.NET does not satisfy this filter and is reported as
			// a mismatch by the next catch.
			throw;
		}
		catch (Exception exception)
		{
			return new TargetMappingProbe(false, exception.Message);
		}
		finally
		{
			if (uploaded)
			{
				try
				{
					// Cleanup uses its own session and CancellationToken.None, so it also runs
					// after the caller cancelled. Any error here is ignored and does not change
					// the result.
					await Task.Run(() =>
					{
						using var cleanupClient = new SftpClient(CreateConnectionInfo(server))
						{
							OperationTimeout = TimeSpan.FromSeconds(8)
						};
						ConfigureHostKeyValidation(cleanupClient, server);
						cleanupClient.Connect();
						if (cleanupClient.Exists(remoteProbePath))
						{
							cleanupClient.DeleteFile(remoteProbePath);
						}

						cleanupClient.Disconnect();
					}, CancellationToken.None);
				}
				catch
				{
					// Eine nicht entfernbare temporäre Prüfdatei wird bewusst nicht als Deployment-Fehler gemeldet.
				}
			}
		}
	}

	/// <summary>
	/// Rejects names that are blank, "." or "..", or that contain a separator, which
	/// percent-decoding of the URL segment could otherwise introduce.
	/// </summary>
	private static string? SuggestSftpTargetFromPublicUrl(string configuredTarget, string publicUrl)
	{
		string? folderName = GetPublicApplicationFolderName(publicUrl);
		if (string.IsNullOrWhiteSpace(folderName) ||
			folderName is "." or ".." ||
			folderName.Contains('/') ||
			folderName.Contains('\\'))
		{
			return null;
		}

		return CombineRemote(GetRemoteDirectory(configuredTarget), folderName);
	}

	/// <summary>
	/// Returns the last non-empty path segment, percent-decoded, so /my%20kasse/ gives "my kasse".
	/// It returns null for a relative URL or a URL whose path is only "/".
	/// </summary>
	private static string? GetPublicApplicationFolderName(string publicUrl)
	{
		if (!Uri.TryCreate(publicUrl, UriKind.Absolute, out Uri? applicationBaseUri))
		{
			return null;
		}

		string[] segments = applicationBaseUri.AbsolutePath.Split(
			'/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		return segments.Length == 0 ? null : Uri.UnescapeDataString(segments[^1]);
	}

	/// <summary>
	/// Cookies are off, so no session state from an earlier response affects a check. The health
	/// check uses the 15-second default, and probes pass 6 seconds. Each call builds a new handler,
	/// which is disposed together with the client.
	/// </summary>
	private static HttpClient CreateVerificationHttpClient(TimeSpan? timeout = null)
	{
		var handler = new HttpClientHandler
		{
			UseCookies = false
		};
		return new HttpClient(handler)
		{
			Timeout = timeout ?? TimeSpan.FromSeconds(15)
		};
	}

	private static HttpRequestMessage CreateNoCacheRequest(string uri)
	{
		var request = new HttpRequestMessage(HttpMethod.Get, uri);
		// TryAddWithoutValidation adds the raw header values without parsing them.
		request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache, no-store, max-age=0");
		request.Headers.TryAddWithoutValidation("Pragma", "no-cache");
		return request;
	}

	private static string AddCacheBuster(string uri)
	{
		var builder = new UriBuilder(uri);
		// UriBuilder.Query includes the leading '?', which is stripped before appending. For
		// example, health.php?x=1 becomes health.php?x=1&deployment_check=<32 hex digits>.
		string existing = string.IsNullOrEmpty(builder.Query)
			? string.Empty
			: builder.Query.TrimStart('?') + "&";
		builder.Query = existing + "deployment_check=" + Guid.NewGuid().ToString("N");
		return builder.Uri.ToString();
	}

	private static string BuildHealthUri(ApplicationDeploymentSettings settings)
	{
		// An absolute PublicUrl wins. Otherwise the first entry of the semicolon-separated
		// AspNetCoreUrls list is used, or loopback port 5090 when that list is empty.
		if (Uri.TryCreate(settings.PublicUrl, UriKind.Absolute, out Uri? publicUri))
		{
			return CombineBaseUri(publicUri, settings.HealthPath).ToString();
		}

		string firstUrl = settings.AspNetCoreUrls
			.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.FirstOrDefault() ?? "http://127.0.0.1:5090";
		return CombineBaseUri(new Uri(firstUrl), settings.HealthPath).ToString();
	}

	/// <summary>
	/// Builds the appsettings.Production.json content. Table creation and the setup endpoint are
	/// turned off, and only the SHA-256 hex hash of the setup token is included, along with the
	/// public URL, currency EUR and time zone Europe/Berlin.
	/// </summary>
	private static string BuildProductionSettings(DeploymentProfile profile)
	{
		string setupToken = profile.Application.SetupToken
			?? throw new InvalidOperationException("Das Setup-Token wurde nicht erzeugt.");
		string setupTokenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(setupToken))).ToLowerInvariant();
		object settings = new
		{
			Application = new
			{
				CreateMissingTables = false
			},
			Setup = new
			{
				Enabled = false,
				TokenSha256 = setupTokenHash,
				PrivateSettingsPath = "data/handkasse.settings.json"
			},
			TelraTor = new
			{
				PublicBaseUrl = profile.Application.PublicUrl,
				DefaultCurrency = "EUR",
				BusinessTimeZone = "Europe/Berlin"
			}
		};
		return JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
	}

	/// <summary>
	/// Uses the same base selection as BuildHealthUri and appends setup/. The token is escaped as a
	/// query value, so any characters in a preset token survive.
	/// </summary>
	private static string BuildSetupUri(ApplicationDeploymentSettings settings)
	{
		string setupToken = settings.SetupToken
			?? throw new InvalidOperationException("Das Setup-Token wurde nicht erzeugt.");
		Uri applicationUri = Uri.TryCreate(settings.PublicUrl, UriKind.Absolute, out Uri? publicUri)
			? publicUri
			: new Uri(settings.AspNetCoreUrls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.FirstOrDefault() ?? "http://127.0.0.1:5090");
		Uri baseUri = CombineBaseUri(applicationUri, "setup/");
		return $"{baseUri}?token={Uri.EscapeDataString(setupToken)}";
	}

	/// <summary>
	/// Without the added trailing slash, relative resolution would replace the last segment: base
	/// /kasse plus health.php would give /health.php instead of /kasse/health.php. The leading
	/// slash of relativePath is trimmed because /health.php would resolve against the host root.
	/// </summary>
	private static Uri CombineBaseUri(Uri baseUri, string relativePath)
	{
		string normalizedBase = baseUri.ToString();
		if (!normalizedBase.EndsWith("/", StringComparison.Ordinal))
		{
			normalizedBase += "/";
		}

		return new Uri(new Uri(normalizedBase), relativePath.TrimStart('/'));
	}

	/// <summary>
	/// Validation runs on every call, so invalid settings fail before any client is created. A key
	/// without passphrase uses the single-argument PrivateKeyFile constructor, and the settings'
	/// timeout applies to the connection.
	/// </summary>
	private static ConnectionInfo CreateConnectionInfo(ServerConnectionSettings settings)
	{
		ValidateServerSettings(settings);
		AuthenticationMethod authentication = settings.AuthenticationType switch
		{
			DeploymentAuthenticationType.Password =>
				new PasswordAuthenticationMethod(settings.UserName, settings.Password ?? string.Empty),
			DeploymentAuthenticationType.PrivateKey =>
				new PrivateKeyAuthenticationMethod(
					settings.UserName,
					string.IsNullOrEmpty(settings.PrivateKeyPassphrase)
						? new PrivateKeyFile(settings.PrivateKeyPath)
						: new PrivateKeyFile(settings.PrivateKeyPath, settings.PrivateKeyPassphrase)),
			_ => throw new ArgumentOutOfRangeException(nameof(settings.AuthenticationType))
		};

		return new ConnectionInfo(settings.Host, settings.Port, settings.UserName, authentication)
		{
			Timeout = settings.Timeout
		};
	}

	// Die Prüfung gegen den Pin übernimmt SshConnectionSupport; ohne Pin wird jeder Hostschlüssel
	// abgelehnt (TOFU ist im Deployment verboten).
	private static void ConfigureHostKeyValidation(
		SshClient client,
		ServerConnectionSettings settings) =>
		SshConnectionSupport.ConfigureHostKeyValidation(client, settings);

	private static void ConfigureHostKeyValidation(
		SftpClient client,
		ServerConnectionSettings settings) =>
		SshConnectionSupport.ConfigureHostKeyValidation(client, settings);

	/// <summary>
	/// Akzeptiert das übliche OpenSSH-Format <c>SHA256:base64</c>; die veraltete MD5-
	/// Fingerprint-Darstellung wird bewusst nicht unterstützt.
	/// </summary>
	private static bool TryDecodeSha256Fingerprint(string value, out byte[] fingerprint)
	{
		fingerprint = [];
		string normalized = value.Trim();
		// The prefix is matched with case ignored, and a bare Base64 value without the prefix is
		// accepted as well.
		if (normalized.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase))
		{
			normalized = normalized[7..];
		}

		normalized = normalized.TrimEnd('=');
		if (normalized.Length == 0)
		{
			return false;
		}

		// Padding is rebuilt because Convert.FromBase64String needs a length divisible by four. 43
		// characters give (4 - 3) % 4 = 1 '=' and decode to 32 bytes, the SHA-256 length checked
		// below; a length already divisible by four adds none.
		int padding = (4 - normalized.Length % 4) % 4;
		normalized += new string('=', padding);
		try
		{
			fingerprint = Convert.FromBase64String(normalized);
			return fingerprint.Length == 32;
		}
		catch (FormatException)
		{
			return false;
		}
	}

	/// <summary>
	/// Admin connections target the maintenance database: MySQL falls back to "mysql" when it is
	/// blank, while PostgreSQL passes the value as given. RequireSsl selects Required or Require,
	/// and otherwise Preferred or Prefer.
	/// </summary>
	private static string BuildAdminConnectionString(DatabaseDeploymentSettings settings)
	{
		if (settings.Provider == DatabaseProviderType.MySql)
		{
			// Ports are already limited to 1..65535 by ValidateDatabaseSettings, so the checked
			// cast to uint cannot overflow on that path.
			var mySqlBuilder = new MySqlConnectionStringBuilder
			{
				Server = settings.Host,
				Port = checked((uint)settings.Port),
				Database = string.IsNullOrWhiteSpace(settings.MaintenanceDatabase) ? "mysql" : settings.MaintenanceDatabase,
				UserID = settings.AdminUserName,
				Password = settings.AdminPassword,
				SslMode = settings.RequireSsl ? MySqlSslMode.Required : MySqlSslMode.Preferred,
				ConnectionTimeout = 15,
				DefaultCommandTimeout = 30
			};
			return mySqlBuilder.ConnectionString;
		}

		// IncludeErrorDetail false keeps PostgreSQL's detailed error fields out of exception
		// messages, which ToUserMessage passes on to the user.
		var builder = new NpgsqlConnectionStringBuilder
		{
			Host = settings.Host,
			Port = settings.Port,
			Database = settings.MaintenanceDatabase,
			Username = settings.AdminUserName,
			Password = settings.AdminPassword,
			SslMode = settings.RequireSsl ? SslMode.Require : SslMode.Prefer,
			Timeout = 15,
			CommandTimeout = 30,
			IncludeErrorDetail = false
		};
		return builder.ConnectionString;
	}

	/// <summary>
	/// Same options as the admin string, but with the application database and the application
	/// account.
	/// </summary>
	private static string BuildApplicationConnectionString(DatabaseDeploymentSettings settings)
	{
		if (settings.Provider == DatabaseProviderType.MySql)
		{
			var mySqlBuilder = new MySqlConnectionStringBuilder
			{
				Server = settings.Host,
				Port = checked((uint)settings.Port),
				Database = settings.DatabaseName,
				UserID = settings.ApplicationUserName,
				Password = settings.ApplicationPassword,
				SslMode = settings.RequireSsl ? MySqlSslMode.Required : MySqlSslMode.Preferred,
				ConnectionTimeout = 15,
				DefaultCommandTimeout = 30
			};
			return mySqlBuilder.ConnectionString;
		}

		var builder = new NpgsqlConnectionStringBuilder
		{
			Host = settings.Host,
			Port = settings.Port,
			Database = settings.DatabaseName,
			Username = settings.ApplicationUserName,
			Password = settings.ApplicationPassword,
			SslMode = settings.RequireSsl ? SslMode.Require : SslMode.Prefer,
			Timeout = 15,
			CommandTimeout = 30,
			IncludeErrorDetail = false
		};
		return builder.ConnectionString;
	}

	private static string QuoteMySqlIdentifier(string value)
	{
		return "`" + value.Replace("`", "``", StringComparison.Ordinal) + "`";
	}

	/// <summary>
	/// MySqlHelper.EscapeString escapes quotes and backslashes, and the result is wrapped in single
	/// quotes.
	/// </summary>
	private static string QuoteMySqlLiteral(string value)
	{
		return "'" + MySqlHelper.EscapeString(value) + "'";
	}

	private static string GetDatabaseProviderName(DatabaseProviderType provider)
	{
		return provider == DatabaseProviderType.MySql ? "MySQL 8.4" : "PostgreSQL";
	}


	/// <summary>
	/// The server decides the quoting: a plain lowercase name comes back unchanged, while a name
	/// such as Kasse comes back in double quotes to keep its case. A null result throws.
	/// </summary>
	private static async Task<string> QuoteIdentifierAsync(
		NpgsqlConnection connection,
		string value,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand("SELECT quote_ident(@value);", connection);
		command.Parameters.AddWithValue("value", value);
		object? result = await command.ExecuteScalarAsync(cancellationToken);
		return (string?)result ?? throw new InvalidOperationException("Ein SQL-Bezeichner konnte nicht maskiert werden.");
	}

	/// <summary>
	/// quote_literal doubles embedded quotes and wraps the value in single quotes. A null result
	/// throws.
	/// </summary>
	private static async Task<string> QuoteLiteralAsync(
		NpgsqlConnection connection,
		string value,
		CancellationToken cancellationToken)
	{
		await using var command = new NpgsqlCommand("SELECT quote_literal(@value);", connection);
		command.Parameters.AddWithValue("value", value);
		object? result = await command.ExecuteScalarAsync(cancellationToken);
		return (string?)result ?? throw new InvalidOperationException("Ein SQL-Wert konnte nicht maskiert werden.");
	}

	/// <summary>
	/// Depth-first: files are removed and subfolders emptied recursively before the folder itself
	/// is deleted, because SFTP removes only empty directories. A missing path does nothing.
	/// </summary>
	private static void DeleteRemoteTree(SftpClient client, string path)
	{
		string normalized = NormalizeRemotePath(path);
		if (!client.Exists(normalized))
		{
			return;
		}

		foreach (ISftpFile entry in client.ListDirectory(normalized))
		{
			if (entry.Name is "." or "..")
			{
				continue;
			}

			if (entry.IsDirectory)
			{
				DeleteRemoteTree(client, entry.FullName);
			}
			else
			{
				client.DeleteFile(entry.FullName);
			}
		}

		client.DeleteDirectory(normalized);
	}

	/// <summary>
	/// Creates each missing segment from the root down, like mkdir -p. For example, /var/www/app
	/// checks /var, /var/www and /var/www/app in turn and creates only the missing ones.
	/// </summary>
	private static void EnsureRemoteDirectory(SftpClient client, string path)
	{
		string normalized = NormalizeRemotePath(path);
		string current = normalized.StartsWith("/", StringComparison.Ordinal) ? "/" : string.Empty;
		foreach (string part in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
		{
			current = current == "/" ? "/" + part : CombineRemote(current, part);
			if (!client.Exists(current))
			{
				client.CreateDirectory(current);
			}
		}
	}

	/// <summary>
	/// Backslashes become slashes, repeated slashes collapse, and a trailing slash is removed
	/// except for "/" itself. For example, \srv\\www\ with surrounding spaces becomes /srv/www;
	/// empty input stays empty.
	/// </summary>
	private static string NormalizeRemotePath(string path)
	{
		string normalized = path.Replace('\\', '/').Trim();
		while (normalized.Contains("//", StringComparison.Ordinal))
		{
			normalized = normalized.Replace("//", "/", StringComparison.Ordinal);
		}

		return normalized.Length <= 1 ? normalized : normalized.TrimEnd('/');
	}

	/// <summary>
	/// Exactly one slash joins the parts: ("/", "x") gives "/x", and ("/a/", "/b") gives "/a/b".
	/// </summary>
	private static string CombineRemote(string left, string right)
	{
		return NormalizeRemotePath(left).TrimEnd('/') + "/" + NormalizeRemotePath(right).TrimStart('/');
	}

	/// <summary>
	/// "/var/www/app" gives "/var/www"; "/app" and a path without any slash both give "/".
	/// </summary>
	private static string GetRemoteDirectory(string path)
	{
		string normalized = NormalizeRemotePath(path);
		int separator = normalized.LastIndexOf('/');
		return separator <= 0 ? "/" : normalized[..separator];
	}

	/// <summary>
	/// Single quotes stop the shell from expanding anything. Each embedded quote closes the string,
	/// adds a double-quoted quote and reopens it, so it's becomes 'it'"'"'s'.
	/// </summary>
	private static string ShellQuote(string value)
	{
		return "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
	}

	/// <summary>
	/// Only the server settings and the two folder paths are required here; database settings are
	/// not checked.
	/// </summary>
	private static void ValidateProfile(DeploymentProfile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		ValidateServerSettings(profile.Server);
		if (string.IsNullOrWhiteSpace(profile.Application.LocalPublishFolder))
		{
			throw new ArgumentException("Das lokale Publish-Verzeichnis fehlt.");
		}

		if (string.IsNullOrWhiteSpace(profile.Application.RemoteTargetFolder))
		{
			throw new ArgumentException("Das Zielverzeichnis auf dem Webserver fehlt.");
		}
	}

	/// <summary>
	/// Detail explains a mismatch and ends up in the error message of
	/// ResolvePublishedSftpTargetAsync.
	/// </summary>
	private sealed record TargetMappingProbe(bool Matches, string Detail);

	/// <summary>
	/// Candidates arrive already ordered best-first by the discovery search.
	/// </summary>
	private sealed record SftpInstallationDiscovery(
		string WorkingDirectory,
		IReadOnlyList<string> Candidates);

	/// <summary>
	/// Throws on the first problem found. The expected host key is optional here, but when given it
	/// must decode to a 32-byte SHA-256 fingerprint.
	/// </summary>
	private static void ValidateServerSettings(ServerConnectionSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);
		if (string.IsNullOrWhiteSpace(settings.Host))
		{
			throw new ArgumentException("Der Servername fehlt.");
		}

		// Ports outside 1..65535 are rejected; 0 and 65536 both fail.
		if (settings.Port is < 1 or > 65535)
		{
			throw new ArgumentOutOfRangeException(nameof(settings.Port), "Der SSH-Port ist ungültig.");
		}

		if (string.IsNullOrWhiteSpace(settings.UserName))
		{
			throw new ArgumentException("Der SSH-Benutzername fehlt.");
		}

		if (!string.IsNullOrWhiteSpace(settings.ExpectedHostKeySha256) &&
			!TryDecodeSha256Fingerprint(settings.ExpectedHostKeySha256, out _))
		{
			throw new ArgumentException("Der SSH-Hostschlüssel muss als SHA256-Fingerabdruck im OpenSSH-Format angegeben werden, zum Beispiel 'SHA256:…'.");
		}

		if (settings.AuthenticationType == DeploymentAuthenticationType.Password &&
			string.IsNullOrEmpty(settings.Password))
		{
			throw new ArgumentException("Das SSH-Passwort fehlt.");
		}

		// For key authentication the key file must exist on the local machine, while a password is
		// required only for password authentication.
		if (settings.AuthenticationType == DeploymentAuthenticationType.PrivateKey &&
			(string.IsNullOrWhiteSpace(settings.PrivateKeyPath) || !File.Exists(settings.PrivateKeyPath)))
		{
			throw new ArgumentException("Die private Schlüsseldatei wurde nicht gefunden.");
		}
	}

	private static void ValidateDatabaseSettings(DatabaseDeploymentSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);
		if (string.IsNullOrWhiteSpace(settings.Host))
		{
			throw new ArgumentException("Der Datenbankservername fehlt.");
		}

		if (settings.Port is < 1 or > 65535)
		{
			throw new ArgumentOutOfRangeException(nameof(settings.Port), "Der Datenbankport ist ungültig.");
		}

		if (string.IsNullOrWhiteSpace(settings.AdminUserName) || string.IsNullOrEmpty(settings.AdminPassword))
		{
			throw new ArgumentException("Die Datenbank-Administratordaten sind unvollständig.");
		}

		// Both names must match SafeDatabaseIdentifier, so kasse_db passes while 1kasse and
		// kasse-db fail.
		if (!SafeDatabaseIdentifier().IsMatch(settings.DatabaseName) ||
			!SafeDatabaseIdentifier().IsMatch(settings.ApplicationUserName))
		{
			throw new ArgumentException("Datenbank- und Rollenname dürfen nur Buchstaben, Ziffern und Unterstriche enthalten und nicht mit einer Ziffer beginnen.");
		}

		if (string.IsNullOrEmpty(settings.ApplicationPassword) || settings.ApplicationPassword.Length < 12)
		{
			throw new ArgumentException("Das Datenbankpasswort muss mindestens 12 Zeichen lang sein.");
		}
	}

	/// <summary>
	/// Adds a provider-specific prefix for database and SSH exceptions. All other exceptions,
	/// including the wrapped InvalidOperationExceptions built above, keep their message as it is.
	/// </summary>
	private static string ToUserMessage(Exception exception)
	{
		return exception switch
		{
			NpgsqlException npgsqlException => $"Die PostgreSQL-Verbindung ist fehlgeschlagen: {npgsqlException.Message}",
			MySqlException mySqlException => $"Die MySQL-Verbindung ist fehlgeschlagen: {mySqlException.Message}",
			SshException sshException => $"Die SSH-Verbindung ist fehlgeschlagen: {sshException.Message}",
			_ => exception.Message
		};
	}

	/// <summary>
	/// ASCII letters or an underscore first, then letters, digits and underscores; an empty string
	/// does not match.
	/// </summary>
	[GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.CultureInvariant)]
	private static partial Regex SafeDatabaseIdentifier();
}
