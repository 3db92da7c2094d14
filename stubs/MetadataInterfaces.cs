// Stand-in for the maker's metadata interfaces (Torritix.TechHub.Metadata.Interfaces), which no
// registry serves.
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Metadata.Interfaces;

/// <summary>What every datatype's metadata tells.</summary>
public interface IDatatypeMetadata
{
    /// <summary>The datatype's id.</summary>
    DatatypeId DatatypeId { get; }

    /// <summary>The commodity the datatype is about.</summary>
    CommodityType Commodity { get; }
}

/// <summary>The metadata of an analysis datatype.</summary>
public interface IAnalysisDatatypeMetadata : IDatatypeMetadata
{
}

/// <summary>The metadata of an alert datatype.</summary>
public interface IAlertDatatypeMetadata : IDatatypeMetadata
{
    /// <summary>The parameters that default alerts are made with.</summary>
    IAlertParameters DefaultAlertParameters { get; }

    /// <summary>The class of the datatype's alert parameters.</summary>
    Type AlertParametersType { get; }
}

/// <summary>The parameters an alert is made with.</summary>
public interface IAlertParameters
{
}
