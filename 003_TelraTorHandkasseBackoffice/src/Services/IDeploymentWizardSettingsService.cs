/*
 * Loads and saves deployment wizard settings as one whole object, synchronously and without
 * cancellation.
 */
using System.Text.Json;
using TelraTor.Handkasse.Deployment.Models;

namespace TelraTor.Handkasse.Backoffice.Services;

public interface IDeploymentWizardSettingsService
{
    DeploymentWizardSettings Load();

    void Save(DeploymentWizardSettings settings);
}
