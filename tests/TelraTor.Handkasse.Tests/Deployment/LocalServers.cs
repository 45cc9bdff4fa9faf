/*
 * Builds settings for the deployment tests from HANDKASSE_TEST_* environment variables and runs
 * SQL against the local test database. Server, Database and Profile make new settings on each
 * call, so a test may change them freely. Sql opens its own connection every time as the
 * application user.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;
using Npgsql;
using TelraTor.Handkasse.Deployment.Models;

namespace TelraTor.Handkasse.Tests.Deployment;

/// <summary>
/// The local SSH, database and web servers that tests/run.sh starts; their ports and credentials
/// come from its HANDKASSE_TEST_* variables.
/// </summary>
internal static class LocalServers
{
    public const string DatabaseName = "telrator_handkasse";

    /// <summary>
    /// Throws with a hint to start the tests through tests/run.sh when a variable is not set.
    /// </summary>
    public static string Get(string name) =>
        Environment.GetEnvironmentVariable("HANDKASSE_TEST_" + name)
        ?? throw new InvalidOperationException($"HANDKASSE_TEST_{name} fehlt: die Tests mit 'bash tests/run.sh' starten.");

    public static string Fingerprint => Get("SSH_FINGERPRINT");

    public static string WebPackage => Path.Combine(AppContext.BaseDirectory, "Deployment", "WebPackage");

    /// <summary>
    /// A null pin leaves the expected host key unset.
    /// </summary>
    public static ServerConnectionSettings Server(string? pin) => new()
    {
        Host = "127.0.0.1",
        Port = int.Parse(Get("SSH_PORT")),
        UserName = Get("SSH_USER"),
        Password = Get("SSH_PASSWORD"),
        ExpectedHostKeySha256 = pin
    };

    public static DatabaseDeploymentSettings Database(DatabaseProviderType provider)
    {
        // Every provider other than MySql reads the PG_ variables.
        var prefix = provider == DatabaseProviderType.MySql ? "MYSQL_" : "PG_";
        return new DatabaseDeploymentSettings
        {
            Provider = provider,
            Host = "127.0.0.1",
            Port = int.Parse(Get(prefix + "PORT")),
            MaintenanceDatabase = DatabaseName,
            AdminUserName = DatabaseName,
            AdminPassword = Get(prefix + "PASSWORD"),
            DatabaseName = DatabaseName,
            ApplicationUserName = DatabaseName,
            ApplicationPassword = Get(prefix + "PASSWORD")
        };
    }

    public static DeploymentProfile Profile(DatabaseProviderType provider) => new()
    {
        Server = Server(Fingerprint),
        Database = Database(provider),
        Application = new ApplicationDeploymentSettings
        {
            LocalPublishFolder = WebPackage,
            RemoteTargetFolder = Get("WEB_ROOT"),
            PublicUrl = Get("WEB_URL")
        }
    };

    /// <summary>
    /// Runs SQL as the application user and returns the first value of the result.
    /// </summary>
    public static async Task<object?> Sql(DatabaseDeploymentSettings database, string sql)
    {
        // Always connects to the database and user named by the constant. A changed DatabaseName
        // in the settings does not change where it connects.
        await using DbConnection connection = database.Provider == DatabaseProviderType.MySql
            ? new MySqlConnection($"Server=127.0.0.1;Port={database.Port};Database={DatabaseName};User ID={DatabaseName};Password={database.ApplicationPassword};SslMode=Disabled")
            : new NpgsqlConnection($"Host=127.0.0.1;Port={database.Port};Database={DatabaseName};Username={DatabaseName};Password={database.ApplicationPassword}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // Returns the first column of the first row. It yields null when there is no row.
        return await command.ExecuteScalarAsync();
    }
}
