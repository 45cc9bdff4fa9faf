/*
 * One progress report during a deployment: percentage, step name and message.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public sealed record DeploymentProgress(int Percent, string Step, string Message);
