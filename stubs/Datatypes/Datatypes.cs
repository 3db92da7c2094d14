// Stand-in sample datatypes: the metadata of the messages generated from the .proto files beside this
// file, and the alert datatype's parameters class.
using Torritix.TechHub.Datatypes.AlertParameters;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Datatypes.Metrics
{
    /// <summary>A collected electricity datatype.</summary>
    public sealed partial class MeterReading : IMetadataProvider<DatatypeMetadata>
    {
        /// <inheritdoc/>
        public DatatypeMetadata Metadata { get; } =
            new(new DatatypeId(Guid.Parse("ee614175-0bf3-4af3-a48c-1cf4ca69c822")), CommodityType.Electricity);
    }
}

namespace Torritix.TechHub.Datatypes.Analysis
{
    /// <summary>An electricity analysis datatype.</summary>
    public sealed partial class ConsumptionAnalysis : IMetadataProvider<AnalysisDatatypeMetadata>
    {
        /// <inheritdoc/>
        public AnalysisDatatypeMetadata Metadata { get; } =
            new(new DatatypeId(Guid.Parse("5fa440c8-5003-4e76-8efd-a61daac848fb")), CommodityType.Electricity);
    }
}

namespace Torritix.TechHub.Datatypes.Assertions
{
    /// <summary>An electricity alert datatype; by default it alerts above 10 kWh.</summary>
    public sealed partial class ConsumptionAlert : IMetadataProvider<AlertDatatypeMetadata>
    {
        /// <inheritdoc/>
        public AlertDatatypeMetadata Metadata { get; } =
            new(new DatatypeId(Guid.Parse("523f21d0-a8f7-4535-b914-a6463ba27704")), CommodityType.Electricity,
                new ConsumptionAlertParameters(10), typeof(ConsumptionAlertParameters));
    }
}

namespace Torritix.TechHub.Datatypes.AlertParameters
{
    /// <summary>The parameters of <see cref="Assertions.ConsumptionAlert"/>: the reading that raises an alert.</summary>
    public sealed record ConsumptionAlertParameters(double ThresholdKilowattHours) : IAlertParameters;
}
