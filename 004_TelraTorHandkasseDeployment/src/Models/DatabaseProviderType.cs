/*
 * Database engines a deployment can target: PostgreSql or MySql.
 */
namespace TelraTor.Handkasse.Deployment.Models;

public enum DatabaseProviderType
{
  PostgreSql,
  MySql
}
