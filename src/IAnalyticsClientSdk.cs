using Torritix.TechHub.Analytics;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Client.Analytics;

/// <summary>
///     Provides retrieval of time-series data collected by TechHub services that are 
///     running on the same device.
/// </summary>
public interface IAnalyticsClientSdk : IBaseClientSdk<IClientRequestHandler>
{
	#region Metadata

	/// <summary>
	///     Returns all the supported analysis datatype metadata known by the running processes.
	/// </summary>
	/// <remarks>
	///     Metadata object is a definition/representation of the datatype analysis. Internally it 
	///     carries hard-coded values like unique ID for the datatype, name, description, data producing 
	///     source, commodity type, instrumentation level, etc.
	/// </remarks>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>
	///     Zero or more analysis datatype metadata.
	/// </returns>
	public IAsyncEnumerable<IAnalysisDatatypeMetadata> GetAllAnalysisMetadataAsync(CancellationToken ct);

	/// <summary>
	///     Retrieves metadata for the analysis datatype specified via the type parameter.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>
	///     Metadata for the analysis datatype.
	/// </returns>
	public Task<IAnalysisDatatypeMetadata> GetAnalysisMetadataAsync<T>(CancellationToken ct) where T : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<T>, new();

	/// <summary>
	///     Retrieves metadata for the analysis datatype specified via the type parameter.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>
	///     Metadata for the analysis datatype.
	/// </returns>
	public Task<IAnalysisDatatypeMetadata> GetAnalysisMetadataAsync(Type datatypeType, CancellationToken ct);

	/// <summary>
	///     Returns all the supported analysis datatype metadata related to a given commodity.
	/// </summary>
	/// <remarks>
	///     Metadata object is a definition/representation of the datatype analysis. Internally it 
	///     carries hard-coded values like unique ID for the datatype, name, description, data producing 
	///     source, commodity type, instrumentation level, etc.
	/// </remarks>
	/// <param name="commodityType">Commodity type for which metadata are queried.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>
	///     Zero or more analysis datatype metadata.
	/// </returns>
	public IAsyncEnumerable<IAnalysisDatatypeMetadata> GetAnalysisMetadataByCommodityAsync(CommodityType commodityType, CancellationToken ct);

	#endregion // Metadata

	#region Running Custom Analysis

	/// <summary>
	///     Finds and executes all analysis sessions implementing the appropriate protobuf datatype type parameter and using
	///     a custom time range as a request timespan.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="fromTime">Start time of the analysis request.</param>
	/// <param name="toTime">End time of the analysis request.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RunCustomAnalysisAsync<T>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
		where T : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<T>, new();

	/// <summary>
	///     Finds and executes all analysis sessions implementing the appropriate protobuf datatype type parameter and using
	///     a custom time range as a request timespan.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="fromTime">Start time of the analysis request.</param>
	/// <param name="toTime">End time of the analysis request.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem> RunCustomAnalysisAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

	#endregion // Running Custom Analysis

	#region Running Daily Analysis

	/// <summary>
	///     Finds and executes all analysis sessions implementing the appropriate protobuf datatype type parameter and using 
	///     an entire calendar day as a request timespan.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="analysisDate">Date of the week for which daily analysis data should be executed.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RunDailyAnalysisAsync<T>(ItemId itemId, DateOnly analysisDate, CancellationToken ct)
		where T : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<T>, new();

	/// <summary>
	///     Finds and executes all analysis sessions implementing the appropriate protobuf datatype type parameter and using 
	///     an entire calendar day as a request timespan.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="analysisDate">Date of the week for which daily analysis data should be executed.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem> RunDailyAnalysisAsync(Type type, ItemId itemId, DateOnly analysisDate, CancellationToken ct);

	#endregion // Running Daily Analysis

	#region Running Weekly Analysis

	/// <summary>
	///     Finds and executes all analysis sessions implementing the appropriate protobuf datatype type parameter and using 
	///     an entire calendar week as a request timespan.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="firstDayOfWeek">Start day of the week for which weekly analysis data should be executed.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RunWeeklyAnalysisAsync<T>(ItemId itemId, DateOnly firstDayOfWeek, CancellationToken ct)
		where T : class, IMetadataProvider<AnalysisDatatypeMetadata>, IMessage<T>, new();

	/// <summary>
	///     Finds and executes all analysis sessions implementing the appropriate protobuf datatype type parameter and using 
	///     an entire calendar week as a request timespan.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="firstDayOfWeek">Start day of the week for which weekly analysis data should be executed.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem> RunWeeklyAnalysisAsync(Type type, ItemId itemId, DateOnly firstDayOfWeek, CancellationToken ct);

	#endregion // Running Weekly Analysis

	#region Running Default Alerts

	/// <summary>
	///     Finds and executes all alert sessions implementing the appropriate protobuf datatype type parameter and using
	///     a custom time range as a request timespan. Default alert sessions use their internally configured parameters 
	///     to decide their alert or no more condition. 
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="fromTime">Start time of the analysis request.</param>
	/// <param name="toTime">End time of the analysis request.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RunDefaultAlertAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
		where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Finds and executes all alert sessions implementing the appropriate protobuf datatype type parameter and using
	///     a custom time range as a request timespan. Default alert sessions use their internally configured parameters 
	///     to decide their alert or no more condition.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="fromTime">Start time of the analysis request.</param>
	/// <param name="toTime">End time of the analysis request.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAlertDatatypeItem> RunDefaultAlertAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

	#endregion Running Default Alerts

	#region Running Custom Alerts

	/// <summary>
	///     Finds and executes all alert sessions implementing the appropriate protobuf datatype type parameter and using
	///     a custom time range as a request timespan. Custom alert sessions use supplied parameters 
	///     to decide their alert or no more condition.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="fromTime">Start time of the analysis request.</param>
	/// <param name="toTime">End time of the analysis request.</param>
	/// <param name="parameter">Parameter(s) to use in the alert analysis.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RunCustomAlertAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, TParam parameter, CancellationToken ct)
		where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Finds and executes all alert sessions implementing the appropriate protobuf datatype type parameter and using
	///     a custom time range as a request timespan. Custom alert sessions use supplied parameters 
	///     to decide their alert or no more condition.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="fromTime">Start time of the analysis request.</param>
	/// <param name="toTime">End time of the analysis request.</param>
	/// <param name="parameter">Parameter(s) to use in the alert analysis.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAlertDatatypeItem> RunCustomAlertAsync(Type type, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, IAlertParameters parameter, CancellationToken ct);

	#endregion // Running Custom Alerts

	#region Running Default Daily Alerts 

	/// <summary>
	///     Finds and executes all alert sessions implementing the appropriate protobuf datatype type parameter and using 
	///     an entire calendar day as a request timespan. Default alert sessions use their initially configured parameters 
	///     to decide their alert or no more condition.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="alertDate">Date of the alert data that should be executed.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RunDefaultDailyAlertAsync<T, TParam>(ItemId itemId, DateOnly alertDate, CancellationToken ct)
		where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Finds and executes all alert sessions implementing the appropriate protobuf datatype type parameter and using 
	///     an entire calendar day as a request timespan. Default alert sessions use their initially configured parameters 
	///     to decide their alert or no more condition.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="alertDate">Date of the alert data that should be executed.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAlertDatatypeItem> RunDefaultDailyAlertAsync(Type type, ItemId itemId, DateOnly alertDate, CancellationToken ct);

	#endregion // Running Default Daily Alerts

	#region Running Custom Daily Alerts 

	/// <summary>
	///     Finds and executes all alert sessions implementing the appropriate protobuf datatype type parameter and using 
	///     an entire calendar day as a request timespan. Custom alert sessions use the supplied parameters 
	///     to decide their alert or no more condition.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="alertDate">Date of the alert data that should be executed.</param>
	/// <param name="parameter">Parameter(s) to use in the alert analysis.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RunCustomDailyAlertAsync<T, TParam>(ItemId itemId, DateOnly alertDate, TParam parameter, CancellationToken ct)
		where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Finds and executes all alert sessions implementing the appropriate protobuf datatype type parameter and using 
	///     an entire calendar day as a request timespan. Custom alert sessions use the supplied parameters 
	///     to decide their alert or no more condition.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be executed.</param>
	/// <param name="alertDate">Date of the alert data that should be executed.</param>
	/// <param name="parameter">Parameter(s) to use in the alert analysis.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more items that belong to the analysis datatype.</returns>
	/// <exception cref="TechHubException">
	///     Internal error occurred during execution of the request.
	/// </exception>
	public IAsyncEnumerable<StampedAlertDatatypeItem> RunCustomDailyAlertAsync(Type type, ItemId itemId, DateOnly alertDate, IAlertParameters parameter, CancellationToken ct);

	#endregion // Running Custom Daily Alerts

	#region Analysis Subscription

	/// <summary>
	///     Subscribes the caller to receive notifications for the analysis of a specific datatype with a given ItemId.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which analysis subscription needs to be established.</param>
	/// <param name="consumerCallback">Callback to handle incoming analysis data as its received.</param>
	/// <param name="ct">Cancellation token for the registration request.</param>
	/// <returns>Subscription object for the requested registration.</returns>
	public Task<Subscription> SubscribeForAnalysisAsync<T>(ItemId itemId, SubscriptionCallback<T, StampedAnalysisDatatypeItem<T>> consumerCallback, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new();

	/// <summary>
	///     Subscribes the caller to receive notifications for the analysis of a specific datatype with a given ItemId.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message indicating which datatype analysis updates should be propagated to the caller.</param>
	/// <param name="itemId">Specific item for which analysis subscription needs to be established.</param>
	/// <param name="consumerCallback">Callback to handle incoming analysis data as its received.</param>
	/// <param name="ct">Cancellation token for the registration request.</param>
	/// <returns>Subscription object for the requested registration.</returns>
	public Task<Subscription> SubscribeForAnalysisAsync(Type datatypeType, ItemId itemId, SubscriptionCallback<StampedAnalysisDatatypeItem> consumerCallback, CancellationToken ct);

	#endregion // Analysis Subscription

	#region Retrieving Analysis Data

	/// <summary>
	///     Retrieves analysis data with an ability to specify a specific time range. Provided time range should cover up to 
	///     12 hours of data. Each analysis datatype optionally supports one or two analysis providing services. The first 
	///     is a default one, which analyses datatype based on internally provided parameters. Second one is a custom analysis 
	///     service, which uses provided parameters in its analysis.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="fromTime">Start time of the queried analysis data.</param>
	/// <param name="toTime">End time of the queried analysis data.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more analysis data items.</returns>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RetrieveClientAnalysisDataAsync<T>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new();

	/// <summary>
	///     Retrieves analysis data for a whole day. Each analysis datatype optionally supports one or two analysis providing 
	///     services. The first is a default one, which analyses datatype based on internally provided parameters. Second one 
	///     is a custom analysis service, which uses provided parameters in its analysis.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="analysisDate">Date for which analysis data should be retrieved.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more analysis data items.</returns>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RetrieveDailyClientAnalysisDataAsync<T>(ItemId itemId, DateTimeOffset analysisDate, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new();

	/// <summary>
	///     Retrieves analysis data with an ability to specify a specific time range. Provided time range should cover up to 
	///     12 hours of data. Each analysis datatype optionally supports one or two analysis providing services. The first 
	///     is a default one, which analyses datatype based on internally provided parameters. Second one is a custom analysis 
	///     service, which uses provided parameters in its analysis.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="fromTime">Start time of the queried analysis data.</param>
	/// <param name="toTime">End time of the queried analysis data.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more analysis data items.</returns>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RetrieveAnalysisDataAsync<T>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new();

	/// <summary>
	///     Retrieves analysis data for a whole day. Each analysis datatype optionally supports one or two analysis providing 
	///     services. The first is a default one, which analyses datatype based on internally provided parameters. Second one 
	///     is a custom analysis service, which uses provided parameters in its analysis.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="analysisDate">Date for which analysis data should be retrieved.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more analysis data items.</returns>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem<T>> RetrieveDailyAnalysisDataAsync<T>(ItemId itemId, DateTimeOffset analysisDate, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAnalysisDatatypeMetadata>, new();

	/// <summary>
	///     Retrieves analysis data with an ability to specify a specific time range. Provided time range should cover up to
	///     12 hours of data. Each analysis datatype optionally supports one or two analysis providing services. The first
	///     is a default one, which analyses datatype based on internally provided parameters. Second one is a custom analysis
	///     service, which uses provided parameters in its analysis.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="fromTime">Start time of the queried analysis data.</param>
	/// <param name="toTime">End time of the queried analysis data.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more analysis data items.</returns>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveClientAnalysisDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

	/// <summary>
	///     Retrieves analysis data for a whole day. Each analysis datatype optionally supports one or two analysis providing 
	///     services. The first is a default one, which analyses datatype based on internally provided parameters. Second one 
	///     is a custom analysis service, which uses provided parameters in its analysis.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="analysisDate">Date for which analysis data should be retrieved.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more analysis data items.</returns>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveDailyClientAnalysisDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset analysisDate, CancellationToken ct);

	/// <summary>
	///     Retrieves analysis data with an ability to specify a specific time range. Provided time range should cover up to 
	///     12 hours of data. Each analysis datatype optionally supports one or two analysis providing services. The first 
	///     is a default one, which analyses datatype based on internally provided parameters. Second one is a custom analysis 
	///     service, which uses provided parameters in its analysis.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be retrieved.</param>
	/// <param name="fromTime">Start time of the queried analysis data.</param>
	/// <param name="toTime">End time of the queried analysis data.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more analysis data items.</returns>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveAnalysisDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

	/// <summary>
	///     Retrieves analysis data for a whole day. Each analysis datatype optionally supports one or two analysis providing 
	///     services. The first is a default one, which analyses datatype based on internally provided parameters. Second one 
	///     is a custom analysis service, which uses provided parameters in its analysis.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which analysis data should be retrieved.</param>
	/// <param name="analysisDate">Date for which analysis data should be retrieved.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more analysis data items.</returns>
	public IAsyncEnumerable<StampedAnalysisDatatypeItem> RetrieveDailyAnalysisDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset analysisDate, CancellationToken ct);

	#endregion // Retrieving Analysis Data

	#region Working With Alerts Metadata

	/// <summary>
	///     Returns all the supported alert datatype metadata known by the running processes.
	/// </summary>
	/// <remarks>
	///     Metadata object is a definition/representation of the datatype analysis. Internally it 
	///     carries hard-coded values like unique ID for the datatype, name, description, data producing 
	///     source, commodity type, instrumentation level, etc.
	/// </remarks>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>
	///     Zero or more alert datatype metadata.
	/// </returns>
	public IAsyncEnumerable<IAlertDatatypeMetadata> GetAllAlertMetadataAsync(CancellationToken ct);

	/// <summary>
	///     Retrieves metadata for the alert datatype specified via the type parameter.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the alert datatype family.</typeparam>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>
	///     Metadata for the alert datatype.
	/// </returns>
	public Task<IAlertDatatypeMetadata> GetAlertMetadataAsync<T>(CancellationToken ct) where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new();

	/// <summary>
	///     Retrieves metadata for the alert datatype specified via the type parameter.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the alert datatype.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>
	///     Metadata for the alert datatype.
	/// </returns>
	public Task<IAlertDatatypeMetadata> GetAlertMetadataAsync(Type datatypeType, CancellationToken ct);

	/// <summary>
	///     Returns all the supported alert datatype metadata related to a given commodity.
	/// </summary>
	/// <remarks>
	///     Metadata object is a definition/representation of the datatype analysis. Internally it 
	///     carries hard-coded values like unique ID for the datatype, name, description, data producing 
	///     source, commodity type, instrumentation level, etc.
	/// </remarks>
	/// <param name="commodityType">Commodity type for which metadata are queried.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>
	///     Zero or more alert datatype metadata.
	/// </returns>
	public IAsyncEnumerable<IAlertDatatypeMetadata> GetAlertMetadataByCommodityAsync(CommodityType commodityType, CancellationToken ct);

	#endregion // Working With Alerts Metadata

	#region Working With Custom Alerts Parameters

	/// <summary>
	///     Registers new set of parameters in the Analytics service for further use in custom alerts analysis.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the alert datatype family.</typeparam>
	/// <typeparam name="TParam">Type of the provided parameter instance(s).</typeparam>
	/// <param name="itemId">Unique identification of an item for which parameters should be registered.</param>
	/// <param name="parameters">Parameter instance(s) to register.</param>
	/// <param name="duration">How long the provided parameters will persist in the service.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Request object, which contains supplied parameters and its expiration.</returns>
	public Task<CustomAlertRequest<TParam>> RegisterCustomAlertParametersAsync<T, TParam>(ItemId itemId, TParam parameters, TimeSpan duration, CancellationToken ct)
		where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Registers new set of parameters in the Analytics service for further use in custom alerts analysis.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the alert datatype.</param>
	/// <param name="itemId">Unique identification of an item for which parameters should be registered.</param>
	/// <param name="parameters">Parameter instance(s) to register.</param>
	/// <param name="duration">How long the provided parameters will persist in the service.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Request object, which contains supplied parameters and its expiration.</returns>
	public Task<CustomAlertRequest> RegisterCustomAlertParametersAsync(Type datatypeType, ItemId itemId, IAlertParameters parameters, TimeSpan duration, CancellationToken ct);

	/// <summary>
	///     Returns current custom alert request related to a given ItemId.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the alert datatype family.</typeparam>
	/// <typeparam name="TParam">Type of the provided parameter instance(s).</typeparam>
	/// <param name="itemId">Unique identification of an item for which custom alert parameters should be queried.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more custom alert requests for the provided ItemId.</returns>
	public IAsyncEnumerable<CustomAlertRequest<TParam>> RetrieveCustomAlertRequestAsync<T, TParam>(ItemId itemId, CancellationToken ct)
		where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Returns current custom alert request related to a given ItemId.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the alert datatype.</param>
	/// <param name="itemId">Unique identification of an item for which custom alert parameters should be queried.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more custom alert requests for the provided ItemId.</returns>
	public IAsyncEnumerable<CustomAlertRequest> RetrieveCustomAlertRequestAsync(Type datatypeType, ItemId itemId, CancellationToken ct);

	#endregion // Working With Custom Alerts Parameters

	#region Subscribing To Alerts

	/// <summary>
	///     Subscribes the caller to receive notifications for the alerts of a specific datatype with a given ItemId.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <typeparam name="TParam">Type of the alert parameter instance(s).</typeparam>
	/// <param name="itemId">Specific item for which alert subscription needs to be established.</param>
	/// <param name="callback">Callback to handle incoming alert notifications as they are reported.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Subscription object for the requested registration.</returns>
	public Task<Subscription> SubscribeForDefaultAlertsAsync<T, TParam>(ItemId itemId, Action<StampedAlertDatatypeItem<T, TParam>> callback, CancellationToken ct)
		where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Subscribes the caller to receive notifications for the alerts of a specific datatype with a given ItemId.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which alert subscription needs to be established.</param>
	/// <param name="callback">Callback to handle incoming alert notifications as they are reported.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Subscription object for the requested registration.</returns>
	public Task<Subscription> SubscribeForDefaultAlertsAsync(Type type, ItemId itemId, Action<StampedAlertDatatypeItem> callback, CancellationToken ct);

	/// <summary>
	///     Subscribes the caller to receive notifications for the alerts of a specific datatype with a given ItemId.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the analysis datatype family.</typeparam>
	/// <typeparam name="TParam">Type of the alert parameter instance(s).</typeparam>
	/// <param name="itemId">Specific item for which alert subscription needs to be established.</param>
	/// <param name="callback">Callback to handle incoming alert notifications as they are reported.</param>
	/// <param name="parameters">Set of initial alert parameters to use in the alert analysis.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Subscription object for the requested registration.</returns>
	public Task<Subscription> SubscribeForCustomAlertsAsync<T, TParam>(ItemId itemId, Action<StampedAlertDatatypeItem<T, TParam>> callback, TParam parameters, CancellationToken ct)
		where T : class, IMetadataProvider<AlertDatatypeMetadata>, IMessage<T>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Subscribes the caller to receive notifications for the alerts of a specific datatype with a given ItemId.
	/// </summary>
	/// <param name="type">Type of protobuf message, belonging to the analysis datatype.</param>
	/// <param name="itemId">Specific item for which alert subscription needs to be established.</param>
	/// <param name="callback">Callback to handle incoming alert notifications as they are reported.</param>
	/// <param name="parameters">Set of initial alert parameters to use in the alert analysis.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Subscription object for the requested registration.</returns>
	public Task<Subscription> SubscribeForCustomAlertsAsync(Type type, ItemId itemId, Action<StampedAlertDatatypeItem> callback, IAlertParameters parameters, CancellationToken ct);

	#endregion // Subscribing To Alerts

	#region Retrieving Alert Data

	/// <summary>
	///     Retrieves alert data for a specific time range. Provided time range should cover up to 
	///     12 hours of data.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the alert datatype family.</typeparam>
	/// <typeparam name="TParam">Type of the alert parameter instance(s).</typeparam>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="fromTime">Start time of the queried alert data.</param>
	/// <param name="toTime">End time of the queried alert data.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more alert data items.</returns>
	public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveClientAlertDataAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Retrieves alert data for a whole day.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the alert datatype family.</typeparam>
	/// <typeparam name="TParam">Type of the alert parameter instance(s).</typeparam>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="alertDate">Date for which alert data should be retrieved.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more alert data items.</returns>
	public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveDailyClientAlertDataAsync<T, TParam>(ItemId itemId, DateTimeOffset alertDate, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Retrieves alert data for a specific time range. Provided time range should cover up to 
	///     12 hours of data.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the alert datatype family.</typeparam>
	/// <typeparam name="TParam">Type of the alert parameter instance(s).</typeparam>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="fromTime">Start time of the queried alert data.</param>
	/// <param name="toTime">End time of the queried alert data.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more alert data items.</returns>
	public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveAlertDataAsync<T, TParam>(ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
		where TParam : IAlertParameters;

	/// <summary>
	///     Retrieves alert data for date. Provided time if valid for the whole day of the alert date.
	/// </summary>
	/// <typeparam name="T">Protobuf message type that belongs to the alert datatype family.</typeparam>
	/// <typeparam name="TParam">Type of the alert parameter instance(s).</typeparam>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="alertDate">Date for which alert data should be retrieved.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more alert data items.</returns>
	public IAsyncEnumerable<StampedAlertDatatypeItem<T, TParam>> RetrieveDailyAlertDataAsync<T, TParam>(ItemId itemId, DateTimeOffset alertDate, CancellationToken ct)
		where T : class, IMessage<T>, IMetadataProvider<IAlertDatatypeMetadata>, new()
		where TParam : IAlertParameters;


	/// <summary>
	///     Retrieves alert data for a specific time range. Provided time range should cover up to 
	///     12 hours of data.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the alert datatype.</param>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="fromTime">Start time of the queried alert data.</param>
	/// <param name="toTime">End time of the queried alert data.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more alert data items.</returns>
	public IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveClientAlertDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

	/// <summary>
	///     Retrieves alert data for a whole day.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the alert datatype.</param>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="alertDate">Date for which alert data should be retrieved.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more alert data items.</returns>
	public IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveDailyClientAlertDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset alertDate, CancellationToken ct);

	/// <summary>
	///     Retrieves alert data for a specific time range. Provided time range should cover up to 
	///     12 hours of data.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the alert datatype.</param>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="fromTime">Start time of the queried alert data.</param>
	/// <param name="toTime">End time of the queried alert data.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more alert data items.</returns>
	public IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveAlertDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset fromTime, DateTimeOffset toTime, CancellationToken ct);

	/// <summary>
	///     Retrieves alert data for date. Provided time if valid for the whole day of the alert date.
	/// </summary>
	/// <param name="datatypeType">Type of protobuf message, belonging to the alert datatype.</param>
	/// <param name="itemId">Specific item for which alert data should be retrieved.</param>
	/// <param name="alertDate">Date for which alert data should be retrieved.</param>
	/// <param name="ct">Cancellation token for the request.</param>
	/// <returns>Zero or more alert data items.</returns>
	public IAsyncEnumerable<StampedAlertDatatypeItem> RetrieveDailyAlertDataAsync(Type datatypeType, ItemId itemId, DateTimeOffset alertDate, CancellationToken ct);

	#endregion // Retrieving Alert Data
}
