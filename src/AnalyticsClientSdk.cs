using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf;
using Newtonsoft.Json;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.Client.Framework.Interfaces;

namespace Torritix.TechHub.Client.Analytics
{
    /// <summary>
    /// SDK for working with analytic processing.
    /// This class is a wrapper for the analytic database IClientRequestHandler interface.
    /// </summary>
    [DtpPlugin(Id, Name, Description)]
    [DtpPublisher]
    [PluginRequires(Id = "{e42712de-b325-4513-961f-46d454d00e43}", Version = "2.2.1.7452", AllowDynamicResolving = true)]
    [DependencyKnownTypes(typeof(IClientRequestHandler))]
    [Obsolete("Please use the IAnalyticsClientSdk interface instead of the AnalyticsClientSdk class", false)]
    public sealed partial class AnalyticsClientSdk : BaseClientSdk<IClientRequestHandler>, IAnalyticsClientSdk
    {
        /// <summary>
        /// This Id is used in the plugin attribute above, so changing it changes how the host
        /// identifies this plugin.
        /// </summary>
        private const string Id = "{30adf183-867b-4b30-8f61-691678321076}";
        private const string Name = "DTP Analytic Client SDK";
        private const string LogId = "ASYS_SDK";
        private const string Description = "DTP Analytics Software Development Kit";

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalyticsClientSdk" /> class.
        /// This is called by DCF and is NOT meant to be called by you.  Even if I tell you that
        /// you can.
        /// </summary>
        public AnalyticsClientSdk(IAgent agent) : base(agent, LogId)
        {
        }

        #region analysis
        /// <summary>
        /// Runs custom analysis on <paramref name="itemId"/> from <paramref name="fromTime"/> to
        /// <paramref name="toTime"/>.  Returns a stream of <typeparamref name="T"/> updates.
        /// </summary>
        /// <typeparam name="T">The analysis datatype to run.</typeparam>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="fromTime">The starting time to analyze from.</param>
        /// <param name="toTime">The ending time to analyze to.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of updates.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if <paramref name="fromTime"/> > <paramref name="toTime"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RunCustomAnalysisAsync<T>(ItemId itemId,
            DateTimeOffset fromTime, DateTimeOffset toTime, [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<T>, new()
        {
            // The generic overload delegates to the Type overload so the readiness wait and the
            // backend call live in one place. Each stamped item is then narrowed to T.
            await foreach (StampedAnalysisDatatypeItem item in RunCustomAnalysisAsync(typeof(T), itemId, fromTime, toTime, ct))
            {
                // The untyped item was stamped with typeof(T), so narrowing it back to T matches
                // the type the stream was requested for.
                yield return item.AsTypeSafe<T>();
            }

            yield break;
        }

        /// <summary>
        /// Runs daily analysis on <paramref name="itemId"/> on <paramref name="analysisDate"/>.
        /// Returns a stream of <typeparamref name="T"/> updates.
        /// </summary>
        /// <typeparam name="T">The analysis datatype to run.</typeparam>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="analysisDate">The day to analyze.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of updates.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RunDailyAnalysisAsync<T>(ItemId itemId,
            DateOnly analysisDate, [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<T>, new()
        {
            await foreach (StampedAnalysisDatatypeItem item in RunDailyAnalysisAsync(typeof(T), itemId, analysisDate, ct))
            {
                yield return item.AsTypeSafe<T>();
            }

            yield break;
        }

        /// <summary>
        /// Runs daily analysis on <paramref name="itemId"/> on <paramref name="analysisDate"/>.
        /// Returns a stream of <paramref name="type"/> updates.
        /// </summary>
        /// <param name="type">The analysis datatype to run.</param>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="analysisDate">The day to analyze.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of updates.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="type"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="type"/> does not revolve
        /// around <paramref name="itemId"/>'s type or if <paramref name="type"/> is not daily analysis.</exception>
        public async IAsyncEnumerable<StampedAnalysisDatatypeItem> RunDailyAnalysisAsync(Type type, ItemId itemId,
            DateOnly analysisDate, [EnumeratorCancellation] CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            await foreach (IAnalysisDatatypeItem item in RequestHandler.RunDailyAnalysisAsync(type, itemId, analysisDate, ct))
            {
                yield return new StampedAnalysisDatatypeItem(item, type);
            }

            yield break;
        }

        /// <summary>
        /// Runs weekly analysis on <paramref name="itemId"/> on the week containing <paramref name="firstDayOfWeek"/>.
        /// Returns a stream of <typeparamref name="T"/> updates.
        /// </summary>
        /// <typeparam name="T">The analysis datatype to run.</typeparam>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="firstDayOfWeek">The day to analyze.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of updates.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RunWeeklyAnalysisAsync<T>(ItemId itemId,
            DateOnly firstDayOfWeek, [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<T>, new()
        {
            await foreach (StampedAnalysisDatatypeItem item in RunWeeklyAnalysisAsync(typeof(T), itemId, firstDayOfWeek, ct))
            {
                yield return item.AsTypeSafe<T>();
            }

            yield break;
        }

        /// <summary>
        /// Runs weekly analysis on <paramref name="itemId"/> on the week containing <paramref name="firstDayOfWeek"/>.
        /// Returns a stream of <paramref name="type"/> updates.
        /// </summary>
        /// <param name="type">The analysis datatype to run.</param>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="firstDayOfWeek">The day to analyze.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of updates.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="type"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="type"/> does not revolve
        /// around <paramref name="itemId"/>'s type or if <paramref name="type"/> is not weekly analysis.</exception>
        public async IAsyncEnumerable<StampedAnalysisDatatypeItem> RunWeeklyAnalysisAsync(Type type, ItemId itemId,
            DateOnly firstDayOfWeek, [EnumeratorCancellation] CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            await foreach (IAnalysisDatatypeItem item in RequestHandler.RunWeeklyAnalysisAsync(type, itemId, firstDayOfWeek, ct))
            {
                yield return new StampedAnalysisDatatypeItem(item, type);
            }

            yield break;
        }
        #endregion

        #region alert
        #region run alert
        /// <summary>
        /// Runs <typeparamref name="T"/> analysis using the default alert parameters on <paramref name="itemId"/>
        /// from <paramref name="fromTime"/> to <paramref name="toTime"/>.  Returns a stream of
        /// <typeparamref name="TParam"/> parameters and <typeparamref name="T"/> results.
        /// </summary>
        /// <typeparam name="T">The alert datatype to run.</typeparam>
        /// <typeparam name="TParam">The alert parameters type.</typeparam>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="fromTime">The starting time to analyze from.</param>
        /// <param name="toTime">The ending time to analyze to.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of parameters and results.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if <paramref name="fromTime"/> > <paramref name="toTime"/>, or if <typeparamref name="TParam"/>
        /// does not match <typeparamref name="T"/>'s expected parameter type.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RunDefaultAlertAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
            [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
            where TParam : IAlertParameters
        {
            await foreach (StampedAlertDatatypeItem item in RunDefaultAlertAsync(typeof(T), itemId, fromTime, toTime, ct))
            {
                yield return item.AsTypeSafe<T, TParam>();
            }

            yield break;
        }


        /// <summary>
        /// Runs <paramref name="type"/> analysis using the default alert parameters on <paramref name="itemId"/>
        /// from <paramref name="fromTime"/> to <paramref name="toTime"/>.  Returns a stream of
        /// default parameters and <paramref name="type"/> results.
        /// </summary>
        /// <param name="type">The alert datatype to run.</param>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="fromTime">The starting time to analyze from.</param>
        /// <param name="toTime">The ending time to analyze to.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of parameters and results.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="type"/>, or
        /// if <paramref name="fromTime"/> > <paramref name="toTime"/>, or if <paramref name="type"/>
        /// is not an alert datatype.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="type"/> does not revolve
        /// around <paramref name="itemId"/>'s datatype ID.</exception>
        public async IAsyncEnumerable<StampedAlertDatatypeItem> RunDefaultAlertAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime,
            [EnumeratorCancellation] CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            await foreach (IAlertDatatypeItem item in RequestHandler.RunDefaultAlertAsync(type, itemId, fromTime, toTime, ct))
            {
                yield return new StampedAlertDatatypeItem(item, ((IMetadataProvider<IAlertDatatypeMetadata>)Activator.CreateInstance(type)!).Metadata.DefaultAlertParameters, type);
            }

            yield break;
        }

        /// <summary>
        /// Runs <typeparamref name="T"/> analysis with the specified parameters on <paramref name="itemId"/>
        /// from <paramref name="fromTime"/> to <paramref name="toTime"/>.  Returns a stream of
        /// <typeparamref name="TParam"/> parameters and <typeparamref name="T"/> results.
        /// </summary>
        /// <typeparam name="T">The alert datatype to run.</typeparam>
        /// <typeparam name="TParam">The alert parameters type.</typeparam>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="fromTime">The starting time to analyze from.</param>
        /// <param name="toTime">The ending time to analyze to.</param>
        /// <param name="parameter">The parameters to analyze with.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of parameters and results.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if <paramref name="fromTime"/> > <paramref name="toTime"/>, or if <typeparamref name="TParam"/>
        /// does not match <typeparamref name="T"/>'s expected parameter type.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RunCustomAlertAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, TParam parameter,
            [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
            where TParam : IAlertParameters
        {
            await foreach (StampedAlertDatatypeItem item in RunCustomAlertAsync(typeof(T), itemId, fromTime, toTime, parameter, ct))
            {
                yield return item.AsTypeSafe<T, TParam>();
            }

            yield break;
        }

        /// <summary>
        /// Runs <paramref name="type"/> analysis with the specified parameters on <paramref name="itemId"/>
        /// from <paramref name="fromTime"/> to <paramref name="toTime"/>.  Returns a stream of
        /// the specified
        /// parameters and <paramref name="type"/> results.
        /// </summary>
        /// <param name="type">The alert datatype to run.</param>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="fromTime">The starting time to analyze from.</param>
        /// <param name="toTime">The ending time to analyze to.</param>
        /// <param name="parameter">The parameters to analyze with.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of parameters and results.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="type"/>, or
        /// if <paramref name="fromTime"/> > <paramref name="toTime"/>, or if the type of <paramref name="parameter"/>
        /// does not match <paramref name="type"/>'s expected parameter type, or if <paramref name="type"/>
        /// is not an alert datatype.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="type"/> does not revolve
        /// around <paramref name="itemId"/>'s datatype ID.</exception>
        public async IAsyncEnumerable<StampedAlertDatatypeItem> RunCustomAlertAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, IAlertParameters parameter,
            [EnumeratorCancellation] CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            await foreach (IAlertDatatypeItem item in RequestHandler.RunCustomAlertAsync(type, itemId, fromTime, toTime, parameter, ct))
            {
                yield return new StampedAlertDatatypeItem(item, parameter, type);
            }

            yield break;
        }

        /// <summary>
        /// Runs a default alert on the specified day and time on <paramref name="itemId"/>.  Returns
        /// a stream of <typeparamref name="TParam"/> parameters and <typeparamref name="T"/> results.
        /// </summary>
        /// <typeparam name="T">The alert datatype to run.</typeparam>
        /// <typeparam name="TParam">The alert parameters type.</typeparam>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of parameters and results.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if <typeparamref name="T"/> is not daily alert, or if <typeparamref name="TParam"/>
        /// does not match <typeparamref name="T"/>'s expected parameter type.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RunDefaultDailyAlertAsync<T, TParam>(ItemId itemId, DateOnly alertDate,
            [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
            where TParam : IAlertParameters
        {
            await foreach (StampedAlertDatatypeItem item in RunDefaultDailyAlertAsync(typeof(T), itemId, alertDate, ct))
            {
                yield return item.AsTypeSafe<T, TParam>();
            }

            yield break;
        }


        /// <summary>
        /// Runs a default alert on the specified day and time on <paramref name="itemId"/>.  Returns
        /// a stream of default parameters and <paramref name="type"/> results.
        /// </summary>
        /// <param name="type">The alert datatype to run.</param>
        /// <param name="itemId">The item ID to analyze.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of parameters and results.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="type"/>, or
        /// if <paramref name="type"/> is not an alert datatype, or if <paramref name="type"/>
        /// is not a daily alert datatype.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="type"/> does not revolve
        /// around <paramref name="itemId"/>'s datatype ID.</exception>
        public async IAsyncEnumerable<StampedAlertDatatypeItem> RunDefaultDailyAlertAsync(Type type, ItemId itemId, DateOnly alertDate,
            [EnumeratorCancellation] CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            await foreach (IAlertDatatypeItem item in RequestHandler.RunDefaultDailyAlertAsync(type, itemId, alertDate, ct))
            {
                yield return new StampedAlertDatatypeItem(item, ((IMetadataProvider<IAlertDatatypeMetadata>)Activator.CreateInstance(type)!).Metadata.DefaultAlertParameters, type);
            }

            yield break;
        }

        #endregion

        #region register alert
        /// <summary>
        /// Registers the specified parameters that will be used for future custom alerts on <paramref name="itemId"/>.
        /// Returns a <see cref="CustomAlertRequest{TParam}"/>, containing the parameters and a
        /// function to cancel the request.
        /// </summary>
        /// <typeparam name="T">The alert datatype.</typeparam>
        /// <typeparam name="TParam">The alert parameter type.</typeparam>
        /// <param name="itemId">The item ID the parameters will be used for.</param>
        /// <param name="parameters">The alert parameters to register.</param>
        /// <param name="duration">Duration of the custom alert request/validity for this custom alert.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A <see cref="CustomAlertRequest{TParam}"/>, containing the parameters and a
        /// function to cancel the request.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if <typeparamref name="TParam"/> does not match <typeparamref name="T"/>'s
        /// expected parameter type.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async Task<CustomAlertRequest<TParam>> RegisterCustomAlertParametersAsync<T, TParam>(ItemId itemId, TParam parameters, TimeSpan duration, CancellationToken ct)
            where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
            where TParam : IAlertParameters
        {
            await EnsureReadinessAsync(ct);

            (DatatypeId id, _) = GetIdAndParser<T>();
            // A throwaway T is built only to read its metadata. The check is exact type equality,
            // so a TParam derived from the expected parameter type is still rejected.
            Type expectedType = new T().Metadata.AlertParametersType;
            if (typeof(TParam) != expectedType)
            {
                // This is thrown after the readiness wait but before anything is sent to the
                // backend, so a mismatched parameter type never registers a request.
                throw new ArgumentException($"Cannot register parameters of type {typeof(TParam).Name} for alert type " +
                    $"{typeof(T).Name}");
            }

            CustomAlertRequestId requestId = await RequestHandler.RegisterCustomAlertRequestAsync(ClientAppId, id,
                itemId, parameters, duration, ct);

            // The request time is taken after the backend call returns. It is the client's UTC
            // clock once the registration was accepted, not the moment it was sent.
            DateTimeOffset requestTime = DateTimeOffset.UtcNow;

            // The local record is built from the caller's parameters and duration plus the
            // backend's request id. Nothing in it is read back from the backend.
            CustomAlertRequestData data = CustomAlertRequestData.Create(ClientAppId, id, itemId,
               parameters, requestId, requestTime, duration);

            // The cancel delegate is keyed by datatype id and item id, not by the request id. It
            // does not capture the ct passed here, since it is invoked after this call has ended.
            return new CustomAlertRequest<TParam>(data, CreateCancelRequestDelegate(id, itemId));
        }

        /// <summary>
        /// Registers the specified parameters that will be used for future custom alerts on <paramref name="itemId"/>.
        /// Returns a <see cref="CustomAlertRequest"/>, containing the parameters and a
        /// function to cancel the request.
        /// </summary>
        /// <param name="datatypeType">The alert datatype.</param>
        /// <param name="itemId">The item ID the parameters will be used for.</param>
        /// <param name="parameters">The alert parameters to register.</param>
        /// <param name="duration">Duration of the custom alert request/validity for this custom alert.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A <see cref="CustomAlertRequest"/>, containing the parameters and a
        /// function to cancel the request.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="datatypeType"/>, or
        /// if the specified <paramref name="parameters"/>, type does not match <paramref name="datatypeType"/>'s
        /// expected parameter type.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="datatypeType"/> does not revolve
        /// around <paramref name="itemId"/>'s datatype ID.</exception>
        public async Task<CustomAlertRequest> RegisterCustomAlertParametersAsync(Type datatypeType, ItemId itemId, IAlertParameters parameters, TimeSpan duration, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            (DatatypeId id, _) = GetIdAndParser(datatypeType);
            // The parameterless constructor of datatypeType is used only to reach its metadata. A
            // type without one throws from Activator before any backend call. A type whose
            // instance does not satisfy the metadata interface fails here instead of producing an
            // expected type.
            Type? expectedType = (Activator.CreateInstance(datatypeType) as IMetadataProvider<IAlertDatatypeMetadata>)
                !.Metadata.AlertParametersType;
            Type actualType = parameters.GetType();
            // This uses the runtime type of the parameters, so an instance of a subclass of the
            // expected type does not match. A null expected type never equals a real runtime type,
            // so that case also ends in the ArgumentException.
            if (actualType != expectedType)
            {
                throw new ArgumentException($"Cannot find parameters of type {actualType.Name} for alert type " +
                    $"{datatypeType.Name}");
            }

            CustomAlertRequestId requestId = await RequestHandler.RegisterCustomAlertRequestAsync(ClientAppId, id,
                itemId, parameters, duration, ct);

            DateTimeOffset requestTime = DateTimeOffset.UtcNow;

            CustomAlertRequestData data = CustomAlertRequestData.Create(ClientAppId, id, itemId, parameters,
                requestId, requestTime, duration);

            // This works like the generic overload. The cancel delegate is keyed by datatype and
            // item and does not capture this call's token.
            return new CustomAlertRequest(data, CreateCancelRequestDelegate(id, itemId));
        }

        /// <summary>
        /// Retrieves a list of registered <see cref="CustomAlertRequest{TParam}"/>s for the supplied
        /// <typeparamref name="T"/> and <paramref name="itemId"/>. Returns a stream of
        /// <see cref="CustomAlertRequest{TParam}"/>s on registered parameters for custom alerts.
        /// </summary>
        /// <typeparam name="T">The alert datatype.</typeparam>
        /// <typeparam name="TParam">The alert parameter type.</typeparam>
        /// <param name="itemId">The item ID the parameters will be used for.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of <see cref="CustomAlertRequest{TParam}"/>s on registered parameters for custom alerts</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if <typeparamref name="TParam"/> does not match <typeparamref name="T"/>'s
        /// expected parameter type.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async IAsyncEnumerable<CustomAlertRequest<TParam>> RetrieveCustomAlertRequestAsync<T, TParam>(ItemId itemId, [EnumeratorCancellation] CancellationToken ct)
            where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
            where TParam : IAlertParameters
        {
            (CustomAlertRequestId RequestId, TParam Parameters, DateTimeOffset RequestTime, TimeSpan Duration)
                [] results = await RetrieveCustomAlertRequestsAsync<T, TParam>(itemId, ct);

            // The full result array is fetched before the first item is yielded, so the backend
            // work happens on the first MoveNextAsync. An empty array yields an empty stream.
            foreach ((CustomAlertRequestId id, TParam parms, DateTimeOffset time, TimeSpan duration) in results)
            {
                // Each request gets its own cancel delegate. All of them are keyed by the same
                // datatype and item id, not by the individual request id.
                yield return new CustomAlertRequest<TParam>(CustomAlertRequestData
                    .Create(ClientAppId, DatatypeId.Lookup<T>(), itemId, parms, id, time, duration),
                    CreateCancelRequestDelegate(DatatypeId.Lookup<T>(), itemId));
            }

            yield break;
        }

        /// <summary>
        /// Retrieves a list of registerd <see cref="CustomAlertRequest"/>s for the supplied
        /// <paramref name="datatypeType"/> and <paramref name="itemId"/>. Returns a stream of
        /// <see cref="CustomAlertRequest"/>s on registered parameters for custom alerts.
        /// </summary>
        /// <param name="datatypeType">The alert datatype.</param>
        /// <param name="itemId">The item ID the parameters will be used for.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of <see cref="CustomAlertRequest"/>s on registered parameters for custom alerts</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="datatypeType"/>, or
        /// if the specified <paramref name="datatypeType"/> does not revolve around the metadata type returned by
        /// the specified <paramref name="datatypeType"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="datatypeType"/> does not revolve
        /// around <paramref name="itemId"/>'s datatype ID.</exception>
        public async IAsyncEnumerable<CustomAlertRequest> RetrieveCustomAlertRequestAsync(Type datatypeType, ItemId itemId, [EnumeratorCancellation] CancellationToken ct)
        {
            (CustomAlertRequestId RequestId, IAlertParameters Parameters, DateTimeOffset RequestTime, TimeSpan Duration)
                [] results = await RetrieveCustomAlertRequestsAsync(datatypeType, itemId, ct);

            foreach ((CustomAlertRequestId id, IAlertParameters parms, DateTimeOffset time, TimeSpan duration) in results)
            {
                // The datatype id is looked up again for each element and for each cancel
                // delegate. The lookup depends only on datatypeType, so every element shares the
                // same id.
                yield return new CustomAlertRequest(CustomAlertRequestData
                    .Create(ClientAppId, DatatypeId.Lookup(datatypeType), itemId, parms, id, time, duration),
                    CreateCancelRequestDelegate(DatatypeId.Lookup(datatypeType), itemId));
            }

            yield break;
        }
        #endregion

        /// <summary>
        /// Reads the live custom alert requests of this client for <typeparamref name="T"/> and
        /// <paramref name="itemId"/> from the backend, with their parameters as <typeparamref name="TParam"/>.
        /// </summary>
        private async Task<(CustomAlertRequestId RequestId, TParam Parameters, DateTimeOffset RequestTime, TimeSpan Duration)[]>
            RetrieveCustomAlertRequestsAsync<T, TParam>(ItemId itemId, CancellationToken ct)
            where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
            where TParam : IAlertParameters
        {
            await EnsureReadinessAsync(ct);

            (DatatypeId id, _) = GetIdAndParser<T>();
            var requests = await RequestHandler.RetrieveCustomAlertRequestsAsync(ClientAppId, id, itemId, ct);
            return requests.Select(r => (r.RequestId, ConvertStringToParams<TParam>(r.Parameters)!, r.RequestTime, r.Duration)).ToArray();
        }

        /// <summary>
        /// Reads the live custom alert requests of this client for <paramref name="datatypeType"/> and
        /// <paramref name="itemId"/> from the backend, with their parameters as the datatype's parameters class.
        /// </summary>
        private async Task<(CustomAlertRequestId RequestId, IAlertParameters Parameters, DateTimeOffset RequestTime, TimeSpan Duration)[]>
            RetrieveCustomAlertRequestsAsync(Type datatypeType, ItemId itemId, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            (DatatypeId id, _) = GetIdAndParser(datatypeType);
            Type parametersType = ((IMetadataProvider<IAlertDatatypeMetadata>)Activator.CreateInstance(datatypeType)!).Metadata.AlertParametersType;
            var requests = await RequestHandler.RetrieveCustomAlertRequestsAsync(ClientAppId, id, itemId, ct);
            return requests.Select(r => (r.RequestId, ConvertStringToParams(parametersType, r.Parameters)!, r.RequestTime, r.Duration)).ToArray();
        }

        /// <summary>
        /// Converts the given string into <typeparamref name="TParam"/>.  This is useful when
        /// trying to use the default analysis overloads that accepts an ordered pair of parameter
        /// and reading.  This will deserialize the parameter string into <typeparamref name="TParam"/>,
        /// allowing you to perform custom analysis.
        /// </summary>
        /// <typeparam name="TParam">The alert parameter type.</typeparam>
        /// <param name="paramString">A string that is valid for <typeparamref name="TParam"/>.</param>
        /// <returns>A <typeparamref name="TParam"/> instance.</returns>
        private TParam? ConvertStringToParams<TParam>(string paramString) where TParam : IAlertParameters
        {
            // Newtonsoft returns null or default for the JSON literal null, which is why the
            // result is nullable.
            return JsonConvert.DeserializeObject<TParam>(paramString);
        }

        /// <summary>
        /// Converts the given string into an instance of <paramref name="parametersType"/>.
        /// This is useful when delegating runtime data types to the analytic client and you only
        /// have a server item received from a query.  This allows you to generically turn strings
        /// into the necessary data type.
        /// </summary>
        /// <param name="parametersType">The type to deserialize into.</param>
        /// <param name="paramString">A string that is valid for <paramref name="parametersType"/>.</param>
        /// <returns>The deserialized alert parameters.</returns>
        private IAlertParameters? ConvertStringToParams(Type parametersType, string paramString)
        {
            // The non-generic DeserializeObject returns object. The cast throws
            // InvalidCastException if parametersType does not implement IAlertParameters, and it
            // yields null for the JSON literal null.
            return (IAlertParameters?)JsonConvert.DeserializeObject(paramString, parametersType);
        }
        #endregion

        #region subscribe alert
        /// <summary>
        /// Subscribes for the default alerts for the supplied <typeparamref name="T"/> and
        /// <paramref name="itemId"/>. Returns a <see cref="Subscription" /> instance which will be
        /// unregistered when disposed or you can un-register by calling
        /// <see cref="BaseClientSdk{TRequestHandler}.UnsubscribeFromAlertsAsync{T}"/>
        /// </summary>
        /// <typeparam name="T">The alert datatype.</typeparam>
        /// <typeparam name="TParam">The alert parameter type.</typeparam>
        /// <param name="itemId">The item ID the subscription applies to.</param>
        /// <param name="callback">A callback function, may be null.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A <see cref="Subscription" /> instance.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if <typeparamref name="T"/> is currently subscribed to <paramref name="itemId"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async Task<Subscription> SubscribeForDefaultAlertsAsync<T, TParam>(ItemId itemId,
            Action<StampedAlertDatatypeItem<T, TParam>> callback, CancellationToken ct)
            where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
            where TParam : IAlertParameters
        {
            await EnsureReadinessAsync(ct);

            (DatatypeId id, _) = GetIdAndParser<T>();
            Log.Trace($"{nameof(SubscribeForDefaultAlertsAsync)}: subscribing for alert {id}.");
            // Metadata exposes the default parameters as IAlertParameters. If the metadata's
            // defaults are not a TParam this cast throws InvalidCastException before any
            // subscription is made.
            TParam defaultAlertParameters = (TParam)new T().Metadata.DefaultAlertParameters;
            // The observer is given the default parameters so every callback item is stamped with
            // them. The backend itself is asked only for default alerts on this datatype and item.
            await RequestHandler.SubscribeForDefaultAlertsAsync(ClientAppId, id, itemId,
                new ActionObserver<T, TParam>(callback, defaultAlertParameters, Log), ct);

            // The returned Subscription does not throw when unsubscribing fails. The failure is
            // logged as a warning and reported as false.
            return CreateSubscription(new CancelSubscription(async () =>
            {
                try
                {
                    // The subscribe-time token is not used: disposing comes after that call has
                    // ended, and its token may have been cancelled since.
                    await UnsubscribeFromAlertsAsync<T>(itemId, CancellationToken.None);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warning(id, $"Failed to unsubscribe from alert: {ex}");
                    return false;
                }
            }));
        }

        /// <summary>
        /// Subscribes for the default alerts for the supplied <paramref name="type"/> and
        /// <paramref name="itemId"/>. Returns a <see cref="Subscription" /> instance which will be
        /// unregistered when disposed or you can unregister by calling
        /// <see cref="BaseClientSdk{TRequestHandler}.UnsubscribeFromAlertsAsync{T}"/>
        /// </summary>
        /// <param name="type">The alert datatype.</param>
        /// <param name="itemId">The item ID the subscription applies to.</param>
        /// <param name="callback">A callback function, may be null.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A <see cref="Subscription" /> instance.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="type"/>, or
        /// if <paramref name="type"/> is currently subscribed to <paramref name="itemId"/>, or if <paramref name="type"/>
        /// is not an alert datatype.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="type"/> does not revolve
        /// around <paramref name="itemId"/>'s datatype ID.</exception>
        public async Task<Subscription> SubscribeForDefaultAlertsAsync(Type type, ItemId itemId,
            Action<StampedAlertDatatypeItem> callback, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            (DatatypeId id, _) = GetIdAndParser(type);
            Log.Trace($"{nameof(SubscribeForDefaultAlertsAsync)}: subscribing for alert {id}.");
            // The cast is a hard cast, so a type that does not implement the alert metadata
            // provider throws InvalidCastException. A type without a parameterless constructor
            // throws from Activator. Both happen before the backend is contacted.
            var defaultAlertParameters = ((IMetadataProvider<IAlertDatatypeMetadata>)Activator.CreateInstance(type)!)
                .Metadata.DefaultAlertParameters;

            // The untyped observer carries the Type so it can stamp each raw item for the untyped
            // callback.
            await RequestHandler.SubscribeForDefaultAlertsAsync(ClientAppId, id, itemId,
                new ActionObserver(type, callback, defaultAlertParameters, Log), ct);

            return CreateSubscription(new CancelSubscription(async () =>
            {
                try
                {
                    // This has the same rules as the generic version. It does not use the
                    // subscribe-time token, and any failure becomes a logged warning and a false result.
                    await UnsubscribeFromAlertsAsync(type, itemId, CancellationToken.None);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warning(id, $"Failed to unsubscribe from alert: {ex}");
                    return false;
                }
            }));
        }

        /// <summary>
        /// Subscribes for the custom alerts for the supplied <typeparamref name="T"/> and
        /// <paramref name="itemId"/>. Returns a <see cref="Subscription" /> instance which will be
        /// unregistered when disposed or you can unregister by calling
        /// <see cref="BaseClientSdk{TRequestHandler}.UnsubscribeFromAlertsAsync{T}"/>
        /// </summary>
        /// <typeparam name="T">The alert datatype.</typeparam>
        /// <typeparam name="TParam">The alert parameter type.</typeparam>
        /// <param name="itemId">The item ID the subscription applies to.</param>
        /// <param name="callback">A callback function, may be null.</param>
        /// <param name="parameters">The alert parameters to use for the subscription.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A <see cref="Subscription" /> instance.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if the specified <paramref name="parameters"/>, type does not match <typeparamref name="T"/>'s
        /// expected parameter type, or if <typeparamref name="T"/> is currently subscribed to <paramref name="itemId"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async Task<Subscription> SubscribeForCustomAlertsAsync<T, TParam>(ItemId itemId,
            Action<StampedAlertDatatypeItem<T, TParam>> callback, TParam parameters, CancellationToken ct)
            where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
            where TParam : IAlertParameters
        {
            await EnsureReadinessAsync(ct);

            (DatatypeId id, _) = GetIdAndParser<T>();
            Log.Trace($"{nameof(SubscribeForCustomAlertsAsync)}: subscribing for alert {id}.");
            // The same parameters go both to the backend and to the observer, so callback items
            // are stamped with exactly what the caller supplied. Unlike registration, no local
            // check compares the parameter type with the metadata here.
            await RequestHandler.SubscribeForCustomAlertsAsync(ClientAppId, id, itemId, parameters,
                new ActionObserver<T, TParam>(callback, parameters, Log), ct);

            return CreateSubscription(new CancelSubscription(async () =>
            {
                try
                {
                    // Unsubscribing is by datatype and item only, so it does not distinguish
                    // custom from default alert subscriptions on the same pair.
                    await UnsubscribeFromAlertsAsync<T>(itemId, CancellationToken.None);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warning(id, $"Failed to unsubscribe from alert: {ex}");
                    return false;
                }
            }));
        }

        /// <summary>
        /// Subscribes for the custom alerts for the supplied <paramref name="type"/> and
        /// <paramref name="itemId"/>. Returns a <see cref="Subscription" /> instance which will be
        /// unregistered when disposed or you can unregister by calling
        /// <see cref="BaseClientSdk{TRequestHandler}.UnsubscribeFromAlertsAsync{T}"/>
        /// </summary>
        /// <param name="type">The alert datatype.</param>
        /// <param name="itemId">The item ID the subscription applies to.</param>
        /// <param name="callback">A callback function, may be null.</param>
        /// <param name="parameters">The alert parameters to use for the subscription.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A <see cref="Subscription" /> instance.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="type"/>, or
        /// if the specified <paramref name="parameters"/> type does not match <paramref name="type"/>'s
        /// expected parameter type, or if <paramref name="type"/> is currently subscribed to <paramref name="itemId"/>,
        /// or if <paramref name="type"/> is not an alert datatype.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="type"/> does not revolve
        /// around <paramref name="itemId"/>'s datatype ID.</exception>
        public async Task<Subscription> SubscribeForCustomAlertsAsync(Type type, ItemId itemId,
            Action<StampedAlertDatatypeItem> callback, IAlertParameters parameters, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            (DatatypeId id, _) = GetIdAndParser(type);
            Log.Trace($"{nameof(SubscribeForCustomAlertsAsync)}: subscribing for alert {id}.");

            // The untyped observer gets both the Type and the caller's parameters so it can stamp
            // items for the untyped callback.
            await RequestHandler.SubscribeForCustomAlertsAsync(ClientAppId, id, itemId, parameters,
                new ActionObserver(type, callback, parameters, Log), ct);

            return CreateSubscription(new CancelSubscription(async () =>
            {
                try
                {
                    await UnsubscribeFromAlertsAsync(type, itemId, CancellationToken.None);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warning(id, $"Failed to unsubscribe from alert: {ex}");
                    return false;
                }
            }));
        }
        #endregion

        #region subscribe analysis
        /// <summary>
        /// Subscribes for <typeparamref name="T"/> analytics on the provided
        /// <paramref name="itemId"/>.  Returns a <see cref="Subscription"/> instance which will
        /// be unregistered when disposed or you can un-register by calling
        /// <see cref="BaseClientSdk{TRequestHandler}.UnsubscribeFromAnalysisAsync{T}"/>
        /// </summary>
        /// <typeparam name="T">The analysis datatype.</typeparam>
        /// <param name="itemId">The item ID the subscription applies to.</param>
        /// <param name="consumerCallback">A callback function, may be null.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A <see cref="Subscription"/> instance.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <typeparamref name="T"/>, or
        /// if <typeparamref name="T"/> is currently subscribed to <paramref name="itemId"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <typeparamref name="T"/> does not revolve
        /// around <paramref name="itemId"/>'s type.</exception>
        public async Task<Subscription> SubscribeForAnalysisAsync<T>(ItemId itemId,
            SubscriptionCallback<T, StampedAnalysisDatatypeItem<T>> consumerCallback, CancellationToken ct)
            where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
        {
            // The wait happens here rather than inside SubscribeAsync, so a cancelled ct ends the
            // call before any subscription state is created.
            await EnsureReadinessAsync(ct);
            // The factory builds the typed stamp directly from each raw item, so no Type needs to
            // be carried for later narrowing.
            return await SubscribeAsync<T, StampedAnalysisDatatypeItem<T>, IAnalysisDatatypeItem>(
                itemId, consumerCallback, new CreateStampedDelegate<StampedAnalysisDatatypeItem<T>, IAnalysisDatatypeItem, T>
                (item => new StampedAnalysisDatatypeItem<T>(item)), ct);
        }

        /// <summary>
        /// Subscribes for <paramref name="datatypeType"/> analytics on the provided
        /// <paramref name="itemId"/>.  Returns a <see cref="Subscription"/> instance which will
        /// be unregistered when disposed or you can un-register by calling
        /// <see cref="BaseClientSdk{TRequestHandler}.UnsubscribeFromAnalysisAsync{T}"/>
        /// </summary>
        /// <param name="datatypeType">The analysis datatype.</param>
        /// <param name="itemId">The item ID the subscription applies to.</param>
        /// <param name="consumerCallback">A callback function, may be null.</param>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A <see cref="Subscription"/> instance.</returns>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="itemId"/>'s type does not match <paramref name="datatypeType"/>, or
        /// if <paramref name="datatypeType"/> is currently subscribed to <paramref name="itemId"/>.
        /// </exception>
        /// <exception cref="KeyNotFoundException">Thrown if <paramref name="datatypeType"/> does not revolve
        /// around <paramref name="itemId"/>'s datatype ID.</exception>
        public async Task<Subscription> SubscribeForAnalysisAsync(Type datatypeType, ItemId itemId,
            SubscriptionCallback<StampedAnalysisDatatypeItem> consumerCallback, CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);
            // The lambda captures datatypeType so every raw item is stamped with the type the
            // subscription was made for.
            return await SubscribeAsync<StampedAnalysisDatatypeItem, IAnalysisDatatypeItem>
                (datatypeType, itemId, consumerCallback, new CreateStampedDelegate<StampedAnalysisDatatypeItem, IAnalysisDatatypeItem>
                (item => new StampedAnalysisDatatypeItem(item, datatypeType)), ct);
        }
        #endregion

        #region general
        /// <summary>
        /// Retrieves all analysis metadata registered with the DTP backend.  Returns a stream of metadata instances.
        /// </summary>
        /// <param name="ct">A cancellation token.</param>
        /// <returns>A stream of analysis metadata.</returns>
        public async IAsyncEnumerable<IAnalysisDatatypeMetadata> GetAllAnalysisMetadataAsync([EnumeratorCancellation] CancellationToken ct)
        {
            await EnsureReadinessAsync(ct);

            // The foreach converts each element to the concrete AnalysisDatatypeMetadata, so an
            // element of another metadata type would throw during enumeration.
            await foreach (AnalysisDatatypeMetadata metadata in RequestHandler.GetAllRegisteredAnalysisMetadataAsync(ct))
            {
                yield return metadata;
            }
        }
        #endregion
    }
}
