// Stand-in for the host's agent (the DCF framework, Torritix.Client.Framework), which no registry
// serves: the part of the host that a plug-in is created with.
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.Client.Framework.Common;

/// <summary>
/// An agent for one client application: it hands the plug-in the dependencies it was given, keeps
/// the plug-in's log lines and tells when the host is ready.
/// </summary>
public sealed class Agent(ClientAppId clientAppId, params object[] dependencies) : IAgent
{
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<string> _log = [];

    /// <inheritdoc/>
    public ClientAppId ClientAppId { get; } = clientAppId;

    /// <summary>The lines logged so far.</summary>
    public IReadOnlyList<string> LogLines
    {
        get
        {
            lock (_log)
            {
                return [.. _log];
            }
        }
    }

    /// <summary>Tells the plug-ins that the host is ready.</summary>
    public void MarkReady() => _ready.TrySetResult();

    /// <inheritdoc/>
    public Task WaitUntilReadyAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return _ready.Task.WaitAsync(ct);
    }

    /// <inheritdoc/>
    public T Resolve<T>() where T : class
        => dependencies.OfType<T>().FirstOrDefault() ?? throw new KeyNotFoundException($"The host has no {typeof(T).Name}.");

    /// <inheritdoc/>
    public void WriteLog(string line)
    {
        lock (_log)
        {
            _log.Add(line);
        }
    }
}
