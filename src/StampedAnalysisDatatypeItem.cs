namespace Torritix.TechHub.Client.Analytics
{
	using Google.Protobuf;

	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	using Torritix.TechHub.Common;
	using Torritix.TechHub.Common.PluginInterfaces.Analytics;
	using Torritix.TechHub.Common.Utilities.Extensions;
	using Torritix.TechHub.Metadata.Interfaces;
	using Torritix.TechHub.Sdk.BaseClientSdk;
	using Torritix.TechHub.Sdk.Common.Identifiers;
	using Torritix.TechHub.Sdk.Metadata;

	using DItem = Torritix.TechHub.Common.AnalysisDatatypeItem;

	public delegate Task CancelCustomAlertRequest();

	/// <summary>
	/// A data type to hold datatypes associated with a particular analysis
	/// </summary>
	public record StampedAnalysisDatatypeItem
		(DateTimeOffset Timestamp, ItemId ItemId, IMessage Value, IDictionary<Type, CollectionInfo> CollectionDetails,
		AnalysisId AnalysisId, AnalysisType AnalysisType, DateTimeOffset FromTime, DateTimeOffset ToTime,
		double InputQuality, Double? AnalysisScore, Guid PluginId, Version PluginVersion) : StampedDatatypeItem
		(Timestamp, ItemId, Value, PluginId, PluginVersion)
	{
		public IDictionary<Type, CollectionInfo> CollectionDetails { get; init; } = CollectionDetails;
		public AnalysisId AnalysisId { get; init; } = AnalysisId;
		public AnalysisType AnalysisType { get; init; } = AnalysisType;
		public DateTimeOffset FromTime { get; init; } = FromTime;
		public DateTimeOffset ToTime { get; init; } = ToTime;
		public double InputQuality { get; init; } = InputQuality;
		public Double? AnalysisScore { get; init; } = AnalysisScore;

		/// <summary>
		/// The blob is deserialized as t, and each collection entry's datatype id is mapped to its
		/// type. ToDictionary throws if two ids map to the same type.
		/// </summary>
		public StampedAnalysisDatatypeItem(IAnalysisDatatypeItem item, Type t) : this(item.Timestamp, item.ItemId,
				item.Deserialize(t),
				item.CollectionDetails.ToDictionary((kvp) => DatatypeIdMapper.DatatypeToType(kvp.Item1), (kvp) => kvp.Item2),
				item.AnalysisId, item.AnalysisType, item.FromTime, item.ToTime, item.InputQuality, item.AnalysisScore,
				item.PluginId, item.PluginVersion)
		{ }

		/// <summary>
		/// Stamps <paramref name="item"/> with the type that the item's own datatype id maps to.
		/// </summary>
		public static StampedAnalysisDatatypeItem Create(IAnalysisDatatypeItem item) => new(item, DatatypeIdMapper.DatatypeToType(item.DatatypeId!));

		/// <summary>
		/// Narrows this item to the typed record. Value must be a <typeparamref name="T"/>, or the cast throws.
		/// </summary>
		public StampedAnalysisDatatypeItem<T> AsTypeSafe<T>() where T : class, IMessage<T>, new() => new(Timestamp, ItemId, (T)Value,
			CollectionDetails, AnalysisId, AnalysisType, FromTime, ToTime, InputQuality, AnalysisScore, PluginId, PluginVersion);

		/// <summary>
		/// This reverses the constructor, turning types back into datatype ids and Value back into
		/// bytes.
		/// </summary>
		public IAnalysisDatatypeItem ToAnalysisDatatypeItem()
		{
			// Each CollectionDetails key type needs a public parameterless constructor and must
			// implement IMetadataProvider<IDatatypeMetadata>, or reading Metadata throws. The
			// Select is deferred, so instances are created on each enumeration.
			return new DItem()
			{
				AnalysisId = this.AnalysisId,
				AnalysisScore = this.AnalysisScore,
				AnalysisType = this.AnalysisType,
				CollectionDetails = this.CollectionDetails.Select(kvp => ((Activator.CreateInstance(kvp.Key) as IMetadataProvider<IDatatypeMetadata>)!.Metadata.DatatypeId, kvp.Value)),
				FromTime = this.FromTime,
				InputQuality = this.InputQuality,
				ItemId = this.ItemId,
				PluginId = this.PluginId,
				PluginVersion = this.PluginVersion,
				SerializedBlob = this.Value.ToByteArray(),
				Timestamp = this.Timestamp,
				ToTime = this.ToTime
			};
		}
	}

	/// <summary>
	/// A datatype of type <typeparamref name="T"/> associated with a particular analysis
	/// </summary>
	public record StampedAnalysisDatatypeItem<T>
		(DateTimeOffset Timestamp, ItemId ItemId, T Value, IDictionary<Type, CollectionInfo> CollectionDetails,
		AnalysisId AnalysisId, AnalysisType AnalysisType, DateTimeOffset FromTime, DateTimeOffset ToTime,
		double InputQuality, Double? AnalysisScore, Guid PluginId, Version PluginVersion) : StampedDatatypeItem<T>
		(Timestamp, ItemId, Value, PluginId, PluginVersion)
		where T : class, IMessage<T>, new()
	{
		/// <summary>
		/// The blob is deserialized as T, and each collection entry's datatype id is mapped to its
		/// type, as in the untyped record.
		/// </summary>
		public StampedAnalysisDatatypeItem(IAnalysisDatatypeItem item) : this(item.Timestamp, item.ItemId,
				item.Deserialize<T>(),
				item.CollectionDetails.ToDictionary((kvp) => DatatypeIdMapper.DatatypeToType(kvp.Item1), (kvp) => kvp.Item2),
				item.AnalysisId, item.AnalysisType, item.FromTime, item.ToTime, item.InputQuality, item.AnalysisScore,
				item.PluginId, item.PluginVersion)
		{ }

		/// <summary>
		/// Stamps <paramref name="item"/> as <typeparamref name="TDatatype"/>.
		/// </summary>
		public static StampedAnalysisDatatypeItem<TDatatype> Create<TDatatype>(IAnalysisDatatypeItem item)
			where TDatatype : class, IMessage<TDatatype>, new() => new(item);
	}
}
