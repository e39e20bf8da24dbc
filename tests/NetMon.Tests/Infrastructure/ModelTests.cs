/*
 * A maintenance window is loaded in one context and edited while detached: it is renamed and its
 * device links are replaced. It is then saved through MaintenanceWindowRepository.Update and
 * UnitOfWork in a second context. The setup saves the devices and window before adding links,
 * because the links need their generated ids. A third context reads the window back and expects
 * the new name and exactly the kept and added devices. So the dropped device's link row must be
 * deleted and the added one inserted.
 */
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Domain.Entities;
using NetMon.Infrastructure.Data;

namespace NetMon.Tests.Infrastructure;

public class MaintenanceWindowRepositoryTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase _database;

    public MaintenanceWindowRepositoryTests(TestDatabase database) => _database = database;

    [Fact]
    public async Task Updating_a_detached_window_replaces_its_device_rows()
    {
        int windowId, keptId, droppedId, addedId;
        await using (var db = _database.NewContext())
        {
            var instance = new MonitoringInstance { Name = "main" };
            db.MonitoringInstances.Add(instance);
            // Three devices: one the update keeps, one it drops and one it adds.
            var devices = Enumerable.Range(1, 3).Select(i => new Device { Name = $"d{i}", IpAddress = $"127.0.0.{i}", Instance = instance }).ToList();
            db.Devices.AddRange(devices);
            var window = new MaintenanceWindow { Name = "night", StartUtc = DateTime.UtcNow, EndUtc = DateTime.UtcNow.AddHours(1) };
            db.MaintenanceWindows.Add(window);
            await db.SaveChangesAsync();
            (keptId, droppedId, addedId) = (devices[0].Id, devices[1].Id, devices[2].Id);
            db.MaintenanceWindowDevices.AddRange(
                new MaintenanceWindowDevice { MaintenanceWindowId = window.Id, DeviceId = keptId },
                new MaintenanceWindowDevice { MaintenanceWindowId = window.Id, DeviceId = droppedId });
            await db.SaveChangesAsync();
            windowId = window.Id;
        }

        MaintenanceWindow detached;
        await using (var db = _database.NewContext())
        {
            detached = (await new MaintenanceWindowRepository(db).GetByIdAsync(windowId))!;
            // GetByIdAsync loads the window together with its device links.
            Assert.Equal(2, detached.Devices.Count);
        }

        detached.Name = "weekend";
        // The kept device is re-added as a new object, so the update must match link rows by key
        // rather than by instance.
        detached.Devices.Clear();
        detached.Devices.Add(new MaintenanceWindowDevice { MaintenanceWindowId = windowId, DeviceId = keptId });
        detached.Devices.Add(new MaintenanceWindowDevice { MaintenanceWindowId = windowId, DeviceId = addedId });
        await using (var db = _database.NewContext())
        {
            new MaintenanceWindowRepository(db).Update(detached);
            await new UnitOfWork(db).SaveChangesAsync();
        }

        await using (var db = _database.NewContext())
        {
            var stored = await db.MaintenanceWindows.Include(w => w.Devices).SingleAsync(w => w.Id == windowId);
            Assert.Equal("weekend", stored.Name);
            // Both sides are sorted, so the order of the rows does not matter.
            Assert.Equal(new[] { keptId, addedId }.Order(), stored.Devices.Select(d => d.DeviceId).Order());
        }
    }
}
