/*
 * Builds an audit entry from the current actor's identity and the caller's details, then appends
 * it through the repository. Old and new values are serialized to JSON, reparsed and rebuilt by
 * Redact, which hands values under secret-like property names to Mask. The rebuilt tree is then
 * reserialized and cut to length. A failed serialization stores null for that column, and any
 * other failure is logged rather than rethrown to the caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Services.Hosting;

/// <summary>
/// Writes audit log entries through the shared current-actor and repository contracts.
/// </summary>
public sealed class AuditService : IAuditService
{
    /// <summary>
    /// Shared by both serialization passes: nulls are omitted, cycles are dropped, and nesting
    /// deeper than 4 levels makes serialization throw, which Serialize turns into null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
        MaxDepth = 4,
        WriteIndented = false
    };

    // Property names whose string values are scrubbed before an audit payload is stored. Matched case-insensitively as substrings.
    private static readonly string[] SecretMarkers = { "password", "secret", "passphrase", "community", "token", "key", "protected" };

    private readonly IAuditRepository _repository;
    private readonly ICurrentUser _currentUser;
    private readonly ILogger<AuditService> _logger;

    public AuditService(IAuditRepository repository, ICurrentUser currentUser, ILogger<AuditService> logger)
    {
        _repository = repository;
        _currentUser = currentUser;
        _logger = logger;
    }

    public async Task RecordAsync(AuditAction action, string description, string? entityType = null, string? entityId = null,
        string? entityName = null, object? oldValues = null, object? newValues = null, bool success = true, CancellationToken ct = default)
    {
        try
        {
            // Description is capped at 2000 characters, so a 2500-character text keeps only its
            // first 2000.
            var entry = new AuditLog
            {
                TimestampUtc = DateTime.UtcNow,
                UserId = _currentUser.UserId,
                Username = _currentUser.Username,
                Action = action,
                EntityType = entityType,
                EntityId = entityId,
                EntityName = entityName,
                Description = description.Length > 2000 ? description[..2000] : description,
                IpAddress = _currentUser.IpAddress,
                UserAgent = _currentUser.UserAgent,
                Success = success,
                OldValuesJson = Serialize(oldValues),
                NewValuesJson = Serialize(newValues)
            };
            await _repository.AppendAsync(entry, ct);
        }
        catch (Exception ex)
        {
            // The catch also covers cancellation and a null description, so those are logged here
            // instead of reaching the caller.
            _logger.LogError(ex, "Failed to write audit entry: {Action} {Description}", action, description);
        }
    }

    private static string? Serialize(object? value)
    {
        if (value == null)
        {
            return null;
        }

        try
        {
            // Serializing first gives Redact a uniform JsonElement tree whatever the runtime type
            // of the value.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(value, JsonOptions));
            var json = JsonSerializer.Serialize(Redact(doc.RootElement), JsonOptions);
            // The cut is by character count and ignores JSON structure.
            return json.Length > 16000 ? json[..16000] : json;
        }
        catch (Exception)
        {
            // Any failure, including exceeding MaxDepth, leaves this column null while the entry
            // is still written.
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the JSON tree so that string properties whose lowercased name contains a marker
    /// become "***". A marker-named object or array is still walked, and every string nested in
    /// it is masked.
    /// </summary>
    private static object? Redact(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject()
            .Select(p => new { p.Name, Value = p.Name.ToLowerInvariant() is var n && SecretMarkers.Any(n.Contains) ? Mask(p.Value) : Redact(p.Value) })
            .ToDictionary(x => x.Name, x => x.Value),
        JsonValueKind.Array => element.EnumerateArray().Select(Redact).ToList(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out var l) ? l : element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };

    /// <summary>
    /// Every string at any depth becomes "***", while numbers, booleans and nulls pass through
    /// Redact unchanged. For example, {"apiKey":{"id":5,"value":"abc"}} matches "key" and is stored
    /// as {"apiKey":{"id":5,"value":"***"}}.
    /// </summary>
    private static object? Mask(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => Mask(p.Value)),
        JsonValueKind.Array => element.EnumerateArray().Select(Mask).ToList(),
        JsonValueKind.String => "***",
        _ => Redact(element)
    };
}
