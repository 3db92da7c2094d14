/*
 * Streams stamped alert and analysis items for one item over a time window from the API client.
 * Each public method returns a private async iterator, so nothing runs until the caller
 * enumerates. Each iterator awaits readiness, resolves the datatype id, then hands a local
 * function that calls the API, plus a factory lambda, to an overload that produces the stamped
 * items. Alerts get their Parameters JSON turned into a parameters object: Json.NET with TParam on
 * the generic path, and a runtime-resolved type on the Type-based path.
 */
using System.Runtime.CompilerServices;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Client.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;

using Google.Protobuf;

using Newtonsoft.Json;

namespace Torritix.TechHub.Client.Analytics;

/// <summary>A Client sdk for working with, and publishing analytic datatypes</summary>
public sealed partial class AnalyticsClientSdk : BaseClientSdk<IClientRequestHandler>, IAnalyticsClientSdk
{
    #region IAnalyticsClientSdk implementation

    /// <inheritdoc/>
    public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> AlertsRetrievalAsync<T, TParam>(
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        CancellationToken ct = default)
        where T : class, IMessage<T>, IMetadataProvider<Metadata.Interfaces.IAlertDatatypeMetadata>, new()
        where TParam : Metadata.Interfaces.IAlertParameters
    {
        // Returning the iterator without awaiting defers all work to enumeration; this ct reaches
        // the helper's [EnumeratorCancellation] parameter and is combined with any token given
        // through WithCancellation.
        return this.AlertRetrievalGenericHelperAsync<T, TParam>(itemId, fromTime, toTime, ct);
    }

    /// <inheritdoc/>
    public IAsyncEnumerable<StampedAlertDatatypeItem> AlertsRetrievalAsync(
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        Type datatypeType,
        CancellationToken ct = default)
    {
        return this.AlertRetrievalHelperAsync(itemId, fromTime, toTime, datatypeType, ct);
    }

    /// <inheritdoc/>
    public IAsyncEnumerable<StampedAnalysisDatatypeItem> AnalysisRetrievalAsync(
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        Type datatypeType,
        CancellationToken ct = default)
    {
        return this.AnalysisRetrievalHelperAsync(itemId, fromTime, toTime, datatypeType, ct);
    }
    #endregion

    #region Private methods

    private async IAsyncEnumerable<StampedAlertDatatypeItem> AlertRetrievalHelperAsync(
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        Type datatypeType,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Awaited before the id lookup or any request, so a failure here surfaces on the first
        // MoveNextAsync, not when AlertsRetrievalAsync is called.
        await EnsureReadinessAsync(ct);

        // Only the datatype id is kept; it scopes the GetAlerts request made in the local function
        // below.
        var (id, _) = this.GetIdAndParser(datatypeType);

        // This calls a same-named overload that takes a source function and a factory; its
        // parameter list differs, so this is not recursion.
        await foreach (var item in this.AlertRetrievalHelperAsync(
            GetAlertsAsync,
            (data, parms) =>
            {
                // With no generic type argument available, each stamped item records the runtime
                // datatypeType alongside the alert and its parameters.
                return new StampedAlertDatatypeItem(data, parms, datatypeType);
            },
            ct))
        {
            yield return item;
        }

        async IAsyncEnumerable<(IAlertDatatypeItem alert, Metadata.Interfaces.IAlertParameters param)> GetAlertsAsync(
            [EnumeratorCancellation] CancellationToken ct)
        {
            // The local function captures itemId, id, fromTime and toTime from the enclosing
            // method; its own ct parameter shadows the outer one.
            var alertResp = await this.ApiClient.GetAlerts(itemId, id, fromTime, toTime, ct);

            if (alertResp != null)
            {
                // Each alert's Parameters JSON is deserialized to the datatype's parameters class; alerts
                // whose parameters come back null are dropped rather than yielded, so the stream
                // may hold fewer items than the response.
                foreach (var alert in alertResp.Alerts
                    .Select(x => (alert: x, param: ConvertStringToParams(((IMetadataProvider<Metadata.Interfaces.IAlertDatatypeMetadata>)Activator.CreateInstance(datatypeType)!).Metadata.AlertParametersType, x.Parameters)))
                    .Where(x => x.param != null))
                {
                    // The parameters type is read from a new datatypeType instance created per
                    // alert with its parameterless constructor, so three alerts create three
                    // instances; a type that cannot be cast to the metadata provider throws here.
                    yield return alert;
                }
            }
        }
    }

    private async IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> AlertRetrievalGenericHelperAsync<T, TParam>(
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        [EnumeratorCancellation] CancellationToken ct)
        where T : class, IMessage<T>, IMetadataProvider<Metadata.Interfaces.IAlertDatatypeMetadata>, new()
        where TParam : Metadata.Interfaces.IAlertParameters
    {
        await EnsureReadinessAsync(ct);

        // The id comes from T, so no runtime Type or Activator call is needed on this path.
        var (id, _) = this.GetIdAndParser<T>();

        await foreach (var item in this.AlertRetrievalHelperAsync(
            GetAlertsAsync,
            (data, parms) =>
            {
                return new StampedAlertDatatypeItem<T, TParam>(data, parms);
            },
            ct))
        {
            yield return item;
        }

        async IAsyncEnumerable<(IAlertDatatypeItem alert, TParam param)> GetAlertsAsync(
            [EnumeratorCancellation] CancellationToken ct)
        {
            var alertResp = await this.ApiClient.GetAlerts(itemId, id, fromTime, toTime, ct);

            if (alertResp != null)
            {
                // Parameters deserialize straight into TParam with Json.NET; a null result is
                // filtered out by the Where clause.
                foreach (var alert in alertResp.Alerts
                    .Select(x => (alert: x, param: JsonConvert.DeserializeObject<TParam>(x.Parameters)))
                    .Where(x => x.param != null))
                {
                    yield return alert;
                }
            }
        }
    }

    /// <summary>
    /// Analysis items have no parameters step, so each response item is passed to the factory
    /// unchanged.
    /// </summary>
    private async IAsyncEnumerable<StampedAnalysisDatatypeItem> AnalysisRetrievalHelperAsync(
        ItemId itemId,
        DateTimeOffset fromTime,
        DateTimeOffset toTime,
        Type datatypeType,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await EnsureReadinessAsync(ct);

        var (id, _) = this.GetIdAndParser(datatypeType);

        await foreach (var item in this.AnalysisRetrievalHelperAsync(
            GetAnalysisAsync,
            (data) =>
            {
                // The factory takes only the data, stamped with the runtime datatypeType.
                return new StampedAnalysisDatatypeItem(data, datatypeType);
            },
            ct))
        {
            yield return item;
        }

        async IAsyncEnumerable<IAnalysisDatatypeItem> GetAnalysisAsync(
            [EnumeratorCancellation] CancellationToken ct)
        {
            var analysisResp = await this.ApiClient.GetAnalysis(itemId, id, fromTime, toTime, ct);

            // A null response ends the stream with no items rather than throwing.
            if (analysisResp != null)
            {
                foreach (var analysis in analysisResp.Analysis)
                {
                    yield return analysis;
                }
            }
        }
    }
    #endregion
}
