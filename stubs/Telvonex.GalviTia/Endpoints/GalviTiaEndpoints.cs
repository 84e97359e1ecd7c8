// Stand-in for Telvonex.GalviTia.Core.Endpoints (maker's library, not available): the live dependency status.
// GET /galvitia/status: the latest snapshot (503 while the overall status is Unhealthy).
// POST /galvitia/status/check[?name=]: runs the checks now and returns the new snapshot.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Telvonex.GalviTia.Core.Aggregation;

namespace Telvonex.GalviTia.Core.Endpoints;

public static class GalviTiaEndpointRouteBuilderExtensions
{
    public static IEndpointRouteBuilder MapGalviTiaEndpoints(this IEndpointRouteBuilder endpoints)
    {
        var group = endpoints.MapGroup("/galvitia/status");
        group.MapGet("/", (DependencyStatusAggregator aggregator) => Reply(aggregator.Snapshot));
        group.MapPost("/check", async (string? name, DependencyStatusAggregator aggregator, CancellationToken ct) =>
            Reply(await aggregator.RunNowAsync(name, ct)));
        return endpoints;
    }

    private static IResult Reply(DependencyStatusSnapshot snapshot) => Results.Json(
        new
        {
            checkedAt = snapshot.CheckedAt,
            status = snapshot.OverallStatus.ToString(),
            dependencies = snapshot.Dependencies.Select(d => new
            {
                d.Name,
                kind = d.Kind.ToString(),
                status = d.Status.ToString(),
                d.Summary,
                d.FailureReason,
                durationMs = d.Duration.TotalMilliseconds,
                d.CheckedAt,
            }),
        },
        statusCode: snapshot.OverallStatus == HealthStatus.Unhealthy ? StatusCodes.Status503ServiceUnavailable : StatusCodes.Status200OK);
}
