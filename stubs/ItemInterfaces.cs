// Stand-in for the maker's plug-in item interfaces (Torritix.TechHub.Common.PluginInterfaces.Analytics),
// which no registry serves.
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common.PluginInterfaces.Analytics;

/// <summary>What an analysis or alert plug-in stores for each datatype item, its value as protobuf bytes.</summary>
public interface IDatatypeItem
{
    /// <summary>The datatype of the value, where the item carries it.</summary>
    DatatypeId? DatatypeId { get; }

    /// <summary>When the item was made.</summary>
    DateTimeOffset Timestamp { get; }

    /// <summary>The item the value is about.</summary>
    ItemId ItemId { get; }

    /// <summary>The collected datatypes the value was made from.</summary>
    IEnumerable<(DatatypeId, CollectionInfo)> CollectionDetails { get; }

    /// <summary>The quality of the input data.</summary>
    double InputQuality { get; }

    /// <summary>The plug-in that made the item.</summary>
    Guid PluginId { get; }

    /// <summary>The version of the plug-in that made the item.</summary>
    Version PluginVersion { get; }

    /// <summary>The value, as protobuf bytes.</summary>
    byte[] SerializedBlob { get; }
}

/// <summary>An analysis result.</summary>
public interface IAnalysisDatatypeItem : IDatatypeItem
{
    /// <summary>The analysis's id.</summary>
    AnalysisId AnalysisId { get; }

    /// <summary>The kind of analysis.</summary>
    AnalysisType AnalysisType { get; }

    /// <summary>The start of the analyzed interval.</summary>
    DateTimeOffset FromTime { get; }

    /// <summary>The end of the analyzed interval.</summary>
    DateTimeOffset ToTime { get; }

    /// <summary>The analysis score, if any.</summary>
    double? AnalysisScore { get; }
}

/// <summary>An alert.</summary>
public interface IAlertDatatypeItem : IDatatypeItem
{
    /// <summary>The analyses the alert was made from.</summary>
    IEnumerable<(DatatypeId, AnalysisInfo)> AnalysisDetails { get; }

    /// <summary>The alert's id.</summary>
    AlertId AlertId { get; }

    /// <summary>The kind of alert.</summary>
    AlertType AlertType { get; }

    /// <summary>The start of the alerted interval, if any.</summary>
    DateTimeOffset? FromTime { get; }

    /// <summary>The end of the alerted interval, if any.</summary>
    DateTimeOffset? ToTime { get; }

    /// <summary>The alert score, if any.</summary>
    double? AlertScore { get; }
}

/// <summary>The collection interval of a collected datatype that an item was made from.</summary>
public sealed record CollectionInfo(DateTimeOffset FromTime, DateTimeOffset ToTime);

/// <summary>The analysis that an alert was made from.</summary>
public sealed record AnalysisInfo(AnalysisId AnalysisId);

/// <summary>The kinds of analysis.</summary>
public enum AnalysisType
{
    Custom,
    Daily,
    Weekly
}

/// <summary>The kinds of alert.</summary>
public enum AlertType
{
    Warning,
    Critical
}
