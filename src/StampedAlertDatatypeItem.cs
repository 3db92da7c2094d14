using System.Diagnostics.CodeAnalysis;
using System.Text;

using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Metadata;

using Google.Protobuf;

namespace Torritix.TechHub.Client.Analytics;

/// <summary>
/// Stamped version of an <see cref="AlertDatatypeItem"/>.
/// </summary>
/// <param name="Timestamp">The timestamp for the item.</param>
/// <param name="ItemId">The ID for the item.</param>
/// <param name="Value">The <see cref="IMessage"/> corresponding to this item.</param>
/// <param name="CollectionDetails">Details on the collection.</param>
/// <param name="AnalysisDetails">Details on the analysis.</param>
/// <param name="AlertId">The ID of the alert.</param>
/// <param name="AlertType">The type of the alert.</param>
/// <param name="FromTime">The from interval, if applicable.</param>
/// <param name="ToTime">The To interval, if applicable.</param>
/// <param name="InputQuality">The qulity of the input data.</param>
/// <param name="AlertScore">The score of the alert, if included.</param>
/// <param name="PluginId">The ID of the plugin that produced this item.</param>
/// <param name="PluginVersion">The version of the plugin that produced this item.</param>
/// <param name="Parameters">The <see cref="IAlertParameters"/> for the plugin.</param>
///
[ExcludeFromCodeCoverage]
public record StampedAlertDatatypeItem : StampedDatatypeItem
{
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="Timestamp">The timestamp for the item.</param>
    /// <param name="ItemId">The ID for the item.</param>
    /// <param name="Value">The <see cref="IMessage"/> corresponding to this item.</param>
    /// <param name="CollectionDetails">Details on the collection.</param>
    /// <param name="AnalysisDetails">Details on the analysis.</param>
    /// <param name="AlertId">The ID of the alert.</param>
    /// <param name="AlertType">The type of the alert.</param>
    /// <param name="FromTime">The from interval, if applicable.</param>
    /// <param name="ToTime">The To interval, if applicable.</param>
    /// <param name="InputQuality">The qulity of the input data.</param>
    /// <param name="AlertScore">The score of the alert, if included.</param>
    /// <param name="PluginId">The ID of the plugin that produced this item.</param>
    /// <param name="PluginVersion">The version of the plugin that produced this item.</param>
    /// <param name="Parameters">The <see cref="IAlertParameters"/> for the plugin.</param>
    public StampedAlertDatatypeItem(DateTimeOffset Timestamp, ItemId ItemId, IMessage Value,
                                IDictionary<Type, CollectionInfo> CollectionDetails,
                                IDictionary<Type, AnalysisInfo> AnalysisDetails,
                                AlertId AlertId, AlertType AlertType,
                                DateTimeOffset? FromTime, DateTimeOffset? ToTime,
                                double InputQuality, double? AlertScore,
                                Guid PluginId, Version PluginVersion,
                                IAlertParameters Parameters)
        : base(Timestamp, ItemId, Value, PluginId, PluginVersion)
    {
        // References are stored as given, with no copying or null checks. Later changes to the
        // caller's dictionaries show through this item.
        this.CollectionDetails = CollectionDetails;
        this.AnalysisDetails = AnalysisDetails;
        this.AlertId = AlertId;
        this.AlertType = AlertType;
        this.FromTime = FromTime;
        this.ToTime = ToTime;
        this.InputQuality = InputQuality;
        this.AlertScore = AlertScore;
        this.Parameters = Parameters;
    }

    /// <inheritdoc />
    protected override Type EqualityContract => typeof(StampedAlertDatatypeItem);

    /// <inheritdoc cref="AlertDatatypeItem.CollectionDetails"/>
    public IDictionary<Type, CollectionInfo> CollectionDetails { get; init; }

    /// <inheritdoc cref="AlertDatatypeItem.AnalysisDetails"/>
    public IDictionary<Type, AnalysisInfo> AnalysisDetails { get; init; }

    /// <inheritdoc cref="AlertDatatypeItem.AlertId"/>
    public AlertId AlertId { get; init; }

    /// <inheritdoc cref="AlertDatatypeItem.AlertType"/>
    public AlertType AlertType { get; init; }

    /// <inheritdoc cref="AlertDatatypeItem.FromTime"/>
    public DateTimeOffset? FromTime { get; init; }

    /// <inheritdoc cref="AlertDatatypeItem.ToTime"/>
    public DateTimeOffset? ToTime { get; init; }

    /// <inheritdoc cref="AlertDatatypeItem.InputQuality"/>
    public double InputQuality { get; init; }

    /// <inheritdoc cref="AlertDatatypeItem.AlertScore"/>
    public double? AlertScore { get; init; }

    /// <summary>
    /// Gets the alert parameters.
    /// </summary>
    public IAlertParameters Parameters { get; init; }

    /// <summary>
    /// Converts a <see cref="IAlertDatatypeItem"/> to a <see cref="StampedAlertDatatypeItem"/>.
    /// </summary>
    /// <param name="item">The <see cref="IAlertDatatypeItem"/>.</param>
    /// <param name="parameters">The <see cref="IAlertParameters"/>.</param>
    /// <param name="t">The <see cref="Type"/> of the datatype.</param>
    public StampedAlertDatatypeItem(IAlertDatatypeItem item, IAlertParameters parameters, Type t)
        : this(item.Timestamp,
                item.ItemId,
                item.Deserialize(t),
                item.CollectionDetails.ToDictionary(kvp =>
                  {
                      // ToDictionary throws if two entries map to the same Type, or if the mapper
                      // returns null for an id.
                      return DatatypeIdMapper.DatatypeToType(kvp.Item1);
                  }, kvp => kvp.Item2),
                item.AnalysisDetails.ToDictionary(kvp =>
                  {
                      // As above, each datatype id here must map to a distinct, non-null Type.
                      return DatatypeIdMapper.DatatypeToType(kvp.Item1);
                  }, kvp => kvp.Item2),
                item.AlertId,
                item.AlertType,
                item.FromTime,
                item.ToTime,
                item.InputQuality,
                item.AlertScore,
                item.PluginId,
                item.PluginVersion,
                parameters)
    {
        // Nothing to do.
    }

    /// <summary>
    /// Converts an <see cref="IAlertDatatypeItem"/> to a <see cref="StampedAlertDatatypeItem"/> of the type that the
    /// item's own datatype id maps to.
    /// </summary>
    /// <param name="item">The <see cref="IAlertDatatypeItem"/>.</param>
    /// <param name="parameters">The <see cref="IAlertParameters"/>.</param>
    public static StampedAlertDatatypeItem Create(IAlertDatatypeItem item, IAlertParameters parameters)
        => new(item, parameters, DatatypeIdMapper.DatatypeToType(item.DatatypeId!));

    /// <summary>
    /// Narrows this item to the typed record. Value must be a <typeparamref name="T"/> and Parameters a
    /// <typeparamref name="TParam"/>, or the casts throw.
    /// </summary>
    public StampedAlertDatatypeItem<T, TParam> AsTypeSafe<T, TParam>()
        where T : class, IMessage<T>, new()
        where TParam : IAlertParameters
        => new(this.Timestamp, this.ItemId, (T)this.Value, this.CollectionDetails, this.AnalysisDetails, this.AlertId, this.AlertType,
               this.FromTime, this.ToTime, this.InputQuality, this.AlertScore, this.PluginId, this.PluginVersion, (TParam)this.Parameters);

    /// <summary>
    /// Converts a <see cref="StampedAlertDatatypeItem"/> to an <see cref="IAlertDatatypeItem"/>.
    /// </summary>
    /// <returns>An <see cref="IAlertDatatypeItem"/>.</returns>
    public IAlertDatatypeItem ToAlertDatatypeItem()
    {
        // Parameters has no place in the transport form. A round trip through the converting
        // constructor must supply them again. Value goes out as protobuf bytes, and the converting
        // constructor reads them back with item.Deserialize(t).
        return new AlertDatatypeItem
        {
            AlertId = this.AlertId,
            AlertScore = this.AlertScore,
            InputQuality = this.InputQuality,
            ItemId = this.ItemId,
            Timestamp = this.Timestamp,
            AlertType = this.AlertType,
            SerializedBlob = this.Value.ToByteArray(),
            PluginId = this.PluginId,
            PluginVersion = this.PluginVersion,
            CollectionDetails = this.CollectionDetails.Select(kvp =>
            {
                // Each key Type is instantiated just to read its metadata. So it must have a
                // public parameterless constructor and implement
                // IMetadataProvider<IDatatypeMetadata>, or this throws. Select defers the call, so
                // such failures appear when the sequence is enumerated, and again on each
                // enumeration.
                IDatatypeMetadata metadata = ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(kvp.Key)!).Metadata;

                return (metadata.DatatypeId, kvp.Value);
            }),
            AnalysisDetails = this.AnalysisDetails.Select(kvp =>
            {
                // Same rule as for CollectionDetails: each key type is created once per entry, on
                // enumeration, and must provide datatype metadata through a parameterless
                // constructor.
                IDatatypeMetadata metadata = ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(kvp.Key)!).Metadata;

                return (metadata.DatatypeId, kvp.Value);
            }),
            FromTime = this.FromTime,
            ToTime = this.ToTime,
        };
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append("StampedAlertDatatypeItem");
        stringBuilder.Append(" { ");

        // PrintMembers here always returns true, so the output is always "StampedAlertDatatypeItem
        // { ... }" with a space before the closing brace.
        if (this.PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }

        stringBuilder.Append('}');

        return stringBuilder.ToString();
    }

    /// <inheritdoc/>
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The separator is added only when the base printed members, which avoids a leading ", ".
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }

        // Dictionaries print through their own ToString. For Dictionary that is its type name, not
        // its entries.
        builder.Append($"CollectionDetails = {this.CollectionDetails}");
        builder.Append(", ");

        builder.Append($"AnalysisDetails = {this.AnalysisDetails}");
        builder.Append(", ");

        builder.Append($"AlertId = {this.AlertId}");
        builder.Append(", ");

        builder.Append($"AlertType = {this.AlertType.ToString()}");
        builder.Append(", ");

        // A null FromTime prints as nothing after "FromTime = ", because Nullable ToString returns
        // an empty string.
        builder.Append($"FromTime = {this.FromTime.ToString()}");
        builder.Append(", ");

        builder.Append($"ToTime = {this.ToTime.ToString()}");
        builder.Append(", ");

        // Uses the current culture, so 0.5 may print as "0,5".
        builder.Append($"InputQuality = {this.InputQuality.ToString()}");
        builder.Append(", ");

        // A missing score prints as nothing after "AlertScore = ".
        builder.Append($"AlertScore = {this.AlertScore.ToString()}");
        builder.Append(", ");

        builder.Append($"Parameters = {this.Parameters}");

        return true;
    }

    /// <summary>
    /// Get the hash code for our contents.
    /// </summary>
    /// <returns>The hash code.</returns>
    public override int GetHashCode()
    {
        // Folds the same fields that Equals compares, by multiply-and-add, and relies on integer
        // overflow wrapping. Any field added to Equals must be added here too, or equal items may
        // hash differently.
        return (((((((((base.GetHashCode() * -1521134295 + EqualityComparer<IDictionary<Type, CollectionInfo>>.Default.GetHashCode(this.CollectionDetails)) * -1521134295 + EqualityComparer<IDictionary<Type, AnalysisInfo>>.Default.GetHashCode(this.AnalysisDetails)) * -1521134295 + EqualityComparer<AlertId>.Default.GetHashCode(this.AlertId)) * -1521134295 + EqualityComparer<AlertType>.Default.GetHashCode(this.AlertType)) * -1521134295 + EqualityComparer<DateTimeOffset?>.Default.GetHashCode(this.FromTime!)) * -1521134295 + EqualityComparer<DateTimeOffset?>.Default.GetHashCode(this.ToTime!)) * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.InputQuality)) * -1521134295 + EqualityComparer<double?>.Default.GetHashCode(this.AlertScore!)) * -1521134295 + EqualityComparer<IAlertParameters>.Default.GetHashCode(this.Parameters));
    }

    /// <summary>
    /// Determine if this object "equals" another object of the same type.
    /// </summary>
    /// <param name="other">The <see cref="object"/> to check.</param>
    /// <returns>true if the objects are equal, false otherwise.</returns>
    public virtual bool Equals(StampedAlertDatatypeItem? other)
    {
        // The other! suppression depends on base.Equals having returned false when other is null.
        // The dictionaries and Parameters are compared with their own Equals. For Dictionary that
        // is reference equality, so two items built from the same transport item, each with
        // freshly made dictionaries, compare unequal.
        return (object)this == other || (base.Equals(other) && EqualityComparer<IDictionary<Type, CollectionInfo>>.Default.Equals(this.CollectionDetails, other!.CollectionDetails) && EqualityComparer<IDictionary<Type, AnalysisInfo>>.Default.Equals(this.AnalysisDetails, other.AnalysisDetails) && EqualityComparer<AlertId>.Default.Equals(this.AlertId, other.AlertId) && EqualityComparer<AlertType>.Default.Equals(this.AlertType, other.AlertType) && EqualityComparer<DateTimeOffset?>.Default.Equals(this.FromTime, other.FromTime) && EqualityComparer<DateTimeOffset?>.Default.Equals(this.ToTime, other.ToTime) && EqualityComparer<double>.Default.Equals(this.InputQuality, other.InputQuality) && EqualityComparer<double?>.Default.Equals(this.AlertScore, other.AlertScore) && EqualityComparer<IAlertParameters>.Default.Equals(this.Parameters, other.Parameters));
    }

    /// <inheritdoc />
    protected StampedAlertDatatypeItem(StampedAlertDatatypeItem original)
        : base(original)
    {
        // Used by 'with' expressions. The copy shares the dictionaries and Parameters with the
        // original rather than cloning them.
        this.CollectionDetails = original.CollectionDetails;
        this.AnalysisDetails = original.AnalysisDetails;
        this.AlertId = original.AlertId;
        this.AlertType = original.AlertType;
        this.FromTime = original.FromTime;
        this.ToTime = original.ToTime;
        this.InputQuality = original.InputQuality;
        this.AlertScore = original.AlertScore;
        this.Parameters = original.Parameters;
    }

    /// <summary>
    /// Deconstruct the contents of the object.
    /// </summary>
    /// <param name="Timestamp">The storage for the Timestamp.</param>
    /// <param name="ItemId">The storage for the ItemId.</param>
    /// <param name="Value">The storage for the Value.</param>
    /// <param name="CollectionDetails">Details on the collection.</param>
    /// <param name="AnalysisDetails">Details on the analysis.</param>
    /// <param name="AlertId">The ID of the alert.</param>
    /// <param name="AlertType">The type of the alert.</param>
    /// <param name="FromTime">The from interval, if applicable.</param>
    /// <param name="ToTime">The To interval, if applicable.</param>
    /// <param name="InputQuality">The qulity of the input data.</param>
    /// <param name="AlertScore">The score of the alert, if included.</param>
    /// <param name="PluginId">The ID of the plugin that produced this item.</param>
    /// <param name="PluginVersion">The version of the plugin that produced this item.</param>
    /// <param name="Parameters">The <see cref="IAlertParameters"/> for the plugin.</param>
    public void Deconstruct(out DateTimeOffset Timestamp, out ItemId ItemId, out IMessage Value,
                            out IDictionary<Type, CollectionInfo> CollectionDetails,
                            out IDictionary<Type, AnalysisInfo> AnalysisDetails,
                            out AlertId AlertId, out AlertType AlertType,
                            out DateTimeOffset? FromTime, out DateTimeOffset? ToTime, 
                            out double InputQuality, out double? AlertScore,
                            out Guid PluginId, out Version PluginVersion,
                            out IAlertParameters Parameters)
    {
        // Outputs follow the primary constructor's order, with PluginId and PluginVersion after
        // AlertScore, so positional patterns match construction.
        Timestamp = this.Timestamp;
        ItemId = this.ItemId;
        Value = this.Value;
        CollectionDetails = this.CollectionDetails;
        AnalysisDetails = this.AnalysisDetails;
        AlertId = this.AlertId;
        AlertType = this.AlertType;
        FromTime = this.FromTime;
        ToTime = this.ToTime;
        InputQuality = this.InputQuality;
        AlertScore = this.AlertScore;
        PluginId =  this.PluginId;
        PluginVersion = this.PluginVersion;
        Parameters = this.Parameters;
    }
}
