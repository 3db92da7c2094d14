// Stand-in for the maker's log (Torritix.TechHub.Sdk.Common.Utilities.Logging), which no registry
// serves. Lines go to the host through the agent.
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging;

/// <summary>A plug-in's log.</summary>
public interface IDtpLog
{
    /// <summary>Logs a trace line.</summary>
    void Trace(string message);

    /// <summary>Logs a trace line about a datatype.</summary>
    void Trace(DatatypeId datatypeId, string message);

    /// <summary>Logs a warning.</summary>
    void Warning(string message);

    /// <summary>Logs a warning about a datatype.</summary>
    void Warning(DatatypeId datatypeId, string message);

    /// <summary>A log whose lines also carry <paramref name="tag"/>.</summary>
    IDtpLog CreateTagged(string tag);
}

/// <summary>A log that writes each line, with its level and tag, to the host.</summary>
public sealed class DtpLog(string tag, Action<string> write) : IDtpLog
{
    /// <inheritdoc/>
    public void Trace(string message) => write($"TRACE [{tag}] {message}");

    /// <inheritdoc/>
    public void Trace(DatatypeId datatypeId, string message) => Trace($"{datatypeId}: {message}");

    /// <inheritdoc/>
    public void Warning(string message) => write($"WARNING [{tag}] {message}");

    /// <inheritdoc/>
    public void Warning(DatatypeId datatypeId, string message) => Warning($"{datatypeId}: {message}");

    /// <inheritdoc/>
    public IDtpLog CreateTagged(string subTag) => new DtpLog($"{tag}/{subTag}", write);
}
