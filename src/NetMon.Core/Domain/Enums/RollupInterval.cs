namespace NetMon.Core.Domain.Enums;

/// <summary>
/// How raw samples are aggregated into the two summary tables that make year-long history queries cheap.
/// </summary>
public enum RollupInterval
{
    /// <summary>Untouched probe result, as written by the collector.</summary>
    Raw = 0,

    /// <summary>
    /// Each value is the bucket length in minutes: FiveMinutes is 5, OneHour is 60, and OneDay is
    /// 24 x 60 = 1440.
    /// </summary>
    FiveMinutes = 5,
    OneHour = 60,
    OneDay = 1440
}
