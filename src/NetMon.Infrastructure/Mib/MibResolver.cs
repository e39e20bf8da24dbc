using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Infrastructure.Data;

namespace NetMon.Infrastructure.Mib;

/// <summary>
/// <see cref="IMibResolver"/>: imports MIB module sources (parsed by <see cref="MibParser"/>, stored
/// under <see cref="PlatformPaths.MibDirectory"/> and as MibModule/MibObject rows) and answers
/// name and OID look-ups from an in-memory index of the enabled modules plus a small built-in
/// table of the SMI roots and the SNMPv2-MIB system and trap objects. A singleton: the database is
/// reached through scopes of its own, and the index is loaded on first use (and again at most once a
/// minute while the database cannot be read) and replaced whole after each import.
/// </summary>
public sealed class MibResolver(IServiceScopeFactory scopes, string? directory = null) : IMibResolver
{
    private static readonly TimeSpan RetryLoadAfter = TimeSpan.FromMinutes(1);

    /// <summary>Modules whose importable names are the built-in table (or types): importing from them needs no upload.</summary>
    private static readonly HashSet<string> BaseModules = new(StringComparer.Ordinal)
    {
        "SNMPv2-SMI", "SNMPv2-TC", "SNMPv2-CONF", "SNMPv2-MIB", "RFC1155-SMI", "RFC1065-SMI", "RFC-1212", "RFC-1215",
    };

    private readonly string _directory = directory ?? PlatformPaths.MibDirectory;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private volatile MibIndex? _index;
    private DateTime _lastLoadFailureUtc = DateTime.MinValue;

    /// <summary>
    /// The name of the longest known prefix of <paramref name="oid"/> with the rest appended as an
    /// instance suffix: "1.3.6.1.2.1.1.3.0" is "sysUpTime.0" and a trap under an unknown
    /// enterprise is "enterprises.99999.0.1". Null for an OID that is not numeric.
    /// </summary>
    public string? ResolveName(string oid) =>
        Index().Find(oid) is var (mibObject, suffix) && mibObject is not null
            ? suffix.Length == 0 ? mibObject.Name : mibObject.Name + "." + suffix
            : null;

    /// <summary>
    /// Accepts what <see cref="ResolveName"/> returns ("sysUpTime", "sysUpTime.0"), optionally
    /// qualified by its module ("IF-MIB::ifDescr.3"), or an OID that is numeric already.
    /// </summary>
    public string? ResolveOid(string name)
    {
        var text = name.Trim().TrimStart('.');
        if (text.Length == 0) return null;
        if (text.All(c => char.IsAsciiDigit(c) || c == '.')) return text;

        string? module = null;
        var qualifier = text.IndexOf("::", StringComparison.Ordinal);
        if (qualifier >= 0)
        {
            module = text[..qualifier];
            text = text[(qualifier + 2)..];
        }
        var dot = text.IndexOf('.');
        var symbol = dot < 0 ? text : text[..dot];
        var suffix = dot < 0 ? string.Empty : text[(dot + 1)..];
        if (suffix.Length > 0 && !suffix.All(c => char.IsAsciiDigit(c) || c == '.')) return null;

        var oid = Index().OidOf(symbol, module);
        return oid is null ? null : suffix.Length == 0 ? oid : oid + "." + suffix;
    }

    /// <summary>The definition that <see cref="ResolveName"/> names for <paramref name="oid"/>: its own, or its longest known prefix's.</summary>
    public MibObject? Lookup(string oid) => Index().Find(oid).Object;

    /// <summary>
    /// Parses and stores one module. A re-upload of a module whose stored content hash is the same
    /// changes nothing and returns the stored row, unless that row has parse warnings: then it is
    /// parsed again, as modules imported since may resolve what was missing. A changed module
    /// replaces its objects. Throws <see cref="InvalidDataException"/> only for a file with no
    /// module header; everything else it could not read is in ParseWarnings.
    /// </summary>
    public async Task<MibModule> ImportAsync(string fileName, Stream content, CancellationToken ct = default)
    {
        using var buffer = new MemoryStream();
        await content.CopyToAsync(buffer, ct);
        var bytes = buffer.ToArray();
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));

        await _gate.WaitAsync(ct);
        try
        {
            var index = _index ?? await LoadAsync(ct);
            var parsed = MibParser.Parse(Encoding.UTF8.GetString(bytes), index.OidOfImport);

            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
            var module = await db.MibModules.FirstOrDefaultAsync(m => m.Name == parsed.Name, ct);
            if (module is not null && module.ContentHash == hash && module.ParseWarnings is null)
            {
                return module;
            }

            var extension = Path.GetExtension(fileName) is { Length: > 1 } ext ? ext.ToLowerInvariant() : ".mib";
            var path = Path.Combine(PlatformPaths.EnsureDirectory(_directory), parsed.Name + extension);
            await File.WriteAllBytesAsync(path, bytes, ct);

            var userId = scope.ServiceProvider.GetService<ICurrentUser>()?.UserId;
            await using var transaction = await db.Database.BeginTransactionAsync(ct);
            if (module is null)
            {
                module = new MibModule { Name = parsed.Name, CreatedByUserId = userId };
                db.MibModules.Add(module);
            }
            else
            {
                await db.MibObjects.Where(o => o.ModuleId == module.Id).ExecuteDeleteAsync(ct);
                module.UpdatedUtc = DateTime.UtcNow;
                module.UpdatedByUserId = userId;
            }

            module.FileName = Path.GetFileName(fileName);
            module.StoragePath = path;
            module.SizeBytes = bytes.Length;
            module.ContentHash = hash;
            module.Imports = parsed.Imports.Count == 0 ? null : string.Join(", ", parsed.Imports);
            module.ObjectCount = parsed.Objects.Count(o => !o.IsNotification);
            module.NotificationCount = parsed.Objects.Count(o => o.IsNotification);
            module.ParseWarnings = parsed.Warnings.Count == 0 ? null : string.Join('\n', parsed.Warnings);
            foreach (var mibObject in parsed.Objects)
            {
                mibObject.Module = module;
                module.Objects.Add(mibObject);
            }
            await db.SaveChangesAsync(ct);
            await transaction.CommitAsync(ct);

            await LoadAsync(ct);
            return module;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Rebuilds the index from the enabled modules in the database.</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await LoadAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<MibIndex> LoadAsync(CancellationToken ct)
    {
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
        var modules = await db.MibModules.AsNoTracking().Where(m => m.IsEnabled).OrderBy(m => m.Id)
            .ToDictionaryAsync(m => m.Id, ct);
        var objects = await db.MibObjects.AsNoTracking().Where(o => o.Module.IsEnabled).OrderBy(o => o.Id)
            .ToListAsync(ct);
        foreach (var mibObject in objects)
        {
            mibObject.Module = modules[mibObject.ModuleId];
        }
        var index = MibIndex.Build(modules.Values, objects);
        _index = index;
        return index;
    }

    /// <summary>
    /// The current index, loaded on first use. Look-ups are synchronous (the trap listener calls
    /// them per trap), so the first one waits for the load; while the database cannot be read,
    /// the built-in table answers and the load is tried again a minute later.
    /// </summary>
    private MibIndex Index()
    {
        if (_index is { } index) return index;
        if (DateTime.UtcNow - _lastLoadFailureUtc < RetryLoadAfter) return MibIndex.BuiltIn;
        try
        {
            // Task.Run keeps the load off a caller's synchronization context (Blazor's), so the wait cannot deadlock.
            Task.Run(() => ReloadAsync()).GetAwaiter().GetResult();
            return _index ?? MibIndex.BuiltIn;
        }
        catch (Exception)
        {
            _lastLoadFailureUtc = DateTime.UtcNow;
            return MibIndex.BuiltIn;
        }
    }

    /// <summary>An immutable name/OID index; a new one replaces the old after each load.</summary>
    private sealed class MibIndex
    {
        private readonly Dictionary<string, MibObject> _byOid = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _oidByName = new(StringComparer.Ordinal);
        private readonly Dictionary<string, Dictionary<string, string>> _oidByModule = new(StringComparer.Ordinal);

        public static MibIndex BuiltIn { get; } = Build([], []);

        /// <summary>
        /// The built-in table first, then the modules in the order they were imported: a later
        /// module's definition of an OID replaces an earlier one (an uploaded SNMPv2-MIB replaces
        /// the built-in entries with its descriptions), while a bare name keeps its first owner.
        /// </summary>
        public static MibIndex Build(IEnumerable<MibModule> modules, IEnumerable<MibObject> objects)
        {
            var index = new MibIndex();
            foreach (var mibObject in BuiltInObjects.Concat(objects))
            {
                index._byOid[mibObject.Oid] = mibObject;
                index._oidByName.TryAdd(mibObject.Name, mibObject.Oid);
                var moduleName = mibObject.Module.Name;
                if (!index._oidByModule.TryGetValue(moduleName, out var names))
                {
                    index._oidByModule[moduleName] = names = new Dictionary<string, string>(StringComparer.Ordinal);
                }
                names.TryAdd(mibObject.Name, mibObject.Oid);
            }
            foreach (var module in modules)
            {
                index._oidByModule.TryAdd(module.Name, new Dictionary<string, string>(StringComparer.Ordinal));
            }
            return index;
        }

        /// <summary>The definition at the longest known prefix of the OID and the components after it.</summary>
        public (MibObject? Object, string Suffix) Find(string oid)
        {
            var normalized = OidHelper.Normalize(oid);
            if (normalized.Length == 0 || !normalized.All(c => char.IsAsciiDigit(c) || c == '.')) return (null, string.Empty);
            for (var prefix = normalized; prefix.Length > 0;)
            {
                if (_byOid.TryGetValue(prefix, out var mibObject))
                {
                    return (mibObject, prefix.Length == normalized.Length ? string.Empty : normalized[(prefix.Length + 1)..]);
                }
                var cut = prefix.LastIndexOf('.');
                prefix = cut < 0 ? string.Empty : prefix[..cut];
            }
            return (null, string.Empty);
        }

        /// <summary>A name's OID, from the given module when one is named.</summary>
        public string? OidOf(string name, string? module) =>
            module is null
                ? _oidByName.GetValueOrDefault(name)
                : _oidByModule.GetValueOrDefault(module)?.GetValueOrDefault(name);

        /// <summary>
        /// For the parser: a name that a module imports is looked up in the module it names, when
        /// that module is loaded, or else among all names; a base SMI module's names are the built-ins.
        /// </summary>
        public string? OidOfImport(string name, string? module) =>
            (module is not null && !BaseModules.Contains(module) ? OidOf(name, module) : null) ?? OidOf(name, null);
    }

    private static readonly MibModule SnmpV2Smi = new() { Name = "SNMPv2-SMI", IsBuiltIn = true };
    private static readonly MibModule SnmpV2Mib = new() { Name = "SNMPv2-MIB", IsBuiltIn = true };
    private static readonly MibModule IfMib = new() { Name = "IF-MIB", IsBuiltIn = true };
    private static readonly MibModule Rfc1213Mib = new() { Name = "RFC1213-MIB", IsBuiltIn = true };

    /// <summary>
    /// The SMI roots (RFC 2578), the MIB-II system group and the SNMPv2-MIB trap objects (RFC 3418),
    /// and the generic traps in their SNMPv2 form (RFC 3584), which received traps carry.
    /// </summary>
    private static readonly MibObject[] BuiltInObjects =
    [
        Node(SnmpV2Smi, "zeroDotZero", "0.0"),
        Node(SnmpV2Smi, "iso", "1"),
        Node(SnmpV2Smi, "org", "1.3"),
        Node(SnmpV2Smi, "dod", "1.3.6"),
        Node(SnmpV2Smi, "internet", "1.3.6.1"),
        Node(SnmpV2Smi, "directory", "1.3.6.1.1"),
        Node(SnmpV2Smi, "mgmt", "1.3.6.1.2"),
        Node(SnmpV2Smi, "mib-2", "1.3.6.1.2.1"),
        Node(SnmpV2Smi, "transmission", "1.3.6.1.2.1.10"),
        Node(SnmpV2Smi, "experimental", "1.3.6.1.3"),
        Node(SnmpV2Smi, "private", "1.3.6.1.4"),
        Node(SnmpV2Smi, "enterprises", "1.3.6.1.4.1"),
        Node(SnmpV2Smi, "security", "1.3.6.1.5"),
        Node(SnmpV2Smi, "snmpV2", "1.3.6.1.6"),
        Node(SnmpV2Smi, "snmpDomains", "1.3.6.1.6.1"),
        Node(SnmpV2Smi, "snmpProxys", "1.3.6.1.6.2"),
        Node(SnmpV2Smi, "snmpModules", "1.3.6.1.6.3"),
        Node(SnmpV2Mib, "system", "1.3.6.1.2.1.1"),
        Node(SnmpV2Mib, "sysDescr", "1.3.6.1.2.1.1.1"),
        Node(SnmpV2Mib, "sysObjectID", "1.3.6.1.2.1.1.2"),
        Node(SnmpV2Mib, "sysUpTime", "1.3.6.1.2.1.1.3"),
        Node(SnmpV2Mib, "sysContact", "1.3.6.1.2.1.1.4"),
        Node(SnmpV2Mib, "sysName", "1.3.6.1.2.1.1.5"),
        Node(SnmpV2Mib, "sysLocation", "1.3.6.1.2.1.1.6"),
        Node(SnmpV2Mib, "sysServices", "1.3.6.1.2.1.1.7"),
        Node(IfMib, "interfaces", "1.3.6.1.2.1.2"),
        Node(SnmpV2Mib, "snmp", "1.3.6.1.2.1.11"),
        Node(SnmpV2Mib, "snmpMIB", "1.3.6.1.6.3.1"),
        Node(SnmpV2Mib, "snmpMIBObjects", "1.3.6.1.6.3.1.1"),
        Node(SnmpV2Mib, "snmpTrap", "1.3.6.1.6.3.1.1.4"),
        Node(SnmpV2Mib, "snmpTrapOID", "1.3.6.1.6.3.1.1.4.1"),
        Node(SnmpV2Mib, "snmpTrapEnterprise", "1.3.6.1.6.3.1.1.4.3"),
        Node(SnmpV2Mib, "snmpTraps", "1.3.6.1.6.3.1.1.5"),
        Node(SnmpV2Mib, "coldStart", "1.3.6.1.6.3.1.1.5.1", true),
        Node(SnmpV2Mib, "warmStart", "1.3.6.1.6.3.1.1.5.2", true),
        Node(IfMib, "linkDown", "1.3.6.1.6.3.1.1.5.3", true),
        Node(IfMib, "linkUp", "1.3.6.1.6.3.1.1.5.4", true),
        Node(SnmpV2Mib, "authenticationFailure", "1.3.6.1.6.3.1.1.5.5", true),
        Node(Rfc1213Mib, "egpNeighborLoss", "1.3.6.1.6.3.1.1.5.6", true),
    ];

    private static MibObject Node(MibModule module, string name, string oid, bool notification = false) =>
        new() { Module = module, Name = name, Oid = oid, IsNotification = notification };
}
