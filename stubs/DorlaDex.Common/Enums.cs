// Replacement of the maker's common library: the endpoint, notification and message types, and the card's answer codes.
namespace DorlaDex.Common.TransferService.Core.Enum
{
    /// <summary>
    /// The services a GarraNor offers; the discovery ack lists those it has.
    /// </summary>
    public enum DeviceEndpointType : byte
    {
        DiscoveryEndpoint = 1,
        Serenity = 2,
        ServerConnectivity = 3
    }

    public enum NotificationType
    {
        Connected,
        Disconnected
    }

    /// <summary>
    /// The first byte of every message: the requests the tile sends and the replies a card
    /// gives.
    /// </summary>
    public enum SerenityMessageTypes : byte
    {
        CreateGetDiscoveryEndpoint = 1,
        CreateGetDiscoveryEndpointAck = 2,
        CreateGetDiscoveryEndpoint1000 = 3,
        CreateGetDiscoveryEndpointVersionAck = 4,
        CreateGetTransactionState = 5,
        CreateGetTransactionStateAck = 6,
        CreateGetWindowsCredentials = 7,
        CreateGetWindowsCredentialsResponse = 8,
        CreateGetOfflineWindowsCredentials = 9,
        CreateGetOfflineWindowsCredentialsResponse = 10,
        CreateChangePIN = 11,
        CreateChangePINResponse = 12,
        CreateVGSDeviceActivation = 13,
        CreateDeviceActivationAck = 14,
        CreateDeviceActivationResponse = 15,
        CreateCancelTransaction = 16,
        CreateSetTime = 17
    }
}

namespace SerenityCompanion.Models.Models
{
    public enum GarraNorAck
    {
        Ok = 0
    }

    /// <summary>
    /// What a card reports about a request or its transaction. No value is 0, which is
    /// GarraNorAck.Ok, nor 3, which the tile keeps for "server connection required".
    /// </summary>
    public enum GarraNorAckType : byte
    {
        OnDisplayPage = 1,
        ActivityDetected = 2,
        InvalidState = 4,
        DeviceNotActivated = 5,
        DeviceActivationRequired = 6,
        NotSystemTimeSet = 7,
        NetworkInactivityDetected = 8,
        PinCanceledByUser = 9,
        IncorrectPin = 10,
        PinRetriesExceeded = 11,
        PasswordNotSupported = 12,
        PasswordGenerationFailed = 13,
        PasswordGenerationVGWSFirmwareUpdateRequired = 14,
        PasswordGenerationPinResetRequired = 15,
        PasswordGenerationAccountErrorRequired = 16,
        PasswordGenerationReplacementCardRequired = 17,
        RequestTimeout = 18
    }
}
