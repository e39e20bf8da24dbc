/*
 * Registers the report API on a route group: saved report definitions can be listed, read,
 * created, updated and deleted, and a report can be run, its output downloaded and its available
 * types listed. Create and update pass the body through Validate before touching storage. Every
 * change goes through the repository first and is only persisted by the unit of work's
 * SaveChangesAsync call that follows it. Running and downloading hand the work to IReportService,
 * with a date-range check in front of the run. Read and run routes require the ReportView policy,
 * and changes require ReportEdit.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;

namespace NetMon.Web.Api;

/// <summary>
/// The reports the administrator can generate and schedule. Running one is a view permission;
/// defining one is an edit permission.
/// </summary>
public sealed class ReportEndpoints : IApiEndpointGroup
{
    /// <summary>
    /// The create endpoint's Location header hard-codes /api/v1/reports/ and does not read this
    /// value, so renaming the group means changing that string as well.
    /// </summary>
    public string GroupName => "reports";

    public void Map(RouteGroupBuilder group)
    {
        MapDefinitions(group);
        MapExecution(group);
    }

    private static void MapDefinitions(RouteGroupBuilder group)
    {
        group.MapGet("/", async Task<IResult> (IRepository<Report> reports, CancellationToken ct) =>
        {
            var all = await reports.ListAsync(ct);
            // The sort ignores case, so "alpha" comes before "Beta". An ordinal sort would put
            // "Beta" first, because uppercase letters have lower code points.
            return Results.Ok(all.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).Select(ReportDto.From).ToList());
        })
        .WithName("ListReports")
        .WithSummary("Lists every saved report definition.")
        .RequireAuthorization("ReportView")
        .Produces<IReadOnlyList<ReportDto>>();

        // The int constraint means a non-numeric id never matches this route, so it gets no 404
        // from this handler.
        group.MapGet("/{id:int}", async Task<IResult> (int id, IRepository<Report> reports, CancellationToken ct) =>
        {
            var report = await reports.GetByIdAsync(id, ct);
            return report is null
                ? Result<ReportDto>.NotFound($"Report {id}").ToHttpResult()
                : Results.Ok(ReportDto.From(report));
        })
        .WithName("GetReport")
        .WithSummary("Returns one report definition.")
        .RequireAuthorization("ReportView")
        .Produces<ReportDto>()
        .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapPost("/", async Task<IResult> (
                [FromBody] ReportDto request, IRepository<Report> reports, IUnitOfWork uow, ICurrentUser user, CancellationToken ct) =>
        {
            // The body is checked before anything is read or written, so a bad definition costs no
            // database work.
            var validation = Validate(request);
            if (validation.IsFailure) return validation.ToHttpResult();

            // The creator comes from the signed-in user, not from the request body.
            var report = new Report { CreatedByUserId = user.UserId };
            request.ApplyTo(report);

            await reports.AddAsync(report, ct);
            await uow.SaveChangesAsync(ct);
            // The location is built after SaveChangesAsync, so it uses whatever Id the save leaves
            // on the entity.
            return Results.Created($"/api/v1/reports/{report.Id}", ReportDto.From(report));
        })
        .WithName("CreateReport")
        .WithSummary("Creates a report definition.")
        .RequireAuthorization("ReportEdit")
        .Produces<ReportDto>(StatusCodes.Status201Created)
        .ProducesProblem(StatusCodes.Status400BadRequest);

        group.MapPut("/{id:int}", async Task<IResult> (
                int id, [FromBody] ReportDto request, IRepository<Report> reports, IUnitOfWork uow, ICurrentUser user, CancellationToken ct) =>
        {
            // Validation runs before the lookup, so an invalid body sent for a missing id gets
            // 400, not 404.
            var validation = Validate(request);
            if (validation.IsFailure) return validation.ToHttpResult();

            var report = await reports.GetByIdAsync(id, ct);
            if (report is null) return Result.NotFound($"Report {id}").ToHttpResult();

            request.ApplyTo(report);
            // This is set after ApplyTo, so the current user is the value saved, whatever ApplyTo
            // did to this field.
            report.UpdatedByUserId = user.UserId;
            // Nothing is persisted until SaveChangesAsync on the unit of work below.
            reports.Update(report);

            await uow.SaveChangesAsync(ct);
            return Results.Ok(ReportDto.From(report));
        })
        .WithName("UpdateReport")
        .WithSummary("Updates a report definition.")
        .RequireAuthorization("ReportEdit")
        .Produces<ReportDto>()
        .ProducesProblem(StatusCodes.Status404NotFound);

        group.MapDelete("/{id:int}", async Task<IResult> (int id, IRepository<Report> reports, IUnitOfWork uow, CancellationToken ct) =>
        {
            var report = await reports.GetByIdAsync(id, ct);
            if (report is null) return Result.NotFound($"Report {id}").ToHttpResult();

            reports.Remove(report);
            await uow.SaveChangesAsync(ct);
            return Results.NoContent();
        })
        .WithName("DeleteReport")
        .WithSummary("Deletes a report definition and its run history.")
        .RequireAuthorization("ReportEdit")
        .Produces(StatusCodes.Status204NoContent)
        .ProducesProblem(StatusCodes.Status404NotFound);
    }

    private static void MapExecution(RouteGroupBuilder group)
    {
        // The range check rejects equal bounds as well. A from and to that are the same instant
        // fail, because an empty range has nothing to report. When only one bound is given, it
        // passes through unchecked.
        group.MapPost("/{id:int}/run", async Task<IResult> (
                int id, DateTime? from, DateTime? to, ReportFormat? format, IReportService service, CancellationToken ct) =>
        {
            // Both given: check ordering.
            if (from.HasValue && to.HasValue && to.Value <= from.Value)
                return Result.Failure("The report range must end after it starts.", ResultErrorKind.Validation).ToHttpResult();

            var result = await service.RunAsync(id, from, to, format, ct);
            // The run is converted to its DTO, and ToHttpResult turns the result, whether success
            // or failure, into the response.
            return result.Map(ReportRunDto.From).ToHttpResult();
        })
        .WithName("RunReport")
        .WithSummary("Generates a report now over an optional range and format, and returns the run.")
        .RequireAuthorization("ReportView")
        .Produces<ReportRunDto>()
        .ProducesProblem(StatusCodes.Status404NotFound)
        .ProducesProblem(StatusCodes.Status400BadRequest);

        // The long constraint and the fixed runs segment keep this route apart from the int-keyed
        // definition routes.
        group.MapGet("/runs/{runId:long}/download", async Task<IResult> (
                long runId, IReportService service, CancellationToken ct) =>
        {
            var output = await service.ReadOutputAsync(runId, ct);
            // A null output means the run or its file could not be read, and it is reported as
            // 404.
            return output is null
                ? Result.NotFound($"The output for report run {runId}").ToHttpResult()
                : Results.File(output.Content, output.ContentType, output.FileName);
        })
        .WithName("DownloadReportRun")
        .WithSummary("Downloads the file a report run generated, in the format it was generated in.")
        .RequireAuthorization("ReportView")
        .Produces(StatusCodes.Status200OK, contentType: "application/octet-stream")
        .ProducesProblem(StatusCodes.Status404NotFound);

        // This route is synchronous and takes no cancellation token, because it only projects the
        // service's in-memory list of types.
        group.MapGet("/types", (IReportService service) =>
                Results.Ok(service.SupportedTypes.Select(ReportTypeDto.From).ToList()))
            .WithName("ListReportTypes")
            .WithSummary("Lists the report types this installation can generate.")
            .RequireAuthorization("ReportView")
            .Produces<IReadOnlyList<ReportTypeDto>>();
    }

    /// <summary>
    /// The checks that can be made from the definition alone.
    /// </summary>
    private static Result Validate(ReportDto request)
    {
        // Checks stop at the first failure, so the caller sees one message at a time.
        if (string.IsNullOrWhiteSpace(request.Name))
            return Result.Failure("A report name is required.", ResultErrorKind.Validation);

        // Zero is allowed and means files are kept indefinitely. Only negative values are
        // rejected.
        if (request.RetentionDays < 0)
            return Result.Failure("Retention cannot be negative. Use zero to keep generated files indefinitely.",
                ResultErrorKind.Validation);

        // Every schedule other than Manual needs a time of day.
        if (request.Schedule != ReportSchedule.Manual && request.ScheduleTime is null)
            return Result.Failure("A scheduled report needs a time of day to run at.", ResultErrorKind.Validation);

        // A weekly day must be 0 to 6, so a ScheduleDay of 7 or a missing day fails here.
        if (request.Schedule == ReportSchedule.Weekly && request.ScheduleDay is null or < 0 or > 6)
            return Result.Failure("A weekly report needs a day of week from 0 (Sunday) to 6 (Saturday).",
                ResultErrorKind.Validation);

        // Days stop at 28, as on the Reports page, so the report runs in every month.
        if (request.Schedule == ReportSchedule.Monthly && request.ScheduleDay is null or < 1 or > 28)
            return Result.Failure("Limited to 28 so the report runs in every month, February included.", ResultErrorKind.Validation);

        // Blank parameters are skipped. Anything else must parse and must have an object at its
        // root.
        if (!string.IsNullOrWhiteSpace(request.ParametersJson))
        {
            try
            {
                // JsonDocument is disposable, so the using releases it once the root kind has been
                // checked.
                using var document = System.Text.Json.JsonDocument.Parse(request.ParametersJson);

                // Valid JSON that is not an object, such as an array or a number, is still
                // rejected.
                if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                    return Result.Failure("The parameters must be a JSON object, such as {\"instanceId\": 1}.",
                        ResultErrorKind.Validation);
            }
            catch (System.Text.Json.JsonException ex)
            {
                // The parser's own message is passed on so the caller can find the bad spot.
                return Result.Failure($"The parameters are not valid JSON: {ex.Message}", ResultErrorKind.Validation);
            }
        }

        // Columns are checked only for the custom monitoring-log type. Other types accept any text
        // here.
        if (request.Type == ReportType.CustomMonitorLog && !string.IsNullOrWhiteSpace(request.Columns))
        {
            // Entries are trimmed and empty ones dropped, so "x, ,y" checks just x and y, and the
            // check ignores case.
            var unknown = request.Columns
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Where(c => !NetMon.Services.Reporting.ReportService.MonitorLogColumns.Contains(c,
                    StringComparer.OrdinalIgnoreCase))
                .ToArray();

            // All unknown names are reported together in one message, along with the full list of
            // valid columns.
            if (unknown.Length > 0)
                return Result.Failure(
                    $"The monitoring log has no column called {string.Join(", ", unknown)}. " +
                    $"Available columns: {string.Join(", ", NetMon.Services.Reporting.ReportService.MonitorLogColumns)}.",
                    ResultErrorKind.Validation);
        }

        return Result.Success();
    }
}
