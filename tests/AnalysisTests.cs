/*
 * Exercises the analysis side of the client SDK against an in-process Host. Tests publish
 * consumption analyses whose average kWh equals their hour offset from midnight (1, 5, 3, -1, 48,
 * 168), then compare the sorted values that a run, retrieval or subscription yields. A value
 * missing from a result shows which filter removed it: meter, client or time window. The generic,
 * Type-based and plug-in methods are checked to agree. Further tests check that cancellation ends
 * a stream and that a null item is skipped with a warning.
 */
using Torritix.TechHub.Datatypes.Analysis;
using Torritix.TechHub.Sdk.BaseClientSdk;

namespace Torritix.TechHub.Client.Analytics.Tests;

/// <summary>Running, subscribing to and retrieving analysis.</summary>
public class AnalysisTests
{
    private static readonly DateTimeOffset Midnight = Host.Midnight;

    /// <summary>
    /// Analysis for this client and another on the meter, for another meter, and on the day before,
    /// later in the week and in the next week.
    /// </summary>
    private static Host Published()
    {
        Host host = new();
        host.PublishAnalysis(Midnight.AddHours(1), 1);
        host.PublishAnalysis(Midnight.AddHours(5), 5, client: Host.Other);
        host.PublishAnalysis(Midnight.AddHours(3), 3, item: Host.OtherMeter);
        host.PublishAnalysis(Midnight.AddHours(-1), -1);
        host.PublishAnalysis(Midnight.AddDays(2), 48);
        host.PublishAnalysis(Midnight.AddDays(7), 168);
        return host;
    }

    /// <summary>
    /// Sorts the values numerically before joining, so the expected strings do not depend on the
    /// order in which the stream yields items.
    /// </summary>
    private static async Task<string> Kwh(IAsyncEnumerable<StampedAnalysisDatatypeItem<ConsumptionAnalysis>> items)
        => string.Join(",", (await items.ToListAsync()).Select(i => i.Value.AverageKilowattHours).Order());

    private static async Task<string> Kwh(IAsyncEnumerable<StampedAnalysisDatatypeItem> items)
        => string.Join(",", (await items.ToListAsync()).Select(i => ((ConsumptionAnalysis)i.Value).AverageKilowattHours).Order());

    [Fact]
    public async Task RunsReturnTheItemsOfTheItemInTheirWindow()
    {
        IAnalyticsClientSdk sdk = Published().Sdk;
        Type type = typeof(ConsumptionAnalysis);

        // A custom run over hours 0 to 6 returns 1 and 5 from both clients on Host.Meter, but not
        // 3 (other meter) or -1 (before midnight).
        Assert.Equal("1,5", await Kwh(sdk.RunCustomAnalysisAsync<ConsumptionAnalysis>(Host.Meter, Midnight, Midnight.AddHours(6), default)));
        Assert.Equal("1,5", await Kwh(sdk.RunCustomAnalysisAsync(type, Host.Meter, Midnight, Midnight.AddHours(6), default)));
        Assert.Equal("1,5", await Kwh(sdk.RunDailyAnalysisAsync<ConsumptionAnalysis>(Host.Meter, Host.Day, default)));
        Assert.Equal("1,5", await Kwh(sdk.RunDailyAnalysisAsync(type, Host.Meter, Host.Day, default)));
        // The weekly run also takes 48, two days later, but not 168, a week later.
        Assert.Equal("1,5,48", await Kwh(sdk.RunWeeklyAnalysisAsync<ConsumptionAnalysis>(Host.Meter, Host.Day, default)));
        Assert.Equal("1,5,48", await Kwh(sdk.RunWeeklyAnalysisAsync(type, Host.Meter, Host.Day, default)));
    }

    [Fact]
    public async Task CancellingEndsAStreamBetweenItems()
    {
        Host host = Published();
        using CancellationTokenSource runCancel = new(), retrievalCancel = new();
        IAsyncEnumerable<StampedAnalysisDatatypeItem>[] streams =
        [
            host.Sdk.RunCustomAnalysisAsync(typeof(ConsumptionAnalysis), Host.Meter, Midnight, Midnight.AddHours(6), runCancel.Token),
            host.Plugin.RetrieveAnalysisDataAsync<ConsumptionAnalysis>(Host.CollectedId, Host.Meter, Midnight, Midnight.AddHours(6), retrievalCancel.Token),
        ];

        foreach ((IAsyncEnumerable<StampedAnalysisDatatypeItem> stream, CancellationTokenSource cancel) in streams.Zip([runCancel, retrievalCancel]))
        {
            await using IAsyncEnumerator<StampedAnalysisDatatypeItem> items = stream.GetAsyncEnumerator();
            // Both windows hold the items 1 and 5, so a second item exists. The throw on the next
            // MoveNextAsync shows that cancellation ends the stream before that item.
            // ThrowsAnyAsync also accepts derived exceptions such as TaskCanceledException.
            Assert.True(await items.MoveNextAsync());
            await cancel.CancelAsync();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(async () => await items.MoveNextAsync());
        }
    }

    [Fact]
    public async Task SubscriptionsGetItemsPublishedUntilDisposed()
    {
        Host host = new();
        List<double> typed = [], untyped = [];
        Subscription typedSubscription = await host.Sdk.SubscribeForAnalysisAsync<ConsumptionAnalysis>(Host.Meter,
            item => typed.Add(item.Value.AverageKilowattHours), default);
        Subscription untypedSubscription = await host.Sdk.SubscribeForAnalysisAsync(typeof(ConsumptionAnalysis), Host.Meter,
            item => untyped.Add(((ConsumptionAnalysis)item.Value).AverageKilowattHours), default);

        host.PublishAnalysis(Midnight, 1);
        // 2 is on the other meter and 3 comes after disposal, so neither may reach a callback.
        host.PublishAnalysis(Midnight, 2, item: Host.OtherMeter);
        typedSubscription.Dispose();
        untypedSubscription.Dispose();
        host.PublishAnalysis(Midnight, 3);

        Assert.Equal([1], typed);
        Assert.Equal([1], untyped);
    }

    [Fact]
    public async Task RetrievalsReturnTheStoredItemsOfTheirClientsAndWindow()
    {
        Host host = Published();
        IAnalyticsClientSdk sdk = host.Sdk;
        AnalyticsClientSdk plugin = host.Plugin;
        Type type = typeof(ConsumptionAnalysis);
        // Daily retrievals take a time within the day, and noon is expected to select the same
        // items as the midnight-to-evening window.
        DateTimeOffset noon = Midnight.AddHours(12), evening = Midnight.AddHours(6);

        // Client retrievals return only this client's 1, and the all-client ones add the other
        // client's 5.
        Assert.Equal("1", await Kwh(sdk.RetrieveClientAnalysisDataAsync<ConsumptionAnalysis>(Host.Meter, Midnight, evening, default)));
        Assert.Equal("1", await Kwh(sdk.RetrieveClientAnalysisDataAsync(type, Host.Meter, Midnight, evening, default)));
        Assert.Equal("1", await Kwh(sdk.RetrieveDailyClientAnalysisDataAsync<ConsumptionAnalysis>(Host.Meter, noon, default)));
        Assert.Equal("1", await Kwh(sdk.RetrieveDailyClientAnalysisDataAsync(type, Host.Meter, noon, default)));
        Assert.Equal("1,5", await Kwh(sdk.RetrieveAnalysisDataAsync<ConsumptionAnalysis>(Host.Meter, Midnight, evening, default)));
        Assert.Equal("1,5", await Kwh(sdk.RetrieveAnalysisDataAsync(type, Host.Meter, Midnight, evening, default)));
        Assert.Equal("1,5", await Kwh(sdk.RetrieveDailyAnalysisDataAsync<ConsumptionAnalysis>(Host.Meter, noon, default)));
        Assert.Equal("1,5", await Kwh(sdk.RetrieveDailyAnalysisDataAsync(type, Host.Meter, noon, default)));

        // The plug-in overloads take the collected datatype id as an extra first argument and must
        // return the same values as the SDK ones.
        Assert.Equal("1", await Kwh(plugin.RetrieveClientAnalysisDataAsync<ConsumptionAnalysis>(Host.CollectedId, Host.Meter, Midnight, evening, default)));
        Assert.Equal("1", await Kwh(plugin.RetrieveDailyClientAnalysisDataAsync<ConsumptionAnalysis>(Host.CollectedId, Host.Meter, noon, default)));
        Assert.Equal("1,5", await Kwh(plugin.RetrieveAnalysisDataAsync<ConsumptionAnalysis>(Host.CollectedId, Host.Meter, Midnight, evening, default)));
        Assert.Equal("1,5", await Kwh(plugin.RetrieveDailyAnalysisDataAsync<ConsumptionAnalysis>(Host.CollectedId, Host.Meter, noon, default)));

        StampedAnalysisDatatypeItem viaApi = Assert.Single(await plugin.AnalysisRetrievalAsync(Host.Meter, Midnight, evening, type).ToListAsync());
        StampedAnalysisDatatypeItem viaStore = Assert.Single(await sdk.RetrieveClientAnalysisDataAsync(type, Host.Meter, Midnight, evening, default).ToListAsync());
        // The item from the API path must equal the stored one in every member except
        // CollectionDetails, which is copied over before comparing.
        Assert.Equal(viaStore with { CollectionDetails = viaApi.CollectionDetails }, viaApi);
    }

    [Fact]
    public async Task NullItemFromTheServiceIsSkippedWithAWarning()
    {
        // With the host built through NullAppender.Wrap, retrieval is expected still to return
        // only the published 1 and to log a warning containing "null datatype".
        Host host = new(wrap: NullAppender.Wrap);
        host.PublishAnalysis(Midnight.AddHours(1), 1);

        Assert.Equal("1", await Kwh(host.Sdk.RetrieveClientAnalysisDataAsync<ConsumptionAnalysis>(Host.Meter, Midnight, Midnight.AddHours(2), default)));
        Assert.Contains(host.Agent.LogLines, line => line.Contains("WARNING") && line.Contains("null datatype"));
    }
}
