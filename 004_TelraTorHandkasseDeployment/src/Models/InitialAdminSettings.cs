/*
 * Department and administrator account details for initial setup; Email and Password start empty,
 * while the names have defaults.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed class InitialAdminSettings
{
  public string DepartmentName { get; set; } = "Sportabteilung";

  public string DepartmentShortName { get; set; } = "SPORT";

  public string Email { get; set; } = string.Empty;

  public string DisplayName { get; set; } = "Administrator";

  public string Password { get; set; } = string.Empty;
}
