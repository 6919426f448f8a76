// Replacement of the maker's common library: the transport's device, notification and packet models.
using System.Collections.Generic;
using DorlaDex.Common.TransferService.Core.Enum;

namespace TransferService.Core.Models
{
    /// <summary>
    /// One GarraNor as the scan last saw it.
    /// </summary>
    public class DeviceInfo
    {
        public ulong Address { get; set; }
        public string Name { get; set; }
        public int SignalStrength { get; set; }
        public bool IsPaired { get; set; }
        /// <summary>
        /// How many times the scan has seen the card.
        /// </summary>
        public int Count { get; set; }
        public double SecondsLastUpdated { get; set; }
    }

    public class NotificationArgs
    {
        public ulong DeviceAddress { get; set; }
        public NotificationType NotificationType { get; set; }
    }

    public class PacketReceivedArgs
    {
        public ulong DeviceAddress { get; set; }
        public Packet Packet { get; set; }
    }

    /// <summary>
    /// Says which endpoint a packet is for and how many payload bytes its frames carry.
    /// </summary>
    public class ControlFrameHeader
    {
        public DeviceEndpointType EndpointType { get; set; }
        public uint PacketLength { get; set; }
    }

    public class Frame
    {
        public byte FrameId { get; set; }
        public List<byte> FrameData { get; set; } = new List<byte>();
    }

    /// <summary>
    /// A payload split into frames that fit one Bluetooth LE write each.
    /// </summary>
    public class Packet
    {
        public ControlFrameHeader ControlFrameHeader { get; set; }
        public List<Frame> ListFrames { get; set; } = new List<Frame>();
    }
}
