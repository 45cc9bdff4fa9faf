/*
 * Stores and restores the deployment wizard's settings as an indented JSON file in the user's
 * local application data folder. Save builds a copy in which the two secrets are written only as
 * the output of WindowsDataProtector.Protect. Their plain forms are excluded from JSON. Load reads
 * the file back and fills the plain secrets from WindowsDataProtector.Unprotect. Loading never
 * throws: any failure returns default settings.
 */
using System;
using System.IO;
using System.Text.Json;
using TelraTor.Handkasse.Deployment.Models;

namespace TelraTor.Handkasse.Backoffice.Services;

public sealed class DeploymentWizardSettingsService : IDeploymentWizardSettingsService
{
    private readonly string _settingsPath;

    public DeploymentWizardSettingsService()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelraTor.Handkasse");

        // The path is fixed at construction, so Load and Save always use the same per-user file.
        _settingsPath = Path.Combine(folder, "deployment-wizard.json");
    }

    public DeploymentWizardSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                // On first run, for example, this gives port 22, the default remote folder and the
                // default AspNetCoreUrls.
                return new DeploymentWizardSettings();
            }

            string json = File.ReadAllText(_settingsPath);
            DeploymentWizardSettings? settings =
                JsonSerializer.Deserialize<DeploymentWizardSettings>(json);

            // A file whose whole content is the JSON literal null deserializes to null, and this
            // line maps that case to defaults.
            settings ??= new DeploymentWizardSettings();

            if (!string.IsNullOrWhiteSpace(settings.ProtectedServerPassword))
            {
                try
                {
                    settings.ServerPassword = WindowsDataProtector.Unprotect(
                        settings.ProtectedServerPassword);
                }
                catch
                {
                    // A stored value that cannot be unprotected clears only this secret, and the
                    // rest of the settings still load.
                    settings.ServerPassword = string.Empty;
                }
            }

            if (!string.IsNullOrWhiteSpace(settings.ProtectedPrivateKeyPassphrase))
            {
                try
                {
                    settings.PrivateKeyPassphrase = WindowsDataProtector.Unprotect(
                        settings.ProtectedPrivateKeyPassphrase);
                }
                catch
                {
                    settings.PrivateKeyPassphrase = string.Empty;
                }
            }

            return settings;
        }
        catch
        {
            // This outer handler covers read errors and malformed JSON.
            return new DeploymentWizardSettings();
        }
    }

    public void Save(DeploymentWizardSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A fresh object is built because the protected fields are computed from the plain
        // secrets, not copied from the caller. An empty plain secret becomes null here, so the
        // stored value is removed and the next Load leaves that secret empty.
        var safe = new DeploymentWizardSettings
        {
            ServerHost = settings.ServerHost,
            ServerPort = settings.ServerPort,
            ServerUserName = settings.ServerUserName,
            AuthenticationType = settings.AuthenticationType,
            ProtectedServerPassword = string.IsNullOrEmpty(settings.ServerPassword)
                ? null
                : WindowsDataProtector.Protect(
                    settings.ServerPassword,
                    "TelraTor.Handkasse SSH Password"),
            PrivateKeyPath = settings.PrivateKeyPath,
            ProtectedPrivateKeyPassphrase = string.IsNullOrEmpty(settings.PrivateKeyPassphrase)
                ? null
                : WindowsDataProtector.Protect(
                    settings.PrivateKeyPassphrase,
                    "TelraTor.Handkasse SSH Key Passphrase"),
            ExpectedHostKeySha256 = settings.ExpectedHostKeySha256,
            LocalPublishFolder = settings.LocalPublishFolder,
            TargetMode = settings.TargetMode,
            RemoteTargetFolder = settings.RemoteTargetFolder,
            PublicUrl = settings.PublicUrl,
            AspNetCoreUrls = settings.AspNetCoreUrls,
            ConfigureLetsEncrypt = settings.ConfigureLetsEncrypt,
            LetsEncryptEmail = settings.LetsEncryptEmail
        };

        // The directory name exists because the path was built by combining a folder with a file
        // name.
        string folder = Path.GetDirectoryName(_settingsPath)!;
        Directory.CreateDirectory(folder);

        string json = JsonSerializer.Serialize(
            safe,
            new JsonSerializerOptions
            {
                WriteIndented = true
            });

        // This replaces the whole file, so no field from an earlier save survives unless it is set
        // on the settings being saved.
        File.WriteAllText(_settingsPath, json);
    }
}

/// <summary>
/// The default values below also apply when a loaded file lacks the matching property.
/// </summary>
public sealed class DeploymentWizardSettings
{
    public string ServerHost { get; set; }

    public int ServerPort { get; set; } = 22;

    public string ServerUserName { get; set; }

    public DeploymentAuthenticationType AuthenticationType { get; set; }

    public string? ProtectedServerPassword { get; set; }

    public string? PrivateKeyPath { get; set; }

    public string? ProtectedPrivateKeyPassphrase { get; set; }

    public string? ExpectedHostKeySha256 { get; set; }

    public string? LocalPublishFolder { get; set; }

    public DeploymentTargetMode TargetMode { get; set; }

    public string RemoteTargetFolder { get; set; } =
        "/html/telrator-handkasse";

    public string PublicUrl { get; set; }

    public string AspNetCoreUrls { get; set; } =
        "http://127.0.0.1:5090";

    public bool ConfigureLetsEncrypt { get; set; }

    public string? LetsEncryptEmail { get; set; }

    /// <summary>
    /// JsonIgnore keeps the plain password out of the file. Only ProtectedServerPassword is
    /// persisted.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string ServerPassword { get; set; } = string.Empty;

    [System.Text.Json.Serialization.JsonIgnore]
    public string PrivateKeyPassphrase { get; set; } = string.Empty;
}
