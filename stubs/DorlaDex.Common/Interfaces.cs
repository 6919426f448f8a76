// Replacement of the maker's common library: the transport, configuration and logger interfaces, and DiscoveryEndpointType.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorlaDex.Common.TransferService.Core.Enum;
using TransferService.Core.Models;

namespace TransferService.Core.Interfaces
{
    /// <summary>
    /// Writes the lines of one component's log.
    /// </summary>
    public interface ILogger
    {
        void Info(object message);
        void Debug(object message);
        void Error(object message);
    }

    /// <summary>
    /// Marks the endpoint settings that a credential is configured with.
    /// </summary>
    public interface IServiceConfig
    {
    }

    /// <summary>
    /// Scans for GarraNors, connects to them and carries packets to and from them. Replies and
    /// connection changes arrive on other threads through the two events.
    /// </summary>
    public interface ITransferService
    {
        /// <summary>
        /// Notifications are raised only while the transport is active.
        /// </summary>
        bool IsActive { get; set; }
        event Action<NotificationArgs> DeviceNotification;
        event Action<PacketReceivedArgs> PacketNotification;

        Task StartScanning(bool clear);
        void StopScanning();
        Task<List<DeviceInfo>> GetAvailableDevices();
        DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress);

        bool IsConnected(ulong deviceAddress);
        Task<bool> IsDeviceConnected(ulong deviceAddress);
        Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress);
        Task ConnectToDevice(ulong deviceAddress, int maxWaitTimeSeconds, bool pair, CancellationToken cancellationToken, bool sendGetTransactionState);
        void DisconnectDevice(ulong deviceAddress);

        Packet GetPacket(DeviceEndpointType endpointType, byte[] payload, bool withControlFrameHeader);
        Task SendCommand(ulong deviceAddress, Packet packet);

        void ResetAdapterStatus();
        Task<bool> GetAdapterStatus();
        Task<bool> IsBluetoothLowEnergySupported();
        Task EnableAdapter();
    }
}

namespace TransferService.Core.Enum
{
    /// <summary>
    /// How the card reaches the service: on its own, or with the tile's network as well.
    /// </summary>
    public enum DiscoveryEndpointType
    {
        DirectServer = 0,
        VeroserveWithDirectServer = 1
    }
}
