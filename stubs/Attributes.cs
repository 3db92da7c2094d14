// Stand-in for the maker's plug-in attributes (Torritix.TechHub.Common.Attributes), which no registry
// serves. The host reads them to find and load plug-ins.
namespace Torritix.TechHub.Common.Attributes;

/// <summary>Marks a class as a plug-in that the host loads.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DtpPluginAttribute(string id, string name, string description) : Attribute
{
    /// <summary>The plug-in's id.</summary>
    public string Id { get; } = id;

    /// <summary>The plug-in's name.</summary>
    public string Name { get; } = name;

    /// <summary>What the plug-in does.</summary>
    public string Description { get; } = description;
}

/// <summary>Marks a plug-in that the host hands on to other plug-ins.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DtpPublisherAttribute : Attribute
{
}

/// <summary>Names a plug-in that must be loaded before this one.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class PluginRequiresAttribute : Attribute
{
    /// <summary>The required plug-in's id.</summary>
    public string Id { get; set; } = "";

    /// <summary>The required plug-in's version.</summary>
    public string Version { get; set; } = "";

    /// <summary>Whether the host may resolve the required plug-in when it is first needed.</summary>
    public bool AllowDynamicResolving { get; set; }
}

/// <summary>Names the types that the host must provide to the plug-in.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class DependencyKnownTypesAttribute(params Type[] types) : Attribute
{
    /// <summary>The types the host must provide.</summary>
    public Type[] Types { get; } = types;
}
