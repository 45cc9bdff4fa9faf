/*
 * Holds the dashboard state for a WPF view: connection, database and deployment status texts, four
 * metric strings, and navigation commands that pass page titles to a caller-supplied callback. The
 * host reports server probe results through SetWebApiStatus, which derives the database status and
 * the deployment verdict against the client's minimum API version and clears the metrics whenever
 * the server is unreachable or not set up. RefreshMetricsAsync fills the metrics from one
 * dashboard request. MarkDeploymentPublished shows "checking" placeholders until the next status
 * report arrives.
 */
using System.Reflection;
using System.Windows.Input;
using TelraTor.Handkasse.Backoffice.Infrastructure;
using TelraTor.Handkasse.Backoffice.Services;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed class DashboardViewModel : ObservableObject
{
    private readonly IHandkasseApiClient _apiClient;
    /// <summary>
    /// Client mode changes the deployment caption, tooltip, detail texts and the target page of the
    /// deployment command.
    /// </summary>
    private readonly bool _isClientMode;
    private string _connectionStatus = "Nicht verbunden";
    private string _deploymentStatus = "Wird geprüft …";
    private string _deploymentDetail = "Web und Datenbank werden beim Start geprüft.";
    private string _databaseStatus = "Nicht geprüft";
    private string _openSalesMetric = "–";
    private string _paymentsMonthMetric = "–";
    private string _membersMetric = "–";
    private string _articlesMetric = "–";

    public DashboardViewModel(IHandkasseApiClient apiClient, Action<string> navigateTo, bool isClientMode = false)
    {
        _apiClient = apiClient;
        _isClientMode = isClientMode;
        OpenMembersCommand = new RelayCommand(() => navigateTo("Mitglieder"));
        OpenArticlesCommand = new RelayCommand(() => navigateTo("Artikel & Preise"));
        OpenSalesCommand = new RelayCommand(() => navigateTo("Verkäufe"));
        OpenPaymentsCommand = new RelayCommand(() => navigateTo("Zahlungen"));
        OpenUsersCommand = new RelayCommand(() => navigateTo("Benutzer"));
        // In client mode the deployment tile opens the settings page instead of the deployment
        // wizard.
        OpenDeploymentCommand = new RelayCommand(() => navigateTo(isClientMode ? "Einstellungen" : "Deployment-Wizard"));
    }

    public string ConnectionStatus { get => _connectionStatus; private set => SetProperty(ref _connectionStatus, value); }
    public string DeploymentStatus { get => _deploymentStatus; private set => SetProperty(ref _deploymentStatus, value); }
    public string DeploymentDetail { get => _deploymentDetail; private set => SetProperty(ref _deploymentDetail, value); }
    public string DatabaseStatus { get => _databaseStatus; private set => SetProperty(ref _databaseStatus, value); }
    public string OpenSalesMetric { get => _openSalesMetric; private set => SetProperty(ref _openSalesMetric, value); }
    public string PaymentsMonthMetric { get => _paymentsMonthMetric; private set => SetProperty(ref _paymentsMonthMetric, value); }
    public string MembersMetric { get => _membersMetric; private set => SetProperty(ref _membersMetric, value); }
    public string ArticlesMetric { get => _articlesMetric; private set => SetProperty(ref _articlesMetric, value); }
    public string DeploymentCaption => _isClientMode ? "Verbindung" : "Deployment";
    public string DeploymentToolTip => _isClientMode ? "API-Verbindung in den Einstellungen öffnen" : "Deployment-Wizard öffnen";
    /// <summary>
    /// Falls back to a fixed literal when the entry assembly or its informational version attribute
    /// is missing.
    /// </summary>
    public string Version => Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.6.22";
    public ICommand OpenMembersCommand { get; }
    public ICommand OpenArticlesCommand { get; }
    public ICommand OpenSalesCommand { get; }
    public ICommand OpenPaymentsCommand { get; }
    public ICommand OpenUsersCommand { get; }
    public ICommand OpenDeploymentCommand { get; }

    public void SetWebApiStatus(bool reachable, bool initialized, string? provider = null,
        string? webVersion = null, int? schemaVersion = null, int? requiredSchemaVersion = null)
    {
        ConnectionStatus = reachable ? "Erreichbar" : "Nicht verbunden";
        // Example: initialized, schema 7, no provider gives "Bereit · DB · Schema 7"; reachable
        // but not initialized gives "Einrichtung ausstehend".
        DatabaseStatus = !initialized
            ? reachable ? "Einrichtung ausstehend" : "Nicht geprüft"
            : schemaVersion.HasValue ? $"Bereit · {provider ?? "DB"} · Schema {schemaVersion}"
                : string.IsNullOrWhiteSpace(provider) ? "Bereit" : $"Bereit · {provider}";
        UpdateDeploymentStatus(reachable, initialized, webVersion, schemaVersion, requiredSchemaVersion);
        // Clears the figures so that metrics from an earlier successful load are not shown next to
        // a failed or uninitialized server.
        if (!reachable || !initialized) ResetMetrics();
    }

    private void UpdateDeploymentStatus(bool reachable, bool initialized, string? webVersion, int? schemaVersion, int? requiredSchemaVersion)
    {
        Version expected = HandkasseApiClient.MinimumApiVersion;
        // An empty or unparsable web version counts as outdated.
        bool webCurrent = TryParseVersion(webVersion, out Version? actual) && actual!.CompareTo(expected) >= 0;
        // The schema counts as current unless both numbers are known and the actual one is lower,
        // so a missing value never triggers a DB update.
        bool schemaCurrent = !(schemaVersion.HasValue && requiredSchemaVersion.HasValue && schemaVersion.Value < requiredSchemaVersion.Value);

        // The checks run in order: unreachable, then not initialized, and only then the four-way
        // web/schema verdict.
        if (!reachable)
        {
            DeploymentStatus = "Prüfung nicht möglich";
            DeploymentDetail = _isClientMode
                ? "Webserver nicht erreichbar oder noch keine API-Verbindung konfiguriert."
                : "Webserver nicht erreichbar oder noch keine URL konfiguriert.";
            return;
        }

        if (!initialized)
        {
            DeploymentStatus = _isClientMode ? "Server nicht bereit" : "Einrichtung erforderlich";
            DeploymentDetail = $"Web {webVersion ?? "unbekannt"} erreichbar · Datenbank noch nicht eingerichtet{(_isClientMode ? "; Administrator informieren" : string.Empty)}.";
            return;
        }

        // Example: web current, schema 4 with 5 required gives "DB-Update erforderlich"; both
        // outdated gives "Web + DB aktualisieren".
        DeploymentStatus = webCurrent && schemaCurrent ? "Aktuell"
            : webCurrent ? "DB-Update erforderlich"
            : schemaCurrent ? "Web-Update erforderlich"
            : "Web + DB aktualisieren";
        string schemaText = schemaVersion.HasValue
            ? $"DB-Schema {schemaVersion}{(requiredSchemaVersion.HasValue ? $" / erwartet {requiredSchemaVersion}" : string.Empty)}"
            : webCurrent ? "DB-Schema unbekannt" : "DB nach Web-Update prüfen";
        DeploymentDetail = $"Web {webVersion ?? "unbekannt"} / Mindestversion {expected} · {schemaText}";
    }

    private static bool TryParseVersion(string? value, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Drops everything from the first '-', so "1.4.2-beta" becomes "1.4.2"; a bare "2" still
        // fails because Version.TryParse needs at least major and minor.
        string normalized = value.Split('-', 2, StringSplitOptions.TrimEntries)[0];
        return System.Version.TryParse(normalized, out version!);
    }

    /// <summary>
    /// Any failure of the request, including a network error, is swallowed and only resets the
    /// metrics to dashes.
    /// </summary>
    public async Task RefreshMetricsAsync()
    {
        try
        {
            DashboardDto dashboard = await _apiClient.GetDashboardAsync();
            // N2 and N0 use the current culture's separators; amounts are shown with two decimals,
            // followed by the count.
            OpenSalesMetric = $"{dashboard.OpenSalesAmount:N2} € · {dashboard.OpenSalesCount}";
            PaymentsMonthMetric = $"{dashboard.PaymentsMonthAmount:N2} € · {dashboard.PaymentsMonthCount}";
            MembersMetric = dashboard.MemberCount.ToString("N0");
            ArticlesMetric = dashboard.ArticleCount.ToString("N0");
        }
        catch
        {
            ResetMetrics();
        }
    }

    public void MarkDeploymentPublished()
    {
        DeploymentStatus = "Wird geprüft …";
        DeploymentDetail = "Veröffentlichung abgeschlossen; Web und Datenbank werden neu geprüft.";
        DatabaseStatus = "Wird geprüft …";
        ConnectionStatus = "Wird geprüft …";
        ResetMetrics();
    }

    private void ResetMetrics()
    {
        OpenSalesMetric = "–";
        PaymentsMonthMetric = "–";
        MembersMetric = "–";
        ArticlesMetric = "–";
    }
}
