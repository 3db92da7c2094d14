// Stand-in for the maker's transport items (Torritix.TechHub.Common), which no registry serves.
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Common;

/// <summary>The members that analysis and alert items share.</summary>
public abstract record DatatypeItem : IDatatypeItem
{
    /// <inheritdoc/>
    public DatatypeId? DatatypeId { get; init; }

    /// <inheritdoc/>
    public DateTimeOffset Timestamp { get; init; }

    /// <inheritdoc/>
    public ItemId ItemId { get; init; } = null!;

    /// <inheritdoc/>
    public IEnumerable<(DatatypeId, CollectionInfo)> CollectionDetails { get; init; } = [];

    /// <inheritdoc/>
    public double InputQuality { get; init; }

    /// <inheritdoc/>
    public Guid PluginId { get; init; }

    /// <inheritdoc/>
    public Version PluginVersion { get; init; } = null!;

    /// <inheritdoc/>
    public byte[] SerializedBlob { get; init; } = [];
}

/// <summary>An analysis result as the service stores it.</summary>
public record AnalysisDatatypeItem : DatatypeItem, IAnalysisDatatypeItem
{
    /// <inheritdoc/>
    public AnalysisId AnalysisId { get; init; } = null!;

    /// <inheritdoc/>
    public AnalysisType AnalysisType { get; init; }

    /// <inheritdoc/>
    public DateTimeOffset FromTime { get; init; }

    /// <inheritdoc/>
    public DateTimeOffset ToTime { get; init; }

    /// <inheritdoc/>
    public double? AnalysisScore { get; init; }
}

/// <summary>An alert as the service stores it.</summary>
public record AlertDatatypeItem : DatatypeItem, IAlertDatatypeItem
{
    /// <inheritdoc/>
    public IEnumerable<(DatatypeId, AnalysisInfo)> AnalysisDetails { get; init; } = [];

    /// <inheritdoc/>
    public AlertId AlertId { get; init; } = null!;

    /// <inheritdoc/>
    public AlertType AlertType { get; init; }

    /// <inheritdoc/>
    public DateTimeOffset? FromTime { get; init; }

    /// <inheritdoc/>
    public DateTimeOffset? ToTime { get; init; }

    /// <inheritdoc/>
    public double? AlertScore { get; init; }
}
