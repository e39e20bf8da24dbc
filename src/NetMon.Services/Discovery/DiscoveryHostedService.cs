using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NetMon.Core.Abstractions;

namespace NetMon.Services.Discovery;

/// <summary>
/// The discovery worker. At start-up it marks the scans that the last run left Pending or Running
/// as interrupted; then it runs each scan that <see cref="DiscoveryService.StartAsync"/> queues, in
/// the background and side by side. On shutdown the running scans are stopped and store their end
/// state before the host goes.
/// </summary>
public sealed class DiscoveryHostedService : BackgroundService
{
    private readonly DiscoveryService _discovery;
    private readonly ILogger<DiscoveryHostedService> _logger;

    public DiscoveryHostedService(IDiscoveryService discovery, ILogger<DiscoveryHostedService> logger)
    {
        // The queue belongs to the registered DiscoveryService singleton, so the worker shares it.
        _discovery = discovery as DiscoveryService
            ?? throw new InvalidOperationException("DiscoveryHostedService runs the scans of DiscoveryService, but IDiscoveryService is registered as "
                + discovery.GetType().FullName + ".");
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _discovery.ReconcileInterruptedAsync(stoppingToken);
        }
        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
        {
            // A database that is not reachable yet must not stop the worker; new scans still run.
            _logger.LogError(ex, "Discovery scans left unfinished by the last run could not be reconciled");
        }

        try
        {
            await foreach (var jobId in _discovery.Queue.ReadAllAsync(stoppingToken))
            {
                _ = _discovery.RunAsync(jobId, stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }

        // Each running scan sees the stop through its linked token and stores its end state.
        await _discovery.WaitForRunningAsync();
    }
}
