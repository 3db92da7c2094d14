// Stand-in for the Analytics service's client request handler (Torritix.TechHub.Analytics), which no
// registry serves. AnalyticsService implements it in memory.
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Analytics;

/// <summary>
/// The requests a client application sends to the Analytics service. A run or a retrieval covers
/// the items whose time falls in its window: from the start, inclusive, to the end, exclusive; a day
/// runs from local midnight to the next, a week seven days from the first.
/// </summary>
public interface IClientRequestHandler
{
    /// <summary>Every client's analysis items of the datatype in the window.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> RunCustomAnalysisAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>Every client's analysis items of <paramref name="type"/> on the day.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> RunDailyAnalysisAsync(Type type, ItemId itemId, DateOnly analysisDate, CancellationToken ct);

    /// <summary>Every client's analysis items of <paramref name="type"/> in the week from <paramref name="firstDayOfWeek"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> RunWeeklyAnalysisAsync(Type type, ItemId itemId, DateOnly firstDayOfWeek, CancellationToken ct);

    /// <summary>The alerts made with the datatype's default parameters.</summary>
    IAsyncEnumerable<IAlertDatatypeItem> RunDefaultAlertAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>The alerts made with the datatype's default parameters.</summary>
    Task<IReadOnlyList<IAlertDatatypeItem>> RunDefaultAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>The alerts made with <paramref name="parameters"/>.</summary>
    IAsyncEnumerable<IAlertDatatypeItem> RunCustomAlertAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
        IAlertParameters parameters, CancellationToken ct);

    /// <summary>The alerts of the day made with the datatype's default parameters.</summary>
    IAsyncEnumerable<IAlertDatatypeItem> RunDefaultDailyAlertAsync(Type type, ItemId itemId, DateOnly alertDate, CancellationToken ct);

    /// <summary>The alerts of the day made with the datatype's default parameters.</summary>
    /// <param name="dayStart">The local midnight that starts the day.</param>
    Task<IReadOnlyList<IAlertDatatypeItem>> RunDefaultDailyAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset dayStart, CancellationToken ct);

    /// <summary>The alerts of the day made with <paramref name="parameters"/>.</summary>
    /// <param name="dayStart">The local midnight that starts the day.</param>
    Task<IReadOnlyList<IAlertDatatypeItem>> RunCustomDailyAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset dayStart, IAlertParameters parameters, CancellationToken ct);

    /// <summary>Registers parameters for custom alerts for <paramref name="duration"/>; returns the new request's id.</summary>
    Task<CustomAlertRequestId> RegisterCustomAlertRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        IAlertParameters parameters, TimeSpan duration, CancellationToken ct);

    /// <summary>Cancels the client's requests for the datatype and item.</summary>
    Task CancelCustomAlertRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct);

    /// <summary>The client's live requests for the datatype and item, their parameters as JSON text.</summary>
    Task<IReadOnlyList<(CustomAlertRequestId RequestId, string Parameters, DateTimeOffset RequestTime, TimeSpan Duration)>>
        RetrieveCustomAlertRequestsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct);

    /// <summary>Pushes each alert published from now on with the datatype's default parameters to <paramref name="observer"/>.</summary>
    Task SubscribeForDefaultAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        IObserver<IAlertDatatypeItem> observer, CancellationToken ct);

    /// <summary>Pushes each alert published from now on with <paramref name="parameters"/> to <paramref name="observer"/>.</summary>
    Task SubscribeForCustomAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IAlertParameters parameters,
        IObserver<IAlertDatatypeItem> observer, CancellationToken ct);

    /// <summary>Ends the client's alert subscriptions for the datatype and item.</summary>
    Task UnsubscribeFromAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct);

    /// <summary>This client's analysis items made from the collected datatype <paramref name="datatypeId"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveClientAnalysisDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>This client's analysis items made from the collected datatype <paramref name="datatypeId"/>, on the day of <paramref name="day"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveDailyClientAnalysisDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset day, CancellationToken ct);

    /// <summary>Every client's analysis items made from the collected datatype <paramref name="datatypeId"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveAnalysisDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>Every client's analysis items made from the collected datatype <paramref name="datatypeId"/>, on the day of <paramref name="day"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveDailyAnalysisDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset day, CancellationToken ct);

    /// <summary>This client's alerts made from the collected datatype <paramref name="datatypeId"/>, with their parameters as JSON text.</summary>
    IAsyncEnumerable<(IAlertDatatypeItem, string)> RetrieveClientAlertDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>This client's alerts made from the collected datatype <paramref name="datatypeId"/>, on the day of <paramref name="day"/>.</summary>
    IAsyncEnumerable<(IAlertDatatypeItem, string)> RetrieveDailyClientAlertDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset day, CancellationToken ct);

    /// <summary>Every client's alerts made from the collected datatype <paramref name="datatypeId"/>, with their parameters as JSON text.</summary>
    IAsyncEnumerable<(IAlertDatatypeItem, string)> RetrieveAlertDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>Every client's alerts made from the collected datatype <paramref name="datatypeId"/>, on the day of <paramref name="day"/>.</summary>
    IAsyncEnumerable<(IAlertDatatypeItem, string)> RetrieveDailyAlertDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset day, CancellationToken ct);

    /// <summary>The metadata of every registered analysis datatype.</summary>
    IAsyncEnumerable<IAnalysisDatatypeMetadata> GetAllRegisteredAnalysisMetadataAsync(CancellationToken ct);

    /// <summary>The metadata of every registered alert datatype.</summary>
    IAsyncEnumerable<IAlertDatatypeMetadata> GetAllAlertDatatypeMetadataAsync(CancellationToken ct);

    /// <summary>The metadata of the analysis datatype.</summary>
    /// <exception cref="KeyNotFoundException">Thrown if no analysis datatype with that id is registered.</exception>
    Task<IAnalysisDatatypeMetadata> GetAnalysisDatatypeMetadataAsync(DatatypeId datatypeId, CancellationToken ct);

    /// <summary>The metadata of the alert datatype.</summary>
    /// <exception cref="KeyNotFoundException">Thrown if no alert datatype with that id is registered.</exception>
    Task<IAlertDatatypeMetadata> GetAlertDatatypeMetadataAsync(DatatypeId datatypeId, CancellationToken ct);

    /// <summary>The metadata of the registered analysis datatypes of the commodity.</summary>
    IAsyncEnumerable<IAnalysisDatatypeMetadata> GetAnalysisMetadataByCommodityAsync(CommodityType commodityType, CancellationToken ct);

    /// <summary>The metadata of the registered alert datatypes of the commodity.</summary>
    IAsyncEnumerable<IAlertDatatypeMetadata> GetAlertMetadataByCommodityAsync(CommodityType commodityType, CancellationToken ct);
}
