using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Services.Reporting;
using NetMon.Tests.Infrastructure;
using NetMon.Tests.Services;

namespace NetMon.Tests.Jobs;

/// <summary>Rules the syslog, trap, traffic, purge and report jobs rest on.</summary>
public sealed class Issue12ReportDeliveryTests(TestDatabase database) : IClassFixture<TestDatabase>
{
    /// <summary>The Reports page asks for a comma separated list of addresses; each one gets the mail.</summary>
    [Fact]
    public async Task A_due_scheduled_report_is_mailed_to_a_comma_separated_list()
    {
        StandIns.Start("smtp");
        await using var host = await ReportHost.StartAsync(database);
        var settings = host.Services.GetRequiredService<ISettingsProvider>();
        await settings.SetAsync("Smtp.Host", "127.0.0.1");
        await settings.SetAsync("Smtp.Port", "2525");
        await settings.SetAsync("Smtp.UseStartTls", "False");
        var tag = Guid.NewGuid().ToString("N")[..8];
        var report = await host.InScopeAsync(async sp =>
        {
            var entity = new Report
            {
                Name = $"Inventory {tag}", Type = ReportType.DeviceInventory, Format = ReportFormat.Csv,
                Schedule = ReportSchedule.Daily, NextRunUtc = DateTime.UtcNow.AddMinutes(-1),
                EmailTo = $"ops-{tag}@localhost, noc-{tag}@localhost",
            };
            await sp.GetRequiredService<IRepository<Report>>().AddAsync(entity);
            await sp.GetRequiredService<IUnitOfWork>().SaveChangesAsync();
            return entity;
        });

        Assert.Equal(1, await host.Services.GetRequiredService<ReportService>().RunDueAsync());

        var run = await host.InScopeAsync(sp => sp.GetRequiredService<NetMonDbContext>().ReportRuns.AsNoTracking().SingleAsync(r => r.ReportId == report.Id));
        Assert.True(run.WasDelivered);
        var mail = Directory.GetFiles("/tmp/netmon-smtp/new").Select(File.ReadAllText).Single(m => m.Contains($"Inventory {tag}"));
        Assert.Contains($"ops-{tag}@localhost", mail);
        Assert.Contains($"noc-{tag}@localhost", mail);
    }
}
