using System.ComponentModel.DataAnnotations;

namespace NetMon.Web.Api;

/// <summary>
/// A discovery probe result as projected for the API. Mirrors
/// <see cref="Core.Domain.Entities.DiscoveryResult"/> 1:1; broken out as a
/// DTO so the wire shape is kept apart from the persisted entity.
/// </summary>
public sealed record DiscoveryResultDto(
    string IpAddress,
    DateTime ProbedUtc,
    bool IcmpResponded,
    double? IcmpRoundTripMs,
    int? IcmpTtl,
    bool SnmpResponded,
    Core.Domain.Enums.SnmpVersion? SnmpVersion,
    int? CredentialId,
    string? SysName,
    string? SysDescription,
    string? SysObjectId,
    string? SysLocation,
    string? SysContact,
    Core.Domain.Enums.DeviceVendor DetectedVendor,
    Core.Domain.Enums.DeviceCategory DetectedCategory,
    string? DetectedModel,
    int? MatchedTemplateId,
    string? OpenPorts,
    string? MacAddress,
    string? ReverseDnsName,
    string Outcome,
    int? DeviceId,
    string? ErrorMessage)
{
    /// <summary>Project a domain row into the wire shape.</summary>
    public static DiscoveryResultDto From(Core.Domain.Entities.DiscoveryResult result) => new(
        IpAddress: result.IpAddress,
        ProbedUtc: result.ProbedUtc,
        IcmpResponded: result.IcmpResponded,
        IcmpRoundTripMs: result.IcmpRoundTripMs,
        IcmpTtl: result.IcmpTtl,
        SnmpResponded: result.SnmpResponded,
        SnmpVersion: result.SnmpVersion,
        CredentialId: result.CredentialId,
        SysName: result.SysName,
        SysDescription: result.SysDescription,
        SysObjectId: result.SysObjectId,
        SysLocation: result.SysLocation,
        SysContact: result.SysContact,
        DetectedVendor: result.DetectedVendor,
        DetectedCategory: result.DetectedCategory,
        DetectedModel: result.DetectedModel,
        MatchedTemplateId: result.MatchedTemplateId,
        OpenPorts: result.OpenPorts,
        MacAddress: result.MacAddress,
        ReverseDnsName: result.ReverseDnsName,
        Outcome: result.Outcome,
        DeviceId: result.DeviceId,
        ErrorMessage: result.ErrorMessage);
}

/// <summary>
/// Body for renaming a discovery job.
/// </summary>
public sealed class RenameDiscoveryJobRequest
{
    /// <summary>New display name.</summary>
    public string? Name { get; set; }
}

/// <summary>
/// Body for a diagnostic probe of a single address.
/// </summary>
public sealed class ProbeRequest
{
    /// <summary>
    /// Defaults to an empty string, so a body without this field binds to "" rather than null.
    /// </summary>
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// Null is kept apart from an empty list, since the property is nullable and has no default.
    /// </summary>
    public IReadOnlyList<int>? CredentialIds { get; set; }
}

/// <summary>
/// Body for expanding a target into its addresses.
/// </summary>
public sealed class ExpandTargetRequest
{
    /// <summary>
    /// Defaults to an empty string, so a missing target reaches the handler as "" and not null.
    /// </summary>
    public string Target { get; set; } = string.Empty;
    /// <summary>
    /// Optional. Null means the caller set no cap, so any limit is chosen server side. The
    /// preview's Limit is a plain int, so the response always reports a limit even when this is
    /// null.
    /// </summary>
    public int? MaxAddresses { get; set; }
}

/// <summary>Preview of a target expanded into its addresses.</summary>
public sealed record ExpandTargetDto(
    string Target,
    int Count,
    int Limit,
    IReadOnlyList<string> Addresses);
