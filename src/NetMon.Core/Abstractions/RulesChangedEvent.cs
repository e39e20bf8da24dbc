namespace NetMon.Core.Abstractions;

/// <summary>
/// Published when a probe-rules entity (trigger rule or reset schedule)
/// is created, updated, soft-deleted, or hard-deleted. Receiving it is
/// the signal to re-fetch the rules.
///
/// <para><see cref="RuleKind"/> names the kind of rule that changed, and
/// <see cref="OccurredUtc"/> is stamped when the event is created.
/// Consumers re-fetch what they need instead of reading changed state
/// from the message.</para>
/// </summary>
public sealed record RulesChangedEvent(string RuleKind) : INetMonEvent
{
    /// <inheritdoc />
    public DateTime OccurredUtc { get; } = DateTime.UtcNow;
}
