// Stand-in for the maker's metadata classes (Torritix.TechHub.Metadata), which no registry serves.
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Metadata;

/// <summary>The commodities that datatypes are about.</summary>
public enum CommodityType
{
    Electricity,
    Gas,
    Water
}

/// <summary>The metadata of a collected datatype.</summary>
public record DatatypeMetadata(DatatypeId DatatypeId, CommodityType Commodity) : IDatatypeMetadata;

/// <summary>The metadata of an analysis datatype.</summary>
public record AnalysisDatatypeMetadata(DatatypeId DatatypeId, CommodityType Commodity)
    : DatatypeMetadata(DatatypeId, Commodity), IAnalysisDatatypeMetadata;

/// <summary>The metadata of an alert datatype.</summary>
public record AlertDatatypeMetadata(DatatypeId DatatypeId, CommodityType Commodity, IAlertParameters DefaultAlertParameters,
    Type AlertParametersType) : DatatypeMetadata(DatatypeId, Commodity), IAlertDatatypeMetadata;
