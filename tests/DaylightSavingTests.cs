using Torritix.TechHub.Datatypes.AlertParameters;
using Torritix.TechHub.Datatypes.Analysis;
using Torritix.TechHub.Datatypes.Assertions;

namespace Torritix.TechHub.Client.Analytics.Tests;

/// <summary>The tests that set the process's local time zone; they run alone, after the others.</summary>
[CollectionDefinition(nameof(LocalTimeZone), DisableParallelization = true)]
public sealed class LocalTimeZone : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("TZ");

    public LocalTimeZone() => Set("America/New_York");

    public void Dispose() => Set(_previous);

    private static void Set(string? zone)
    {
        Environment.SetEnvironmentVariable("TZ", zone);
        TimeZoneInfo.ClearCachedData();
    }
}

/// <summary>
/// Daily and weekly runs in New York, whose offset from UTC changes with daylight saving time: a day runs from
/// its own local midnight to the next, and a week from the first day's to the eighth's.
/// </summary>
[Collection(nameof(LocalTimeZone))]
public class DaylightSavingTests
{
    private static readonly ConsumptionAlertParameters Custom = new(20);

    /// <summary>The local time <paramref name="hours"/> after the start of <paramref name="day"/>.</summary>
    private static DateTimeOffset At(DateOnly day, double hours) => new(day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).AddHours(hours));

    [Fact]
    public async Task DailyAlertsRunFromTheLocalMidnightOfTheirDay()
    {
        using LocalTimeZone zone = new();
        // Winter and summer days, one of them in the other season than today, and the day the clocks go forward.
        foreach (DateOnly day in new DateOnly[] { new(2027, 1, 15), new(2027, 7, 15), new(2027, 3, 14) })
        {
            Host host = new();
            DateOnly next = day.AddDays(1);
            foreach ((DateTimeOffset time, int label) in new[] { (At(day, -0.5), 1), (At(day, 0.5), 2), (At(next, -0.5), 3), (At(next, 0.5), 4) })
            {
                host.PublishAlert(time, label, Custom);
                host.PublishAlert(time, label, new ConsumptionAlertParameters(10));
            }

            Assert.Equal([2, 3], (await host.Sdk.RunCustomDailyAlertAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, day, Custom, default)
                .ToListAsync()).Select(alert => alert.Value.KilowattHours).Order());
            Assert.Equal([2, 3], (await host.Sdk.RunCustomDailyAlertAsync(typeof(ConsumptionAlert), Host.Meter, day, Custom, default)
                .ToListAsync()).Select(alert => ((ConsumptionAlert)alert.Value).KilowattHours).Order());
            Assert.Equal([2, 3], (await host.Plugin.RetrieveDefaultDailyAlertsAsync<ConsumptionAlert, ConsumptionAlertParameters>(Host.Meter, day)
                .ToListAsync()).Select(alert => alert.Value.KilowattHours).Order());
            Assert.Equal([2, 3], (await host.Sdk.RunDefaultDailyAlertAsync(typeof(ConsumptionAlert), Host.Meter, day, default)
                .ToListAsync()).Select(alert => ((ConsumptionAlert)alert.Value).KilowattHours).Order());
        }
    }

    [Fact]
    public async Task AWeekAcrossTheChangeOfClocksEndsAtTheLocalMidnightAfterIt()
    {
        using LocalTimeZone zone = new();
        DateOnly first = new(2027, 3, 14), eighth = first.AddDays(7);
        Host host = new();
        host.PublishAnalysis(At(first, 0.5), 1);
        host.PublishAnalysis(At(eighth, -0.5), 2);
        host.PublishAnalysis(At(eighth, 0.5), 3);

        Assert.Equal([1, 2], (await host.Sdk.RunWeeklyAnalysisAsync(typeof(ConsumptionAnalysis), Host.Meter, first, default).ToListAsync())
            .Select(item => ((ConsumptionAnalysis)item.Value).AverageKilowattHours).Order());
    }
}
