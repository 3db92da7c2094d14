// Stand-in for the maker's base client SDK (Torritix.TechHub.Sdk.BaseClientSdk), which no registry
// serves: readiness, datatype ids and parsers, subscriptions, stored-data retrieval and the log.
using System.Runtime.CompilerServices;

using Google.Protobuf;

using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Client.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;

namespace Torritix.TechHub.Sdk.BaseClientSdk;

/// <summary>What every client SDK offers through its interface.</summary>
public interface IBaseClientSdk<TRequestHandler>
{
}

/// <summary>Receives each stamped item of a typed subscription.</summary>
public delegate void SubscriptionCallback<T, in TStamped>(TStamped item);

/// <summary>Receives each stamped item of an untyped subscription.</summary>
public delegate void SubscriptionCallback<in TStamped>(TStamped item);

/// <summary>Stamps a raw item of a typed subscription.</summary>
public delegate TStamped CreateStampedDelegate<out TStamped, in TItem, T>(TItem item);

/// <summary>Stamps a raw item of an untyped subscription.</summary>
public delegate TStamped CreateStampedDelegate<out TStamped, in TItem>(TItem item);

/// <summary>Ends a subscription; false when that failed.</summary>
public delegate Task<bool> CancelSubscription();

/// <summary>A subscription; disposing it unsubscribes.</summary>
public sealed class Subscription : IDisposable
{
    private CancelSubscription? _cancel;

    internal Subscription(CancelSubscription cancel) => _cancel = cancel;

    /// <summary>Unsubscribes, once.</summary>
    public void Dispose() => Interlocked.Exchange(ref _cancel, null)?.Invoke().GetAwaiter().GetResult();
}

/// <summary>A datatype value with the stamp of where and when it was made.</summary>
public record StampedDatatypeItem(DateTimeOffset Timestamp, ItemId ItemId, IMessage Value, Guid PluginId, Version PluginVersion);

/// <summary>A datatype value of type <typeparamref name="T"/> with the stamp of where and when it was made.</summary>
public record StampedDatatypeItem<T>(DateTimeOffset Timestamp, ItemId ItemId, T Value, Guid PluginId, Version PluginVersion);

/// <summary>
/// The stored datatype items one client application can read. The plain forms read this client's
/// items, the "AsCustomUser" forms every client's. Alerts come paired with their parameters, parsed
/// into the datatype's parameters class.
/// </summary>
public interface IDatatypeStore
{
    /// <summary>Calls <paramref name="onItem"/> with each item published from now on for the datatype and item.</summary>
    Task<IDisposable> SubscribeAsync(DatatypeId datatypeId, ItemId itemId, Action<IDatatypeItem> onItem, CancellationToken ct);

    /// <summary>This client's analysis items of <typeparamref name="T"/> in the window.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> GetDatatypesBetweenPointsAsync<T>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        where T : class, IMessage<T>, new();

    /// <summary>This client's analysis items of <paramref name="datatypeType"/> in the window.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> GetDatatypesBetweenPointsAsync(ItemId itemId, Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>Every client's analysis items of <typeparamref name="T"/> in the window.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> GetDatatypesBetweenPointsAsCustomUserAsync<T>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        where T : class, IMessage<T>, new();

    /// <summary>Every client's analysis items of <paramref name="datatypeType"/> in the window.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> GetDatatypesBetweenPointsAsCustomUserAsync(ItemId itemId, Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>This client's analysis items of <typeparamref name="T"/> on the local day of <paramref name="day"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> GetDailyDatatypesByTimeAsync<T>(ItemId itemId, DateTimeOffset day, CancellationToken ct)
        where T : class, IMessage<T>, new();

    /// <summary>This client's analysis items of <paramref name="datatypeType"/> on the local day of <paramref name="day"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> GetDailyDatatypesByTimeAsync(Type datatypeType, ItemId itemId, DateTimeOffset day, CancellationToken ct);

    /// <summary>Every client's analysis items of <typeparamref name="T"/> on the local day of <paramref name="day"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> GetDailyDatatypesByTimeAsCustomUserAsync<T>(ItemId itemId, DateTimeOffset day, CancellationToken ct)
        where T : class, IMessage<T>, new();

    /// <summary>Every client's analysis items of <paramref name="datatypeType"/> on the local day of <paramref name="day"/>.</summary>
    IAsyncEnumerable<IAnalysisDatatypeItem> GetDailyDatatypesByTimeAsCustomUserAsync(Type datatypeType, ItemId itemId, DateTimeOffset day, CancellationToken ct);

    /// <summary>This client's alerts of <typeparamref name="T"/> in the window, with their parameters as <typeparamref name="TParam"/>.</summary>
    IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetParsedAlertsBetweenPointsAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
        where T : class, IMessage<T>, new() where TParam : IAlertParameters;

    /// <summary>This client's alerts of <paramref name="datatypeType"/> in the window, with their parameters.</summary>
    IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetParsedAlertsBetweenPointsAsync(ItemId itemId, Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

    /// <summary>Alerts of <typeparamref name="T"/> in the window, with their parameters as <typeparamref name="TParam"/>.</summary>
    /// <param name="clientAppId">Whose alerts to read; null reads every client's.</param>
    IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetParsedAlertsBetweenPointsAsCustomUserAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, ClientAppId? clientAppId, CancellationToken ct)
        where T : class, IMessage<T>, new() where TParam : IAlertParameters;

    /// <summary>Alerts of <paramref name="datatypeType"/> in the window, with their parameters.</summary>
    /// <param name="clientAppId">Whose alerts to read; null reads every client's.</param>
    IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetParsedAlertsBetweenPointsAsCustomUserAsync(ItemId itemId, Type datatypeType, DateTimeOffset fromTime, DateTimeOffset toTime, ClientAppId? clientAppId, CancellationToken ct);

    /// <summary>This client's alerts of <typeparamref name="T"/> on the local day of <paramref name="day"/>, with their parameters as <typeparamref name="TParam"/>.</summary>
    IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetDailyParsedAlertsAsync<T, TParam>(ItemId itemId, DateTimeOffset day, CancellationToken ct)
        where T : class, IMessage<T>, new() where TParam : IAlertParameters;

    /// <summary>This client's alerts of <paramref name="datatypeType"/> on the local day of <paramref name="day"/>, with their parameters.</summary>
    IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetDailyParsedAlertsAsync(Type datatypeType, ItemId itemId, DateTimeOffset day, CancellationToken ct);

    /// <summary>Alerts of <typeparamref name="T"/> on the local day of <paramref name="day"/>, with their parameters as <typeparamref name="TParam"/>.</summary>
    /// <param name="clientAppId">Whose alerts to read; null reads every client's.</param>
    IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetDailyParsedAlertsAsCustomUserAsync<T, TParam>(ItemId itemId, DateTimeOffset day, ClientAppId? clientAppId, CancellationToken ct)
        where T : class, IMessage<T>, new() where TParam : IAlertParameters;

    /// <summary>Alerts of <paramref name="datatypeType"/> on the local day of <paramref name="day"/>, with their parameters.</summary>
    /// <param name="clientAppId">Whose alerts to read; null reads every client's.</param>
    IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> GetDailyParsedAlertsAsCustomUserAsync(Type datatypeType, ItemId itemId, DateTimeOffset day, ClientAppId? clientAppId, CancellationToken ct);
}

/// <summary>The base of the client SDK plug-ins: what they need from the host, and the work they share.</summary>
public abstract class BaseClientSdk<TRequestHandler> : IBaseClientSdk<TRequestHandler> where TRequestHandler : class
{
    private readonly IAgent _agent;

    /// <summary>Creates the SDK with the host's agent; <paramref name="logId"/> tags its log lines.</summary>
    protected BaseClientSdk(IAgent agent, string logId)
    {
        _agent = agent;
        Log = new DtpLog(logId, agent.WriteLog);
    }

    /// <summary>The service's request handler.</summary>
    protected TRequestHandler RequestHandler => _agent.Resolve<TRequestHandler>();

    /// <summary>The service's API client.</summary>
    protected ApiClient ApiClient => _agent.Resolve<ApiClient>();

    /// <summary>The client application this SDK serves.</summary>
    protected ClientAppId ClientAppId => _agent.ClientAppId;

    /// <summary>The SDK's log.</summary>
    protected IDtpLog Log { get; }

    private IDatatypeStore Store => _agent.Resolve<IDatatypeStore>();

    /// <summary>Waits until the host is ready; <paramref name="ct"/> stops the wait.</summary>
    protected Task EnsureReadinessAsync(CancellationToken ct) => _agent.WaitUntilReadyAsync(ct);

    /// <summary>The id of datatype <typeparamref name="T"/> and its parser.</summary>
    protected (DatatypeId, MessageParser<T>) GetIdAndParser<T>() where T : class, IMessage<T>, new()
        => (DatatypeId.Lookup<T>(), new MessageParser<T>(() => new T()));

    /// <summary>The id of datatype <paramref name="type"/> and its parser.</summary>
    protected (DatatypeId, MessageParser) GetIdAndParser(Type type)
        => (DatatypeId.Lookup(type), ((IMessage)Activator.CreateInstance(type)!).Descriptor.Parser);

    /// <summary>Wraps <paramref name="cancel"/> in a subscription that calls it when disposed.</summary>
    protected Subscription CreateSubscription(CancelSubscription cancel) => new(cancel);

    /// <summary>Subscribes <paramref name="callback"/> to the items of <typeparamref name="T"/> published for <paramref name="itemId"/>.</summary>
    protected Task<Subscription> SubscribeAsync<T, TStamped, TItem>(ItemId itemId, SubscriptionCallback<T, TStamped> callback,
        CreateStampedDelegate<TStamped, TItem, T> create, CancellationToken ct) where T : class, IMessage<T>, new()
        => SubscribeToStoreAsync<TItem>(GetIdAndParser<T>().Item1, itemId, item => callback?.Invoke(create(item)), ct);

    /// <summary>Subscribes <paramref name="callback"/> to the items of <paramref name="type"/> published for <paramref name="itemId"/>.</summary>
    protected Task<Subscription> SubscribeAsync<TStamped, TItem>(Type type, ItemId itemId, SubscriptionCallback<TStamped> callback,
        CreateStampedDelegate<TStamped, TItem> create, CancellationToken ct)
        => SubscribeToStoreAsync<TItem>(GetIdAndParser(type).Item1, itemId, item => callback?.Invoke(create(item)), ct);

    /// <summary>
    /// Reads stored analysis items of <typeparamref name="T"/> through <paramref name="fetch"/>. Each
    /// item's value is parsed as <typeparamref name="T"/>, and <paramref name="selector"/> picks what
    /// is handed on from the item and that value; a null item is handed on as it is.
    /// <typeparamref name="TResult"/> names what the caller builds, for the log.
    /// </summary>
    protected async IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveHelperAsync<T, TResult>(ItemId itemId,
        Func<IAnalysisDatatypeItem, T, IAnalysisDatatypeItem> selector, Func<IDatatypeStore, IAsyncEnumerable<IAnalysisDatatypeItem>> fetch,
        [EnumeratorCancellation] CancellationToken ct) where T : class, IMessage<T>, new()
    {
        (DatatypeId id, MessageParser<T> parser) = GetIdAndParser<T>();
        await StartRetrievalAsync(id, typeof(TResult).Name, itemId, ct);
        await foreach (IAnalysisDatatypeItem? item in fetch(Store).WithCancellation(ct))
        {
            yield return item is null ? null! : selector(item, parser.ParseFrom(item.SerializedBlob));
        }
    }

    /// <summary>The same as the generic form for the datatype <paramref name="type"/>.</summary>
    protected async IAsyncEnumerable<IAnalysisDatatypeItem> RetrieveHelperAsync(Type type, ItemId itemId,
        Func<IAnalysisDatatypeItem, IMessage, IAnalysisDatatypeItem> selector, Func<IDatatypeStore, IAsyncEnumerable<IAnalysisDatatypeItem>> fetch,
        [EnumeratorCancellation] CancellationToken ct)
    {
        (DatatypeId id, MessageParser parser) = GetIdAndParser(type);
        await StartRetrievalAsync(id, type.Name, itemId, ct);
        await foreach (IAnalysisDatatypeItem? item in fetch(Store).WithCancellation(ct))
        {
            yield return item is null ? null! : selector(item, parser.ParseFrom(item.SerializedBlob));
        }
    }

    /// <summary>
    /// Reads stored alerts of <typeparamref name="T"/>, paired with their parameters, through
    /// <paramref name="fetch"/>; <paramref name="selector"/> picks what is handed on from the alert
    /// and the pair.
    /// </summary>
    protected async IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> RetrieveHelperAsync<T, TResult>(ItemId itemId,
        Func<IAlertDatatypeItem?, (IAlertDatatypeItem?, IAlertParameters?), (IAlertDatatypeItem?, IAlertParameters?)> selector,
        Func<IDatatypeStore, IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)>> fetch,
        [EnumeratorCancellation] CancellationToken ct) where T : class, IMessage<T>, new()
    {
        await StartRetrievalAsync(GetIdAndParser<T>().Item1, typeof(TResult).Name, itemId, ct);
        await foreach ((IAlertDatatypeItem?, IAlertParameters?) pair in fetch(Store).WithCancellation(ct))
        {
            yield return selector(pair.Item1, pair);
        }
    }

    /// <summary>The same as the generic form for the datatype <paramref name="type"/>.</summary>
    protected async IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)> RetrieveHelperAsync(Type type, ItemId itemId,
        Func<IAlertDatatypeItem?, (IAlertDatatypeItem?, IAlertParameters?), (IAlertDatatypeItem?, IAlertParameters?)> selector,
        Func<IDatatypeStore, IAsyncEnumerable<(IAlertDatatypeItem?, IAlertParameters?)>> fetch,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await StartRetrievalAsync(GetIdAndParser(type).Item1, type.Name, itemId, ct);
        await foreach ((IAlertDatatypeItem?, IAlertParameters?) pair in fetch(Store).WithCancellation(ct))
        {
            yield return selector(pair.Item1, pair);
        }
    }

    private async Task StartRetrievalAsync(DatatypeId id, string what, ItemId itemId, CancellationToken ct)
    {
        await EnsureReadinessAsync(ct);
        Log.Trace(id, $"{nameof(RetrieveHelperAsync)}: retrieving {what} for {itemId}.");
    }

    private async Task<Subscription> SubscribeToStoreAsync<TItem>(DatatypeId id, ItemId itemId, Action<TItem> deliver, CancellationToken ct)
    {
        Log.Trace(id, $"{nameof(SubscribeAsync)}: subscribing for {itemId}.");
        IDisposable registration = await Store.SubscribeAsync(id, itemId, item =>
        {
            try
            {
                if (item is TItem typed)
                {
                    deliver(typed);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(id, $"An exception was thrown by a client callback: {ex}");
            }
        }, ct);

        return CreateSubscription(() =>
        {
            registration.Dispose();
            return Task.FromResult(true);
        });
    }
}
