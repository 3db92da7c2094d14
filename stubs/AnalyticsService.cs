// Stand-in for the Analytics service, which no registry serves: one in-memory service behind the
// request handler, each client's datatype store and the API client, so that every path reads the same
// data. Tests and the example publish to it in the role of the analysis and alert plug-ins.
using Google.Protobuf;

using Newtonsoft.Json;

using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Analytics;

/// <summary>
/// An in-memory Analytics service. It holds the registered datatypes' metadata, the published analysis
/// items and alerts, subscriptions and custom alert requests. Alert parameters are kept and compared as
/// JSON text.
/// </summary>
public sealed class AnalyticsService : IClientRequestHandler
{
    private readonly object _gate = new();
    private readonly Dictionary<DatatypeId, IDatatypeMetadata> _metadata = [];
    private readonly List<Stored> _items = [];
    private readonly List<Subscriber> _subscribers = [];
    private readonly List<Request> _requests = [];

    /// <summary>A published item, by whom, and for an alert its parameters as JSON text ("null" for none).</summary>
    internal sealed record Stored(ClientAppId Client, DatatypeItem Item, string? Parameters);

    /// <summary>
    /// Who gets published items of a datatype and item: analysis subscribers have no parameters, alert
    /// subscribers the JSON text of the parameters they want, so each kind matches only its own items.
    /// </summary>
    private sealed record Subscriber(ClientAppId? Client, DatatypeId DatatypeId, ItemId ItemId, string? Parameters, Action<IDatatypeItem> Deliver);

    private sealed record Request(ClientAppId Client, DatatypeId DatatypeId, ItemId ItemId, CustomAlertRequestId Id, string Parameters,
        DateTimeOffset RequestTime, TimeSpan Duration);

    /// <summary>Registers the datatypes, each a class that provides its metadata.</summary>
    public void Register(params Type[] datatypeTypes)
    {
        lock (_gate)
        {
            foreach (Type type in datatypeTypes)
            {
                IDatatypeMetadata metadata = ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(type)!).Metadata;
                _metadata[metadata.DatatypeId] = metadata;
            }
        }
    }

    /// <summary>
    /// Stores an analysis item or an alert that <paramref name="clientAppId"/>'s plug-in made, an alert
    /// with the parameters it was made with, and pushes it to the matching subscribers.
    /// </summary>
    public void Publish(ClientAppId clientAppId, DatatypeItem item, IAlertParameters? parameters = null)
    {
        Stored stored = new(clientAppId, item, item is IAlertDatatypeItem ? JsonConvert.SerializeObject(parameters) : null);
        List<Subscriber> receivers;
        lock (_gate)
        {
            _items.Add(stored);
            receivers = _subscribers.Where(s => s.DatatypeId == item.DatatypeId && s.ItemId == item.ItemId && s.Parameters == stored.Parameters).ToList();
        }

        receivers.ForEach(s => s.Deliver(item));
    }

    /// <summary>The datatype store that <paramref name="clientAppId"/> reads.</summary>
    public IDatatypeStore StoreFor(ClientAppId clientAppId) => new ClientStore(this, clientAppId);

    /// <summary>The items of <paramref name="itemId"/> in the window that <paramref name="which"/> picks; only <paramref name="clientAppId"/>'s unless null.</summary>
    internal List<Stored> Find(ClientAppId? clientAppId, ItemId itemId, (DateTimeOffset From, DateTimeOffset To) window, Func<Stored, bool> which)
    {
        lock (_gate)
        {
            return _items.Where(s => (clientAppId is null || s.Client == clientAppId) && s.Item.ItemId == itemId
                && s.Item.Timestamp >= window.From && s.Item.Timestamp < window.To && which(s)).ToList();
        }
    }

    internal static Func<Stored, bool> Of<TItem>(DatatypeId datatypeId) => s => s.Item is TItem && s.Item.DatatypeId == datatypeId;

    private static Func<Stored, bool> MadeFrom<TItem>(DatatypeId collected)
        => s => s.Item is TItem && s.Item.CollectionDetails.Any(detail => detail.Item1 == collected);

    private static (DateTimeOffset, DateTimeOffset) Days(DateOnly first, int count)
    {
        DateTimeOffset start = new(first.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local));
        return (start, new(first.AddDays(count).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local)));
    }

    private static (DateTimeOffset, DateTimeOffset) DayOf(DateTimeOffset time) => Days(DateOnly.FromDateTime(time.LocalDateTime), 1);

    private static IAsyncEnumerable<T> Stream<T>(IEnumerable<T> items, CancellationToken ct)
    {
        // Like a call that returns its results at once: the token counts when the call is made.
        ct.ThrowIfCancellationRequested();
        return items.ToAsyncEnumerable();
    }

    private IDatatypeMetadata Metadata(DatatypeId datatypeId)
    {
        lock (_gate)
        {
            return _metadata[datatypeId];
        }
    }

    private Type ParametersType(DatatypeId datatypeId) => ((IAlertDatatypeMetadata)Metadata(datatypeId)).AlertParametersType;

    private List<IAnalysisDatatypeItem> Analysis(ClientAppId? clientAppId, ItemId itemId, (DateTimeOffset, DateTimeOffset) window, Func<Stored, bool> which)
        => Find(clientAppId, itemId, window, which).Select(s => (IAnalysisDatatypeItem)s.Item).ToList();

    private List<(IAlertDatatypeItem, string)> Alerts(ClientAppId? clientAppId, ItemId itemId, (DateTimeOffset, DateTimeOffset) window, Func<Stored, bool> which)
        => Find(clientAppId, itemId, window, which).Select(s => ((IAlertDatatypeItem)s.Item, s.Parameters!)).ToList();

    /// <summary>The alerts of the datatype in the window made with <paramref name="parameters"/>, or with the datatype's defaults when null.</summary>
    private IReadOnlyList<IAlertDatatypeItem> RunAlerts(DatatypeId datatypeId, ItemId itemId, (DateTimeOffset, DateTimeOffset) window, IAlertParameters? parameters)
    {
        string json = JsonConvert.SerializeObject(parameters ?? ((IAlertDatatypeMetadata)Metadata(datatypeId)).DefaultAlertParameters);
        return Alerts(null, itemId, window, Of<IAlertDatatypeItem>(datatypeId)).Where(a => a.Item2 == json).Select(a => a.Item1).ToList();
    }

    // A run covers every client's items: the client id of a run is not used.

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeItem> RunCustomAnalysisAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Stream(Analysis(null, itemId, (fromTime, toTime), Of<IAnalysisDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeItem> RunDailyAnalysisAsync(Type type, ItemId itemId, DateOnly analysisDate, CancellationToken ct)
        => Stream(Analysis(null, itemId, Days(analysisDate, 1), Of<IAnalysisDatatypeItem>(DatatypeId.Lookup(type))), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeItem> RunWeeklyAnalysisAsync(Type type, ItemId itemId, DateOnly firstDayOfWeek, CancellationToken ct)
        => Stream(Analysis(null, itemId, Days(firstDayOfWeek, 7), Of<IAnalysisDatatypeItem>(DatatypeId.Lookup(type))), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAlertDatatypeItem> RunDefaultAlertAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Stream(RunAlerts(DatatypeId.Lookup(type), itemId, (fromTime, toTime), null), ct);

    /// <inheritdoc/>
    public Task<IReadOnlyList<IAlertDatatypeItem>> RunDefaultAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Task.FromResult(RunAlerts(datatypeId, itemId, (fromTime, toTime), null));

    /// <inheritdoc/>
    public IAsyncEnumerable<IAlertDatatypeItem> RunCustomAlertAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
        IAlertParameters parameters, CancellationToken ct)
        => Stream(RunAlerts(DatatypeId.Lookup(type), itemId, (fromTime, toTime), parameters), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAlertDatatypeItem> RunDefaultDailyAlertAsync(Type type, ItemId itemId, DateOnly alertDate, CancellationToken ct)
        => Stream(RunAlerts(DatatypeId.Lookup(type), itemId, Days(alertDate, 1), null), ct);

    /// <inheritdoc/>
    public Task<IReadOnlyList<IAlertDatatypeItem>> RunDefaultDailyAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset dayStart, CancellationToken ct)
        => Task.FromResult(RunAlerts(datatypeId, itemId, (dayStart, Days(DateOnly.FromDateTime(dayStart.DateTime), 1).Item2), null));

    /// <inheritdoc/>
    public Task<IReadOnlyList<IAlertDatatypeItem>> RunCustomDailyAlertAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset dayStart, IAlertParameters parameters, CancellationToken ct)
        => Task.FromResult(RunAlerts(datatypeId, itemId, (dayStart, Days(DateOnly.FromDateTime(dayStart.DateTime), 1).Item2), parameters));

    /// <inheritdoc/>
    public Task<CustomAlertRequestId> RegisterCustomAlertRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        IAlertParameters parameters, TimeSpan duration, CancellationToken ct)
    {
        Request request = new(clientAppId, datatypeId, itemId, new CustomAlertRequestId(Guid.NewGuid()), JsonConvert.SerializeObject(parameters),
            DateTimeOffset.UtcNow, duration);
        lock (_gate)
        {
            _requests.Add(request);
        }

        return Task.FromResult(request.Id);
    }

    /// <inheritdoc/>
    public Task CancelCustomAlertRequestAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct)
    {
        lock (_gate)
        {
            _requests.RemoveAll(r => r.Client == clientAppId && r.DatatypeId == datatypeId && r.ItemId == itemId);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task<IReadOnlyList<(CustomAlertRequestId RequestId, string Parameters, DateTimeOffset RequestTime, TimeSpan Duration)>>
        RetrieveCustomAlertRequestsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct)
    {
        lock (_gate)
        {
            IReadOnlyList<(CustomAlertRequestId, string, DateTimeOffset, TimeSpan)> live = _requests
                .Where(r => r.Client == clientAppId && r.DatatypeId == datatypeId && r.ItemId == itemId && r.RequestTime + r.Duration > DateTimeOffset.UtcNow)
                .Select(r => (r.Id, r.Parameters, r.RequestTime, r.Duration)).ToList();
            return Task.FromResult(live);
        }
    }

    /// <inheritdoc/>
    public Task SubscribeForDefaultAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        IObserver<IAlertDatatypeItem> observer, CancellationToken ct)
        => SubscribeForCustomAlertsAsync(clientAppId, datatypeId, itemId, ((IAlertDatatypeMetadata)Metadata(datatypeId)).DefaultAlertParameters, observer, ct);

    /// <inheritdoc/>
    public Task SubscribeForCustomAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, IAlertParameters parameters,
        IObserver<IAlertDatatypeItem> observer, CancellationToken ct)
    {
        Subscribe(new Subscriber(clientAppId, datatypeId, itemId, JsonConvert.SerializeObject(parameters), item => observer.OnNext((IAlertDatatypeItem)item)));
        return Task.CompletedTask;
    }

    /// <inheritdoc/>
    public Task UnsubscribeFromAlertsAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId, CancellationToken ct)
    {
        lock (_gate)
        {
            _subscribers.RemoveAll(s => s.Client == clientAppId && s.DatatypeId == datatypeId && s.ItemId == itemId && s.Parameters != null);
        }

        return Task.CompletedTask;
    }

    private IDisposable Subscribe(Subscriber subscriber)
    {
        lock (_gate)
        {
            _subscribers.Add(subscriber);
        }

        return new Unsubscriber(() =>
        {
            lock (_gate)
            {
                _subscribers.RemoveAll(s => ReferenceEquals(s, subscriber));
            }
        });
    }

    private sealed class Unsubscriber(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveClientAnalysisDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Stream(Analysis(clientAppId, itemId, (fromTime, toTime), MadeFrom<IAnalysisDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveDailyClientAnalysisDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset day, CancellationToken ct)
        => Stream(Analysis(clientAppId, itemId, DayOf(day), MadeFrom<IAnalysisDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveAnalysisDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Stream(Analysis(null, itemId, (fromTime, toTime), MadeFrom<IAnalysisDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveDailyAnalysisDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset day, CancellationToken ct)
        => Stream(Analysis(null, itemId, DayOf(day), MadeFrom<IAnalysisDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<(IAlertDatatypeItem, string)> RetrieveClientAlertDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Stream(Alerts(clientAppId, itemId, (fromTime, toTime), MadeFrom<IAlertDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<(IAlertDatatypeItem, string)> RetrieveDailyClientAlertDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset day, CancellationToken ct)
        => Stream(Alerts(clientAppId, itemId, DayOf(day), MadeFrom<IAlertDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<(IAlertDatatypeItem, string)> RetrieveAlertDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        => Stream(Alerts(null, itemId, (fromTime, toTime), MadeFrom<IAlertDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<(IAlertDatatypeItem, string)> RetrieveDailyAlertDataAsync(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        DateTimeOffset day, CancellationToken ct)
        => Stream(Alerts(null, itemId, DayOf(day), MadeFrom<IAlertDatatypeItem>(datatypeId)), ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeMetadata> GetAllRegisteredAnalysisMetadataAsync(CancellationToken ct) => MetadataOf<IAnalysisDatatypeMetadata>(null, ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAlertDatatypeMetadata> GetAllAlertDatatypeMetadataAsync(CancellationToken ct) => MetadataOf<IAlertDatatypeMetadata>(null, ct);

    /// <inheritdoc/>
    public Task<IAnalysisDatatypeMetadata> GetAnalysisDatatypeMetadataAsync(DatatypeId datatypeId, CancellationToken ct)
        => Task.FromResult(Metadata(datatypeId) as IAnalysisDatatypeMetadata ?? throw new KeyNotFoundException($"{datatypeId} is no analysis datatype."));

    /// <inheritdoc/>
    public Task<IAlertDatatypeMetadata> GetAlertDatatypeMetadataAsync(DatatypeId datatypeId, CancellationToken ct)
        => Task.FromResult(Metadata(datatypeId) as IAlertDatatypeMetadata ?? throw new KeyNotFoundException($"{datatypeId} is no alert datatype."));

    /// <inheritdoc/>
    public IAsyncEnumerable<IAnalysisDatatypeMetadata> GetAnalysisMetadataByCommodityAsync(CommodityType commodityType, CancellationToken ct)
        => MetadataOf<IAnalysisDatatypeMetadata>(commodityType, ct);

    /// <inheritdoc/>
    public IAsyncEnumerable<IAlertDatatypeMetadata> GetAlertMetadataByCommodityAsync(CommodityType commodityType, CancellationToken ct)
        => MetadataOf<IAlertDatatypeMetadata>(commodityType, ct);

    private IAsyncEnumerable<T> MetadataOf<T>(CommodityType? commodityType, CancellationToken ct) where T : IDatatypeMetadata
    {
        lock (_gate)
        {
            return Stream(_metadata.Values.OfType<T>().Where(m => commodityType is null || m.Commodity == commodityType).ToList(), ct);
        }
    }

    /// <summary>One client's view of the stored items; see <see cref="IDatatypeStore"/>.</summary>
    private sealed class ClientStore(AnalyticsService service, ClientAppId owner) : IDatatypeStore
    {
        public Task<IDisposable> SubscribeAsync(DatatypeId datatypeId, ItemId itemId, Action<IDatatypeItem> onItem, CancellationToken ct)
            => Task.FromResult(service.Subscribe(new Subscriber(null, datatypeId, itemId, null, onItem)));

        private IAsyncEnumerable<IAnalysisDatatypeItem> Analysis(Type type, ItemId itemId, (DateTimeOffset, DateTimeOffset) window, ClientAppId? client, CancellationToken ct)
            => Stream(service.Analysis(client, itemId, window, Of<IAnalysisDatatypeItem>(DatatypeId.Lookup(type))), ct);

        /// <summary>The alerts, their parameters parsed into <paramref name="parametersType"/>, or the datatype's parameters class when null.</summary>
        private IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> Alerts(Type type, Type? parametersType, ItemId itemId,
            (DateTimeOffset, DateTimeOffset) window, ClientAppId? client, CancellationToken ct)
        {
            DatatypeId datatypeId = DatatypeId.Lookup(type);
            parametersType ??= service.ParametersType(datatypeId);
            return Stream(service.Alerts(client, itemId, window, Of<IAlertDatatypeItem>(datatypeId))
                .Select(a => ((IAlertDatatypeItem?)a.Item1, (IAlertParameters?)JsonConvert.DeserializeObject(a.Item2, parametersType))), ct);
        }

        public IAsyncEnumerable<IAnalysisDatatypeItem> GetDatatypesBetweenPointsAsync<T>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
            where T : class, IMessage<T>, new()
            => Analysis(typeof(T), itemId, (fromTime, toTime), owner, ct);

        public IAsyncEnumerable<IAnalysisDatatypeItem> GetDatatypesBetweenPointsAsync(ItemId itemId, Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
            => Analysis(datatypeType, itemId, (fromTime, toTime), owner, ct);

        public IAsyncEnumerable<IAnalysisDatatypeItem> GetDatatypesBetweenPointsAsCustomUserAsync<T>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
            where T : class, IMessage<T>, new()
            => Analysis(typeof(T), itemId, (fromTime, toTime), null, ct);

        public IAsyncEnumerable<IAnalysisDatatypeItem> GetDatatypesBetweenPointsAsCustomUserAsync(ItemId itemId, Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
            => Analysis(datatypeType, itemId, (fromTime, toTime), null, ct);

        public IAsyncEnumerable<IAnalysisDatatypeItem> GetDailyDatatypesByTimeAsync<T>(ItemId itemId, DateTimeOffset day, CancellationToken ct)
            where T : class, IMessage<T>, new()
            => Analysis(typeof(T), itemId, DayOf(day), owner, ct);

        public IAsyncEnumerable<IAnalysisDatatypeItem> GetDailyDatatypesByTimeAsync(Type datatypeType, ItemId itemId, DateTimeOffset day, CancellationToken ct)
            => Analysis(datatypeType, itemId, DayOf(day), owner, ct);

        public IAsyncEnumerable<IAnalysisDatatypeItem> GetDailyDatatypesByTimeAsCustomUserAsync<T>(ItemId itemId, DateTimeOffset day, CancellationToken ct)
            where T : class, IMessage<T>, new()
            => Analysis(typeof(T), itemId, DayOf(day), null, ct);

        public IAsyncEnumerable<IAnalysisDatatypeItem> GetDailyDatatypesByTimeAsCustomUserAsync(Type datatypeType, ItemId itemId, DateTimeOffset day, CancellationToken ct)
            => Analysis(datatypeType, itemId, DayOf(day), null, ct);

        public IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetParsedAlertsBetweenPointsAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
            where T : class, IMessage<T>, new() where TParam : IAlertParameters
            => Alerts(typeof(T), typeof(TParam), itemId, (fromTime, toTime), owner, ct);

        public IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetParsedAlertsBetweenPointsAsync(ItemId itemId, Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
            => Alerts(datatypeType, null, itemId, (fromTime, toTime), owner, ct);

        public IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetParsedAlertsBetweenPointsAsCustomUserAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, ClientAppId? clientAppId, CancellationToken ct)
            where T : class, IMessage<T>, new() where TParam : IAlertParameters
            => Alerts(typeof(T), typeof(TParam), itemId, (fromTime, toTime), clientAppId, ct);

        public IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetParsedAlertsBetweenPointsAsCustomUserAsync(ItemId itemId, Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime, ClientAppId? clientAppId, CancellationToken ct)
            => Alerts(datatypeType, null, itemId, (fromTime, toTime), clientAppId, ct);

        public IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetDailyParsedAlertsAsync<T, TParam>(ItemId itemId, DateTimeOffset day, CancellationToken ct)
            where T : class, IMessage<T>, new() where TParam : IAlertParameters
            => Alerts(typeof(T), typeof(TParam), itemId, DayOf(day), owner, ct);

        public IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetDailyParsedAlertsAsync(Type datatypeType, ItemId itemId, DateTimeOffset day, CancellationToken ct)
            => Alerts(datatypeType, null, itemId, DayOf(day), owner, ct);

        public IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetDailyParsedAlertsAsCustomUserAsync<T, TParam>(ItemId itemId, DateTimeOffset day, ClientAppId? clientAppId, CancellationToken ct)
            where T : class, IMessage<T>, new() where TParam : IAlertParameters
            => Alerts(typeof(T), typeof(TParam), itemId, DayOf(day), clientAppId, ct);

        public IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetDailyParsedAlertsAsCustomUserAsync(Type datatypeType, ItemId itemId, DateTimeOffset day, ClientAppId? clientAppId, CancellationToken ct)
            => Alerts(datatypeType, null, itemId, DayOf(day), clientAppId, ct);
    }
}
