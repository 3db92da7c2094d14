// Stand-in for the host's agent interface (Torritix.Client.Framework.Interfaces), which no registry
// serves.
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.Client.Framework.Interfaces;

/// <summary>What the host hands a plug-in when it creates it.</summary>
public interface IAgent
{
    /// <summary>The client application the plug-in serves.</summary>
    ClientAppId ClientAppId { get; }

    /// <summary>Completes when the host is ready to serve requests.</summary>
    Task WaitUntilReadyAsync(CancellationToken ct);

    /// <summary>The dependency of type <typeparamref name="T"/> that the host provides.</summary>
    T Resolve<T>() where T : class;

    /// <summary>Writes a line to the host's log.</summary>
    void WriteLog(string line);
}
