using System.Text;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.PluginInterfaces;
using Torritix.TechHub.Sdk.Datatypes;
using Torritix.TechHub.Sdk.Metadata;
using Google.Protobuf;

namespace Torritix.TechHub.Client.Analytics;

/// <summary>
///     Represents an alert datatype item including the input
///     analysis and collection details that resulted in the alert being triggered.
///     Also contains the plugin parameters that the plugin required to trigger the alert
/// </summary>
public record StampedAlertDatatypeItem<T, TParam>(
    DateTimeOffset Timestamp,
    ItemId ItemId, T Value,
    IDictionary<Type, CollectionInfo> CollectionDetails, IDictionary<Type, AnalysisInfo> AnalysisDetails,
    AlertId AlertId, AlertType AlertType,
    DateTimeOffset? FromTime, DateTimeOffset? ToTime,
    double InputQuality, double? AlertScore, Guid PluginId, Version PluginVersion,
    TParam Parameters) : StampedDatatypeItem<T>(Timestamp, ItemId, Value, PluginId, PluginVersion)
    where T : class, IMessage<T>, new()
    where TParam : IAlertParameters
{
    /// <summary>
    ///     Constructor for creating a StampedAlertDatatypeItem without providing the Timestamp, Item Id or a Value that is <see cref="IMessage" />
    /// </summary>
    public StampedAlertDatatypeItem(IAlertDatatypeItem item, TParam parameters) : this(item.Timestamp,
        item.ItemId,
        item.Deserialize<T>(),
        item.CollectionDetails.ToDictionary(kvp => DatatypeIdMapper.DatatypeToType(kvp.Item1), kvp => kvp.Item2),
        item.AnalysisDetails.ToDictionary(kvp => DatatypeIdMapper.DatatypeToType(kvp.Item1), kvp => kvp.Item2),
        item.AlertId, item.AlertType, item.FromTime, item.ToTime, item.InputQuality, item.AlertScore, item.PluginId,
        item.PluginVersion, parameters)
    {
    }

    /// <summary>
    ///     Converts an <see cref="IAlertDatatypeItem"/>; the <paramref name="parameters"/> must be a <typeparamref name="TParam"/>
    /// </summary>
    public static StampedAlertDatatypeItem<T, TParam> Create(IAlertDatatypeItem item, IAlertParameters parameters) => new(item, (TParam)parameters);

    /// <summary>
    ///     Gets a De-Stamped version of this class so that it can be persisted
    /// </summary>
    public IAlertDatatypeItem ToAlertDatatypeItem() => new AlertDatatypeItem
    {
        ItemId = ItemId,
        Timestamp = Timestamp,
        AlertId = AlertId,
        AlertScore = AlertScore,
        InputQuality = InputQuality,
        AlertType = AlertType,
        SerializedBlob = Value.ToByteArray(),
        PluginId = PluginId,
        PluginVersion = PluginVersion,
        CollectionDetails = CollectionDetails.Select(kvp => (((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(kvp.Key))!.Metadata.DatatypeId, kvp.Value)),
        AnalysisDetails = AnalysisDetails.Select(kvp => (((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(kvp.Key))!.Metadata.DatatypeId, kvp.Value)),
        FromTime = FromTime,
        ToTime = ToTime
    };

    /// <inheritdoc />
    public override string ToString()
    {
        var sb = new StringBuilder();
        // The name is fixed text, so the generic type arguments never appear in the output.
        sb.Append("StampedAlertDatatypeItem");
        sb.Append(" { ");
        // PrintMembers returns true only when it wrote something, so the space before the closing
        // brace appears only then. This override always returns true, so the output ends " }".
        if (PrintMembers(sb))
        {
            sb.Append(' ');
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <inheritdoc />
    protected override bool PrintMembers(StringBuilder builder)
    {
        // The base returns true when it wrote members. The comma is added only then, so the output
        // never starts with ", ".
        if (base.PrintMembers(builder))
        {
            builder.Append(", ");
        }
        // Dictionaries print through their own ToString. For Dictionary that is the type name, not
        // the entries.
        builder.Append($"CollectionDetails = {CollectionDetails}");
        builder.Append($", AnalysisDetails = {AnalysisDetails}");
        builder.Append($", AlertId = {AlertId}");
        builder.Append($", AlertType = {AlertType}");
        // A null FromTime or ToTime interpolates as empty text, e.g. "FromTime = , ToTime = ...".
        builder.Append($", FromTime = {FromTime}");
        builder.Append($", ToTime = {ToTime}");
        builder.Append($", InputQuality = {InputQuality}");
        builder.Append($", AlertScore = {AlertScore}");
        builder.Append($", Parameters = {Parameters}");
        // Members are always written here, so this is always true.
        return true;
    }
}
