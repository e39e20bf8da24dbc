/*
 * Chooses a device template for a polled device and, separately, classifies its vendor and
 * category from the same MIB-II identity data. MatchAsync scores each enabled cached template
 * against sysObjectID, sysDescr and model, and falls back to a generic template when none scores
 * above zero. Templates load lazily from a repository on first use. A semaphore guards the load,
 * with a check before and after taking it. InvalidateAsync clears the cache, and a template
 * RulesChangedEvent triggers it, so the next call reloads. Classify never touches the cache: it
 * uses a VendorRegistry lookup, then description keywords, then CategoryFor.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Polling;

/// <summary>
/// Picks the best device template for a polled device and provides vendor/category
/// classification. Templates are cached in memory and reloaded when the RulesChanged
/// event fires or InvalidateAsync is called.
/// </summary>
public sealed class TemplateMatcher : ITemplateMatcher
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventBus _events;
    private readonly ILogger<TemplateMatcher> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Volatile so callers that read the list without the lock see the newest swap. An empty list
    /// doubles as the not-loaded marker.
    /// </summary>
    private volatile IReadOnlyList<DeviceTemplate> _templates = Array.Empty<DeviceTemplate>();
    /// <summary>
    /// Assigned together with _templates under the lock, and null again after invalidation until
    /// the next load.
    /// </summary>
    private DeviceTemplate? _generic;

    public TemplateMatcher(IServiceScopeFactory scopeFactory, IEventBus events, ILogger<TemplateMatcher> logger)
    {
        _scopeFactory = scopeFactory;
        _events = events;
        _logger = logger;
        // Only events whose RuleKind is "template" clear the cache. The invalidation is started
        // without being awaited.
        _events.Subscribe<RulesChangedEvent>(e => { if (e.RuleKind == "template") _ = InvalidateAsync(); });
    }

    public async Task<DeviceTemplate?> MatchAsync(string? sysObjectId, string? sysDescr, string? model, CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct);

        DeviceTemplate? best = null;
        // Only positive scores count. On a tie, the lower MatchPriority wins. Among equal
        // priorities, the template listed first is kept.
        var bestScore = int.MinValue;
        foreach (var t in _templates)
        {
            if (!t.IsEnabled) continue;
            var score = Score(t, sysObjectId, sysDescr, model);
            if (score <= 0) continue;
            if (score > bestScore || (score == bestScore && best is not null && t.MatchPriority < best.MatchPriority))
            {
                best = t;
                bestScore = score;
            }
        }
        // With no positive score, the stored generic template is returned, or a fresh unsaved one.
        return best ?? await GetGenericAsync(ct);
    }

    public async Task<DeviceTemplate?> GetGenericAsync(CancellationToken ct = default)
    {
        await EnsureLoadedAsync(ct);
        // When no generic template is stored, each call builds a new instance that exists only in
        // memory.
        return _generic ?? new DeviceTemplate { Name = "Generic SNMP Device", Vendor = DeviceVendor.Generic, IsBuiltIn = true };
    }

    public async Task InvalidateAsync(CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct);
        try
        {
            // Taking the lock keeps this reset from interleaving with a load in progress. The
            // empty list makes EnsureLoadedAsync reload on the next call.
            _templates = Array.Empty<DeviceTemplate>();
            _generic = null;
        }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Classify vendor + category from MIB-II identity using the
    /// <see cref="VendorRegistry"/> plus a description keyword fallback.
    /// </summary>
    public (DeviceVendor Vendor, DeviceCategory Category, string? Model) Classify(string? sysObjectId, string? sysDescr)
    {
        var normalized = OidHelper.Normalize(sysObjectId);
        var descr = sysDescr ?? string.Empty;

        // A registry hit supplies both the vendor and the model name. The keyword branch below
        // runs only when the lookup fails.
        var entry = VendorRegistry.Find(normalized);
        var vendor = entry?.Vendor ?? DeviceVendor.Unknown;
        var model = entry?.VendorName;

        // The checks run in order, and the first hit wins, so a description starting with "Linux"
        // that also mentions Cisco is classed as Linux. If no keyword matches, a device with a
        // non-empty OID becomes Generic, while one without an OID stays Unknown.
        if (entry is null)
        {
            // Description-keyword vendor inference for hosts with no known enterprise OID.
            if (descr.StartsWith("Linux", StringComparison.OrdinalIgnoreCase))
            {
                vendor = DeviceVendor.Linux;
                model = "Linux";
            }
            else if (descr.Contains("Windows", StringComparison.OrdinalIgnoreCase))
            {
                vendor = DeviceVendor.Windows;
                model = "Microsoft";
            }
            else if (descr.Contains("RouterOS", StringComparison.OrdinalIgnoreCase))
            {
                vendor = DeviceVendor.MikroTik;
                model = "MikroTik";
            }
            else if (descr.Contains("Cisco", StringComparison.OrdinalIgnoreCase))
            {
                vendor = DeviceVendor.Cisco;
                model = "Cisco";
            }
            else if (descr.Contains("VyOS", StringComparison.OrdinalIgnoreCase) ||
                     descr.Contains("Vyatta", StringComparison.OrdinalIgnoreCase))
            {
                vendor = DeviceVendor.Linux; // VyOS is Debian-based
                model = "VyOS";
            }
            else if (descr.Contains("pfSense", StringComparison.OrdinalIgnoreCase) ||
                     descr.Contains("OPNsense", StringComparison.OrdinalIgnoreCase))
            {
                // CategoryFor still returns Firewall here, because its vyos/pfsense/opnsense check
                // runs before the Linux-to-Server rule.
                vendor = DeviceVendor.Linux;
                model = "pfSense / OPNsense";
            }
            else if (normalized.Length > 0) vendor = DeviceVendor.Generic;
        }

        var category = CategoryFor(vendor, descr);
        // The registry's default category is used only when no description keyword settles the
        // category.
        if (category == DeviceCategory.Unknown && entry is { } e) category = e.DefaultCategory;

        return (vendor, category, model);
    }

    private static DeviceCategory CategoryFor(DeviceVendor vendor, string descr)
    {
        // Lowercased once, so every later check is case-insensitive.
        var d = descr.ToLowerInvariant();
        // Switch keywords are checked before access-point keywords. "hap" counts only together
        // with "ac", so "hAP ac2" becomes AccessPoint while "hAP lite" falls through to Router.
        if (vendor == DeviceVendor.MikroTik) return d.Contains("crs") || d.Contains("css") || d.Contains("switch") ? DeviceCategory.Switch
            : d.Contains("cap") || d.Contains("wap") || (d.Contains("hap") && d.Contains("ac")) ? DeviceCategory.AccessPoint
            : DeviceCategory.Router;
        if (vendor == DeviceVendor.Cisco)
        {
            if (d.Contains("nx-os")) return DeviceCategory.L3Switch;
            // This check comes before the router check because router tokens such as "c2" also
            // appear inside switch models like "c2960".
            if (d.Contains("catalyst") || d.Contains("c2960") || d.Contains("c3560") || d.Contains("c3650") || d.Contains("c3750") || d.Contains("c3850") || d.Contains("c9200") || d.Contains("c9300") || d.Contains("c9500") || d.Contains("sg2") || d.Contains("sg3") || d.Contains("sg5") || d.Contains("cbs")) return DeviceCategory.Switch;
            if (d.Contains("asa") || d.Contains("firepower") || d.Contains("ftd")) return DeviceCategory.Firewall;
            if (d.Contains("wireless") || d.Contains("aironet") || d.Contains("wlc")) return DeviceCategory.WirelessController;
            if (d.Contains("isr") || d.Contains("asr") || d.Contains("c8") || d.Contains("c1") || d.Contains("c2") || d.Contains("c4") || d.Contains("router")) return DeviceCategory.Router;
            // Cisco descriptions that match nothing above default to Switch.
            return DeviceCategory.Switch;
        }
        if (vendor == DeviceVendor.Fortinet)
        {
            if (d.Contains("fortiswitch")) return DeviceCategory.Switch;
            if (d.Contains("fortiap")) return DeviceCategory.AccessPoint;
            return DeviceCategory.Firewall;
        }
        // Reached only for vendors other than MikroTik, Cisco and Fortinet.
        if (d.Contains("vyos") || d.Contains("vyatta") || d.Contains("pfsense") || d.Contains("opnsense")) return DeviceCategory.Firewall;
        if (vendor is DeviceVendor.Linux or DeviceVendor.Windows) return DeviceCategory.Server;
        if (d.Contains("access point") || d.Contains("wireless")) return DeviceCategory.AccessPoint;
        if (d.Contains("switch")) return DeviceCategory.Switch;
        if (d.Contains("router")) return DeviceCategory.Router;
        if (d.Contains("firewall")) return DeviceCategory.Firewall;
        if (d.Contains("printer") || d.Contains("laserjet") || d.Contains("officejet")) return DeviceCategory.Printer;
        if (d.Contains("ups") || d.Contains("uninterruptible")) return DeviceCategory.Ups;
        if (d.Contains("pdu") || d.Contains("rack power")) return DeviceCategory.Pdu;
        if (d.Contains("camera") || d.Contains("network video")) return DeviceCategory.IpCamera;
        if (d.Contains("nas") || d.Contains("diskstation") || d.Contains("storage")) return DeviceCategory.Storage;
        if (d.Contains("esxi") || d.Contains("hypervisor") || d.Contains("vmkernel")) return DeviceCategory.Hypervisor;
        return DeviceCategory.Unknown;
    }

    /// <summary>
    /// A sysObjectID prefix is a hard filter: a miss returns 0. A description miss rejects the
    /// template only when it has no prefix; otherwise it costs 10. A model miss adds nothing.
    /// Example: prefix "1.3.6.1.4.1.9" matches for 106, the description misses for 96, and the
    /// model matches for 136.
    /// </summary>
    private static int Score(DeviceTemplate t, string? sysObjectId, string? sysDescr, string? model)
    {
        var score = 0;
        var hasCriterion = false;
        if (!string.IsNullOrWhiteSpace(t.MatchSysObjectIdPrefix))
        {
            hasCriterion = true;
            if (OidHelper.IsUnder(sysObjectId, t.MatchSysObjectIdPrefix))
                score += 100 + t.MatchSysObjectIdPrefix.Count(c => c == '.'); // deeper prefixes are more specific
            else return 0;
        }
        if (!string.IsNullOrWhiteSpace(t.MatchSysDescriptionPattern))
        {
            hasCriterion = true;
            // A null sysDescr counts as a miss.
            if (sysDescr is not null && SafeMatch(t.MatchSysDescriptionPattern, sysDescr)) score += 50;
            else if (string.IsNullOrWhiteSpace(t.MatchSysObjectIdPrefix)) return 0;
            else score -= 10;
        }
        if (!string.IsNullOrWhiteSpace(t.MatchModelPattern))
        {
            hasCriterion = true;
            if (model is not null && SafeMatch(t.MatchModelPattern, model)) score += 40;
        }
        // A template with no criteria scores 0, so it is never picked here. A model-only template
        // scores 40 on a hit and 0 on a miss.
        return hasCriterion ? score : 0;
    }

    private static bool SafeMatch(string pattern, string input)
    {
        // Invalid patterns and matches running past 100 ms both count as no match, so a bad
        // template pattern cannot throw out of MatchAsync.
        try { return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)); }
        catch (Exception ex) when (ex is ArgumentException or RegexMatchTimeoutException) { return false; }
    }

    private async Task EnsureLoadedAsync(CancellationToken ct)
    {
        // Fast path that skips the lock once loaded. If the repository returns no templates, Count
        // stays zero and every call queries it again.
        if (_templates.Count > 0) return;
        await _lock.WaitAsync(ct);
        try
        {
            // Checked again after taking the lock, so callers that queued behind a load do not
            // repeat it.
            if (_templates.Count > 0) return;
            // The repository is resolved from a new scope that is disposed when the load finishes.
            using var scope = _scopeFactory.CreateScope();
            var repo = scope.ServiceProvider.GetRequiredService<IRepository<DeviceTemplate>>();
            var all = await repo.ListAsync(ct);
            _templates = all;
            // Prefers the built-in template named "Generic SNMP Device", then any template whose
            // vendor is Generic.
            _generic = all.FirstOrDefault(t => t.Name == "Generic SNMP Device" && t.IsBuiltIn)
                    ?? all.FirstOrDefault(t => t.Vendor == DeviceVendor.Generic);
            _logger.LogDebug("Loaded {Count} device templates.", all.Count);
        }
        finally { _lock.Release(); }
    }
}
