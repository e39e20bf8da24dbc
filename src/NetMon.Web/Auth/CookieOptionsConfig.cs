/*
 * Cookie settings bound from configuration; any key that is not set keeps the default shown here.
 */
namespace NetMon.Web.Auth;

/// <summary>Settings for the browser session cookie.</summary>
public sealed class CookieOptionsConfig
{
    public const string SectionName = "Security:Cookie";

    public string Name { get; set; } = "NetMon.Session";

    /// <summary>
    /// Only "always" or "none", in any case, change the policy.
    /// </summary>
    public string SecurePolicy { get; set; } = "SameAsRequest";

    public bool SlidingExpiration { get; set; } = true;
}
