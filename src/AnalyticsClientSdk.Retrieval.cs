/*
 * Reads alert and analysis metadata and stored analysis and alert items for this SDK client
 * through RequestHandler, and adapts alert callbacks for subscriptions. Each metadata method first
 * awaits EnsureReadinessAsync, resolves a DatatypeId from a generic type or a runtime Type where
 * it needs one, and then calls the handler. The data retrieval methods pass RetrieveHelperAsync a
 * selector and a lambda that calls the chosen data source, and then run the result through
 * AnalysisRetrievalHelperAsync or AlertRetrievalHelperAsync, which drop null entries and build
 * stamped items. The two ActionObserver classes turn raw alert items into stamped items for a
 * client Action, and the unsubscribe and cancel helpers call the handler with ClientAppId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using DCF.Interfaces;

using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Analytics.ClientRequestHandler.Interfaces.Filtering;
using Torritix.TechHub.Analytics.Sdk;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Datatypes;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;

using Google.Protobuf;

namespace Torritix.TechHub.Client.Analytics
{
    public sealed partial class AnalyticsClientSdk : BaseClientSdk<IClientRequestHandler>, IAnalyticsClientSdk
    {
        /// <inheritdoc/>
        public async IAsyncEnumerable<IAlertDatatypeMetadata> GetAllAlertMetadataAsync([EnumeratorCancellation] CancellationToken ct)
        {
            // This is an async iterator, so the readiness wait and the handler call run only when
            // the caller starts enumerating, not when the method is called.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            // The tagged log carries the method name, so warnings from this stream can be told
            // apart from those of the other metadata streams.
            IDtpLog log = Log.CreateTagged(nameof(GetAllAlertMetadataAsync));

            // With [EnumeratorCancellation], ct holds both the argument token and any token given
            // through WithCancellation, and the handler stream receives that combined token.
            await foreach (IAlertDatatypeMetadata? metadata in RequestHandler.GetAllAlertDatatypeMetadataAsync(ct))
            {
                // A null entry is logged and skipped rather than ending the stream, so the caller
                // gets only non-null metadata. For example, the sequence A, null, B yields A and B
                // and logs one warning.
                if (metadata is null)
                {
                    log.Warning("Discarding null metadata.");
                    continue;
                }
                yield return metadata;
            }
        }
        /// <inheritdoc/>
        public async Task<IAnalysisDatatypeMetadata> GetAnalysisMetadataAsync<T>(CancellationToken ct)
                                                                            where T : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<T>, new()
        {
            // Readiness is awaited before the id lookup, so a client that is not ready fails
            // before any handler request is made.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);

            (DatatypeId id, _) = GetIdAndParser<T>();
            // Only the DatatypeId from GetIdAndParser<T> is used and the parser is discarded. The
            // handler is the only source of the metadata returned.
            return await RequestHandler.GetAnalysisDatatypeMetadataAsync(id, ct);
        }
        /// <inheritdoc/>
        public async Task<IAlertDatatypeMetadata> GetAlertMetadataAsync<T>(CancellationToken ct)
                                                                     where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
        {
            // Same flow as the analysis overload, but the T constraint requires alert metadata and
            // the alert handler method is called.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);

            (DatatypeId id, _) = GetIdAndParser<T>();
            return await RequestHandler.GetAlertDatatypeMetadataAsync(id, ct);
        }
        /// <inheritdoc/>
        public async Task<IAnalysisDatatypeMetadata> GetAnalysisMetadataAsync(Type datatypeType, CancellationToken ct)
        {
            // The Type overload needs no compile-time constraints, so the check that datatypeType
            // maps to a datatype happens at run time inside GetIdAndParser.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);

            (DatatypeId id, _) = GetIdAndParser(datatypeType);
            return await RequestHandler.GetAnalysisDatatypeMetadataAsync(id, ct);
        }
        /// <inheritdoc/>
        public async Task<IAlertDatatypeMetadata> GetAlertMetadataAsync(Type datatypeType, CancellationToken ct)
        {
            // Mirrors the generic alert overload, using the id resolved from the runtime Type.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);

            (DatatypeId id, _) = GetIdAndParser(datatypeType);
            return await RequestHandler.GetAlertDatatypeMetadataAsync(id, ct);
        }

        /// <inheritdoc/>
        public async IAsyncEnumerable<IAnalysisDatatypeMetadata> GetAnalysisMetadataByCommodityAsync(CommodityType commodityType, [EnumeratorCancellation] CancellationToken ct)
        {
            // Like the other metadata streams, nothing runs until enumeration starts, including
            // this readiness wait.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            IDtpLog log = Log.CreateTagged(nameof(GetAnalysisMetadataByCommodityAsync));

            // The handler filters by commodityType. This method only drops nulls and does not
            // recheck the commodity of each entry.
            await foreach (IAnalysisDatatypeMetadata? metadata in RequestHandler.GetAnalysisMetadataByCommodityAsync(commodityType, ct))
            {
                if (metadata is null)
                {
                    // A null entry is skipped with a warning on the tagged log, and the stream
                    // goes on to the next entry.
                    log.Warning("Discarding null metadata.");
                    continue;
                }
                yield return metadata;
            }
        }

        /// <inheritdoc/>
        public async IAsyncEnumerable<IAlertDatatypeMetadata> GetAlertMetadataByCommodityAsync(CommodityType commodityType, [EnumeratorCancellation] CancellationToken ct)
        {
            // Readiness is awaited once per enumeration, not once per entry.
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            IDtpLog log = Log.CreateTagged(nameof(GetAlertMetadataByCommodityAsync));

            // This is the alert counterpart of the analysis commodity stream, with the same null
            // filtering.
            await foreach (IAlertDatatypeMetadata? metadata in RequestHandler.GetAlertMetadataByCommodityAsync(commodityType, ct))
            {
                if (metadata is null)
                {
                    // A null alert metadata entry is logged and skipped, and enumeration
                    // continues.
                    log.Warning("Discarding null metadata.");
                    continue;
                }
                yield return metadata;
            }
        }

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RetrieveClientAnalysisDataAsync<T>(
                                         ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
                                         [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
            => AnalysisRetrievalHelperAsync(ct => RetrieveHelperAsync<T, T>(itemId, (id, data) => id,
                s => s.GetDatatypesBetweenPointsAsync<T>(itemId, fromTime, toTime, ct), ct),
                StampedAnalysisDatatypeItem<T>.Create<T>, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RetrieveDailyClientAnalysisDataAsync<T>(
                                         ItemId itemId, DateTimeOffset analysisDate,
                                         [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
            => AnalysisRetrievalHelperAsync(ct => RetrieveHelperAsync<T, T>(itemId, (id, data) => id,
                s => s.GetDailyDatatypesByTimeAsync<T>(itemId, analysisDate, ct), ct),
                StampedAnalysisDatatypeItem<T>.Create<T>, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RetrieveAnalysisDataAsync<T>(
                                         ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
                                         [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
            => AnalysisRetrievalHelperAsync(ct => RetrieveHelperAsync<T, T>(itemId, (id, data) => id,
                s => s.GetDatatypesBetweenPointsAsCustomUserAsync<T>(itemId, fromTime, toTime, ct), ct),
                StampedAnalysisDatatypeItem<T>.Create<T>, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RetrieveDailyAnalysisDataAsync<T>(
                                         ItemId itemId, DateTimeOffset analysisDate,
                                         [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
            => AnalysisRetrievalHelperAsync(ct => RetrieveHelperAsync<T, T>(itemId, (id, data) => id,
                s => s.GetDailyDatatypesByTimeAsCustomUserAsync<T>(itemId, analysisDate, ct), ct),
                StampedAnalysisDatatypeItem<T>.Create<T>, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveClientAnalysisDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset fromTime,
                                                                                              DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken ct)
            => AnalysisRetrievalHelperAsync(ct => RetrieveHelperAsync(datatypeType, itemId, (id, data) => id,
                s => s.GetDatatypesBetweenPointsAsync(itemId, datatypeType, fromTime, toTime, ct), ct),
                StampedAnalysisDatatypeItem.Create, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveDailyClientAnalysisDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset analysisDate,
                                                                                                  [EnumeratorCancellation] CancellationToken ct)
            => AnalysisRetrievalHelperAsync(ct => RetrieveHelperAsync(datatypeType, itemId, (id, data) => id,
                s => s.GetDailyDatatypesByTimeAsync(datatypeType, itemId, analysisDate, ct), ct),
                StampedAnalysisDatatypeItem.Create, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveAnalysisDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset fromTime,
                                                                                        DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken ct)
            => AnalysisRetrievalHelperAsync(ct => RetrieveHelperAsync(datatypeType, itemId, (id, data) => id,
                s => s.GetDatatypesBetweenPointsAsCustomUserAsync(itemId, datatypeType, fromTime, toTime, ct), ct),
                StampedAnalysisDatatypeItem.Create, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveDailyAnalysisDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset analysisDate,
                                                                                            [EnumeratorCancellation] CancellationToken ct)
            => AnalysisRetrievalHelperAsync(ct => RetrieveHelperAsync(datatypeType, itemId, (id, data) => id,
                s => s.GetDailyDatatypesByTimeAsCustomUserAsync(datatypeType, itemId, analysisDate, ct), ct),
                StampedAnalysisDatatypeItem.Create, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveClientAlertDataAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
                                           [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
            where TParam : IAlertParameters
            => AlertRetrievalHelperAsync(ct => RetrieveHelperAsync<T, StampedAlertDatatypeItem<T, TParam>>(itemId, (id, data) => data,
                s => s.GetParsedAlertsBetweenPointsAsync<T, TParam>(itemId, fromTime, toTime, ct), ct),
                StampedAlertDatatypeItem<T, TParam>.Create, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveDailyClientAlertDataAsync<T, TParam>(ItemId itemId, DateTimeOffset alertDate,
                                           [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
            where TParam : IAlertParameters
            => AlertRetrievalHelperAsync(ct => RetrieveHelperAsync<T, StampedAlertDatatypeItem<T, TParam>>(itemId, (id, data) => data,
                s => s.GetDailyParsedAlertsAsync<T, TParam>(itemId, alertDate, ct), ct),
                StampedAlertDatatypeItem<T, TParam>.Create, ct);

        /// <inheritdoc/>
        public async IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveAlertDataAsync<T, TParam>(
                                           ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
                                           [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
            where TParam : IAlertParameters
        {
            // Unlike the analysis methods, whose selector is (id, data) => id, the alert methods
            // pass (id, data) => data. This call also passes null as the extra argument of the
            // custom-user source.
            IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> result
                = AlertRetrievalHelperAsync(ct => RetrieveHelperAsync<T, StampedAlertDatatypeItem<T, TParam>>(itemId, (id, data) => data,
                        s => s.GetParsedAlertsBetweenPointsAsCustomUserAsync<T, TParam>(itemId, fromTime, toTime, null, ct), ct),
                    StampedAlertDatatypeItem<T, TParam>.Create, ct);
            // Because the pipeline is built inside this iterator body, it is created only when
            // enumeration starts. It uses this iterator's ct, which includes any token supplied
            // through WithCancellation.
            await foreach (StampedAlertDatatypeItem<T, TParam> item in result)
            {
                // Each item is passed on unchanged. The null checks and conversion have already
                // been done by AlertRetrievalHelperAsync.
                yield return item;
            }
        }

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveDailyAlertDataAsync<T, TParam>(ItemId itemId, DateTimeOffset alertDate,
                                           [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
            where TParam : IAlertParameters
            => AlertRetrievalHelperAsync(ct => RetrieveHelperAsync<T, StampedAlertDatatypeItem<T, TParam>>(itemId, (id, data) => data,
                s => s.GetDailyParsedAlertsAsCustomUserAsync<T, TParam>(itemId, alertDate, null, ct), ct),
                StampedAlertDatatypeItem<T, TParam>.Create, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveClientAlertDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset fromTime,
                                                                                        DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken ct)
            => AlertRetrievalHelperAsync(ct => RetrieveHelperAsync(datatypeType, itemId, (id, data) => data,
                s => s.GetParsedAlertsBetweenPointsAsync(itemId, datatypeType, fromTime, toTime, ct), ct),
                StampedAlertDatatypeItem.Create, ct);

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveDailyClientAlertDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset alertDate,
                                                                                            [EnumeratorCancellation] CancellationToken ct)
            => AlertRetrievalHelperAsync(ct => RetrieveHelperAsync(datatypeType, itemId, (id, data) => data,
                s => s.GetDailyParsedAlertsAsync(datatypeType, itemId, alertDate, ct), ct),
                StampedAlertDatatypeItem.Create, ct);

        /// <inheritdoc/>
        public async IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveAlertDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset fromTime,
                                                                                        DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken ct)
        {
            // This is the runtime-Type counterpart of the generic custom-user alert range. It
            // builds StampedAlertDatatypeItem.Create results instead of typed items.
            IAsyncEnumerable<StampedAlertDatatypeItem> result =
                AlertRetrievalHelperAsync(ct => RetrieveHelperAsync(datatypeType, itemId, (id, data) => data,
                        s => s.GetParsedAlertsBetweenPointsAsCustomUserAsync(itemId, datatypeType, fromTime, toTime, null, ct), ct),
                    StampedAlertDatatypeItem.Create, ct);
            // As in the generic version, wrapping the pipeline in an iterator delays building it
            // until enumeration and flows the combined cancellation token into it.
            await foreach (StampedAlertDatatypeItem item in result)
            {
                // Items are yielded as received, so ordering is whatever the underlying handler
                // stream produced.
                yield return item;
            }
        }

        /// <inheritdoc/>
        public IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveDailyAlertDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset alertDate,
                                                                                       [EnumeratorCancellation] CancellationToken ct)
            => AlertRetrievalHelperAsync(ct => RetrieveHelperAsync(datatypeType, itemId, (id, data) => data,
                s => s.GetDailyParsedAlertsAsCustomUserAsync(datatypeType, itemId, alertDate, null, ct), ct),
                StampedAlertDatatypeItem.Create, ct);

        /// <summary>
        /// Converts a stream of raw analysis datatypes into stamped items. Nulls are dropped with a
        /// warning, and each non-null value goes through converter once, in source order. For
        /// example, a source yielding X, null, Y produces converter(X) and converter(Y) and logs
        /// one warning.
        /// </summary>
        private async IAsyncEnumerable<TStamped> AnalysisRetrievalHelperAsync<TDatatype, TStamped>(
            Func<CancellationToken, IAsyncEnumerable<TDatatype>> retrieve,
            Func<TDatatype, TStamped> converter,
            [EnumeratorCancellation] CancellationToken ct)
        {
            // retrieve is called only on the first MoveNextAsync, with this iterator's token, so
            // the request is not issued until the caller enumerates.
            await foreach (TDatatype? datatype in retrieve(ct))
            {
                // TDatatype is unconstrained, so for a non-nullable value type this check is never
                // true and only reference or nullable types are filtered here.
                if (datatype is null)
                {
                    // This uses the class-wide Log rather than a tagged one, so the warning does
                    // not name the public method that started the retrieval.
                    Log.Warning("Received a null datatype from request handler");
                    continue;
                }

                // converter runs inline for each item. If it throws, the exception reaches the
                // caller's MoveNextAsync and enumeration stops.
                yield return converter(datatype);
            }
        }

        /// <summary>
        /// This is the alert version of the helper. Each source element is a (datatype, parameters)
        /// pair, and the pair is skipped if either half is null. For example, (A, p1), (B, null),
        /// (null, p2) yields only converter(A, p1) and logs two warnings.
        /// </summary>
        private async IAsyncEnumerable<TStamped> AlertRetrievalHelperAsync<TDatatype, TParam, TStamped>(
            Func<CancellationToken, IAsyncEnumerable<(TDatatype?, TParam?)>> retrieve,
            Func<TDatatype, TParam, TStamped> converter,
            [EnumeratorCancellation] CancellationToken ct)
        {
            // Tuple deconstruction lets both halves be checked separately before converter
            // receives them as non-null values.
            await foreach ((TDatatype? datatype, TParam? param) in retrieve(ct))
            {
                // A missing datatype is checked first, so a pair where both halves are null logs
                // only the datatype warning.
                if (datatype is null)
                {
                    Log.Warning("Received a null datatype from request handler");
                    continue;
                }

                // Parameters are required. A pair with a datatype but no parameters is dropped
                // rather than converted with a default.
                if (param is null)
                {
                    Log.Warning("Received a null parameters from request handler");
                    continue;
                }

                // converter exceptions propagate to the enumerating caller and end the stream, as
                // in the analysis helper.
                yield return converter(datatype, param);
            }
        }

        /// <summary>
        /// Adapts a client Action to IObserver&lt;IAlertDatatypeItem&gt; for typed alerts. Each raw
        /// item is paired with the same parameters given at construction. OnCompleted and OnError
        /// are empty, so the callback sees only items and learns nothing of completion or errors
        /// from the source.
        /// </summary>
        private class ActionObserver<T, TParam> : IObserver<IAlertDatatypeItem>
                                                  where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
                                                  where TParam : IAlertParameters
        {
            /// <summary>
            /// This is the client's Action, invoked once per OnNext with a newly built stamped
            /// item.
            /// </summary>
            private readonly Action<StampedAlertDatatypeItem<T, TParam>> _callback;
            private readonly IDtpLog _log;
            /// <summary>
            /// These parameters are fixed for the observer's lifetime and attached to every item it
            /// delivers.
            /// </summary>
            private readonly TParam _parameters;

            public ActionObserver(Action<StampedAlertDatatypeItem<T, TParam>> callback, TParam parameters, IDtpLog log)
            {
                _callback   = callback;
                _log        = log;
                _parameters = parameters;
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            /// <summary>
            /// Both building the stamped item and running the callback are inside the try block, so
            /// an exception from either is logged and does not propagate to whoever called OnNext.
            /// </summary>
            public void OnNext(IAlertDatatypeItem value)
            {
                try
                {
                    // A new StampedAlertDatatypeItem is built for each value, so the callback
                    // never receives the raw IAlertDatatypeItem.
                    _callback(new StampedAlertDatatypeItem<T, TParam>(value, _parameters));
                }
                catch (Exception ex)
                {
                    // Interpolating ex writes its full ToString output, including the stack trace,
                    // at warning level.
                    _log.Warning($"An exception was thrown by a client callback: {ex}");
                }
            }
        }

        /// <summary>
        /// The untyped observer for subscriptions made with a runtime Type. It stores the Type so
        /// each stamped item can record which alert datatype it holds, and it accepts null
        /// parameters.
        /// </summary>
        private class ActionObserver : IObserver<IAlertDatatypeItem>
        {
            /// <summary>
            /// _alertType is passed into every StampedAlertDatatypeItem this observer creates.
            /// </summary>
            private readonly Type                  _alertType;
            private readonly Action<StampedAlertDatatypeItem> _callback;
            private readonly IDtpLog               _log;
            /// <summary>
            /// This field is nullable, unlike the typed observer's TParam, and a null value is
            /// passed as is to each stamped item.
            /// </summary>
            private readonly IAlertParameters?     _parameters;

            public ActionObserver(Type type, Action<StampedAlertDatatypeItem> callback, IAlertParameters? parameters, IDtpLog log)
            {
                _alertType      = type;
                _callback       = callback;
                _log            = log;
                _parameters     = parameters;
            }

            public void OnCompleted()
            {
            }

            public void OnError(Exception error)
            {
            }

            /// <summary>
            /// Like the typed observer, it catches and logs any exception from item construction or
            /// the callback.
            /// </summary>
            public void OnNext(IAlertDatatypeItem value)
            {
                try
                {
                    // The raw value, the stored parameters and the alert Type are combined into
                    // one stamped item for each notification.
                    _callback(new StampedAlertDatatypeItem(value, _parameters, _alertType));
                }
                catch (Exception ex)
                {
                    // The warning is written to the log given at construction, not to the SDK's
                    // class-wide Log.
                    _log.Warning($"An exception was thrown by a client callback: {ex}");
                }
            }
        }

        /// <summary>
        /// Resolves the DatatypeId from T and asks the handler to end this client's alert
        /// subscription for that datatype and item. Readiness is awaited first, so the handler is
        /// not called on a client that is not ready.
        /// </summary>
        private async Task UnsubscribeFromAlertsAsync<T>(ItemId itemId, CancellationToken ct)
                                                                         where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            (DatatypeId id, _) = GetIdAndParser<T>();

            // The trace line records the resolved DatatypeId, which ties the log entry to the
            // handler call below.
            Log.Trace($"{nameof(UnsubscribeFromAlertsAsync)}: unsubscribing from alert {id}.");
            // ClientAppId identifies this client to the handler, so only this client's
            // subscription for the given datatype and item is targeted.
            await RequestHandler.UnsubscribeFromAlertsAsync(ClientAppId, id, itemId, ct).ConfigureAwait(false);
        }
        /// <summary>
        /// This is the runtime-Type counterpart. Id resolution happens at run time in
        /// GetIdAndParser(type) instead of through generic constraints.
        /// </summary>
        private async Task UnsubscribeFromAlertsAsync(Type type, ItemId itemId, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct).ConfigureAwait(false);
            (DatatypeId id, _) = GetIdAndParser(type);

            // This Trace overload is given the DatatypeId as a separate first argument, besides
            // having it in the message text.
            Log.Trace(id, $"{nameof(UnsubscribeFromAlertsAsync)}: unsubscribing from alert {id}.");
            await RequestHandler.UnsubscribeFromAlertsAsync(ClientAppId, id, itemId, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// The returned delegate takes no token from the call that created it, so a token that
        /// call was given and that is cancelled later does not stop the cancel request.
        /// ClientAppId is read when the delegate runs.
        /// </summary>
        private CancelCustomAlertRequest CreateCancelRequestDelegate(DatatypeId datatypeId, ItemId itemId)
        {
            // The datatypeId and itemId captured when the delegate is created are reused each time
            // it is invoked, and each invocation makes a new handler call.
            return async () => await RequestHandler.CancelCustomAlertRequestAsync(ClientAppId, datatypeId, itemId, CancellationToken.None).ConfigureAwait(false);
        }
    }
}
