using Google.Protobuf;

using Torritix.Client.Framework.Common;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Client.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Datatypes.Analysis;
using Torritix.TechHub.Datatypes.Assertions;
using Torritix.TechHub.Datatypes.Metrics;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Client.Analytics.Tests;

/// <summary>
/// The host's part, as the example does it: the stand-in service with the sample datatypes, an agent
/// for client application <see cref="Me"/> and the plug-in created with it. Publishing plays the
/// analysis and alert plug-ins.
/// </summary>
internal sealed class Host
{
    public static readonly ClientAppId Me = new("app-1");
    public static readonly ClientAppId Other = new("app-2");
    public static readonly ItemId Meter = new("meter-1");
    public static readonly ItemId OtherMeter = new("meter-2");

    /// <summary>Local midnight of the day most tests publish on.</summary>
    public static readonly DateOnly Day = new(2026, 12, 1);
    public static readonly DateTimeOffset Midnight = new(Day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local));

    /// <param name="ready">Whether the host is ready from the start.</param>
    /// <param name="wrap">Wraps each dependency before the agent hands it on.</param>
    public Host(bool ready = true, Func<object, object>? wrap = null)
    {
        wrap ??= dependency => dependency;
        Service.Register(typeof(MeterReading), typeof(ConsumptionAnalysis), typeof(ConsumptionAlert));
        Agent = new Agent(Me, wrap(Service), wrap(Service.StoreFor(Me)), wrap(new ApiClient(Service, Me)));
        Plugin = new AnalyticsClientSdk(Agent);
        if (ready)
        {
            Agent.MarkReady();
        }
    }

    public AnalyticsService Service { get; } = new();

    public Agent Agent { get; }

    public AnalyticsClientSdk Plugin { get; }

    public IAnalyticsClientSdk Sdk => Plugin;

    public static DatatypeId CollectedId => DatatypeId.Lookup<MeterReading>();

    /// <summary>Publishes a consumption analysis of <paramref name="kwh"/> made at <paramref name="time"/>.</summary>
    public AnalysisDatatypeItem PublishAnalysis(DateTimeOffset time, double kwh, ClientAppId? client = null, ItemId? item = null)
    {
        AnalysisDatatypeItem published = new()
        {
            DatatypeId = DatatypeId.Lookup<ConsumptionAnalysis>(),
            Timestamp = time,
            ItemId = item ?? Meter,
            CollectionDetails = [(CollectedId, new CollectionInfo(time.AddHours(-1), time))],
            InputQuality = 0.9,
            PluginId = Guid.NewGuid(),
            PluginVersion = new Version(1, 2),
            SerializedBlob = new ConsumptionAnalysis { AverageKilowattHours = kwh, PeakKilowattHours = 2 * kwh }.ToByteArray(),
            AnalysisId = new AnalysisId(Guid.NewGuid()),
            AnalysisType = AnalysisType.Daily,
            FromTime = time.AddHours(-1),
            ToTime = time,
            AnalysisScore = 0.5,
        };
        Service.Publish(client ?? Me, published);
        return published;
    }

    /// <summary>Publishes a consumption alert of <paramref name="kwh"/> made at <paramref name="time"/> with <paramref name="parameters"/>.</summary>
    public AlertDatatypeItem PublishAlert(DateTimeOffset time, double kwh, IAlertParameters? parameters, ClientAppId? client = null, ItemId? item = null)
    {
        AlertDatatypeItem published = new()
        {
            DatatypeId = DatatypeId.Lookup<ConsumptionAlert>(),
            Timestamp = time,
            ItemId = item ?? Meter,
            CollectionDetails = [(CollectedId, new CollectionInfo(time.AddHours(-1), time))],
            InputQuality = 0.8,
            PluginId = Guid.NewGuid(),
            PluginVersion = new Version(2, 0),
            SerializedBlob = new ConsumptionAlert { KilowattHours = kwh }.ToByteArray(),
            AnalysisDetails = [(DatatypeId.Lookup<ConsumptionAnalysis>(), new AnalysisInfo(new AnalysisId(Guid.NewGuid())))],
            AlertId = new AlertId(Guid.NewGuid()),
            AlertType = AlertType.Critical,
            FromTime = time.AddHours(-1),
            ToTime = time,
            AlertScore = 0.7,
        };
        Service.Publish(client ?? Me, published, parameters);
        return published;
    }
}
