/*
 * Exposes custom analyses and daily alerts as async streams. Each method waits for readiness,
 * looks up the datatype's id with GetIdAndParser and ignores the parser, then sends the id and the
 * client app id to the request handler. Each result it gets back is wrapped with its datatype, and
 * alert results also carry their parameters. Analysis items are yielded as the handler streams
 * them, while alert results are awaited as a whole collection first. The token is checked before
 * every yield.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.CoreInfraTools.Extensions;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.Diagnostics;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Api;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Datatypes.AlertParameters;
using Torritix.TechHub.Datatypes.Analysis;
using Torritix.TechHub.Datatypes.Assertions;
using Torritix.TechHub.Datatypes.Metrics;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk.ClientSdkPlugin;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities;
using Torritix.TechHub.Sdk.Common.Utilities.Extensions;
using Google.Protobuf;
using System.Runtime.CompilerServices;

using IBaseClientSdk = Torritix.TechHub.Sdk.BaseClientSdk.IBaseClientSdk<Torritix.TechHub.Analytics.IClientRequestHandler>;

#pragma warning disable CA1416

namespace Torritix.TechHub.Client.Analytics;

public sealed partial class AnalyticsClientSdk : Sdk.BaseClientSdk.BaseClientSdk<IClientRequestHandler>, IAnalyticsClientSdk
{
    /// <inheritdoc />
    public async IAsyncEnumerable<StampedAnalysisDatatypeItem> RunCustomAnalysisAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // In an async iterator nothing runs until the caller starts enumerating, so this wait
        // happens on the first MoveNext, before the id lookup and the request.
        await this.EnsureReadinessAsync(ct);

        var (id, _) = this.GetIdAndParser(type);

        this.Log.Trace($"{nameof(this.RunCustomAnalysisAsync)}: running analysis {id}.");

        // Items are pulled from the handler one at a time as the caller advances, and the same
        // token is passed down so the handler can stop too.
        await foreach (var item in this.RequestHandler.RunCustomAnalysisAsync(this.ClientAppId, id, itemId, fromTime, toTime, ct))
        {
            // A cancel that arrives while an item is in flight stops the loop before that item is
            // handed out.
            ct.ThrowIfCancellationRequested();

            // The stamp uses the type the caller passed in, not a type read from the item.
            yield return new StampedAnalysisDatatypeItem(item, type);
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<StampedAlertDatatypeItem> RunCustomDailyAlertAsync(Type type, ItemId itemId, DateOnly alertDate, IAlertParameters parameter, [EnumeratorCancellation] CancellationToken ct = default)
    {
        await this.EnsureReadinessAsync(ct);

        var (id, _) = this.GetIdAndParser(type);

        // The alert day is turned into local midnight using the machine's offset on that day, so the
        // instant sent depends on the client's time zone.
        var alertDatatypes = await this.RequestHandler.RunCustomDailyAlertAsync(this.ClientAppId, id, itemId, alertDate.ToLocalMidnight(new DateTimeOffset(alertDate.ToDateTime(TimeOnly.MinValue)).GetLocalUtcOffset()), parameter, ct);

        // The full alert result has already been received, so cancelling here only stops further
        // yields.
        foreach (var item in alertDatatypes)
        {
            ct.ThrowIfCancellationRequested();

            // Every stamped item shares the same parameter object that was sent in the request.
            yield return new StampedAlertDatatypeItem(item, parameter, type);
        }
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RunCustomDailyAlertAsync<T, TParam>(ItemId itemId, DateOnly alertDate, TParam parameter, [EnumeratorCancellation] CancellationToken ct = default)
        where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
        where TParam : IAlertParameters
    {
        await this.EnsureReadinessAsync(ct);

        // The id comes from T, so this overload needs no Type argument.
        var (id, _) = this.GetIdAndParser<T>();

        // The alert day goes through the same local-midnight conversion as in the non-generic
        // overload.
        var alertDatatypes = await this.RequestHandler.RunCustomDailyAlertAsync(this.ClientAppId, id, itemId, alertDate.ToLocalMidnight(new DateTimeOffset(alertDate.ToDateTime(TimeOnly.MinValue)).GetLocalUtcOffset()), parameter, ct);

        foreach (var item in alertDatatypes)
        {
            ct.ThrowIfCancellationRequested();

            // The typed stamp takes its datatype from T and TParam rather than from a Type value.
            yield return new StampedAlertDatatypeItem<T, TParam>(item, parameter);
        }
    }
}
