/*
 * Holds the role names as constants. The two role groups are comma-joined at compile time, so they
 * stay constant strings, and All lists the four single roles.
 */
namespace TelraTor.Handkasse.Application.Security;

public static class RoleNames
{
    public const string Admin = "Admin";
    public const string Treasurer = "Kassenwart";
    public const string Seller = "Verkäufer";
    public const string Member = "Mitglied";

    public const string CashDeskRoles = Admin + "," + Treasurer + "," + Seller;
    public const string MasterDataRoles = Admin + "," + Treasurer;

    public static readonly string[] All = [Admin, Treasurer, Seller, Member];
}
