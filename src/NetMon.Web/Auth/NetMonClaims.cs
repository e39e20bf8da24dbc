/*
 * Groups five constant claim-type strings, all prefixed netmon:, so each claim type is written
 * once and referenced by name.
 */
namespace NetMon.Web.Auth;

/// <summary>Claim types issued for NetMon sessions.</summary>
public static class NetMonClaims
{
    public const string UserId = "netmon:uid";
    public const string Permission = "netmon:perm";
    public const string SessionToken = "netmon:sid";
    public const string RoleId = "netmon:rid";
    public const string SuperAdmin = "netmon:super";
}
