/*
 * Exposes the HTTP routes of the backups group. Reads go straight to the backup repository, while
 * downloading content, comparing, running, pinning and deleting go through the backup service.
 * Each handler gets its repository or service and the request cancellation token by injection.
 * Each handler returns either a direct result or a Result value turned into an HTTP response by
 * ToHttpResult. Private helpers clamp the device history count, project paged results to DTOs and
 * build a sanitized download file name.
 */
using System.Globalization;
using System.Text;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using static NetMon.Web.Api.ApiEndpoints;

namespace NetMon.Web.Api;

/// <summary>
/// API endpoints for the device configuration backups: list and search them,
/// show one, diff two, run a device backup now, pin or delete one — and
/// download one as a plain-text file.
///
/// Reading a backup needs the <c>ConfigBackupView</c> policy and running,
/// pinning or deleting one the <c>ConfigBackupRun</c> policy.
/// </summary>
public sealed class BackupEndpoints : IApiEndpointGroup
{
    /// <summary>The upper bound the “last N backups of one device” listing allows.</summary>
    private const int MaxDeviceHistory = 200;

    /// <inheritdoc />
    public string GroupName => "backups";

    /// <inheritdoc />
    public void Map(RouteGroupBuilder group)
    {
        // QueryModelBinding fills a ConfigBackupSearchQuery from the query string, and
        // WithQueryModel below describes the same model in the API metadata.
        group.MapGet("/", async (HttpContext http, IConfigBackupRepository backups, CancellationToken ct) =>
            {
                var query = QueryModelBinding.Bind<ConfigBackupSearchQuery>(http);

                // The whole query is passed for its paging, and its device, status and instance
                // filters are passed as separate arguments; null filters are handed over as they
                // are.
                var page = await backups.SearchAsync(query, query.DeviceId, query.Status, query.InstanceId, ct);

                // MapPage keeps the repository's total count, page and page size and converts only
                // the items to DTOs.
                return Results.Ok(MapPage(page, ConfigBackupDto.From));
            })
            .WithQueryModel<ConfigBackupSearchQuery>()
            .WithName("SearchConfigBackups")
            .WithSummary("Searches configuration backups with paging plus device, monitoring instance and status filters.")
            .RequireAuthorization("ConfigBackupView")
            .Produces<PagedResult<ConfigBackupDto>>();

        group.MapGet("/{id:long}", async (long id, IConfigBackupRepository backups, CancellationToken ct) =>
            {
                var backup = await backups.GetAsync(id, ct);

                // A missing backup becomes a NotFound result sent through ToHttpResult, so the
                // error takes the same route to HTTP as the service-based endpoints.
                return backup is null
                    ? Result<ConfigBackupDto>.NotFound($"Backup {id}").ToHttpResult()
                    : Results.Ok(ConfigBackupDto.From(backup));
            })
            .WithName("GetConfigBackup")
            .WithSummary("Returns the metadata for one configuration backup.")
            .RequireAuthorization("ConfigBackupView")
            .Produces<ConfigBackupDto>()
            .ProducesProblem(404);

        group.MapGet("/device/{deviceId:int}", async (
                int deviceId, int? count, IConfigBackupRepository backups, CancellationToken ct) =>
            {
                // The count defaults to 25 when absent and is clamped into 1 to 200, so count=0
                // asks for 1 backup and count=500 for 200.
                var recent = await backups.ListByDeviceAsync(deviceId, Clamp(count ?? 25, 1, MaxDeviceHistory), ct);

                return Results.Ok(recent.Select(ConfigBackupDto.From).ToList());
            })
            .WithName("ListConfigBackupsForDevice")
            .WithSummary("Lists the most recent configuration backups for one device, newest first.")
            .RequireAuthorization("ConfigBackupView")
            .Produces<IReadOnlyList<ConfigBackupDto>>();

        group.MapGet("/{id:long}/content", async (
                long id, IConfigBackupRepository backups, IConfigBackupService service, CancellationToken ct) =>
            {
                // The metadata lookup comes first because it decides the 404 and supplies the
                // device name, kind and start time used for the file name.
                var backup = await backups.GetAsync(id, ct);

                if (backup is null)
                {
                    return Result.NotFound($"Backup {id}").ToHttpResult();
                }

                var content = await service.ReadContentAsync(id, ct);

                // A known backup whose content comes back null is reported as a Validation-kind
                // failure, distinct from the not-found result for an unknown id.
                if (content is null)
                {
                    return Result.Failure("The stored configuration file is missing from the backup root.", ResultErrorKind.Validation).ToHttpResult();
                }

                // The text is encoded as UTF-8 to match the charset declared in the content type.
                return Results.File(Encoding.UTF8.GetBytes(content), "text/plain; charset=utf-8", BuildFileName(backup));
            })
            .WithName("DownloadConfigBackup")
            .WithSummary("Downloads the stored configuration as plain text.")
            .RequireAuthorization("ConfigBackupView")
            .Produces(200, contentType: "text/plain")
            .ProducesProblem(404);

        // Both ids are bound from the query string, and CompareAsync decides the outcome,
        // including when a backup is not found, through its Result.
        group.MapGet("/compare", async (long left, long right, IConfigBackupService service, CancellationToken ct) =>
            {
                var result = await service.CompareAsync(left, right, ct);

                return result.ToHttpResult();
            })
            .WithName("CompareConfigBackups")
            .WithSummary("Returns the unified difference between two stored configurations.")
            .RequireAuthorization("ConfigBackupView")
            .Produces<ConfigDiff>()
            .ProducesProblem(404);

        group.MapPost("/device/{deviceId:int}/run", async (
                int deviceId, string? label, IConfigBackupService service, CancellationToken ct) =>
            {
                // The optional label is bound from the query string and passed to the service as
                // it is, null included.
                var result = await service.BackupNowAsync(deviceId, label, ct);

                // Map converts the stored backup to a DTO before the Result becomes the HTTP
                // response.
                return result.Map(ConfigBackupDto.From).ToHttpResult();
            })
            .WithName("RunConfigBackup")
            .WithSummary("Retrieves the device configuration now and stores it as a new backup.")
            .RequireAuthorization("ConfigBackupRun")
            .Produces<ConfigBackupDto>()
            .ProducesProblem(404)
            .ProducesProblem(400);

        group.MapPost("/{id:long}/pin", async (
                long id, [Microsoft.AspNetCore.Mvc.FromBody] PinBackupRequest? request,
                IConfigBackupService service, CancellationToken ct) =>
            {
                // The body is optional: with no body the backup is pinned, and only an explicit
                // Pinned false releases it.
                var result = await service.PinAsync(id, request?.Pinned ?? true, ct);

                return result.ToHttpResult();
            })
            .WithName("PinConfigBackup")
            .WithSummary("Exempts a backup from retention clean-up, or releases it again.")
            .RequireAuthorization("ConfigBackupRun")
            .Produces(204)
            .ProducesProblem(404);

        group.MapDelete("/{id:long}", async (long id, IConfigBackupService service, CancellationToken ct) =>
            {
                // The service decides the outcome, including the 409 conflict declared below.
                var result = await service.DeleteAsync(id, ct);

                return result.ToHttpResult();
            })
            .WithName("DeleteConfigBackup")
            .WithSummary("Deletes a backup and its stored file.")
            .RequireAuthorization("ConfigBackupRun")
            .Produces(204)
            .ProducesProblem(404)
            .ProducesProblem(409);
    }

    /// <summary>The file name a downloaded configuration is saved under.</summary>
    private static string BuildFileName(ConfigBackup backup)
    {
        // The name stored on the backup comes first, then the loaded device's name, then a
        // fallback built from the id, such as device-42 for device 42.
        var device = backup.DeviceName ?? backup.Device?.Name ?? $"device-{backup.DeviceId}";

        // The capacity is the name's length because each input character yields exactly one output
        // character.
        var safe = new StringBuilder(device.Length);

        foreach (var character in device)
        {
            // Any character other than a letter, digit, hyphen, dot or underscore becomes a
            // hyphen, so "core sw/1" turns into "core-sw-1" and no spaces or path separators reach
            // the file name.
            safe.Append(char.IsLetterOrDigit(character) || character is '-' or '.' or '_' ? character : '-');
        }

        // The start time is formatted as yyyyMMdd-HHmmss with the invariant culture, so the name
        // does not change with the server's culture settings.
        return $"{safe}-{backup.Kind}-{backup.StartedUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.txt";
    }

    /// <summary>
    /// Materializing the items with ToList means the DTO conversion runs before the page is
    /// returned, not lazily during serialization.
    /// </summary>
    private static PagedResult<TOut> MapPage<TIn, TOut>(PagedResult<TIn> source, Func<TIn, TOut> map) =>
        new(source.Items.Select(map).ToList(), source.TotalCount, source.Page, source.PageSize);

    /// <summary>
    /// Both bounds are inclusive, and the result is only meaningful when min is not above max, as
    /// with 1 and MaxDeviceHistory.
    /// </summary>
    private static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
}

/// <summary>Declarative search bound from the query string.</summary>
public sealed class ConfigBackupSearchQuery : PagedRequest
{
    /// <summary>Filter to one device.</summary>
    public int? DeviceId { get; set; }

    /// <summary>Filter to one monitoring instance.</summary>
    public int? InstanceId { get; set; }

    /// <summary>Filter to one outcome (<see cref="Core.Domain.Enums.ConfigBackupStatus"/>).</summary>
    public Core.Domain.Enums.ConfigBackupStatus? Status { get; set; }
}

/// <summary>Request body of the pin endpoint.</summary>
/// <param name="Pinned">Whether the backup is exempt from retention clean-up.</param>
public sealed record PinBackupRequest(bool Pinned);
