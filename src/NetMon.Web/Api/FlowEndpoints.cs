/*
 * Exposes read-only flow queries as four GET endpoints, each behind the FlowView policy. Every
 * handler binds one FlowQuery from the request and passes it to IFlowRepository, along with a
 * clamped count or bucket size where the endpoint takes one, then wraps the result in a 200
 * response. The search result is projected to DTOs while its paging data is kept, and the trend
 * buckets are reshaped with a computed per-bucket rate.
 */
using Microsoft.AspNetCore.Http;
using NetMon.Core.Abstractions;
using NetMon.Core.Common;
using NetMon.Core.Domain.Entities;

namespace NetMon.Web.Api;

/// <summary>
/// Flow query API.
/// </summary>
public sealed class FlowEndpoints : IApiEndpointGroup
{
    /// <summary>
    /// Upper bound for the count of both ranking endpoints: a missing count means 10, a request for
    /// 500 gets 200 rows, and 0 is raised to 1.
    /// </summary>
    private const int MaxAggregateCount = 200;
    /// <summary>
    /// Trend buckets stay between ten seconds and one day, so the default of 300 passes unchanged
    /// and a request for 5 becomes 10.
    /// </summary>
    private const int MinBucketSeconds = 10;
    private const int MaxBucketSeconds = 86400;

    public string GroupName => "flow";

    public void Map(RouteGroupBuilder group)
    {
        // FlowQuery is the single filter model for listing, chart and
        // dashboard aggregates, so one set of query parameters drives every
        // request the UI fires.
        group.MapGet("/", async (HttpContext http, IFlowRepository flows, CancellationToken ct) =>
            Results.Ok(MapPage(
                await flows.SearchAsync(QueryModelBinding.Bind<FlowQuery>(http), ct),
                FlowRecordDto.From)))
            .WithQueryModel<FlowQuery>()
            .WithName("SearchFlows")
            .WithSummary("Searches decoded flow records with paging plus address, port and protocol filters.")
            .RequireAuthorization("FlowView")
            .Produces<PagedResult<FlowRecordDto>>();

        group.MapGet("/top-talkers", async (HttpContext http, int? count, IFlowRepository flows, CancellationToken ct) =>
            Results.Ok(await flows.TopTalkersAsync(
                QueryModelBinding.Bind<FlowQuery>(http),
                Clamp(count ?? 10, 1, MaxAggregateCount),
                ct)))
            .WithQueryModel<FlowQuery>()
            .WithName("ListTopTalkers")
            .WithSummary("Lists the busiest hosts for the current flow filter, ranked by volume.")
            .RequireAuthorization("FlowView")
            .Produces<IReadOnlyList<FlowAggregate>>();

        // Generic Top-N: rank the current filter by flow 5-tuple,
        // protocol, application, destination port or origin ASN.
        group.MapGet("/top", async (
                HttpContext http,
                FlowGroupField? field,
                int? count,
                IFlowRepository flows,
                CancellationToken ct) =>
            Results.Ok(await flows.TopByFieldAsync(
                QueryModelBinding.Bind<FlowQuery>(http),
                field ?? FlowGroupField.Conversation,
                Clamp(count ?? 10, 1, MaxAggregateCount),
                ct)))
            .WithQueryModel<FlowQuery>()
            .WithName("ListTopFlowsByField")
            .WithSummary("Groups the current flow filter by conversation, protocol, application, port or ASN.")
            .RequireAuthorization("FlowView")
            .Produces<IReadOnlyList<FlowAggregate>>();

        // The same clamped seconds is used for the repository call, each point's rate and the
        // response header value, so the chart sees the bucket width actually used.
        group.MapGet("/trend", async (
                HttpContext http,
                int? bucketSeconds,
                IFlowRepository flows,
                CancellationToken ct) =>
            {
                var query = QueryModelBinding.Bind<FlowQuery>(http);
                var seconds = Clamp(bucketSeconds ?? 300, MinBucketSeconds, MaxBucketSeconds);
                var points = await flows.TrendAsync(query, TimeSpan.FromSeconds(seconds), ct);
                // Rate multiplies each bucket's second value by eight and divides by the bucket
                // length, rounded to two places: 1500 over a 300-second bucket gives 40.
                return Results.Ok(new FlowTrendDto(
                    seconds,
                    points.Select(b => new FlowTrendPointDto(
                        b.Item1,
                        b.Item2,
                        b.Item3,
                        seconds > 0 ? Math.Round(b.Item2 * 8.0 / seconds, 2) : 0)).ToList()));
            })
            .WithQueryModel<FlowQuery>()
            .WithName("GetFlowTrend")
            .WithSummary("Buckets the current flow filter over time for the traffic chart.")
            .RequireAuthorization("FlowView")
            .Produces<FlowTrendDto>();
    }

    /// <summary>
    /// Keeps the source's total count, page and page size and converts only the items,
    /// materialising them with ToList so the map runs once per item.
    /// </summary>
    private static PagedResult<TOut> MapPage<TIn, TOut>(PagedResult<TIn> source, Func<TIn, TOut> map) =>
        new(source.Items.Select(map).ToList(), source.TotalCount, source.Page, source.PageSize);

    /// <summary>
    /// Returns min for anything below it, max for anything above it, and otherwise the value
    /// itself; every caller here passes a min no greater than max.
    /// </summary>
    private static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
