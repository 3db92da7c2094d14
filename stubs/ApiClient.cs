// Stand-in for the maker's API client of the Analytics service (Torritix.TechHub.Client.Common), which
// no registry serves. It reads one client application's data from the in-memory AnalyticsService.
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Client.Common;

/// <summary>The alerts that the API returns.</summary>
public sealed record AlertsResponse(IReadOnlyList<ApiAlert> Alerts);

/// <summary>The analysis items that the API returns.</summary>
public sealed record AnalysisResponse(IReadOnlyList<IAnalysisDatatypeItem> Analysis);

/// <summary>An alert as the API returns it, with its parameters as JSON text.</summary>
public sealed record ApiAlert : AlertDatatypeItem
{
    /// <summary>Copies <paramref name="alert"/> and adds its parameters.</summary>
    public ApiAlert(AlertDatatypeItem alert, string parameters) : base(alert) => Parameters = parameters;

    /// <summary>The parameters the alert was made with, as JSON text.</summary>
    public string Parameters { get; init; }
}

/// <summary>Reads one client application's stored data from the Analytics service's API.</summary>
public sealed class ApiClient(AnalyticsService service, ClientAppId clientAppId)
{
    /// <summary>The client's alerts of the datatype and item in the window.</summary>
    public Task<AlertsResponse?> GetAlerts(ItemId itemId, DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Task.FromResult<AlertsResponse?>(new(service.Find(clientAppId, itemId, (fromTime, toTime), AnalyticsService.Of<IAlertDatatypeItem>(datatypeId))
            .Select(s => new ApiAlert((AlertDatatypeItem)s.Item, s.Parameters!)).ToList()));

    /// <summary>The client's analysis items of the datatype and item in the window.</summary>
    public Task<AnalysisResponse?> GetAnalysis(ItemId itemId, DatatypeId datatypeId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Task.FromResult<AnalysisResponse?>(new(service.Find(clientAppId, itemId, (fromTime, toTime), AnalyticsService.Of<IAnalysisDatatypeItem>(datatypeId))
            .Select(s => (IAnalysisDatatypeItem)s.Item).ToList()));
}
