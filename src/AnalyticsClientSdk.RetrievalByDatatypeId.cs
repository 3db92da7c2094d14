using System.Runtime.CompilerServices;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Analytics.ClientRequestHandler.Interfaces;
using Torritix.TechHub.Common.Attributes;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Validator;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Validator;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf;

namespace Torritix.TechHub.Client.Analytics;



/// <summary>
/// SDK For Client (TechHub) side application for DTP to interact using Analytics
/// </summary>
public sealed partial class AnalyticsClientSdk :
  BaseClientSdk<IClientRequestHandler>, IAnalyticsClientSdk
{


  #region Analysis retrieval
  /// <summary>
  /// Get Client Application Analysis data
  /// </summary>
  /// <typeparam name="T">Type of the Analysis Datatype metadata to get analysis for</typeparam>
  /// <param name="id">Datatype ID, must be either "System" or "Custom" kind, but not "Analysis" or "Alert"</param>
  /// <param name="itemId">Analysis Item ID</param>
  /// <param name="fromTime">Time to collect metrics after</param>
  /// <param name="toTime">Time to collect metrics before</param>
  /// <param name="ct">Cancellation token</param>
  /// <returns>Asynchronous enumerable for returning retrieved datatypes</returns>
  public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveClientAnalysisDataAsync<T>
  (
    DatatypeId id, ItemId itemId,
    DateTimeOffset fromTime,
    DateTimeOffset toTime,
    CancellationToken ct
  ) where
    T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
    =>
    AnalysisRetrievalHelperAsync<IAnalysisDatatypeItem, DatatypelessMetadata, StampedAnalysisDatatypeItem>
    (
      ct => RequestHandler.RetrieveClientAnalysisDataAsync(ClientAppId, id, itemId, fromTime, toTime, ct),
      data => new StampedAnalysisDatatypeItem(data, typeof(T)),
      ct
    );



  /// <summary>
  /// Get Client Application Analysis data for this static day (fromtime is inclusive, totime is exclusive)
  /// </summary>
  /// <typeparam name="T">Type of the Analysis Datatype metadata to get analysis for</typeparam>
  /// <param name="id">Datatype ID, must be either "System" or "Custom" kind, but not "Analysis" or "Alert"</param>
  /// <param name="itemId">Analysis Item ID</param>
  /// <param name="analysisDate">Date of the analysis day</param>
  /// <param name="ct">Cancellation token</param>
  /// <returns>Asynchronous enumerable for returning retrieved datatypes</returns>
  public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveDailyClientAnalysisDataAsync<T>
  (
    DatatypeId id, ItemId itemId,
    DateTimeOffset analysisDate,
    CancellationToken ct
  ) where
    T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
    =>
    AnalysisRetrievalHelperAsync<IAnalysisDatatypeItem, DatatypelessMetadata, StampedAnalysisDatatypeItem>
    (
      ct => RequestHandler.RetrieveDailyClientAnalysisDataAsync(ClientAppId, id, itemId, analysisDate, ct),
      data => new StampedAnalysisDatatypeItem(data, typeof(T)),
      ct
    );





  /// <summary>
  /// Get Analysis data for All Clients
  /// </summary>
  /// <typeparam name="T">Type of the Analysis Datatype metadata to get analysis for</typeparam>
  /// <param name="id">Datatype ID, must be either "System" or "Custom" kind, but not "Analysis" or "Alert"</param>
  /// <param name="itemId">Analysis Item ID</param>
  /// <param name="fromTime">Time to collect metrics after</param>
  /// <param name="toTime">Time to collect metrics before</param>
  /// <param name="ct">Cancellation token</param>
  /// <returns>Asynchronous enumerable for returning retrieved datatypes</returns>
  public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveAnalysisDataAsync<T>
  (
    DatatypeId id, ItemId itemId,
    DateTimeOffset fromTime,
    DateTimeOffset toTime,
    CancellationToken ct
  ) where
    T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
    =>
    AnalysisRetrievalHelperAsync<IAnalysisDatatypeItem, DatatypelessMetadata, StampedAnalysisDatatypeItem>
    (
      ct => RequestHandler.RetrieveAnalysisDataAsync(ClientAppId, id, itemId, fromTime, toTime, ct),
      data => new StampedAnalysisDatatypeItem(data, typeof(T)),
      ct
    );



  /// <summary>
  /// Get Analysis data for All Clients for this static day (fromtime is inclusive, totime is exclusive)
  /// </summary>
  /// <typeparam name="T">Type of the Analysis Datatype metadata to get analysis for</typeparam>
  /// <param name="id">Datatype ID, must be either "System" or "Custom" kind, but not "Analysis" or "Alert"</param>
  /// <param name="itemId">Analysis Item ID</param>
  /// <param name="analysisDate">Date of the analysis day</param>
  /// <param name="ct">Cancellation token</param>
  /// <returns>Asynchronous enumerable for returning retrieved datatypes</returns>
  public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveDailyAnalysisDataAsync<T>
  (
    DatatypeId id, ItemId itemId,
    DateTimeOffset analysisDate,
    CancellationToken ct
  ) where
    T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new()
    =>
    AnalysisRetrievalHelperAsync<IAnalysisDatatypeItem, DatatypelessMetadata, StampedAnalysisDatatypeItem>
    (
      ct => RequestHandler.RetrieveDailyAnalysisDataAsync(ClientAppId, id, itemId, analysisDate, ct),
      data => new StampedAnalysisDatatypeItem(data, typeof(T)),
      ct
    );


  /// <summary>
  /// Get Client Application Alert data
  /// </summary>
  /// <typeparam name="T">Type of the Alert Datatype metadata to get analysis for</typeparam>
  /// <typeparam name="TParam">Type of the Parameter metadata to get called from the Alert metadata to get called</typeparam>
  /// <param name="id">Datatype ID, must be either "System" or "Custom" kind, but not "Analysis" or "Alert"</param>
  /// <param name="itemId">Analysis Item ID</param>
  /// <param name="fromTime">Time to collect metrics after</param>
  /// <param name="toTime">Time to collect metrics before</param>
  /// <param name="ct">Cancellation token</param>
  /// <returns>Asynchronous enumerable for returning retrieved datatypes</returns>
  public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveClientAlertDataAsync<T, TParam>
  (
    DatatypeId id, ItemId itemId,
    DateTimeOffset fromTime,
    DateTimeOffset toTime,
    CancellationToken ct
  ) where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
    where TParam : IAlertParameters
    =>
    AlertRetrievalHelperAsync<IAlertDatatypeItem, TParam, StampedAlertDatatypeItem<T, TParam>>
    (
      (ct) => RequestHandler.RetrieveClientAlertDataAsync(ClientAppId, id, itemId, fromTime, toTime, ct)
        .Select(y => (y.Item1, ConvertStringToParams<TParam>(y.Item2))),
      (data, param) => new StampedAlertDatatypeItem<T, TParam>(data, param),
      ct
    );




  /// <summary>
  /// Get Client Application Alert data for this static day (fromtime is inclusive, totime is exclusive)
  /// </summary>
  /// <typeparam name="T">Type of the Alert Datatype metadata to get analysis for</typeparam>
  /// <typeparam name="TParam">Type of the Parameter metadata to get called from the Alert metadata to get called</typeparam>
  /// <param name="id">Datatype ID, must be either "System" or "Custom" kind, but not "Analysis" or "Alert"</param>
  /// <param name="itemId">Analysis Item ID</param>
  /// <param name="alertDate">Date of the alert day</param>
  /// <param name="ct">Cancellation token</param>
  /// <returns>Asynchronous enumerable for returning retrieved datatypes</returns>
  public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveDailyClientAlertDataAsync<T, TParam>
  (
    DatatypeId id, ItemId itemId,
    DateTimeOffset alertDate,
    CancellationToken ct
  ) where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
    where TParam : IAlertParameters
    =>
    AlertRetrievalHelperAsync<IAlertDatatypeItem, TParam, StampedAlertDatatypeItem<T, TParam>>
    (
      (ct) => RequestHandler.RetrieveDailyClientAlertDataAsync(ClientAppId, id, itemId, alertDate, ct)
        .Select(y => (y.Item1, ConvertStringToParams<TParam>(y.Item2))),
      (data, param) => new StampedAlertDatatypeItem<T, TParam>(data, param),
      ct
    );






  /// <summary>
  /// Get Alert data for All Clients
  /// </summary>
  /// <typeparam name="T">Type of the Alert Datatype metadata to get analysis for</typeparam>
  /// <typeparam name="TParam">Type of the Parameter metadata to get called from the Alert metadata to get called</typeparam>
  /// <param name="id">Datatype ID, must be either "System" or "Custom" kind, but not "Analysis" or "Alert"</param>
  /// <param name="itemId">Analysis Item ID</param>
  /// <param name="fromTime">Time to collect metrics after</param>
  /// <param name="toTime">Time to collect metrics before</param>
  /// <param name="ct">Cancellation token</param>
  /// <returns>Asynchronous enumerable for returning retrieved datatypes</returns>
  public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveAlertDataAsync<T, TParam>
  (
    DatatypeId id, ItemId itemId,
    DateTimeOffset fromTime,
    DateTimeOffset toTime,
    CancellationToken ct
  ) where
    T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
    where TParam : IAlertParameters
    =>
    AlertRetrievalHelperAsync<IAlertDatatypeItem, TParam, StampedAlertDatatypeItem<T, TParam>>
    (
      (ct) => RequestHandler.RetrieveAlertDataAsync(ClientAppId, id, itemId, fromTime, toTime, ct)
        .Select(y => (y.Item1, ConvertStringToParams<TParam>(y.Item2))),
      (data, param) => new StampedAlertDatatypeItem<T, TParam>(data, param),
      ct
    );




  /// <summary>
  /// Get Alert data for All Clients for this static day (fromtime is inclusive, totime is exclusive)
  /// </summary>
  /// <typeparam name="T">Type of the Alert Datatype metadata to get analysis for</typeparam>
  /// <typeparam name="TParam">Type of the Parameter metadata to get called from the Alert metadata to get called</typeparam>
  /// <param name="id">Datatype ID, must be either "System" or "Custom" kind, but not "Analysis" or "Alert"</param>
  /// <param name="itemId">Analysis Item ID</param>
  /// <param name="alertDate">Date of the alert day</param>
  /// <param name="ct">Cancellation token</param>
  /// <returns>Asynchronous enumerable for returning retrieved datatypes</returns>
  public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveDailyAlertDataAsync<T, TParam>
  (
    DatatypeId id, ItemId itemId,
    DateTimeOffset alertDate,
    CancellationToken ct
  ) where
    T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
    where TParam : IAlertParameters
    =>
    AlertRetrievalHelperAsync<IAlertDatatypeItem, TParam, StampedAlertDatatypeItem<T, TParam>>
    (
      (ct) => RequestHandler.RetrieveDailyAlertDataAsync(ClientAppId, id, itemId, alertDate, ct)
        .Select(y => (y.Item1, ConvertStringToParams<TParam>(y.Item2))),
      (data, param) => new StampedAlertDatatypeItem<T, TParam>(data, param),
      ct
    );

  #endregion

  #region Analysis retrieval helper

  /// <summary>
  /// Helper function for retrieving the analysis
  /// </summary>
  /// <param name="getEnumerable">Function used to get the enumerable</param>
  /// <param name="buildFunc">Function used to build the data from the discovery of the Analysis datatype</param>
  /// <param name="ct">Cancellation token used to cancel the Analysis retrieval</param>
  /// <typeparam name="T">Type of the specific item Analysis datatype to return</typeparam>
  /// <returns>Enumerable of Analyses</returns>
  private async IAsyncEnumerable<T> AnalysisRetrievalHelperAsync<TBase, TParam, T>(Func<CancellationToken, IAsyncEnumerable<TBase>> getEnumerable, Func<TBase, T> buildFunc, [EnumeratorCancellation] CancellationToken ct)
  where TParam : IDatatypelessMetadata
  where T : StampedDatatypeItem
  {
    // Calling getEnumerable only builds the request stream; nothing reaches the request handler
    // until this loop pulls its first item. Every public retrieval method returns this iterator
    // unstarted, so a caller that never enumerates the result never sends a request. The same
    // token is handed to the source here and is also checked per item below, so the source and the
    // loop stop on the same cancellation.
    await foreach (var item in getEnumerable.Invoke(ct))
    {
      // The check runs after each item arrives and before it is built. A source that ignores the
      // token still stops at the next item, and that item is dropped rather than yielded. If
      // cancellation comes while waiting on an empty source, nothing is thrown here; only the
      // source itself can end that wait.
      ct.ThrowIfCancellationRequested();

      // Items are built one at a time and yielded as they arrive, so results are neither buffered
      // nor reordered. If buildFunc throws, the enumeration ends at that item, and items already
      // yielded stay with the caller. Each analysis record is stamped with typeof(T) of the public
      // method, not with a type taken from the record, so the caller's type argument decides the
      // stamp even when the datatype id refers to another type.
      yield return buildFunc(item);
    }
  }

  #endregion
}
