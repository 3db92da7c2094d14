// Stand-in for the maker's identifier types (Torritix.TechHub.Sdk.Common.Identifiers), which no
// registry serves. Every identifier compares by content.
using System.Collections.Concurrent;
using System.Reflection;

using Torritix.TechHub.Metadata.Interfaces;

namespace Torritix.TechHub.Sdk.Common.Identifiers;

/// <summary>Identifies the item (a meter, a device, a site) that data is collected and analyzed for.</summary>
public sealed record ItemId(string Value)
{
    /// <inheritdoc/>
    public override string ToString() => Value;
}

/// <summary>Identifies a datatype, as its metadata names it.</summary>
public sealed record DatatypeId(Guid Value)
{
    /// <summary>The id in the metadata of <typeparamref name="T"/>.</summary>
    public static DatatypeId Lookup<T>() => Lookup(typeof(T));

    /// <summary>The id in the metadata of <paramref name="type"/>, which must provide datatype metadata.</summary>
    public static DatatypeId Lookup(Type type)
        => ((IMetadataProvider<IDatatypeMetadata>)Activator.CreateInstance(type)!).Metadata.DatatypeId;

    /// <inheritdoc/>
    public override string ToString() => Value.ToString("B");
}

/// <summary>Identifies one alert.</summary>
public sealed record AlertId(Guid Value);

/// <summary>Identifies one analysis.</summary>
public sealed record AnalysisId(Guid Value);

/// <summary>Identifies one registered custom alert request.</summary>
public sealed record CustomAlertRequestId(Guid Value);

/// <summary>Identifies a client application of the Analytics service.</summary>
public sealed record ClientAppId(string Value)
{
    /// <inheritdoc/>
    public override string ToString() => Value;
}

/// <summary>A datatype class that carries its own metadata.</summary>
public interface IMetadataProvider<out T>
{
    /// <summary>The datatype's metadata.</summary>
    T Metadata { get; }
}

/// <summary>Maps datatype ids back to the datatype classes loaded in this process.</summary>
public static class DatatypeIdMapper
{
    private static readonly ConcurrentDictionary<DatatypeId, Type> Types = new();

    /// <summary>
    /// The loaded class whose metadata carries <paramref name="id"/>. The loaded assemblies are
    /// searched again on a miss, so datatypes of assemblies loaded later are found too.
    /// </summary>
    /// <exception cref="KeyNotFoundException">Thrown if no loaded datatype has that id.</exception>
    public static Type DatatypeToType(DatatypeId id)
    {
        if (!Types.ContainsKey(id))
        {
            foreach (Type type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(LoadableTypes)
                .Where(t => t is { IsAbstract: false, IsGenericTypeDefinition: false } && t.GetConstructor(Type.EmptyTypes) != null
                    && typeof(IMetadataProvider<IDatatypeMetadata>).IsAssignableFrom(t)))
            {
                Types.TryAdd(DatatypeId.Lookup(type), type);
            }
        }

        return Types.TryGetValue(id, out Type? found) ? found : throw new KeyNotFoundException($"No datatype has the id {id}.");
    }

    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            return ex.Types.OfType<Type>();
        }
    }
}
