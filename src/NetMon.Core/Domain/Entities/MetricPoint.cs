/*
 * Holds an immutable time-and-value pair, built from a metric sample by copying both fields.
 */
using System;

namespace NetMon.Core.Domain.Entities;

public readonly record struct MetricPoint(DateTime TimestampUtc, double Value)
{
    public static MetricPoint From(MetricSample sample) => new(sample.TimestampUtc, sample.Value);
}
