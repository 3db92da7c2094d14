/*
 * Checks the SDK's metadata queries against a Host that registers one analysis and one alert
 * datatype. It covers the full lists, single lookups by generic argument and by Type, and the
 * commodity filters. A second test wraps the host's dependencies with NullAppender, so each
 * returned stream of references ends with a null, and expects the SDK to drop that null and log a
 * warning.
 */
using Torritix.TechHub.Datatypes.AlertParameters;
using Torritix.TechHub.Datatypes.Analysis;
using Torritix.TechHub.Datatypes.Assertions;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Client.Analytics.Tests;

/// <summary>The registered datatypes' metadata, filtered as asked.</summary>
public class MetadataTests
{
    private static readonly DatatypeId AnalysisId = DatatypeId.Lookup<ConsumptionAnalysis>();
    private static readonly DatatypeId AlertId = DatatypeId.Lookup<ConsumptionAlert>();

    [Fact]
    public async Task MetadataOfTheRegisteredDatatypesAsAsked()
    {
        IAnalyticsClientSdk sdk = new Host().Sdk;

        // Each list holds only its own kind, and the registered reading datatype appears in
        // neither.
        Assert.Equal([AnalysisId], (await sdk.GetAllAnalysisMetadataAsync(default).ToListAsync()).Select(m => m.DatatypeId));
        Assert.Equal([AlertId], (await sdk.GetAllAlertMetadataAsync(default).ToListAsync()).Select(m => m.DatatypeId));
        Assert.Equal(AnalysisId, (await sdk.GetAnalysisMetadataAsync<ConsumptionAnalysis>(default)).DatatypeId);
        Assert.Equal(AnalysisId, (await sdk.GetAnalysisMetadataAsync(typeof(ConsumptionAnalysis), default)).DatatypeId);
        foreach (IAlertDatatypeMetadata alert in new[]
        {
            await sdk.GetAlertMetadataAsync<ConsumptionAlert>(default),
            await sdk.GetAlertMetadataAsync(typeof(ConsumptionAlert), default),
        })
        {
            // Both lookup forms must report the same id, default parameters and parameters type,
            // compared together as one tuple.
            Assert.Equal((AlertId, new ConsumptionAlertParameters(10), typeof(ConsumptionAlertParameters)),
                (alert.DatatypeId, alert.DefaultAlertParameters, alert.AlertParametersType));
        }

        Assert.Equal([AnalysisId], (await sdk.GetAnalysisMetadataByCommodityAsync(CommodityType.Electricity, default).ToListAsync()).Select(m => m.DatatypeId));
        Assert.Equal([AlertId], (await sdk.GetAlertMetadataByCommodityAsync(CommodityType.Electricity, default).ToListAsync()).Select(m => m.DatatypeId));
        // Water matches neither datatype, so both filtered streams come back empty rather than
        // failing.
        Assert.Empty(await sdk.GetAnalysisMetadataByCommodityAsync(CommodityType.Water, default).ToListAsync());
        Assert.Empty(await sdk.GetAlertMetadataByCommodityAsync(CommodityType.Water, default).ToListAsync());
    }

    [Fact]
    public async Task NullMetadataEntriesAreSkippedWithAWarning()
    {
        Host host = new(wrap: NullAppender.Wrap);
        IAnalyticsClientSdk sdk = host.Sdk;

        Assert.Single(await sdk.GetAllAlertMetadataAsync(default).ToListAsync());
        Assert.Single(await sdk.GetAnalysisMetadataByCommodityAsync(CommodityType.Electricity, default).ToListAsync());
        Assert.Single(await sdk.GetAlertMetadataByCommodityAsync(CommodityType.Electricity, default).ToListAsync());
        // There is one warning per streamed call, three in all, and the single-item asserts above
        // show that the null was dropped while the real entry was kept.
        Assert.Equal(3, host.Agent.LogLines.Count(line => line.Contains("WARNING") && line.Contains("Discarding null metadata.")));
    }
}
