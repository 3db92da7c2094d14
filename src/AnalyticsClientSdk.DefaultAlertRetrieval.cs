/*
 * Retrieves alert results computed with each alert datatype's default parameters and streams them
 * as stamped items, either for a time range or for one calendar day. Each method first awaits
 * client readiness, resolves the datatype id, then asks the request handler for the complete
 * result set before yielding anything. Because these are async iterators, none of this work starts
 * until the caller begins enumerating.
 */
using System.Runtime.CompilerServices;

using Torritix.TechHub.Analytics;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Datatypes.Analytics;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

using Google.Protobuf;

namespace Torritix.TechHub.Client.Analytics;

public sealed partial class AnalyticsClientSdk
{
    #region Methods

    #region IAnalyticsClientSdk

    #region Default interface implementations

    /// <inheritdoc/>
    public async IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>>
        RetrieveDefaultAlertsAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
            [EnumeratorCancellation] CancellationToken ct = default)
        where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
        where TParam : IAlertParameters
    {
        // Awaited before any id lookup or request, so no request is sent until readiness
        // completes.
        await EnsureReadinessAsync(ct);

        // Only the datatype id from the resolved pair is passed to the request.
        var datatypeId = GetIdAndParser<T>().Item1;

        var alertDatatypeItems =
            await RequestHandler.RunDefaultAlertAsync(ClientAppId, datatypeId, itemId, fromTime, toTime, ct);

        foreach (var item in alertDatatypeItems)
        {
            // The results are already fully fetched, so cancellation is honoured between yielded
            // items and surfaces as OperationCanceledException.
            ct.ThrowIfCancellationRequested();

            // A new T is built for every item; the cast throws InvalidCastException if T's default
            // parameters are not a TParam.
            yield return new StampedAlertDatatypeItem<T, TParam>(item, (TParam)new T().Metadata.DefaultAlertParameters);
        }
    }

    /// <inheritdoc/>
    public async IAsyncEnumerable<StampedAlertDatatypeItem>
        RetrieveDefaultAlertsAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
            [EnumeratorCancellation] CancellationToken ct = default)
    {
        await EnsureReadinessAsync(ct);

        var datatypeId = GetIdAndParser(type).Item1;
        // Unlike the generic overload, the instance is created once and before the request, so a
        // type without a public parameterless constructor, or one whose metadata is not alert
        // metadata, fails before anything is fetched.
        IAlertParameters defaultAlertParams =
            ((IMetadataProvider<IAlertDatatypeMetadata>)Activator.CreateInstance(type)!).Metadata.DefaultAlertParameters;

        var alertDatatypeItems =
            await RequestHandler.RunDefaultAlertAsync(ClientAppId, datatypeId, itemId, fromTime, toTime, ct);

        foreach (var item in alertDatatypeItems)
        {
            ct.ThrowIfCancellationRequested();

            // Every yielded item shares the same parameters object.
            yield return new StampedAlertDatatypeItem(item, defaultAlertParams, type);
        }
    }

    /// <inheritdoc/>
    public async IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>>
        RetrieveDefaultDailyAlertsAsync<T, TParam>(ItemId itemId, DateOnly alertDate,
            [EnumeratorCancellation] CancellationToken ct = default)
        where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
        where TParam : IAlertParameters
    {
        await EnsureReadinessAsync(ct);

        var datatypeId = GetIdAndParser<T>().Item1;

        // The date is turned into that day's local midnight, using the UTC offset looked up for
        // that midnight rather than the current one, so a daylight-saving day still starts at its
        // own local offset.
        var alertDatatypeItems = await RequestHandler.RunDefaultDailyAlertAsync(ClientAppId, datatypeId, itemId,
            alertDate.ToLocalMidnight(new DateTimeOffset(alertDate.ToDateTime(TimeOnly.MinValue)).GetLocalUtcOffset()), ct);

        foreach (var item in alertDatatypeItems)
        {
            ct.ThrowIfCancellationRequested();

            yield return new StampedAlertDatatypeItem<T, TParam>(item, (TParam)new T().Metadata.DefaultAlertParameters);
        }
    }

    #endregion

    #endregion

    #endregion
}
