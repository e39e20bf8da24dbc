using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Auth;

/// <summary>
/// Reads the authenticated user from whichever transport is in flight: the circuit
/// for interactive (Blazor) work, otherwise the HTTP request.
/// </summary>
public sealed class HttpCurrentUser : ICurrentUser
{
    private readonly IHttpContextAccessor _accessor;

    private IReadOnlySet<Permission>? _permissions;

    private ClaimsPrincipal? _permissionsPrincipal;

    public HttpCurrentUser(IHttpContextAccessor accessor)
    {
        _accessor = accessor;
    }

    private static CircuitPrincipal? Circuit => CircuitIdentity.Value;

    /// <summary>
    /// The circuit identity takes precedence; the HTTP request is used only when no circuit
    /// identity is in scope.
    /// </summary>
    private ClaimsPrincipal? Principal => Circuit?.User ?? _accessor.HttpContext?.User;

    private bool InRequest => Circuit is not null || _accessor.HttpContext is not null;

    public bool IsAuthenticated
    {
        // Work outside any request or circuit counts as the system itself.
        get => !InRequest || Principal?.Identity?.IsAuthenticated == true;
    }

    public int? UserId
    {
        get
        {
            string? raw = Principal?.FindFirst("netmon:uid")?.Value;
            // A missing or non-numeric claim yields null rather than throwing.
            return int.TryParse(raw, out int id) ? id : null;
        }
    }

    /// <summary>
    /// Outside any request this reports "system"; inside one without a name it reports "anonymous".
    /// </summary>
    public string Username => InRequest ? Principal?.Identity?.Name ?? "anonymous" : "system";

    public string? IpAddress
    {
        get => Circuit is { } circuit ? circuit.IpAddress : _accessor.HttpContext?.Connection.RemoteIpAddress?.ToString();
    }

    public string? UserAgent
    {
        get
        {
            CircuitPrincipal? circuit = Circuit;
            if (circuit is not null)
            {
                return circuit.UserAgent;
            }

            string? raw = _accessor.HttpContext?.Request.Headers.UserAgent.ToString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            return Truncate(raw, 512);
        }
    }

    public IReadOnlySet<Permission> Permissions
    {
        get
        {
            // The set is reused only while the same principal instance is in scope; a new principal
            // (for example after re-validation) is computed afresh.
            ClaimsPrincipal? principal = Principal;
            if (_permissions is not null && principal is not null && ReferenceEquals(principal, _permissionsPrincipal))
            {
                return _permissions;
            }

            _permissionsPrincipal = principal;

            // Work outside any request or circuit is granted every permission.
            if (!InRequest)
            {
                return _permissions = Enum.GetValues<Permission>().ToHashSet();
            }

            if (principal is null)
            {
                // No principal means an empty set, not every permission.
                return _permissions = new HashSet<Permission>();
            }

            // The super claim grants every enum value, including permissions added later.
            if (principal.HasClaim("netmon:super", "true"))
            {
                return _permissions = Enum.GetValues<Permission>().ToHashSet();
            }

            HashSet<Permission> granted = [];
            foreach (Claim claim in principal.FindAll("netmon:perm"))
            {
                // Parsing ignores case, and unknown values are skipped so a stale claim does not
                // fail the request.
                if (Enum.TryParse<Permission>(claim.Value, true, out Permission permission))
                {
                    granted.Add(permission);
                }
            }

            return _permissions = granted;
        }
    }

    public bool Has(Permission permission) => Permissions.Contains(permission);

    private static string Truncate(string value, int max) => value.Length > max ? value[..max] : value;
}
