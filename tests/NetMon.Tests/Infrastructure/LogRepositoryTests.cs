/*
 * Integration tests run the metric, syslog, flow, alert, monitor-log, trap and audit repositories
 * against the database of the shared TestDatabase fixture, with one test class per repository
 * group. Each test seeds rows with timestamps offset from a fixed UTC base. It then checks counts,
 * aggregates, paging order and age-based purges against hand-traced expected values. LogRepoData
 * creates the two instances and devices that the syslog, flow, alert and retention tests filter
 * by. Several tests open a new context for each phase, so the checks read what was actually saved
 * rather than what one context still tracks.
 */
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Metrics;

namespace NetMon.Tests.Infrastructure;

/// <summary>Shared set-up for the log repository tests.</summary>
internal static class LogRepoData
{
    /// <summary>
    /// A fixed midnight UTC base; every test offsets its timestamps from it so that expected
    /// buckets and cut-offs come out exact.
    /// </summary>
    public static readonly DateTime Base = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Two instances with one device each; returns the instance and device ids.</summary>
    public static async Task<(int Instance1, int Device1, int Instance2, int Device2)> TwoInstancesAsync(NetMonDbContext db)
    {
        var first = new MonitoringInstance { Name = "first" };
        var second = new MonitoringInstance { Name = "second" };
        var device1 = new Device { Name = "r1", IpAddress = "10.0.0.1", Instance = first };
        var device2 = new Device { Name = "r2", IpAddress = "10.0.0.2", Instance = second };
        db.AddRange(first, second, device1, device2);
        await db.SaveChangesAsync();
        // The ids are read after SaveChangesAsync, which is when the database assigns them. The
        // devices are linked by navigation, so the same save fills in their instance ids.
        return (first.Id, device1.Id, second.Id, device2.Id);
    }
}

public class LogRepoMetricTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    private static readonly DateTime B = LogRepoData.Base;

    /// <summary>
    /// Builds one raw sample for a device at the given minute past the base. Every metric test uses
    /// kind CpuUtilizationPercent and key cpu, so the query filters match all of these samples.
    /// </summary>
    private static MetricSample Raw(int deviceId, int minute, double value) => new()
    {
        DeviceId = deviceId, Kind = MetricKind.CpuUtilizationPercent, Key = "cpu",
        TimestampUtc = B.AddMinutes(minute), Value = value,
    };

    [Fact]
    public async Task Rollup_moves_each_level_up_once_and_retention_deletes_per_level()
    {
        await using var db = database.NewContext();
        var metrics = new MetricRepository(db);
        // Device 1: one sample a minute for two hours, value = minute. Device 2: ten samples of 100.
        await metrics.AppendAsync(Enumerable.Range(0, 120).Select(m => Raw(1, m, m))
            .Concat(Enumerable.Range(0, 10).Select(m => Raw(2, m, 100))).ToList());

        // The cut 01:02 moves back to the 01:00 boundary: the first hour of device 1 and all of
        // device 2 become 5-minute rows; the second hour stays raw.
        Assert.Equal(70, await metrics.RollupAsync(RollupInterval.FiveMinutes, B.AddMinutes(62)));
        // The 70 above counts the source rows consumed, 60 from device 1 plus 10 from device 2.
        // Device 1's 60 become twelve 5-minute rows.
        var five = await db.MetricSamples.AsNoTracking()
            .Where(m => m.DeviceId == 1 && m.Rollup == RollupInterval.FiveMinutes).OrderBy(m => m.TimestampUtc).ToListAsync();
        Assert.Equal(12, five.Count);
        // The first bucket holds minutes 0 to 4 with values 0..4: average 2, min 0, max 4, five
        // samples.
        Assert.Equal((B, 2.0, 0.0, 4.0, 5), (five[0].TimestampUtc, five[0].Value, five[0].MinValue!.Value, five[0].MaxValue!.Value, five[0].SampleCount));
        Assert.Equal(60, await db.MetricSamples.CountAsync(m => m.DeviceId == 1 && m.Rollup == RollupInterval.Raw));
        // A second pass with the same cut finds nothing left to move.
        Assert.Equal(0, await metrics.RollupAsync(RollupInterval.FiveMinutes, B.AddMinutes(62)));

        // 5-minute rows become hourly rows, hourly rows daily rows; min, max and counts carry over.
        Assert.Equal(14, await metrics.RollupAsync(RollupInterval.OneHour, B.AddHours(2)));
        // The 14 hourly inputs are the 12 + 2 five-minute rows, which give one hourly row per
        // device. The day pass then folds those 2 hourly rows into one daily row each.
        Assert.Equal(2, await metrics.RollupAsync(RollupInterval.OneDay, B.AddDays(1)));
        var daily = await db.MetricSamples.AsNoTracking().SingleAsync(m => m.DeviceId == 1 && m.Rollup == RollupInterval.OneDay);
        // The daily row still describes the original 60 samples: the mean of 0..59 is 29.5, the
        // min is 0, the max is 59 and the count is 60.
        Assert.Equal((B, 29.5, 0.0, 59.0, 60), (daily.TimestampUtc, daily.Value, daily.MinValue!.Value, daily.MaxValue!.Value, daily.SampleCount));
        // Raw is not a roll-up target, so asking for it is rejected.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => metrics.RollupAsync(RollupInterval.Raw, B));

        // Averages and rankings weigh a rolled-up row by its sample count: device 1 is the daily
        // row (29.5 x 60) plus raw 60..119 (89.5 x 60).
        Assert.Equal(59.5, await metrics.AverageAsync(1, MetricKind.CpuUtilizationPercent, B, B.AddHours(2)));
        // A device with no samples averages to null, not zero.
        Assert.Null(await metrics.AverageAsync(3, MetricKind.CpuUtilizationPercent, B, B.AddHours(2)));
        // Descending top 1 picks device 2 at 100. The tuple is device, interface, key and value,
        // and these samples carry no interface.
        Assert.Equal(new (int, int?, string, double)[] { (2, null, "cpu", 100.0) }, await metrics.TopAsync(MetricKind.CpuUtilizationPercent, 1, B));
        // Ascending top 1 picks device 1 at its count-weighted average of 59.5.
        Assert.Equal(new (int, int?, string, double)[] { (1, null, "cpu", 59.5) }, await metrics.TopAsync(MetricKind.CpuUtilizationPercent, 1, B, descending: false));

        // Retention deletes one level only.
        Assert.Equal(2, await metrics.DeleteOlderThanAsync(RollupInterval.OneDay, B.AddMinutes(1)));
        // The cut at one minute past the base deletes both daily rows, which are stamped at the
        // base. Device 1's raw rows from minute 60 on are a different level and stay.
        Assert.Equal(60, await db.MetricSamples.CountAsync(m => m.DeviceId == 1));
        // The device purge ignores level and removes the remaining 60 raw rows.
        Assert.Equal(60, await metrics.DeleteByDeviceAsync(1));
        // Device 2's only row was its daily row, so the table is now empty.
        Assert.Equal(0, await db.MetricSamples.CountAsync());
    }

    [Fact]
    public async Task Queries_read_across_levels_bucket_by_rollup_and_cap_at_max_points()
    {
        await using var db = database.NewContext();
        var metrics = new MetricRepository(db);
        // Device 10 gets 120 one-minute samples valued by minute. Its first hour is then rolled
        // into twelve 5-minute rows.
        await metrics.AppendAsync(Enumerable.Range(0, 120).Select(m => Raw(10, m, m)).ToList());
        await metrics.RollupAsync(RollupInterval.FiveMinutes, B.AddMinutes(60));
        var to = B.AddMinutes(119);

        // No rollup: the stored rows as they are, 12 five-minute rows then 60 raw ones.
        var stored = await metrics.QueryAsync(10, MetricKind.CpuUtilizationPercent, B, to);
        // That is 12 rolled rows for the first hour plus 60 raw rows for the second.
        Assert.Equal(72, stored.Count);
        // A rolled row reports its average: minutes 0..4 give 2.
        Assert.Equal(new MetricPoint(B, 2), stored[0]);
        Assert.Equal(new MetricPoint(B.AddMinutes(60), 60), stored[12]);

        // A rollup buckets raw time too, so a chart gets 5-minute points before any roll-up ran.
        var fiveMinute = await metrics.QueryAsync(10, MetricKind.CpuUtilizationPercent, B.AddMinutes(60), to, rollup: RollupInterval.FiveMinutes);
        Assert.Equal(12, fiveMinute.Count);
        // The first bucket is built from raw minutes 60..64 and averages 62.
        Assert.Equal(new MetricPoint(B.AddMinutes(60), 62), fiveMinute[0]);

        // maxPoints widens the buckets in whole rollup widths (here 10 minutes), weighting each row.
        var capped = await metrics.QueryAsync(10, MetricKind.CpuUtilizationPercent, B, to, rollup: RollupInterval.FiveMinutes, maxPoints: 12);
        // 120 minutes over at most 12 points gives 10-minute buckets, each two rollup widths wide.
        Assert.Equal(12, capped.Count);
        // The first bucket merges two 5-minute rows with averages 2 and 7, each weighted by 5,
        // which gives 4.5, the mean of 0..9.
        Assert.Equal(new MetricPoint(B, 4.5), capped[0]);
        // The last bucket is raw minutes 110..119, with mean 114.5.
        Assert.Equal(new MetricPoint(B.AddMinutes(110), 114.5), capped[^1]);

        // Without a rollup, rows are bucketed only when there are more than maxPoints of them.
        var raw = await metrics.QueryAsync(10, MetricKind.CpuUtilizationPercent, B.AddMinutes(60), to, maxPoints: 100);
        // 60 raw rows fit under 100 points, so each row comes back as stored.
        Assert.Equal(60, raw.Count);
        var six = await metrics.QueryAsync(10, MetricKind.CpuUtilizationPercent, B.AddMinutes(60), to, maxPoints: 6);
        // With a cap of 6, the 60 rows fall into six buckets.
        Assert.Equal(6, six.Count);
        // The first bucket starts at the query's from time.
        Assert.Equal(B.AddMinutes(60), six[0].TimestampUtc);

        // Key and interface filter only when given; the latest row is the newest of any level.
        Assert.Empty(await metrics.QueryAsync(10, MetricKind.CpuUtilizationPercent, B, to, interfaceId: 5, key: "cpu"));
        // The rows carry key cpu and no interface, so neither filter matches them.
        Assert.Empty(await metrics.QueryAsync(10, MetricKind.CpuUtilizationPercent, B, to, key: "other"));
        // The newest stored row is raw minute 119, which is the query's to time.
        Assert.Equal(to, (await metrics.LatestAsync(10, MetricKind.CpuUtilizationPercent))!.TimestampUtc);
    }
}

public class LogRepoSyslogTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    private static readonly DateTime B = LogRepoData.Base;

    [Fact]
    public async Task Search_filters_pages_counts_and_purges()
    {
        await using var db = database.NewContext();
        // Two instances with one device each; one entry below has no device and so belongs to
        // neither instance.
        var (instance1, device1, instance2, device2) = await LogRepoData.TwoInstancesAsync(db);
        var syslog = new SyslogRepository(db);
        SyslogEntry Entry(int minute, int? deviceId, string ip, SyslogSeverity severity, string message) => new()
        {
            ReceivedUtc = B.AddMinutes(minute), DeviceId = deviceId, SourceIp = ip, Severity = severity, Message = message,
        };
        await syslog.AppendAsync([
            Entry(0, device1, "10.0.0.1", SyslogSeverity.Error, "Interface Gi0/1 down"),
            Entry(1, device1, "10.0.0.1", SyslogSeverity.Warning, "50% utilisation"),
            Entry(2, device2, "10.0.0.2", SyslogSeverity.Critical, "fan failure"),
            Entry(3, null, "10.0.0.9", SyslogSeverity.Informational, "hello world"),
            Entry(4, device1, "10.0.0.1", SyslogSeverity.Debug, "debug noise"),
        ]);

        // The instance filter goes through the device; pages are newest first.
        var page1 = await syslog.SearchAsync(new SyslogQuery { InstanceId = instance1, PageSize = 2 });
        // Instance 1 owns device 1's three entries; with two per page there is a second page.
        Assert.Equal((3, true), (page1.TotalCount, page1.HasNext));
        // Newest first: minute 4, then minute 1.
        Assert.Equal(["debug noise", "50% utilisation"], page1.Items.Select(e => e.Message));
        // Entries come back with their device loaded.
        Assert.Equal("r1", page1.Items[0].Device!.Name);
        var page2 = await syslog.SearchAsync(new SyslogQuery { InstanceId = instance1, PageSize = 2, Page = 2 });
        // The second page holds the remaining, oldest entry.
        Assert.Equal(["Interface Gi0/1 down"], page2.Items.Select(e => e.Message));
        Assert.False(page2.HasNext);

        // MaxSeverity is an upper bound on the number: Warning keeps Error and Critical too.
        var severe = await syslog.SearchAsync(new SyslogQuery { MaxSeverity = SyslogSeverity.Warning, SortBy = "Severity" });
        // Sorting by severity orders by enum value, so Critical, the lowest syslog number of the
        // three, comes first.
        Assert.Equal([SyslogSeverity.Critical, SyslogSeverity.Error, SyslogSeverity.Warning], severe.Items.Select(e => e.Severity));

        // Plain search is a substring with % and _ taken literally; UseRegex is a regular expression.
        Assert.Equal(1, (await syslog.SearchAsync(new SyslogQuery { Search = "50%" })).TotalCount);
        // If _ were a wildcard this would match Gi0/1; taken literally it finds nothing.
        Assert.Equal(0, (await syslog.SearchAsync(new SyslogQuery { Search = "0_1" })).TotalCount);
        // Substring matching ignores case, so GI0/1 finds Gi0/1.
        Assert.Equal(1, (await syslog.SearchAsync(new SyslogQuery { Search = "GI0/1" })).TotalCount);
        var regex = await syslog.SearchAsync(new SyslogQuery { Search = "^FAN|world$", UseRegex = true });
        // Regex matching also ignores case. Results stay newest first, minute 3 before minute 2.
        Assert.Equal(["hello world", "fan failure"], regex.Items.Select(e => e.Message));

        // For instance 1 since the base there is one each of Error, Warning and Debug.
        var counts = await syslog.CountBySeverityAsync(B, instance1);
        Assert.Equal(3, counts.Count);
        Assert.Equal(1, counts[SyslogSeverity.Error]);
        // Sources are ranked by entry count, as device, IP and count. The third source, also at
        // one entry, falls outside the limit of two.
        Assert.Equal(new (int?, string, int)[] { (device1, "10.0.0.1", 3), (device2, "10.0.0.2", 1) }, await syslog.TopSourcesAsync(B, 2));
        // These are the two newest entries for device 1.
        Assert.Equal(["debug noise", "50% utilisation"], (await syslog.RecentAsync(2, device1)).Select(e => e.Message));

        // Only minutes 0 and 1 count, so an entry exactly at the cut is not older.
        Assert.Equal(2, await syslog.CountOlderThanAsync(B.AddMinutes(2)));
        Assert.Equal(2, await syslog.DeleteOlderThanAsync(B.AddMinutes(2)));
        // Three entries remain, minutes 2 to 4.
        Assert.Equal(3, await syslog.CountAsync());
    }
}

public class LogRepoFlowTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    private static readonly DateTime B = LogRepoData.Base;

    [Fact]
    public async Task Top_talkers_fields_and_trend_aggregate_in_sql()
    {
        await using var db = database.NewContext();
        // Only instance 1 is used as a filter; device 2's single flow belongs to instance 2.
        var (instance1, device1, _, device2) = await LogRepoData.TwoInstancesAsync(db);
        var flows = new FlowRepository(db);
        // Every record shares one exporter IP, so only DeviceId separates the two instances.
        NetFlowRecord Flow(int minute, int deviceId, string src, string dst, int protocol, int srcPort, int dstPort, long bytes, long packets) => new()
        {
            ReceivedUtc = B.AddMinutes(minute), DeviceId = deviceId, ExporterIp = "10.0.0.1", SourceIp = src, DestinationIp = dst,
            IpProtocol = protocol, SourcePort = srcPort, DestinationPort = dstPort, Bytes = bytes, Packets = packets,
        };
        await flows.AppendAsync([
            Flow(0, device1, "192.168.1.1", "192.168.1.2", 6, 50000, 443, 1000, 10),
            Flow(1, device1, "192.168.1.1", "192.168.1.2", 6, 50001, 443, 3000, 20),
            Flow(6, device1, "192.168.1.1", "192.168.1.3", 17, 40000, 53, 500, 5),
            Flow(7, device2, "192.168.1.3", "192.168.1.1", 17, 53, 5000, 400, 4),
        ]);

        // Top talkers are source -> destination pairs; Percent is the share of all matching bytes.
        var talkers = await flows.TopTalkersAsync(new FlowQuery(), 2);
        // All flows total 1000 + 3000 + 500 + 400 = 4900 bytes. The first pair sums two flows to
        // 4000 bytes and 30 packets, and the limit of two drops the 400-byte reverse pair.
        Assert.Equal(
            [new FlowAggregate("192.168.1.1", "192.168.1.2", 4000, 30, 2, 4000 * 100.0 / 4900),
             new FlowAggregate("192.168.1.1", "192.168.1.3", 500, 5, 1, 500 * 100.0 / 4900)],
            talkers);
        // Grouping by conversation yields the same aggregates as the top-talkers call.
        Assert.Equal(talkers, await flows.TopByFieldAsync(new FlowQuery(), FlowGroupField.Conversation, 2));

        // Numeric fields are keyed as text; the instance filter goes through the exporter's device.
        var protocols = await flows.TopByFieldAsync(new FlowQuery(), FlowGroupField.Protocol, 10);
        // Protocol 6 has flows of 1000 and 3000 bytes; protocol 17 has flows of 500 and 400.
        Assert.Equal([("6", 4000L, 2), ("17", 900L, 2)], protocols.Select(a => (a.Key, a.Bytes, a.Flows)));
        var ports = await flows.TopByFieldAsync(new FlowQuery { InstanceId = instance1 }, FlowGroupField.DestinationPort, 10);
        // The instance 1 filter excludes device 2's 400-byte flow, so percentages are taken of
        // 4500 bytes.
        Assert.Equal([("443", 4000L * 100 / 4500.0), ("53", 500L * 100 / 4500.0)], ports.Select(a => (a.Key, a.Percent)));
        // The records built here set no application, and that group is keyed unknown.
        Assert.Equal("unknown", (await flows.TopByFieldAsync(new FlowQuery(), FlowGroupField.Application, 1))[0].Key);

        // Trend buckets count from FromUtc and only hold buckets with records.
        var trend = await flows.TrendAsync(new FlowQuery { FromUtc = B, ToUtc = B.AddMinutes(10) }, TimeSpan.FromMinutes(5));
        // Minutes 0 and 1 land in the first 5-minute bucket (4000 bytes, 2 flows) and minutes 6
        // and 7 in the second (900 bytes, 2 flows). Each tuple is bucket start, bytes and flow
        // count.
        Assert.Equal([(B, 4000L, 2L), (B.AddMinutes(5), 900L, 2L)], trend);

        // Port matches either end; paging is newest first.
        var dns = await flows.SearchAsync(new FlowQuery { Port = 53 });
        // Minute 7's flow has source port 53 and minute 6's has destination port 53; newest first
        // gives 400, then 500.
        Assert.Equal([400L, 500L], dns.Items.Select(f => f.Bytes));

        // The flows before minute 5 are the two at minutes 0 and 1.
        Assert.Equal(2, await flows.CountOlderThanAsync(B.AddMinutes(5)));
        Assert.Equal(2, await flows.DeleteOlderThanAsync(B.AddMinutes(5)));
        Assert.Equal(2, await flows.CountAsync());
    }
}

public class LogRepoAlertTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    private static readonly DateTime B = LogRepoData.Base;

    [Fact]
    public async Task Open_alerts_are_found_by_fingerprint_counted_and_purged()
    {
        // These ids are carried out of the first context so that later contexts can query by them.
        long suppressedId;
        int instance1, instance2;
        await using (var db = database.NewContext())
        {
            int device1, device2;
            (instance1, device1, instance2, device2) = await LogRepoData.TwoInstancesAsync(db);
            Alert Make(string fingerprint, AlertState state, AlertSeverity severity, int? deviceId, DateTime raised) => new()
            {
                Fingerprint = fingerprint, State = state, Severity = severity, DeviceId = deviceId, RaisedUtc = raised, Title = fingerprint,
            };
            var alerts = new AlertRepository(db);
            // Kept in a variable so its generated id can be read after the save.
            var suppressed = Make("y", AlertState.Suppressed, AlertSeverity.Minor, device2, B.AddMinutes(1));
            // Two alerts share fingerprint x, one Active and one Resolved, so the lookup must
            // choose by state. z is Closed and 400 days old, which serves the age purge.
            foreach (var alert in new[]
                     {
                         Make("x", AlertState.Active, AlertSeverity.Critical, device1, B),
                         Make("x", AlertState.Resolved, AlertSeverity.Warning, device1, B.AddDays(-1)),
                         suppressed,
                         Make("z", AlertState.Closed, AlertSeverity.Major, null, B.AddDays(-400)),
                     })
                await alerts.AddAsync(alert);
            // The unit of work's save persists the four alerts and assigns the id read next.
            await new UnitOfWork(db).SaveChangesAsync();
            suppressedId = suppressed.Id;
        }

        await using (var db = database.NewContext())
        {
            var alerts = new AlertRepository(db);
            // Only an open state matches, and the result is tracked with its device.
            var open = await alerts.FindOpenByFingerprintAsync("x");
            Assert.Equal((AlertState.Active, "r1"), (open!.State, open.Device!.Name));
            // The found alert is tracked as unchanged, so edits to it would be saved by this
            // context.
            Assert.Equal(EntityState.Unchanged, db.Entry(open).State);
            // The only z alert is Closed, which does not count as open.
            Assert.Null(await alerts.FindOpenByFingerprintAsync("z"));

            var bySeverity = await alerts.CountOpenBySeverityAsync();
            // The open alerts are the Active and Suppressed ones, one Critical and one Minor.
            // Ordered by enum value, Minor comes first.
            Assert.Equal([(AlertSeverity.Minor, 1), (AlertSeverity.Critical, 1)], bySeverity.OrderBy(p => p.Key).Select(p => (p.Key, p.Value)));
            Assert.Equal(2, await alerts.CountOpenAsync());
            // Instance 1 has both x alerts through device 1, open or not.
            Assert.Equal(2, await alerts.CountAsync(new AlertQuery { InstanceId = instance1 }));
            // Major and above are the Critical x and the Major z, which has no device.
            Assert.Equal(2, await alerts.CountAsync(new AlertQuery { MinSeverity = AlertSeverity.Major }));
            // Only the suppressed y is open on instance 2.
            Assert.Equal(1, await alerts.CountAsync(new AlertQuery { OpenOnly = true, InstanceId = instance2 }));

            var worstFirst = await alerts.SearchAsync(new AlertQuery { OpenOnly = true, SortBy = "Severity", SortDescending = true });
            Assert.Equal([AlertSeverity.Critical, AlertSeverity.Minor], worstFirst.Items.Select(a => a.Severity));
        }

        // An alert loaded elsewhere is saved through Update and the unit of work.
        Alert detached;
        // The context is disposed right away, so the alert is no longer tracked when it is edited.
        await using (var db = database.NewContext())
            detached = (await new AlertRepository(db).GetAsync(suppressedId))!;
        detached.State = AlertState.Resolved;
        await using (var db = database.NewContext())
        {
            // Update attaches the detached alert to the new context so that the state change is
            // written.
            new AlertRepository(db).Update(detached);
            await new UnitOfWork(db).SaveChangesAsync();
        }

        await using (var db = database.NewContext())
        {
            var alerts = new AlertRepository(db);
            // With y resolved, only the Active x is still open.
            Assert.Equal(1, await alerts.CountOpenAsync());
            // Only z, raised 400 days before the base, is older than 365 days.
            Assert.Equal(1, await alerts.CountOlderThanAsync(B.AddDays(-365)));
            Assert.Equal(1, await alerts.DeleteOlderThanAsync(B.AddDays(-365)));
            Assert.Equal(3, await alerts.CountAsync());
        }
    }
}

public class LogRepoRetentionTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    private static readonly DateTime B = LogRepoData.Base;

    [Fact]
    public async Task Monitor_log_traps_and_audit_save_their_appends_and_purge_by_age()
    {
        int instance1;
        await using (var db = database.NewContext())
        {
            int device1, device2;
            (instance1, device1, _, device2) = await LogRepoData.TwoInstancesAsync(db);
            // Builds a monitor-log line for a profile and device, dated the given number of days
            // before the base.
            MonitorLogEntry Line(int? profileId, int? deviceId, int daysAgo) => new()
            {
                ProfileId = profileId, DeviceId = deviceId, TimestampUtc = B.AddDays(-daysAgo), DeviceName = "r", IpAddress = "10.0.0.1",
            };
            // Profile 1 gets a 10-day-old line and a current one, and profile 2 a 10-day-old one.
            // A fourth line has no profile or device and is 40 days old.
            await new MonitorLogRepository(db).AppendAsync([Line(1, device1, 10), Line(2, device2, 10), Line(1, device1, 0), Line(null, null, 40)]);
            // One old trap without a device and one current trap linked to device 1.
            await new TrapRepository(db).AppendAsync([
                new TrapEntry { ReceivedUtc = B.AddDays(-40), SourceIp = "10.0.0.1", TrapOid = "1.3.6.1.6.3.1.1.5.3" },
                new TrapEntry { ReceivedUtc = B, SourceIp = "10.0.0.1", TrapOid = "1.3.6.1.6.3.1.1.5.4", DeviceId = device1 },
            ]);
            var audit = new AuditLog { EntityType = "Device", Description = "old", TimestampUtc = B.AddDays(-800) };
            await new AuditRepository(db).AppendAsync(audit);
            // After the append, this context no longer tracks the audit entity.
            Assert.Equal(EntityState.Detached, db.Entry(audit).State);
        }

        await using (var db = database.NewContext())
        {
            // The appends saved themselves.
            var monitorLog = new MonitorLogRepository(db);
            // The lines are counted through a new context, so all four reached the database.
            Assert.Equal(4, await monitorLog.CountAsync());
            // Instance 1's lines are the two on device 1.
            Assert.Equal(2, (await monitorLog.SearchAsync(new MonitorLogQuery { InstanceId = instance1 })).TotalCount);
            // A profile's pass removes only its own old lines; the global pass the rest.
            Assert.Equal(1, await monitorLog.DeleteOlderThanAsync(B.AddDays(-5), 1));
            // Profile 1's old line is gone. Profile 2's 10-day line and the 40-day line are still
            // older than five days.
            Assert.Equal(2, await monitorLog.CountOlderThanAsync(B.AddDays(-5)));
            // The 30-day cut without a profile removes only the 40-day line, because profile 2's
            // line is newer than that cut.
            Assert.Equal(1, await monitorLog.DeleteOlderThanAsync(B.AddDays(-30)));
            // What is left is profile 1's current line and profile 2's 10-day line.
            Assert.Equal(2, await monitorLog.CountAsync());

            var traps = new TrapRepository(db);
            var linkDown = await traps.SearchAsync(new TrapQuery { TrapOid = "1.3.6.1.6.3.1.1.5.3" });
            Assert.Equal(1, linkDown.TotalCount);
            // Only the current trap is linked to a device of instance 1.
            Assert.Equal(1, (await traps.SearchAsync(new TrapQuery { InstanceId = instance1 })).TotalCount);
            // The 40-day trap is the only one past the 30-day cut.
            Assert.Equal(1, await traps.DeleteOlderThanAsync(B.AddDays(-30)));
            Assert.Equal(1, await traps.CountAsync());

            var audit = new AuditRepository(db);
            Assert.Equal(1, (await audit.SearchAsync(new AuditQuery { EntityType = "Device" })).TotalCount);
            // The audit row is 800 days old, past the 730-day cut.
            Assert.Equal(1, await audit.DeleteOlderThanAsync(B.AddDays(-730)));
            Assert.Equal(0, (await audit.SearchAsync(new AuditQuery())).TotalCount);
        }
    }
}
