using NetMon.Core.Domain.ValueObjects;

namespace NetMon.Core.Abstractions;

/// <summary>
/// SNMP primitive client (application-owned transport). Concrete implementations
/// wrap a library (SharpSnmpLib) behind this contract; the application layer never references
/// the library, so it can be swapped (e.g. for a vendor SDK adapter) without changing callers.
/// All operations are read/write, v1/v2c/v3.
/// </summary>
public interface ISnmpClient
{
    /// <summary>GET one or more exact OIDs.</summary>
    Task<SnmpResponse> GetAsync(SnmpTarget target, IReadOnlyList<string> oids, CancellationToken ct = default);

    /// <summary>GET a single OID and return its value (null + error when absent/failed).</summary>
    Task<SnmpVarBind> GetOneAsync(SnmpTarget target, string oid, CancellationToken ct = default);

    /// <summary>GET-NEXT: each OID returns the lexicographically next instance.</summary>
    Task<SnmpResponse> GetNextAsync(SnmpTarget target, IReadOnlyList<string> oids, CancellationToken ct = default);

    /// <summary>GET-BULK of the given OIDs. <paramref name="maxRepetitions"/> applies to v2c only.</summary>
    Task<SnmpResponse> GetBulkAsync(SnmpTarget target, IReadOnlyList<string> oids, int maxRepetitions, CancellationToken ct = default);

    /// <summary>Full walk of a subtree: returns every instance under <paramref name="rootOid"/>.</summary>
    Task<SnmpResponse> WalkAsync(SnmpTarget target, string rootOid, CancellationToken ct = default);

    /// <summary>Walks tabular columns aligned by OID suffix into rows.</summary>
    Task<SnmpTable> WalkTableAsync(SnmpTarget target, IReadOnlyList<string> columnOids, CancellationToken ct = default);

    /// <summary>SET one or more var binds (write; requires write community / v3 user).</summary>
    Task<SnmpResponse> SetAsync(SnmpTarget target, IReadOnlyList<SnmpVarBind> varBinds, CancellationToken ct = default);

    /// <summary>Connectivity probe — does the device answer SNMP at all before a full mapping run.</summary>
    Task<SnmpResponse> ProbeAsync(SnmpTarget target, CancellationToken ct = default);
}
