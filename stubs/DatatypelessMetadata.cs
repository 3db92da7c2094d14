// Stand-in for the maker's datatypeless metadata (Torritix.TechHub.Sdk.Metadata), which no registry
// serves. The sources name these types only as type arguments, so they stay empty.
namespace Torritix.TechHub.Sdk.Metadata;

/// <summary>Metadata that belong to no datatype.</summary>
public interface IDatatypelessMetadata
{
}

/// <summary>Metadata that belong to no datatype.</summary>
public sealed class DatatypelessMetadata : IDatatypelessMetadata
{
}
