using TelraTor.Handkasse.Deployment.Models;

namespace TelraTor.Handkasse.Backoffice.ViewModels;

public sealed record DeploymentTargetModeOption(DeploymentTargetMode Value, string DisplayName);
