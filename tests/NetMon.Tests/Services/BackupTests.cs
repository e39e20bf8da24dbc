using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Security;
using NetMon.Services.Backup;
using NetMon.Services.Polling;
using NetMon.Tests.Infrastructure;

namespace NetMon.Tests.Services;

/// <summary>
/// The backup service over a seeded test database (the infrastructure as AddNetMonInfrastructure
/// registers it, the secret key file in a temporary folder). Backup files land in
/// PlatformPaths.BackupDirectory; the host deletes the ones its database names when it ends.
/// </summary>
internal sealed class BackupHost(TestDatabase database) : ServiceHost("backup")
{
    public ConcurrentQueue<ConfigBackupCompletedEvent> Completed { get; } = new();

    public static async Task<BackupHost> StartAsync(TestDatabase database)
    {
        var host = new BackupHost(database);
        await host.BuildAsync(database, "Backup-test-1!",
            services => services.AddScoped<IConfigBackupService, ConfigBackupService>().AddSingleton<IMonitorLogWriter, MonitorLogWriter>());
        host.Services.GetRequiredService<IEventBus>().Subscribe<ConfigBackupCompletedEvent>(host.Completed.Enqueue);
        return host;
    }

    public async Task<T> InScopeAsync<T>(Func<IConfigBackupService, Task<T>> action)
    {
        await using var scope = Services.CreateAsyncScope();
        return await action(scope.ServiceProvider.GetRequiredService<IConfigBackupService>());
    }

    /// <summary>A device on the stubs/ssh stand-in with the seeded template and an SSH login.</summary>
    public async Task<Device> AddDeviceAsync(string name, string template, DeviceVendor vendor, string? login)
    {
        await using var scope = Services.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var protector = sp.GetRequiredService<ISecretProtector>();
        var device = new Device
        {
            Name = name,
            IpAddress = "127.0.0.1",
            SshPort = 2222,
            Vendor = vendor,
            IsConfigBackupEnabled = true,
            InstanceId = (await sp.GetRequiredService<IMonitoringInstanceRepository>().GetDefaultAsync())!.Id,
            TemplateId = (await sp.GetRequiredService<IRepository<DeviceTemplate>>().FirstOrDefaultAsync(t => t.Name == template))!.Id,
            CliCredential = login is null ? null : new DeviceCredential
            {
                Name = name + " ssh",
                Type = CredentialType.SshPassword,
                Username = login,
                PasswordProtected = protector.Protect("device-secret"),
                EnablePasswordProtected = protector.Protect("enable-secret"),
            },
        };
        await sp.GetRequiredService<IDeviceRepository>().AddAsync(device);
        await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
        return device;
    }

    public static string FullPath(ConfigBackup backup) => Path.Combine(PlatformPaths.BackupDirectory, backup.StoragePath!);

    public override async ValueTask DisposeAsync()
    {
        await using (var db = database.NewContext())
        {
            foreach (var path in await db.ConfigBackups.Where(b => b.StoragePath != null).Select(b => b.StoragePath!).Distinct().ToListAsync())
            {
                var file = Path.Combine(PlatformPaths.BackupDirectory, path);
                File.Delete(file);
                // The device's folder goes too once it is empty.
                if (Directory.Exists(Path.GetDirectoryName(file)) && !Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(file)!).Any())
                {
                    Directory.Delete(Path.GetDirectoryName(file)!);
                }
            }
        }
        await base.DisposeAsync();
    }
}

/// <summary>
/// Backups taken from the Cisco-like and MikroTik-like shells of stubs/ssh. The classes of this
/// collection run one after the other, since one of them swaps the MikroTik export for a while.
/// </summary>
[Collection("Backup over SSH")]
public sealed class BackupCaptureTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    internal static bool HasSshStandIn => File.Exists(Path.Combine(StandIns.Root, "stubs", "ssh", "start"));

    [Fact]
    public async Task Cisco_and_mikrotik_are_backed_up_and_a_repeat_of_the_same_text_is_unchanged()
    {
        if (!HasSshStandIn) return;
        StandIns.Start("ssh");
        await using var host = await BackupHost.StartAsync(database);
        var cisco = await host.AddDeviceAsync("edge-cisco", "Cisco IOS", DeviceVendor.Cisco, "netmon-cisco");
        var mikrotik = await host.AddDeviceAsync("edge-mikrotik", "MikroTik RouterOS", DeviceVendor.MikroTik, "netmon-mikrotik");

        // Cisco: terminal length 0 and show running-config in enable mode.
        var first = await host.InScopeAsync(s => s.BackupNowAsync(cisco.Id, "  before upgrade "));
        Assert.True(first.IsSuccess, first.Error);
        var backup = first.Value;
        Assert.Equal((ConfigBackupStatus.Succeeded, ConfigKind.Running, ConfigBackupMethod.Ssh, "before upgrade", false, null),
            (backup.Status, backup.Kind, backup.Method, backup.Label, backup.HasChanges, backup.PreviousBackupId));
        Assert.Matches("^[0-9a-f]{64}$", backup.ContentHash);
        var config = await host.InScopeAsync(s => s.ReadContentAsync(backup.Id));
        Assert.StartsWith("Building configuration...", config);
        Assert.Contains("\nhostname router\n", config);
        Assert.EndsWith("\nend\n", config);
        Assert.Equal(new FileInfo(BackupHost.FullPath(backup)).Length, backup.SizeBytes);

        // MikroTik: /export, whose first line carries the time of the export.
        var export = (await host.InScopeAsync(s => s.BackupNowAsync(mikrotik.Id))).Value;
        Assert.Equal((ConfigBackupStatus.Succeeded, ConfigKind.Export), (export.Status, export.Kind));
        var exported = await host.InScopeAsync(s => s.ReadContentAsync(export.Id));
        Assert.Matches(@"^# \d{4}-\d\d-\d\d \d\d:\d\d:\d\d by RouterOS 7\.14\.3\n", exported);
        Assert.Contains("\n/system identity\nset name=MikroTik\n", exported);

        // Again: the time line is one the template ignores, so nothing changed and no file is added.
        await Task.Delay(1100);
        var repeat = (await host.InScopeAsync(s => s.BackupNowAsync(mikrotik.Id))).Value;
        Assert.Equal((ConfigBackupStatus.Unchanged, false, export.Id, export.StoragePath, export.ContentHash, null),
            (repeat.Status, repeat.HasChanges, repeat.PreviousBackupId, repeat.StoragePath, repeat.ContentHash, repeat.ChangeSummary));

        // The scheduled pass backs up both devices, each unchanged.
        Assert.Equal(2, await host.InScopeAsync(s => s.RunScheduledAsync()));
        await using var db = database.NewContext();
        var byDevice = await db.ConfigBackups.Where(b => b.IsScheduled).ToListAsync();
        Assert.Equal(2, byDevice.Count);
        Assert.All(byDevice, b => Assert.Equal(ConfigBackupStatus.Unchanged, b.Status));
        Assert.Equal(5, host.Completed.Count);

        // Without an SSH credential nothing is tried: the attempt is kept as skipped.
        var bare = await host.AddDeviceAsync("no-login", "Cisco IOS", DeviceVendor.Cisco, login: null);
        var skipped = await host.InScopeAsync(s => s.BackupNowAsync(bare.Id));
        Assert.Equal(ResultErrorKind.PreconditionFailed, skipped.ErrorKind);
        Assert.Contains("no CLI (SSH) credential", skipped.Error);
        Assert.Equal(ResultErrorKind.NotFound, (await host.InScopeAsync(s => s.BackupNowAsync(999_999))).ErrorKind);
    }
}

[Collection("Backup over SSH")]
public sealed class BackupChangeTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task A_changed_export_is_stored_with_its_line_counts_and_compares_into_diff_lines()
    {
        if (!BackupCaptureTests.HasSshStandIn) return;
        var folder = StandIns.Start("ssh");
        await using var host = await BackupHost.StartAsync(database);
        var mikrotik = await host.AddDeviceAsync("core-mikrotik", "MikroTik RouterOS", DeviceVendor.MikroTik, "netmon-mikrotik");
        var before = (await host.InScopeAsync(s => s.BackupNowAsync(mikrotik.Id))).Value;

        // The device shell answers from the file that /run/netmon-ssh/<name>.override names: one
        // line changed and one added, start and end as before.
        var changedFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "netmon-backup-data-" + Guid.NewGuid().ToString("N")));
        var changedFile = Path.Combine(changedFolder.FullName, "mikrotik-export.txt");
        File.WriteAllText(changedFile, File.ReadAllText(Path.Combine(folder, "data", "mikrotik-export.txt"))
            .Replace("set servers=127.0.0.1\n", "set servers=127.0.0.53\n")
            .Replace("add distance=1 gateway=127.0.0.1\n", "add distance=1 gateway=127.0.0.1\nadd distance=1 dst-address=127.0.20.0/24 gateway=127.0.0.2\n"));
        const string Override = "/run/netmon-ssh/mikrotik-export.txt.override";
        ConfigBackup after;
        try
        {
            File.WriteAllText(Override, changedFile);
            after = (await host.InScopeAsync(s => s.BackupNowAsync(mikrotik.Id))).Value;
        }
        finally
        {
            File.Delete(Override);
            changedFolder.Delete(recursive: true);
        }

        Assert.Equal((ConfigBackupStatus.Changed, true, 2, 1, "2 lines added, 1 removed", before.Id),
            (after.Status, after.HasChanges, after.LinesAdded, after.LinesRemoved, after.ChangeSummary, after.PreviousBackupId));
        Assert.NotEqual(before.StoragePath, after.StoragePath);
        Assert.True(File.Exists(BackupHost.FullPath(before)));

        var diff = await host.InScopeAsync(s => s.CompareAsync(before.Id, after.Id));
        Assert.True(diff.IsSuccess, diff.Error);
        Assert.Equal((2, 1), (diff.Value.Added, diff.Value.Removed));
        var left = (await host.InScopeAsync(s => s.ReadContentAsync(before.Id))).Split('\n');
        var right = (await host.InScopeAsync(s => s.ReadContentAsync(after.Id))).Split('\n');
        var changes = diff.Value.Lines.Where(l => l.Kind != ConfigDiffKind.Unchanged).ToList();
        Assert.Equal(new[]
        {
            new ConfigDiffLine(ConfigDiffKind.Removed, Array.IndexOf(left, "set servers=127.0.0.1") + 1, null, "set servers=127.0.0.1"),
            new ConfigDiffLine(ConfigDiffKind.Added, null, Array.IndexOf(right, "set servers=127.0.0.53") + 1, "set servers=127.0.0.53"),
            new ConfigDiffLine(ConfigDiffKind.Added, null, Array.IndexOf(right, "add distance=1 gateway=127.0.0.1") + 2,
                "add distance=1 dst-address=127.0.20.0/24 gateway=127.0.0.2"),
        }, changes);
        // Every other line is common, numbered in both files; the ignored time line takes no part.
        var same = diff.Value.Lines.Where(l => l.Kind == ConfigDiffKind.Unchanged).ToList();
        Assert.Equal(left.Length - 1 - 1 - 1, same.Count);
        Assert.All(same, l => Assert.Equal(left[l.LeftLineNumber!.Value - 1], right[l.RightLineNumber!.Value - 1]));

        // Back to the original text: a change the other way round.
        var reverted = (await host.InScopeAsync(s => s.BackupNowAsync(mikrotik.Id))).Value;
        Assert.Equal((ConfigBackupStatus.Changed, 1, 2, after.Id), (reverted.Status, reverted.LinesAdded, reverted.LinesRemoved, reverted.PreviousBackupId));
    }
}

/// <summary>Pinning, deletion and retention over backup rows and files written by the test.</summary>
/// <remarks>In the same collection as the other backup tests: every test database numbers its
/// devices from 1, so their files share folders under the backup directory.</remarks>
[Collection("Backup over SSH")]
public sealed class BackupRetentionTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    [Fact]
    public async Task Retention_keeps_pinned_and_recent_backups_and_a_pinned_backup_cannot_be_deleted()
    {
        await using var host = await BackupHost.StartAsync(database);
        var device = await host.AddDeviceAsync("retained", "Cisco IOS", DeviceVendor.Cisco, login: null);

        // Thirteen backups from 200 days ago onwards, each with its own file; the oldest is pinned.
        var rows = new List<ConfigBackup>();
        await using (var db = database.NewContext())
        {
            for (var i = 0; i < 13; i++)
            {
                var path = $"{device.Id}/retention-{Guid.NewGuid():N}.txt";
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(PlatformPaths.BackupDirectory, path))!);
                File.WriteAllText(Path.Combine(PlatformPaths.BackupDirectory, path), $"hostname r{i}\n");
                rows.Add(new ConfigBackup
                {
                    DeviceId = device.Id, DeviceName = device.Name, Kind = ConfigKind.Running, Status = ConfigBackupStatus.Succeeded,
                    StartedUtc = DateTime.UtcNow.AddDays(-200 + i), StoragePath = path, IsPinned = i == 0,
                });
            }
            db.ConfigBackups.AddRange(rows);
            await db.SaveChangesAsync();
            rows[3].PreviousBackupId = rows[2].Id;
            await db.SaveChangesAsync();
        }

        // The newest ten stay, the pinned oldest stays: backups 1 and 2 go, with their files.
        Assert.Equal(2, await host.InScopeAsync(s => s.ApplyRetentionAsync()));
        await using (var db = database.NewContext())
        {
            var left = await db.ConfigBackups.Where(b => b.DeviceId == device.Id).OrderBy(b => b.StartedUtc).ToListAsync();
            Assert.Equal(new[] { rows[0].Id }.Concat(rows.Skip(3).Select(r => r.Id)), left.Select(b => b.Id));
            Assert.Null(left.Single(b => b.Id == rows[3].Id).PreviousBackupId);
        }
        Assert.False(File.Exists(BackupHost.FullPath(rows[1])));
        Assert.True(File.Exists(BackupHost.FullPath(rows[0])));
        Assert.Equal(0, await host.InScopeAsync(s => s.ApplyRetentionAsync()));

        // A pinned backup is refused until it is unpinned.
        var pinned = rows[0];
        Assert.Equal(ResultErrorKind.Conflict, (await host.InScopeAsync(s => s.DeleteAsync(pinned.Id))).ErrorKind);
        Assert.True((await host.InScopeAsync(s => s.PinAsync(pinned.Id, false))).IsSuccess);
        Assert.True((await host.InScopeAsync(s => s.DeleteAsync(pinned.Id))).IsSuccess);
        Assert.False(File.Exists(BackupHost.FullPath(pinned)));
        Assert.Equal(ResultErrorKind.NotFound, (await host.InScopeAsync(s => s.DeleteAsync(pinned.Id))).ErrorKind);

        // A backup whose file is gone reads as null.
        File.Delete(BackupHost.FullPath(rows[12]));
        Assert.Null(await host.InScopeAsync(s => s.ReadContentAsync(rows[12].Id)));
        Assert.Equal("hostname r11\n", await host.InScopeAsync(s => s.ReadContentAsync(rows[11].Id)));
    }
}
