// Replacement of the maker's common library: the messages a GarraNor answers with.
using System.Collections.Generic;
using System.Linq;
using DorlaDex.Common;
using DorlaDex.Common.TransferService.Core.Enum;

namespace EntityLibrary
{
    /// <summary>
    /// The header every message starts with: its type and the sequence number of the request it
    /// belongs to.
    /// </summary>
    public class MessageBase
    {
        public SerenityMessageTypes MessageType { get; set; }
        public int MSeq { get; set; }

        /// <summary>
        /// Reads the fields behind the header; items[0] is the sequence number.
        /// </summary>
        protected internal virtual void ReadFields(List<byte[]> items)
        {
        }

        /// <summary>
        /// Reads a number item; a short message that lacks it reads as 0.
        /// </summary>
        protected static int IntAt(List<byte[]> items, int index)
        {
            return index < items.Count ? MessageBaseHelper.ToInt(items[index]) : 0;
        }
    }

    /// <summary>
    /// Lists the endpoints that the card offers, one byte each.
    /// </summary>
    public class GetDiscoveryEndpointAck : MessageBase
    {
        public List<int> GetListEndpoints(byte[] data)
        {
            var items = MessageBaseHelper.UnpackRawMessage(data);
            return items == null || items.Count < 2 ? new List<int>() : items[1].Select(x => (int)x).ToList();
        }
    }

    /// <summary>
    /// The discovery ack of the 1000 request, which adds the card's protocol version.
    /// </summary>
    public class GetDiscoveryEndpointVersionAck : GetDiscoveryEndpointAck
    {
        public int Version { get; set; }

        protected internal override void ReadFields(List<byte[]> items)
        {
            Version = IntAt(items, 2);
        }
    }

    public class GetTransactionStateAck : MessageBase
    {
        public int Status { get; set; }
        public int Online { get; set; }
        /// <summary>
        /// Firmware update progress: -1 when an update is required, above 0 while one runs.
        /// </summary>
        public int Progress { get; set; }

        protected internal override void ReadFields(List<byte[]> items)
        {
            Status = IntAt(items, 1);
            Online = IntAt(items, 2);
            Progress = IntAt(items, 3);
        }
    }

    /// <summary>
    /// The answer to an online or offline request for Windows credentials.
    /// </summary>
    public class GetWindowsCredentialsResponse : MessageBase
    {
        public int Status { get; set; }
        public byte[] EncryptedPassword { get; set; } = new byte[0];

        protected internal override void ReadFields(List<byte[]> items)
        {
            Status = IntAt(items, 1);
            if (items.Count > 2)
            {
                EncryptedPassword = items[2];
            }
        }
    }

    /// <summary>
    /// A reply that carries only a status.
    /// </summary>
    public class StatusMessage : MessageBase
    {
        public int Status { get; set; }

        protected internal override void ReadFields(List<byte[]> items)
        {
            Status = IntAt(items, 1);
        }
    }

    public class DeviceActivationAck : StatusMessage
    {
    }

    public class DeviceActivationResponse : StatusMessage
    {
    }

    public class ChangePINResponse : StatusMessage
    {
    }
}
