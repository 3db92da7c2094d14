/*
 * Exercises the alert side of the client SDK against an in-process Host. Each test publishes
 * consumption alerts into the host, then calls the SDK's generic and Type-based overloads and the
 * plug-in's own retrievals, comparing the results as sorted "kWh@threshold" strings. The threshold
 * shows which parameters an alert carries, and a missing entry shows which filter removed it:
 * meter, client or time window. Subscriptions, custom parameter requests and alerts without
 * parameters are checked through the collected callback output and the agent's log lines.
 */
using Torritix.TechHub.Datatypes.AlertParameters;
using Torritix.TechHub.Datatypes.Assertions;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.BaseClientSdk;

namespace Torritix.TechHub.Client.Analytics.Tests;

/// <summary>Running, subscribing to, parameterizing and retrieving alerts.</summary>
public class AlertTests
{
    private static readonly DateTimeOffset Midnight = Host.Midnight;
    /// <summary>
    /// Six hours after midnight, so the windows take in the alerts published at hours 1 to 5 and
    /// leave out the one two hours before midnight.
    /// </summary>
    private static readonly DateTimeOffset Evening = Midnight.AddHours(6);
    /// <summary>
    /// Thresholds 10 and 20 differ so that the number after "@" in each formatted alert tells
    /// default from custom parameters.
    /// </summary>
    private static readonly ConsumptionAlertParameters Defaults = new(10);
    private static readonly ConsumptionAlertParameters Custom = new(20);
    private static readonly Type AlertType = typeof(ConsumptionAlert);

    /// <summary>
    /// A parameters class other than ConsumptionAlertParameters, used to check that registration
    /// rejects parameters of the wrong class with ArgumentException.
    /// </summary>
    private sealed record OtherParameters : IAlertParameters;

    /// <summary>
    /// Alerts with the default and the custom parameters for this client and another on the meter, for
    /// another meter, and on the day before.
    /// </summary>
    private static Host Published()
    {
        // The readings mark their case: 11 and 12 are default alerts of the two clients, 21 and 22
        // the custom ones, 13 is on the other meter and 9 is before midnight, so an expected
        // string shows at a glance which alerts a call returned.
        Host host = new();
        host.PublishAlert(Midnight.AddHours(1), 11, Defaults);
        host.PublishAlert(Midnight.AddHours(2), 21, Custom);
        host.PublishAlert(Midnight.AddHours(3), 12, Defaults, client: Host.Other);
        host.PublishAlert(Midnight.AddHours(5), 22, Custom, client: Host.Other);
        host.PublishAlert(Midnight.AddHours(4), 13, Defaults, item: Host.OtherMeter);
        host.PublishAlert(Midnight.AddHours(-2), 9, Defaults);
        return host;
    }

    /// <summary>Each alert as its reading and the threshold of its parameters, "kWh@threshold".</summary>
    private static async Task<string> Alerts(IAsyncEnumerable<StampedAlertDatatypeItem<ConsumptionAlert, ConsumptionAlertParameters>> alerts)
        => string.Join(",", (await alerts.ToListAsync()).Select(a => $"{a.Value.KilowattHours}@{a.Parameters.ThresholdKilowattHours}").Order());

    /// <summary>
    /// The untyped form casts Value and Parameters to the consumption classes, and a wrong class
    /// makes the cast throw and fail the test. Sorting with Order makes the comparison independent
    /// of the order in which the stream yields alerts.
    /// </summary>
    private static async Task<string> Alerts(IAsyncEnumerable<StampedAlertDatatypeItem> alerts)
        => string.Join(",", (await alerts.ToListAsync())
            .Select(a => $"{((ConsumptionAlert)a.Value).KilowattHours}@{((ConsumptionAlertParameters)a.Parameters).ThresholdKilowattHours}").Order());

    [Fact]
    public async Task RunsReturnTheAlertsOfTheirParametersInTheirWindow()
    {
        Host host = Published();
        IAnalyticsClientSdk sdk = host.Sdk;
        AnalyticsClientSdk plugin = host.Plugin;

        // Default runs return the default alerts of both clients on Host.Meter, 11 and 12, but not
        // 13 (other meter), 9 (before the window) or 21 and 22 (custom parameters).
        Assert.Equal("11@10,12@10", await Alerts(sdk.RunDefaultAlertAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Midnight, Evening, default)));
        Assert.Equal("11@10,12@10", await Alerts(sdk.RunDefaultAlertAsync(AlertType, Host.Meter, Midnight, Evening, default)));
        // A custom run with threshold 20 returns only the alerts published with the Custom
        // parameters, again for both clients.
        Assert.Equal("21@20,22@20", await Alerts(sdk.RunCustomAlertAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Midnight, Evening, Custom, default)));
        Assert.Equal("21@20,22@20", await Alerts(sdk.RunCustomAlertAsync(AlertType, Host.Meter, Midnight, Evening, Custom, default)));
        // Daily runs over Host.Day are expected to match the Midnight-to-Evening window, so alert
        // 9, two hours before midnight, is left out.
        Assert.Equal("11@10,12@10", await Alerts(sdk.RunDefaultDailyAlertAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Host.Day, default)));
        Assert.Equal("11@10,12@10", await Alerts(sdk.RunDefaultDailyAlertAsync(AlertType, Host.Meter, Host.Day, default)));
        Assert.Equal("21@20,22@20", await Alerts(sdk.RunCustomDailyAlertAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Host.Day, Custom, default)));
        Assert.Equal("21@20,22@20", await Alerts(sdk.RunCustomDailyAlertAsync(AlertType, Host.Meter, Host.Day, Custom, default)));
        Assert.Equal("11@10,12@10", await Alerts(plugin.RetrieveDefaultAlertsAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Midnight, Evening)));
        Assert.Equal("11@10,12@10", await Alerts(plugin.RetrieveDefaultAlertsAsync(AlertType, Host.Meter, Midnight, Evening)));
        Assert.Equal("11@10,12@10", await Alerts(plugin.RetrieveDefaultDailyAlertsAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Host.Day)));
    }

    [Fact]
    public async Task SubscriptionsGetTheirAlertsDespiteAThrowingCallbackUntilDisposed()
    {
        Host host = new();
        IAnalyticsClientSdk sdk = host.Sdk;
        List<string> received = [];
        // The token of the subscribing calls is cancelled before the subscriptions are disposed.
        using CancellationTokenSource subscribing = new();
        CancellationToken ct = subscribing.Token;
        Subscription[] subscriptions =
        [
            await sdk.SubscribeForDefaultAlertsAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, alert =>
            {
                received.Add($"typed {alert.Value.KilowattHours}@{alert.Parameters.ThresholdKilowattHours}");
                // Thrown on every call, yet the expected output still holds "typed 12@10", so one
                // throw does not end the subscription. Each throw, on 11 and on 12, gives one
                // warning.
                throw new InvalidOperationException("client fault");
            }, ct),
            await sdk.SubscribeForDefaultAlertsAsync(AlertType, Host.Meter,
                alert => received.Add($"untyped {((ConsumptionAlert)alert.Value).KilowattHours}@{((ConsumptionAlertParameters)alert.Parameters).ThresholdKilowattHours}"), ct),
            await sdk.SubscribeForCustomAlertsAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter,
                alert => received.Add($"typed {alert.Value.KilowattHours}@{alert.Parameters.ThresholdKilowattHours}"), Custom, ct),
            await sdk.SubscribeForCustomAlertsAsync(AlertType, Host.Meter,
                alert => received.Add($"untyped {((ConsumptionAlert)alert.Value).KilowattHours}@{((ConsumptionAlertParameters)alert.Parameters).ThresholdKilowattHours}"), Custom, ct),
        ];

        // 13 goes to the other meter and must reach no callback. 21 reaches only the custom
        // subscriptions, and 11 and 12 reach only the default ones.
        host.PublishAlert(Midnight, 11, Defaults);
        host.PublishAlert(Midnight, 21, Custom);
        host.PublishAlert(Midnight, 12, Defaults);
        host.PublishAlert(Midnight, 13, Defaults, item: Host.OtherMeter);
        // Cancelling the token used to subscribe before Dispose checks that disposal still works
        // once that token is cancelled.
        await subscribing.CancelAsync();
        foreach (Subscription subscription in subscriptions)
        {
            subscription.Dispose();
        }

        // Published after disposal, so 14 must appear in no callback output.
        host.PublishAlert(Midnight, 14, Defaults);

        Assert.Equal(["typed 11@10", "typed 12@10", "typed 21@20", "untyped 11@10", "untyped 12@10", "untyped 21@20"], received.Order());
        // Exactly two warnings, one for each throw of the typed default callback.
        Assert.Equal(2, host.Agent.LogLines.Count(line => line.Contains("WARNING") && line.Contains("client fault")));
    }

    [Fact]
    public async Task CustomParametersAreRegisteredListedAndCancelled()
    {
        Host host = new();
        IAnalyticsClientSdk sdk = host.Sdk;
        // Taken before registering, so RequestTime can be bounded between this time and the time
        // after the call.
        DateTimeOffset before = DateTimeOffset.UtcNow;
        CustomAlertRequest<ConsumptionAlertParameters> typed = await sdk.RegisterCustomAlertParametersAsync<ConsumptionAlert, ConsumptionAlertParameters>(
            Host.Meter, Custom, TimeSpan.FromHours(1), default);
        CustomAlertRequest untyped = await sdk.RegisterCustomAlertParametersAsync(AlertType, Host.OtherMeter, new ConsumptionAlertParameters(30),
            TimeSpan.FromHours(2), default);

        Assert.Equal(Custom, typed.Parameters);
        Assert.InRange(typed.Data.RequestTime, before, DateTimeOffset.UtcNow);
        // Expiration is RequestTime plus the one-hour duration passed on registration.
        Assert.Equal(typed.Data.RequestTime.AddHours(1), typed.Data.Expiration);
        Assert.Equal((new ConsumptionAlertParameters(30), TimeSpan.FromHours(2)), (untyped.Data.Parameters, untyped.Data.Duration));

        await Assert.ThrowsAsync<ArgumentException>(() => sdk.RegisterCustomAlertParametersAsync<ConsumptionAlert, OtherParameters>(
            Host.Meter, new OtherParameters(), TimeSpan.FromHours(1), default));
        await Assert.ThrowsAsync<ArgumentException>(() => sdk.RegisterCustomAlertParametersAsync(AlertType, Host.Meter, new OtherParameters(),
            TimeSpan.FromHours(1), default));

        // Listing is per meter: Host.Meter holds only the typed request and Host.OtherMeter only
        // the untyped one.
        CustomAlertRequest<ConsumptionAlertParameters> listed = Assert.Single(
            await sdk.RetrieveCustomAlertRequestAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, default).ToListAsync());
        Assert.Equal((typed.Data.RequestId, Custom, TimeSpan.FromHours(1)), (listed.Data.RequestId, listed.Parameters, listed.Data.Duration));
        CustomAlertRequest listedUntyped = Assert.Single(await sdk.RetrieveCustomAlertRequestAsync(AlertType, Host.OtherMeter, default).ToListAsync());
        Assert.Equal((untyped.Data.RequestId, untyped.Data.Parameters), (listedUntyped.Data.RequestId, listedUntyped.Data.Parameters));

        // Cancelling through the listed request removes it, while the request on the other meter
        // stays.
        await listed.Cancel();
        Assert.Empty(await sdk.RetrieveCustomAlertRequestAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, default).ToListAsync());
        Assert.Single(await sdk.RetrieveCustomAlertRequestAsync(AlertType, Host.OtherMeter, default).ToListAsync());
    }

    [Fact]
    public async Task RetrievalsReturnTheStoredAlertsOfTheirClientsAndWindowWithTheirParameters()
    {
        Host host = Published();
        IAnalyticsClientSdk sdk = host.Sdk;
        AnalyticsClientSdk plugin = host.Plugin;
        // Daily retrievals take a time within the day, and noon is expected to select the same
        // alerts as the Midnight-to-Evening window.
        DateTimeOffset noon = Midnight.AddHours(12);
        // Mine holds this client's alerts with either set of parameters, and All adds the other
        // client's 12 and 22. Neither holds 13 (other meter) or 9 (before midnight).
        const string Mine = "11@10,21@20", All = "11@10,12@10,21@20,22@20";

        Assert.Equal(Mine, await Alerts(sdk.RetrieveClientAlertDataAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Midnight, Evening, default)));
        Assert.Equal(Mine, await Alerts(sdk.RetrieveClientAlertDataAsync(AlertType, Host.Meter, Midnight, Evening, default)));
        Assert.Equal(Mine, await Alerts(sdk.RetrieveDailyClientAlertDataAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, noon, default)));
        Assert.Equal(Mine, await Alerts(sdk.RetrieveDailyClientAlertDataAsync(AlertType, Host.Meter, noon, default)));
        Assert.Equal(All, await Alerts(sdk.RetrieveAlertDataAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Midnight, Evening, default)));
        Assert.Equal(All, await Alerts(sdk.RetrieveAlertDataAsync(AlertType, Host.Meter, Midnight, Evening, default)));
        Assert.Equal(All, await Alerts(sdk.RetrieveDailyAlertDataAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, noon, default)));
        Assert.Equal(All, await Alerts(sdk.RetrieveDailyAlertDataAsync(AlertType, Host.Meter, noon, default)));

        // The plug-in overloads take the collected datatype id as an extra first argument and must
        // agree with the SDK ones.
        Assert.Equal(Mine, await Alerts(plugin.RetrieveClientAlertDataAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.CollectedId, Host.Meter, Midnight, Evening, default)));
        Assert.Equal(Mine, await Alerts(plugin.RetrieveDailyClientAlertDataAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.CollectedId, Host.Meter, noon, default)));
        Assert.Equal(All, await Alerts(plugin.RetrieveAlertDataAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.CollectedId, Host.Meter, Midnight, Evening, default)));
        Assert.Equal(All, await Alerts(plugin.RetrieveDailyAlertDataAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.CollectedId, Host.Meter, noon, default)));

        // AlertsRetrievalAsync is expected to return only this client's alerts, like the client
        // retrievals.
        Assert.Equal(Mine, await Alerts(plugin.AlertsRetrievalAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, Midnight, Evening)));
        Assert.Equal(Mine, await Alerts(plugin.AlertsRetrievalAsync(Host.Meter, Midnight, Evening, AlertType)));
    }

    [Fact]
    public async Task AlertWithNoParametersIsSkipped()
    {
        Host host = new();
        host.PublishAlert(Midnight.AddHours(1), 11, Defaults);
        // Published with null parameters, so retrieval must drop it, log a warning and still
        // return alert 11.
        host.PublishAlert(Midnight.AddHours(2), 15, null);

        Assert.Equal("11@10", await Alerts(host.Sdk.RetrieveClientAlertDataAsync(AlertType, Host.Meter, Midnight, Evening, default)));
        Assert.Contains(host.Agent.LogLines, line => line.Contains("WARNING") && line.Contains("null parameters"));
        Assert.Equal("11@10", await Alerts(host.Plugin.AlertsRetrievalAsync(Host.Meter, Midnight, Evening, AlertType)));
    }
}
