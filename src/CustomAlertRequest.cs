using Torritix.TechHub.Metadata.Interfaces;
using Torritix.TechHub.Sdk.Common.Identifiers;

namespace Torritix.TechHub.Client.Analytics;

/// <summary>
///     A set of custom alert parameters registered in the Analytics service for one client
///     application, datatype and item, and how long they persist
/// </summary>
public record CustomAlertRequestData(
    ClientAppId ClientAppId, DatatypeId DatatypeId, ItemId ItemId,
    IAlertParameters Parameters, CustomAlertRequestId RequestId,
    DateTimeOffset RequestTime, TimeSpan Duration)
{
    /// <summary>
    ///     When the parameters expire in the service
    /// </summary>
    public DateTimeOffset Expiration => RequestTime + Duration;

    /// <summary>
    ///     Creates the record of a registered request
    /// </summary>
    public static CustomAlertRequestData Create(ClientAppId clientAppId, DatatypeId datatypeId, ItemId itemId,
        IAlertParameters parameters, CustomAlertRequestId requestId, DateTimeOffset requestTime, TimeSpan duration)
        => new(clientAppId, datatypeId, itemId, parameters, requestId, requestTime, duration);
}

/// <summary>
///     A registered custom alert request: its parameters, their expiration, and <see cref="Cancel" />,
///     which removes the request from the service
/// </summary>
public record CustomAlertRequest(CustomAlertRequestData Data, CancelCustomAlertRequest Cancel);

/// <summary>
///     A registered custom alert request whose parameters are a <typeparamref name="TParam" />
/// </summary>
public record CustomAlertRequest<TParam>(CustomAlertRequestData Data, CancelCustomAlertRequest Cancel)
    : CustomAlertRequest(Data, Cancel)
    where TParam : IAlertParameters
{
    /// <summary>
    ///     The registered parameters
    /// </summary>
    public TParam Parameters => (TParam)Data.Parameters;
}
