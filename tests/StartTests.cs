/*
 * Checks that an SDK call made before the agent is marked ready waits for it. It also checks that
 * cancellation ends such a wait, both when the token is already cancelled and when it is cancelled
 * during the wait.
 */
using Torritix.TechHub.Client.Analytics;
using Torritix.TechHub.Datatypes.Analysis;

namespace Torritix.TechHub.Client.Analytics.Tests;

/// <summary>The host creates the plug-in with its agent and hands it on as IAnalyticsClientSdk.</summary>
public class StartTests
{
    [Fact]
    public async Task CallsWaitForReadinessThenAnswerFromPublishedData()
    {
        Host host = new(ready: false);
        host.PublishAnalysis(Host.Midnight.AddHours(1), 2.5);

        ValueTask<List<StampedAnalysisDatatypeItem<ConsumptionAnalysis>>> pending = host.Sdk
            .RunCustomAnalysisAsync<ConsumptionAnalysis>(Host.Meter, Host.Midnight, Host.Midnight.AddHours(2), default).ToListAsync();
        // The delay gives the call time to finish if it did not wait, so if it is still pending
        // afterwards it is being held until MarkReady.
        await Task.Delay(100);
        Assert.False(pending.IsCompleted);

        host.Agent.MarkReady();
        Assert.Equal(2.5, Assert.Single(await pending).Value.AverageKilowattHours);
    }

    [Fact]
    public async Task CancelledTokenStopsTheCall()
    {
        Host host = new(ready: false);
        using CancellationTokenSource cancelled = new();
        await cancelled.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => host.Sdk.GetAnalysisMetadataAsync<ConsumptionAnalysis>(cancelled.Token));

        using CancellationTokenSource later = new();
        // The host is never marked ready, so this call can only end through the token.
        Task waiting = host.Sdk.GetAnalysisMetadataAsync<ConsumptionAnalysis>(later.Token);
        await later.CancelAsync();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
    }
}
