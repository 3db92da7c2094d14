// The host's part, which a host program does when it loads the plug-in: it creates the stand-in
// Analytics service and agent, creates AnalyticsClientSdk with the agent and hands it on as
// IAnalyticsClientSdk. A client application then runs a custom analysis on three items that the
// service got from an analysis plug-in, over a window that holds the first two.
using Google.Protobuf;

using Torritix.Client.Framework.Common;
using Torritix.TechHub.Analytics;
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Client.Common;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Datatypes.Analysis;
using Torritix.TechHub.Datatypes.Metrics;
using Torritix.TechHub.Sdk.Common.Identifiers;

AnalyticsService service = new();
service.Register(typeof(ConsumptionAnalysis));
ClientAppId client = new("example-app");
Agent agent = new(client, service, service.StoreFor(client), new ApiClient(service, client));
#pragma warning disable CS0618 // Only the host creates the class; client applications get the interface.
IAnalyticsClientSdk sdk = new AnalyticsClientSdk(agent);
#pragma warning restore CS0618
agent.MarkReady();

ItemId meter = new("meter-1");
DateTimeOffset start = new(2026, 12, 1, 8, 0, 0, TimeSpan.Zero);
for (int hour = 0; hour < 3; hour++)
{
    DateTimeOffset end = start.AddHours(hour + 1);
    service.Publish(client, new AnalysisDatatypeItem
    {
        DatatypeId = DatatypeId.Lookup<ConsumptionAnalysis>(),
        Timestamp = end,
        ItemId = meter,
        AnalysisId = new AnalysisId(Guid.NewGuid()),
        AnalysisType = AnalysisType.Custom,
        FromTime = end.AddHours(-1),
        ToTime = end,
        InputQuality = 1,
        PluginId = Guid.NewGuid(),
        PluginVersion = new Version(1, 0),
        CollectionDetails = [(DatatypeId.Lookup<MeterReading>(), new CollectionInfo(end.AddHours(-1), end))],
        SerializedBlob = new ConsumptionAnalysis { AverageKilowattHours = 1.5 + hour, PeakKilowattHours = 3 + hour }.ToByteArray(),
    });
}

await foreach (StampedAnalysisDatatypeItem<ConsumptionAnalysis> item in
    sdk.RunCustomAnalysisAsync<ConsumptionAnalysis>(meter, start, start.AddHours(2.5), CancellationToken.None))
{
    Console.WriteLine($"{item.Timestamp:u} {item.ItemId}: {item.Value}");
}
