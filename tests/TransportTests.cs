/*
 * Turns items read through the SDK back into the service's transport form with
 * ToAnalysisDatatypeItem and ToAlertDatatypeItem, then builds stamped items from that form again.
 * Each round trip must keep every published value, and each rebuilt item must equal the first
 * stamped one. This is checked for analyses and for alerts in both untyped and typed form.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.PluginInterfaces.Analytics;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Datatypes.AlertParameters;
using Torritix.TechHub.Datatypes.Analysis;
using Torritix.TechHub.Datatypes.Assertions;

namespace Torritix.TechHub.Client.Analytics.Tests;

/// <summary>Stamped items back to the service's transport form, and stamped again.</summary>
public class TransportTests
{
    private static readonly DateTimeOffset Midnight = Host.Midnight;

    /// <summary>
    /// The transport item carries the published values; its collection details and blob are
    /// compared by content, as it need not carry the datatype id.
    /// </summary>
    private static void AssertSameValues<TItem>(TItem published, TItem transported) where TItem : DatatypeItem
    {
        // xUnit compares the two sequences element by element, and the record comparison below
        // then borrows the transported details and blob so that only the remaining members decide
        // it.
        Assert.Equal(published.CollectionDetails, transported.CollectionDetails);
        Assert.Equal(published with { DatatypeId = null, CollectionDetails = transported.CollectionDetails, SerializedBlob = transported.SerializedBlob },
            transported);
    }

    [Fact]
    public async Task AnalysisItemGoesBackToTheServiceItemAndStampsAgainAlike()
    {
        Host host = new();
        AnalysisDatatypeItem published = host.PublishAnalysis(Midnight.AddHours(1), 1.5);
        StampedAnalysisDatatypeItem stamped = Assert.Single(await host.Sdk
            .RunCustomAnalysisAsync(typeof(ConsumptionAnalysis), Host.Meter, Midnight, Midnight.AddHours(2), default).ToListAsync());

        IAnalysisDatatypeItem transported = stamped.ToAnalysisDatatypeItem();

        // The cast expects the transport form to be the concrete AnalysisDatatypeItem, and any
        // other type fails the test with a cast exception.
        AssertSameValues(published, (AnalysisDatatypeItem)transported);
        // The blob that AssertSameValues leaves out is checked here by decoding both sides to
        // equal messages.
        Assert.Equal(published.Deserialize<ConsumptionAnalysis>(), transported.Deserialize<ConsumptionAnalysis>());
        StampedAnalysisDatatypeItem again = new(transported, typeof(ConsumptionAnalysis));
        Assert.Equal(stamped.CollectionDetails, again.CollectionDetails);
        // As in AssertSameValues, the details are compared by content first and then copied over,
        // so the record comparison covers the rest.
        Assert.Equal(stamped with { CollectionDetails = again.CollectionDetails }, again);
    }

    [Fact]
    public async Task AlertItemsGoBackToTheServiceItemAndStampAgainAlike()
    {
        Host host = new();
        ConsumptionAlertParameters parameters = new(10);
        // The alert is stamped 01:00 with the same parameters the metadata reports as default, so
        // the default run from midnight to 02:00 returns it as its single item.
        AlertDatatypeItem published = host.PublishAlert(Midnight.AddHours(1), 11, parameters);
        StampedAlertDatatypeItem stamped = Assert.Single(await host.Sdk
            .RunDefaultAlertAsync(typeof(ConsumptionAlert), Host.Meter, Midnight, Midnight.AddHours(2), default).ToListAsync());
        StampedAlertDatatypeItem<ConsumptionAlert, ConsumptionAlertParameters> typed = stamped.AsTypeSafe<ConsumptionAlert, ConsumptionAlertParameters>();

        // The untyped item and its AsTypeSafe view must produce the same transport values.
        foreach (IAlertDatatypeItem transported in new[] { stamped.ToAlertDatatypeItem(), typed.ToAlertDatatypeItem() })
        {
            // The analysis details are borrowed from the transport item so that the record
            // comparison skips them; the next line compares them by content.
            AssertSameValues(published with { AnalysisDetails = transported.AnalysisDetails }, (AlertDatatypeItem)transported);
            Assert.Equal(published.AnalysisDetails, transported.AnalysisDetails);
            Assert.Equal(published.Deserialize<ConsumptionAlert>(), transported.Deserialize<ConsumptionAlert>());
        }

        StampedAlertDatatypeItem again = new(stamped.ToAlertDatatypeItem(), parameters, typeof(ConsumptionAlert));
        Assert.Equal(stamped.CollectionDetails, again.CollectionDetails);
        Assert.Equal(stamped.AnalysisDetails, again.AnalysisDetails);
        Assert.Equal(stamped with { CollectionDetails = again.CollectionDetails, AnalysisDetails = again.AnalysisDetails }, again);
        // The typed constructor takes no Type, since the alert type comes from its generic
        // arguments.
        StampedAlertDatatypeItem<ConsumptionAlert, ConsumptionAlertParameters> typedAgain = new(typed.ToAlertDatatypeItem(), parameters);
        Assert.Equal(typed.AnalysisDetails, typedAgain.AnalysisDetails);
        Assert.Equal(typed with { CollectionDetails = typedAgain.CollectionDetails, AnalysisDetails = typedAgain.AnalysisDetails }, typedAgain);
    }
}
