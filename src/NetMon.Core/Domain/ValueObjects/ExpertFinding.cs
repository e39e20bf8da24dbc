/*
 * Immutable record, compared by value, of a finding's severity, group, protocol, summary text and
 * count.
 */
namespace NetMon.Core.Domain.ValueObjects;

public sealed record ExpertFinding(
    string Severity,
    string Group,
    string Protocol,
    string Summary,
    long Count);
