// Stand-in for the maker's extension methods (Torritix.TechHub.Common.Utilities.Extensions), which no
// registry serves.
using Google.Protobuf;

using Torritix.TechHub.Common.PluginInterfaces.Analytics;

namespace Torritix.TechHub.Common.Utilities.Extensions;

/// <summary>Extensions on items and times.</summary>
public static class DatatypeItemExtensions
{
    /// <summary>Parses the item's value as <typeparamref name="T"/>.</summary>
    public static T Deserialize<T>(this IDatatypeItem item) where T : IMessage<T>, new()
        => new MessageParser<T>(() => new T()).ParseFrom(item.SerializedBlob);

    /// <summary>Parses the item's value as the protobuf message class <paramref name="type"/>.</summary>
    public static IMessage Deserialize(this IDatatypeItem item, Type type)
        => ((IMessage)Activator.CreateInstance(type)!).Descriptor.Parser.ParseFrom(item.SerializedBlob);

    /// <summary>The midnight that starts <paramref name="date"/> at <paramref name="utcOffset"/>.</summary>
    public static DateTimeOffset ToLocalMidnight(this DateOnly date, TimeSpan utcOffset)
        => new(date.ToDateTime(TimeOnly.MinValue), utcOffset);

    /// <summary>The local time zone's offset from UTC at <paramref name="time"/>.</summary>
    public static TimeSpan GetLocalUtcOffset(this DateTimeOffset time) => TimeZoneInfo.Local.GetUtcOffset(time);
}
