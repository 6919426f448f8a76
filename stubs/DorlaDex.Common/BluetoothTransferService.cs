// Replacement of the maker's common library: the Bluetooth LE transport to GarraNors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DorlaDex.Common.TransferService.Core.Enum;
using TransferService.Core.Interfaces;
using TransferService.Core.Models;

namespace DorlaDex.Common.TransferService.Core
{
    /// <summary>
    /// The transport to GarraNors over Bluetooth LE. Here the cards and the adapter are the
    /// stand-ins of GarraNorStandIn.cs; the framing, scanning, connection and notification work
    /// is the transport's own.
    /// </summary>
    public class BluetoothTransferService : ITransferService
    {
        /// <summary>
        /// One frame is one 20-byte write: a frame id and 19 payload bytes.
        /// </summary>
        private const int FrameDataSize = 19;
        private const int ReplyDelayMS = 100;

        private readonly GarraNorSettings settings;
        private readonly Dictionary<ulong, GarraNorCard> cards;
        private readonly Dictionary<ulong, DeviceInfo> sightings = new Dictionary<ulong, DeviceInfo>();
        private readonly Dictionary<ulong, DateTime> lastSeen = new Dictionary<ulong, DateTime>();
        private readonly HashSet<ulong> connected = new HashSet<ulong>();
        private readonly object stateLock = new object();
        private bool scanning = false;
        private bool? adapterStatus = null;

        public bool IsActive { get; set; }
        public event Action<NotificationArgs> DeviceNotification;
        public event Action<PacketReceivedArgs> PacketNotification;

        public BluetoothTransferService()
        {
            settings = GarraNorSettings.Load();
            cards = settings.Cards.ToDictionary(x => x.Address, x => new GarraNorCard(x));
        }

        public Task StartScanning(bool clear)
        {
            lock (stateLock)
            {
                if (clear)
                {
                    sightings.Clear();
                    lastSeen.Clear();
                }

                scanning = true;
            }

            return Task.CompletedTask;
        }

        public void StopScanning()
        {
            scanning = false;
        }

        /// <summary>
        /// While scanning, every card in range is seen again; each device says how long ago it was
        /// last seen.
        /// </summary>
        public Task<List<DeviceInfo>> GetAvailableDevices()
        {
            lock (stateLock)
            {
                if (!settings.Adapter.Enabled)
                {
                    sightings.Clear();
                }
                else if (scanning)
                {
                    foreach (var card in cards.Values)
                    {
                        if (!sightings.TryGetValue(card.Settings.Address, out var device))
                        {
                            device = new DeviceInfo() { Address = card.Settings.Address };
                            sightings[device.Address] = device;
                        }

                        device.Name = card.Settings.Name;
                        device.SignalStrength = card.Settings.SignalStrength;
                        device.Count++;
                        lastSeen[device.Address] = DateTime.Now;
                    }
                }

                return Task.FromResult(sightings.Keys.Select(GetDeviceInfoFromAddress).ToList());
            }
        }

        public DeviceInfo GetDeviceInfoFromAddress(ulong deviceAddress)
        {
            lock (stateLock)
            {
                if (!sightings.TryGetValue(deviceAddress, out var device))
                {
                    return null;
                }

                return new DeviceInfo()
                {
                    Address = device.Address,
                    Name = device.Name,
                    SignalStrength = device.SignalStrength,
                    IsPaired = device.IsPaired,
                    Count = device.Count,
                    SecondsLastUpdated = (DateTime.Now - lastSeen[deviceAddress]).TotalSeconds
                };
            }
        }

        public bool IsConnected(ulong deviceAddress)
        {
            lock (stateLock)
            {
                return connected.Contains(deviceAddress);
            }
        }

        public Task<bool> IsDeviceConnected(ulong deviceAddress)
        {
            return Task.FromResult(IsConnected(deviceAddress));
        }

        public Task<DeviceInfo> GetConnectedDeviceInfo(ulong deviceAddress)
        {
            return Task.FromResult(IsConnected(deviceAddress) ? GetDeviceInfoFromAddress(deviceAddress) : null);
        }

        /// <summary>
        /// Connects when the adapter is on and the card is in range.
        /// </summary>
        public Task ConnectToDevice(ulong deviceAddress, int maxWaitTimeSeconds, bool pair, CancellationToken cancellationToken, bool sendGetTransactionState)
        {
            lock (stateLock)
            {
                if (!settings.Adapter.Enabled || !cards.ContainsKey(deviceAddress) || cancellationToken.IsCancellationRequested || !connected.Add(deviceAddress))
                {
                    return Task.CompletedTask;
                }
            }

            Notify(deviceAddress, NotificationType.Connected);
            return Task.CompletedTask;
        }

        public void DisconnectDevice(ulong deviceAddress)
        {
            lock (stateLock)
            {
                if (!connected.Remove(deviceAddress))
                {
                    return;
                }
            }

            Notify(deviceAddress, NotificationType.Disconnected);
        }

        private void Notify(ulong deviceAddress, NotificationType notificationType)
        {
            Task.Run(() =>
            {
                if (IsActive)
                {
                    DeviceNotification?.Invoke(new NotificationArgs() { DeviceAddress = deviceAddress, NotificationType = notificationType });
                }
            });
        }

        public Packet GetPacket(DeviceEndpointType endpointType, byte[] payload, bool withControlFrameHeader)
        {
            var packet = new Packet();
            if (withControlFrameHeader)
            {
                packet.ControlFrameHeader = new ControlFrameHeader() { EndpointType = endpointType, PacketLength = (uint)payload.Length };
            }

            for (var i = 0; i * FrameDataSize < payload.Length; i++)
            {
                packet.ListFrames.Add(new Frame() { FrameId = (byte)i, FrameData = payload.Skip(i * FrameDataSize).Take(FrameDataSize).ToList() });
            }

            return packet;
        }

        /// <summary>
        /// Writes the packet to a connected card; its replies come back as packet notifications.
        /// </summary>
        public Task SendCommand(ulong deviceAddress, Packet packet)
        {
            if (!IsConnected(deviceAddress) || packet?.ControlFrameHeader == null)
            {
                return Task.CompletedTask;
            }

            var endpointType = packet.ControlFrameHeader.EndpointType;
            var request = packet.ListFrames.OrderBy(x => x.FrameId).SelectMany(x => x.FrameData).Take((int)packet.ControlFrameHeader.PacketLength).ToArray();
            Task.Run(async () =>
            {
                foreach (var reply in cards[deviceAddress].Answer(request))
                {
                    await Task.Delay(ReplyDelayMS);
                    if (IsActive && IsConnected(deviceAddress))
                    {
                        PacketNotification?.Invoke(new PacketReceivedArgs() { DeviceAddress = deviceAddress, Packet = GetPacket(endpointType, reply, true) });
                    }
                }
            });

            return Task.CompletedTask;
        }

        public void ResetAdapterStatus()
        {
            adapterStatus = null;
        }

        public Task<bool> GetAdapterStatus()
        {
            adapterStatus = adapterStatus ?? settings.Adapter.Enabled;
            return Task.FromResult(adapterStatus.Value);
        }

        public Task<bool> IsBluetoothLowEnergySupported()
        {
            return Task.FromResult(settings.Adapter.LowEnergySupported);
        }

        public Task EnableAdapter()
        {
            settings.Adapter.Enabled = true;
            adapterStatus = null;
            return Task.CompletedTask;
        }
    }
}
