using NetMon.Core.Domain.Entities;

namespace NetMon.Core.Abstractions;

public interface IMibResolver
{
    /// <summary>OID to symbolic name, or null if unknown.</summary>
    string? ResolveName(string oid);
    /// <summary>
    /// Reverse of ResolveName: symbolic name to OID, or null if unknown.
    /// </summary>
    string? ResolveOid(string name);
    MibObject? Lookup(string oid);

    /// <summary>Imports a MIB module file.</summary>
    Task<MibModule> ImportAsync(string fileName, Stream content, CancellationToken ct = default);

    Task ReloadAsync(CancellationToken ct = default);
}
