/*
 * Integration tests that run the device, monitoring-instance, chart and topology repositories
 * against the database from the TestDatabase class fixture. Each test seeds rows through one
 * NewContext, saves, and then calls the repository through fresh contexts, so the assertions read
 * what was persisted rather than objects still tracked from the seeding. The instance tests open a
 * second context while a change is pending, to show that repository calls only stage changes and
 * that UnitOfWork.SaveChangesAsync writes them.
 */
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;

namespace NetMon.Tests.Infrastructure;

public class DeviceRepoSearchTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Search_filters_sorts_and_pages_in_the_database()
    {
        // The generated instance ids are read only after SaveChangesAsync has assigned them, and
        // kept in locals because the seeding context is disposed before the queries run.
        int a, b;
        await using (var db = database.NewContext())
        {
            var instanceA = new MonitoringInstance { Name = "A" };
            var instanceB = new MonitoringInstance { Name = "B" };
            db.AddRange(instanceA, instanceB);
            // Instance A holds core-sw1, edge_rtr and the soft-deleted old; instance B holds
            // lab-ap, the only device with SNMP turned off, plus p1 to p5 added below, which gives
            // B six devices for the paging checks.
            db.Devices.AddRange(
                new Device { Name = "core-sw1", IpAddress = "10.0.0.1", Instance = instanceA, Status = DeviceStatus.Up, Site = "HQ", Tags = "core, Data Center", Model = "C9300" },
                new Device { Name = "edge_rtr", IpAddress = "10.0.0.2", Instance = instanceA, Status = DeviceStatus.Down, Site = "hq", Tags = "edge", LastResponseMs = 5 },
                new Device { Name = "old", IpAddress = "10.0.0.4", Instance = instanceA, Tags = "core", IsDeleted = true },
                new Device { Name = "lab-ap", IpAddress = "10.0.1.1", Instance = instanceB, Tags = "lab,core-test", IsSnmpEnabled = false });
            db.Devices.AddRange(Enumerable.Range(1, 5).Select(i => new Device { Name = $"p{i}", IpAddress = $"10.0.2.{i}", Instance = instanceB }));
            await db.SaveChangesAsync();
            (a, b) = (instanceA.Id, instanceB.Id);
        }

        // A fresh context, so no query can be answered from entities tracked during the seeding.
        await using var context = database.NewContext();
        var repo = new DeviceRepository(context);
        // Keeps just the names of the returned page, in the order the repository produced them.
        async Task<string[]> Names(DeviceQuery query) => (await repo.SearchAsync(query)).Items.Select(d => d.Name).ToArray();

        // Filters: a tag is a whole list entry (any case, inner spaces kept), sites ignore case,
        // the search text is literal, and deleted devices appear only on request.
        Assert.Equal(["core-sw1"], await Names(new DeviceQuery { Tag = "core" }));
        // core-sw1's tags are stored as "core, Data Center", and the lower-case query still finds
        // the entry after the comma and space; the earlier "core" query skips lab-ap, whose
        // "core-test" only starts with it.
        Assert.Equal(["core-sw1"], await Names(new DeviceQuery { Tag = "data center" }));
        // old also carries the tag core but comes back only with IncludeDeleted.
        Assert.Equal(["core-sw1", "old"], await Names(new DeviceQuery { Tag = "core", IncludeDeleted = true }));
        // Matches core-sw1's "HQ" and edge_rtr's "hq".
        Assert.Equal(["core-sw1", "edge_rtr"], await Names(new DeviceQuery { Site = "HQ" }));
        // The underscore is taken as itself, not as the single-character wildcard of SQL LIKE;
        // read as a wildcard it would match every name.
        Assert.Equal(["edge_rtr"], await Names(new DeviceQuery { Search = "_" }));
        // The search reaches the Model column and ignores case: c9300 finds C9300 although no name
        // contains it.
        Assert.Equal(["core-sw1"], await Names(new DeviceQuery { Search = "c9300" }));
        // Filters combine: of instance A's live devices only edge_rtr is Down.
        Assert.Equal(["edge_rtr"], await Names(new DeviceQuery { InstanceId = a, Status = DeviceStatus.Down }));
        // In instance B only lab-ap, which has SNMP turned off, counts as ping-only.
        Assert.Equal(["lab-ap"], await Names(new DeviceQuery { InstanceId = b, PingOnly = true }));

        // Sort: any property name in any case; empty values last in both directions.
        Assert.Equal(["edge_rtr", "core-sw1"], await Names(new DeviceQuery { InstanceId = a, SortBy = "name", SortDescending = true }));
        // Ascending by LastResponseMs: edge_rtr has 5 and core-sw1 has no value, so the empty one
        // sorts after it.
        Assert.Equal(["edge_rtr", "core-sw1"], await Names(new DeviceQuery { InstanceId = a, SortBy = "LastResponseMs" }));
        // Descending gives the same order, because the device without a value stays last instead
        // of moving to the front.
        Assert.Equal(["edge_rtr", "core-sw1"], await Names(new DeviceQuery { InstanceId = a, SortBy = "LastResponseMs", SortDescending = true }));

        // Paging: the total covers every match, the page holds its slice.
        var second = await repo.SearchAsync(new DeviceQuery { InstanceId = b, SortBy = "Name", Page = 2, PageSize = 4 });
        // Instance B's six devices sort as lab-ap, p1 to p5; page 2 of size 4 is positions 5 and
        // 6, so TotalCount is 6 and HasNext is false since 2 x 4 = 8 reaches past the total.
        Assert.Equal((6, 2, 4, false), (second.TotalCount, second.Page, second.PageSize, second.HasNext));
        Assert.Equal(["p4", "p5"], second.Items.Select(d => d.Name));
        // Page is left unset and size 4 leaves two more rows after the first page, so HasNext is
        // true.
        Assert.True((await repo.SearchAsync(new DeviceQuery { InstanceId = b, PageSize = 4 })).HasNext);
        // The Instance navigation is loaded with the page rather than left null.
        Assert.All(second.Items, d => Assert.Equal("B", d.Instance?.Name));
    }
}

public class DeviceRepoSoftDeleteTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Soft_deleted_devices_stay_out_of_lookups_lists_and_counts()
    {
        int liveId;
        await using (var db = database.NewContext())
        {
            var instance = new MonitoringInstance { Name = "main" };
            var live = new Device { Name = "live", IpAddress = "10.0.0.1", Instance = instance, Status = DeviceStatus.Up, Site = "HQ", Tags = "Core,edge" };
            db.Devices.AddRange(
                new Device { Name = "gone", IpAddress = "10.0.0.1", Instance = instance, Status = DeviceStatus.Up, Site = "Old", Tags = "retired", IsDeleted = true },
                live,
                new Device { Name = "other", IpAddress = "10.0.0.2", Instance = instance, Status = DeviceStatus.Down, Tags = "edge" });
            await db.SaveChangesAsync();
            liveId = live.Id;
        }

        await using var context = database.NewContext();
        var repo = new DeviceRepository(context);

        // gone is left out even without any filter.
        Assert.Equal(["live", "other"], (await repo.SearchAsync(new DeviceQuery { SortBy = "Name" })).Items.Select(d => d.Name));
        Assert.Equal(liveId, (await repo.MapIpToIdAsync())["10.0.0.1"]);
        Assert.Equal(liveId, (await repo.GetByIpAsync("10.0.0.1"))?.Id);
        // Old belongs only to the deleted device and other has no site, so HQ is the only site.
        Assert.Equal(["HQ"], await repo.ListSitesAsync());
        // Tag strings are split and de-duplicated: "Core,edge" and "edge" give two entries, and
        // gone's retired tag is excluded.
        Assert.Equal(["Core", "edge"], await repo.ListTagsAsync());
        // Sorted here so the check does not depend on the order ListMonitoredAsync returns.
        Assert.Equal(["live", "other"], (await repo.ListMonitoredAsync()).Select(d => d.Name).Order());
        var counts = await repo.CountByStatusAsync();
        // gone is Up but deleted, so Up counts only live.
        Assert.Equal((1, 1), (counts[DeviceStatus.Up], counts[DeviceStatus.Down]));
    }
}

public class DeviceRepoInstanceTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Counters_moves_and_reassignment_change_tracked_rows_that_the_unit_of_work_saves()
    {
        int a, b, up, down, deleted, elsewhere;
        await using (var db = database.NewContext())
        {
            var instanceA = new MonitoringInstance { Name = "A", IsDefault = true };
            var instanceB = new MonitoringInstance { Name = "B" };
            var devices = new[]
            {
                new Device { Name = "up", IpAddress = "10.0.0.1", Instance = instanceA, Status = DeviceStatus.Up },
                new Device { Name = "down", IpAddress = "10.0.0.2", Instance = instanceA, Status = DeviceStatus.Down },
                new Device { Name = "deleted", IpAddress = "10.0.0.3", Instance = instanceA, Status = DeviceStatus.Up, IsDeleted = true },
                new Device { Name = "elsewhere", IpAddress = "10.0.0.4", Instance = instanceB },
            };
            db.Devices.AddRange(devices);
            await db.SaveChangesAsync();
            (a, b) = (instanceA.Id, instanceB.Id);
            (up, down, deleted, elsewhere) = (devices[0].Id, devices[1].Id, devices[2].Id, devices[3].Id);
        }

        // Reads an instance's counters through its own context so only saved values are seen; the
        // NotNull check shows RefreshCountersAsync stamped the refresh time.
        async Task<(int, int, int)> Counters(int id)
        {
            await using var db = database.NewContext();
            var instance = await db.MonitoringInstances.SingleAsync(i => i.Id == id);
            Assert.NotNull(instance.CountersUpdatedUtc);
            return (instance.DeviceCount, instance.DevicesUp, instance.DevicesDown);
        }

        await using (var db = database.NewContext())
        {
            await new MonitoringInstanceRepository(db).RefreshCountersAsync();
            await new UnitOfWork(db).SaveChangesAsync();
        }
        // A holds up, down and the deleted device: DeviceCount 2 leaves the deleted one out, with
        // one Up and one Down; B's single device has no status set and counts as neither.
        Assert.Equal((2, 1, 1), await Counters(a));
        Assert.Equal((1, 0, 0), await Counters(b));

        // Only devices that change instance count; nothing is written before the save.
        await using (var db = database.NewContext())
        {
            // up moves from A, elsewhere is already in B and 99999 matches no device, so one move
            // is reported.
            Assert.Equal(1, await new MonitoringInstanceRepository(db).MoveDevicesAsync([up, elsewhere, 99999], b));
            await using (var other = database.NewContext())
            {
                // A separate context still finds up in A, because the move has only changed the
                // tracked row.
                Assert.Equal(a, (await other.Devices.SingleAsync(d => d.Id == up)).InstanceId);
            }
            await new UnitOfWork(db).SaveChangesAsync();
        }

        // Reassignment takes deleted devices too, so removing the emptied instance in the same
        // save deletes no device.
        await using (var db = database.NewContext())
        {
            var repo = new MonitoringInstanceRepository(db);
            // A still holds down and the deleted device, and both move.
            Assert.Equal(2, await repo.ReassignDevicesAsync(a, b));
            repo.Remove((await repo.GetByIdAsync(a))!);
            await new UnitOfWork(db).SaveChangesAsync();
            // Counters are refreshed after the save that moved the devices and removed A, then
            // written by a second UnitOfWork save.
            await repo.RefreshCountersAsync();
            await new UnitOfWork(db).SaveChangesAsync();
        }

        await using (var db = database.NewContext())
        {
            Assert.False(await db.MonitoringInstances.AnyAsync(i => i.Id == a));
            // All four devices now belong to B, the deleted one included.
            Assert.Equal([up, down, deleted, elsewhere], (await db.Devices.Where(d => d.InstanceId == b).Select(d => d.Id).ToListAsync()).Order());
        }
        // B now has four devices: DeviceCount 3 without the deleted one, with up Up and down Down.
        Assert.Equal((3, 1, 1), await Counters(b));
    }

    [Fact]
    public async Task Replacing_series_takes_copies_of_series_loaded_in_another_scope()
    {
        int chartId;
        await using (var db = database.NewContext())
        {
            var instance = new MonitoringInstance { Name = "charts" };
            var chart = new InstanceChart { Name = "traffic", Instance = instance };
            chart.Series.Add(new InstanceChartSeries { Label = "keep", SortOrder = 0 });
            chart.Series.Add(new InstanceChartSeries { Label = "drop", SortOrder = 1 });
            db.InstanceCharts.Add(chart);
            await db.SaveChangesAsync();
            chartId = chart.Id;
        }

        // edited is loaded in a context that is disposed straight away, so its series are detached
        // objects carrying the database ids.
        InstanceChart edited;
        await using (var db = database.NewContext())
        {
            edited = (await new InstanceChartRepository(db).GetWithSeriesAsync(chartId))!;
        }
        // Removes drop, renames keep to kept and adds a series that has no id yet.
        edited.Series.Remove(edited.Series.Single(s => s.Label == "drop"));
        edited.Series.Single().Label = "kept";
        edited.Series.Add(new InstanceChartSeries { Label = "new", SortOrder = 1 });

        await using (var db = database.NewContext())
        {
            var repo = new InstanceChartRepository(db);
            // The same chart and series are now tracked here under the same keys as edited's
            // detached series; handing those detached series to ReplaceSeriesAsync while these are
            // tracked is the case this test covers.
            var existing = (await repo.GetWithSeriesAsync(chartId))!;
            repo.Update(existing);
            await repo.ReplaceSeriesAsync(chartId, edited.Series.ToList());
            await new UnitOfWork(db).SaveChangesAsync();
            // Read back in the saving context.
            Assert.Equal(["kept", "new"], (await repo.GetWithSeriesAsync(chartId))!.Series.OrderBy(s => s.SortOrder).Select(s => s.Label));
        }

        await using (var db = database.NewContext())
        {
            // And from a fresh context, so the result is what was written and not what the first
            // context tracks.
            Assert.Equal(["kept", "new"], await db.InstanceChartSeries.Where(s => s.ChartId == chartId).OrderBy(s => s.SortOrder).Select(s => s.Label).ToListAsync());
        }
    }
}

public class DeviceRepoTopologyTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Links_are_upserted_by_port_and_neighbour_and_stale_discovered_links_deactivated()
    {
        int local, remote;
        await using (var db = database.NewContext())
        {
            var instance = new MonitoringInstance { Name = "main" };
            var devices = new[]
            {
                new Device { Name = "sw1", IpAddress = "10.0.0.1", Instance = instance },
                new Device { Name = "sw2", IpAddress = "10.0.0.2", Instance = instance },
            };
            db.Devices.AddRange(devices);
            await db.SaveChangesAsync();
            (local, remote) = (devices[0].Id, devices[1].Id);
        }

        // t1, t2 and t3 are five, six and seven days after t0; the manual link is stamped at t0.
        var t0 = new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var (t1, t2, t3) = (t0.AddDays(5), t0.AddDays(6), t0.AddDays(7));
        // Builds an LLDP link to the same neighbour chassis and remote port, varying only the
        // local port text and the remote system name.
        TopologyLink Lldp(string port, string system) => new()
        {
            Protocol = TopologyProtocol.Lldp, LocalPortName = port, RemoteChassisId = "aa:bb:cc", RemotePortName = "eth0", RemoteSystemName = system,
        };
        var cdp = new TopologyLink { Protocol = TopologyProtocol.Cdp, LocalPortName = "Gi0/2", RemoteSystemName = "phone" };

        int manualId;
        await using (var db = database.NewContext())
        {
            var repo = new TopologyRepository(db);
            // Three discovery rounds: the second spells the port in lower case, renames the remote
            // system and adds the CDP link; the third reports only the LLDP link.
            await repo.UpsertLinksAsync(local, [Lldp("Gi0/1", "sw2")], t1);
            await repo.UpsertLinksAsync(local, [Lldp("gi0/1", "sw2-renamed"), cdp], t2);
            await repo.UpsertLinksAsync(local, [Lldp("Gi0/1", "sw2-renamed")], t3);
            var manual = new TopologyLink { LocalDeviceId = local, RemoteDeviceId = remote, IsManual = true, FirstSeenUtc = t0, LastSeenUtc = t0 };
            // The id is set on return, without a UnitOfWork save.
            await repo.AddLinkAsync(manual);
            manualId = manual.Id;
            Assert.True(manualId > 0);
        }

        await using (var db = database.NewContext())
        {
            var repo = new TopologyRepository(db);
            var lldp = (await repo.ListAsync(activeOnly: false)).Single(l => l.Protocol == TopologyProtocol.Lldp);
            // The three rounds updated one row: FirstSeenUtc stays at the first sighting t1,
            // LastSeenUtc moves to t3 and the system name follows the latest report.
            Assert.Equal((t1, t3, "sw2-renamed", "Gi0/1"), (lldp.FirstSeenUtc, lldp.LastSeenUtc, lldp.RemoteSystemName, lldp.LocalPortName));
            // The LLDP, CDP and manual links all start at local.
            Assert.Equal(3, (await repo.ListByDeviceAsync(local)).Count);

            // Only the discovered link not seen since the cutoff goes; the manual one stays.
            Assert.Equal(1, await repo.DeactivateStaleAsync(t3.AddHours(-1)));
            // ListAsync without arguments lists active links only, while activeOnly false still
            // includes the deactivated CDP link.
            Assert.Equal(new[] { manualId, lldp.Id }.Order(), (await repo.ListAsync()).Select(l => l.Id).Order());
            Assert.Equal(3, (await repo.ListAsync(activeOnly: false)).Count);

            // Seen again, it comes back.
            await repo.UpsertLinksAsync(local, [cdp], t3);
        }

        await using (var db = database.NewContext())
        {
            var repo = new TopologyRepository(db);
            // The CDP link reported again at t3 is active again, so three links are listed.
            Assert.Equal(3, (await repo.ListAsync()).Count);

            await repo.SavePositionsAsync("main", [new MapNodePosition { DeviceId = local, X = 1, Y = 2 }, new MapNodePosition { DeviceId = remote, X = 3, Y = 4 }]);
            // The second save carries only local: it updates that position and sets the pin, and
            // remote's saved position is kept.
            await repo.SavePositionsAsync("main", [new MapNodePosition { DeviceId = local, X = 5, Y = 6, IsPinned = true }]);
        }

        await using (var db = database.NewContext())
        {
            var positions = await new TopologyRepository(db).ListPositionsAsync("main");
            Assert.Equal([(local, 5d, 6d, true), (remote, 3d, 4d, false)], positions.Select(p => (p.DeviceId, p.X, p.Y, p.IsPinned)));
            // Positions belong to the named map, and other has none.
            Assert.Empty(await new TopologyRepository(db).ListPositionsAsync("other"));
        }
    }
}
