// Replacement of the maker's common library: packing, unpacking and building the GarraNor messages, and the hex helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DorlaDex.Common.TransferService.Core.Enum;
using EntityLibrary;
using TransferService.Core.Interfaces;

namespace DorlaDex.Common
{
    /// <summary>
    /// Packs and unpacks messages. A message is its type byte followed by items, each a two-byte
    /// big-endian length and its bytes; numbers are four-byte big-endian items.
    /// </summary>
    public static class MessageBaseHelper
    {
        private static int messageSequenceNumber = 0;

        /// <summary>
        /// The sequence number of the last request built; a reply must carry it.
        /// </summary>
        public static int MessageSequenceNumber => messageSequenceNumber;

        /// <summary>
        /// The sequence number of the last transaction (credentials, change PIN, activation).
        /// </summary>
        public static int TransactionSequenceNumber { get; set; } = 0;

        public static int NextMessageSequenceNumber()
        {
            return Interlocked.Increment(ref messageSequenceNumber);
        }

        public static byte[] PackMessage(SerenityMessageTypes messageType, params byte[][] items)
        {
            var data = new List<byte>() { (byte)messageType };
            foreach (var item in items)
            {
                data.Add((byte)(item.Length >> 8));
                data.Add((byte)item.Length);
                data.AddRange(item);
            }

            return data.ToArray();
        }

        /// <summary>
        /// Returns the items behind the type byte, or null when the bytes are not a message.
        /// </summary>
        public static List<byte[]> UnpackRawMessage(byte[] data)
        {
            if (data == null || data.Length < 1)
            {
                return null;
            }

            var items = new List<byte[]>();
            var position = 1;
            while (position < data.Length)
            {
                if (position + 2 > data.Length)
                {
                    return null;
                }

                var length = (data[position] << 8) | data[position + 1];
                position += 2;
                if (position + length > data.Length)
                {
                    return null;
                }

                items.Add(data.Skip(position).Take(length).ToArray());
                position += length;
            }

            return items;
        }

        /// <summary>
        /// Reads a message as T, or returns null when the bytes cannot be read.
        /// </summary>
        public static T UnpackMessage<T>(byte[] data) where T : MessageBase, new()
        {
            var items = UnpackRawMessage(data);
            if (items == null || items.Count == 0 || items[0].Length != 4)
            {
                return null;
            }

            var message = new T() { MessageType = (SerenityMessageTypes)data[0], MSeq = ToInt(items[0]) };
            message.ReadFields(items);
            return message;
        }

        public static byte[] FromInt(int value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static int ToInt(byte[] item)
        {
            return item.Aggregate(0, (value, b) => (value << 8) | b);
        }

        public static byte[] FromString(string value)
        {
            return Encoding.UTF8.GetBytes(value ?? "");
        }
    }

    /// <summary>
    /// Builds the requests the tile sends to a GarraNor, each stamped with the next message
    /// sequence number.
    /// </summary>
    public static class SerenityMessage
    {
        public static ILogger Logger { get; set; }

        private static byte[] Create(SerenityMessageTypes messageType, params byte[][] fields)
        {
            var sequenceNumber = MessageBaseHelper.NextMessageSequenceNumber();
            Logger?.Debug($"{messageType} MSeq {sequenceNumber}");
            return MessageBaseHelper.PackMessage(messageType, new[] { MessageBaseHelper.FromInt(sequenceNumber) }.Concat(fields).ToArray());
        }

        private static byte[] CreateTransaction(SerenityMessageTypes messageType, params byte[][] fields)
        {
            MessageBaseHelper.TransactionSequenceNumber++;
            return Create(messageType, new[] { MessageBaseHelper.FromInt(MessageBaseHelper.TransactionSequenceNumber) }.Concat(fields).ToArray());
        }

        public static byte[] CreateGetDiscoveryEndpoint(int discoveryEndpointType)
        {
            return Create(SerenityMessageTypes.CreateGetDiscoveryEndpoint, MessageBaseHelper.FromInt(discoveryEndpointType));
        }

        public static byte[] CreateGetDiscoveryEndpoint1000(int discoveryEndpointType)
        {
            return Create(SerenityMessageTypes.CreateGetDiscoveryEndpoint1000, MessageBaseHelper.FromInt(discoveryEndpointType));
        }

        public static byte[] CreateGetTransactionState()
        {
            return Create(SerenityMessageTypes.CreateGetTransactionState);
        }

        /// <summary>
        /// Asks for the user's password, encrypted to the public key whose modulus is given.
        /// </summary>
        public static byte[] CreateGetWindowsCredentials(byte[] publicKey, string domainName, string userName, string computerName, string resourceName, string requestTime)
        {
            return CreateTransaction(SerenityMessageTypes.CreateGetWindowsCredentials, publicKey, MessageBaseHelper.FromString(domainName),
                MessageBaseHelper.FromString(userName), MessageBaseHelper.FromString(computerName), MessageBaseHelper.FromString(resourceName), MessageBaseHelper.FromString(requestTime));
        }

        public static byte[] CreateGetOfflineWindowsCredentials(byte[] publicKey, string domainName, string userName, string computerName, string resourceName)
        {
            return CreateTransaction(SerenityMessageTypes.CreateGetOfflineWindowsCredentials, publicKey, MessageBaseHelper.FromString(domainName),
                MessageBaseHelper.FromString(userName), MessageBaseHelper.FromString(computerName), MessageBaseHelper.FromString(resourceName));
        }

        public static byte[] CreateChangePIN()
        {
            return CreateTransaction(SerenityMessageTypes.CreateChangePIN);
        }

        public static byte[] CreateVGSDeviceActivation(bool activate)
        {
            return CreateTransaction(SerenityMessageTypes.CreateVGSDeviceActivation, new[] { activate ? (byte)1 : (byte)0 });
        }

        public static byte[] CreateCancelTransaction(int transactionSequenceNumber)
        {
            return Create(SerenityMessageTypes.CreateCancelTransaction, MessageBaseHelper.FromInt(transactionSequenceNumber));
        }

        public static byte[] CreateSetTime()
        {
            return Create(SerenityMessageTypes.CreateSetTime, MessageBaseHelper.FromString(DateTimeHelper.GetCurrentLocalTimeFormatted()));
        }
    }

}

namespace DorlaDex.Common.TransferService.Core
{
    public static class Utils
    {
        public static string ByteArrayToString(byte[] bytes)
        {
            return ByteArray.ByteArrayToString(bytes);
        }

        /// <summary>
        /// Reads hex text back into bytes; null or empty text gives no bytes.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            hex = hex ?? "";
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
