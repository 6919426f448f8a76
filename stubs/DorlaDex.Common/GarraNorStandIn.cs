// Stand-in for the GarraNor cards and the Bluetooth adapter of this machine, which the
// replacement transport (BluetoothTransferService) talks to in place of real hardware. The cards,
// what the person does on each card and the adapter's state come from the JSON settings file that
// the SERENITY_GARRANOR_SETTINGS variable names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DorlaDex.Common.TransferService.Core.Enum;
using Newtonsoft.Json;
using SerenityCompanion.Models.Models;

namespace DorlaDex.Common.TransferService.Core
{
    /// <summary>
    /// What the person does when the card asks for the PIN.
    /// </summary>
    public enum PinEntry
    {
        Right,
        Wrong,
        Cancel,
        TriesExceeded
    }

    public class AdapterSettings
    {
        public bool Enabled { get; set; } = true;
        public bool LowEnergySupported { get; set; } = true;
    }

    public class CardSettings
    {
        public ulong Address { get; set; }
        public string Name { get; set; }
        public int SignalStrength { get; set; } = -60;
        public bool Activated { get; set; } = true;
        /// <summary>
        /// Whether the card lists the server-connectivity endpoint when asked.
        /// </summary>
        public bool ServerConnectivity { get; set; } = true;
        public PinEntry Pin { get; set; } = PinEntry.Right;
        /// <summary>
        /// The Windows password the card holds for each user name.
        /// </summary>
        public Dictionary<string, string> Passwords { get; set; } = new Dictionary<string, string>();
    }

    public class GarraNorSettings
    {
        public const string PathVariable = "SERENITY_GARRANOR_SETTINGS";

        public AdapterSettings Adapter { get; set; } = new AdapterSettings();
        public List<CardSettings> Cards { get; set; } = new List<CardSettings>();

        /// <summary>
        /// Reads the file the variable names; with none, the adapter is on and no card is near.
        /// </summary>
        public static GarraNorSettings Load()
        {
            var path = Environment.GetEnvironmentVariable(PathVariable);
            return string.IsNullOrEmpty(path) ? new GarraNorSettings() : JsonConvert.DeserializeObject<GarraNorSettings>(File.ReadAllText(path));
        }
    }

    /// <summary>
    /// Answers the tile's requests as a card does, one reply or more a request.
    /// </summary>
    public class GarraNorCard
    {
        private readonly CardSettings settings;
        private readonly object cardLock = new object();
        private int discoveryEndpointType = 0;

        public GarraNorCard(CardSettings settings)
        {
            this.settings = settings;
        }

        public CardSettings Settings => settings;

        public List<byte[]> Answer(byte[] request)
        {
            var replies = new List<byte[]>();
            var items = MessageBaseHelper.UnpackRawMessage(request);
            if (items == null || items.Count == 0)
            {
                return replies;
            }

            var sequenceNumber = items[0];
            lock (cardLock)
            {
                switch ((SerenityMessageTypes)request[0])
                {
                    case SerenityMessageTypes.CreateGetDiscoveryEndpoint:
                    case SerenityMessageTypes.CreateGetDiscoveryEndpoint1000:
                        {
                            discoveryEndpointType = MessageBaseHelper.ToInt(items[1]);
                            var endpoints = new List<byte>() { (byte)DeviceEndpointType.DiscoveryEndpoint, (byte)DeviceEndpointType.Serenity };
                            if (settings.ServerConnectivity)
                            {
                                endpoints.Add((byte)DeviceEndpointType.ServerConnectivity);
                            }

                            replies.Add((SerenityMessageTypes)request[0] == SerenityMessageTypes.CreateGetDiscoveryEndpoint
                                ? MessageBaseHelper.PackMessage(SerenityMessageTypes.CreateGetDiscoveryEndpointAck, sequenceNumber, endpoints.ToArray())
                                : MessageBaseHelper.PackMessage(SerenityMessageTypes.CreateGetDiscoveryEndpointVersionAck, sequenceNumber, endpoints.ToArray(), MessageBaseHelper.FromInt(1000)));
                        }
                        break;
                    case SerenityMessageTypes.CreateGetTransactionState:
                        {
                            var state = settings.Activated ? GarraNorAckType.OnDisplayPage : GarraNorAckType.DeviceActivationRequired;
                            replies.Add(MessageBaseHelper.PackMessage(SerenityMessageTypes.CreateGetTransactionStateAck, sequenceNumber,
                                MessageBaseHelper.FromInt((int)state), MessageBaseHelper.FromInt(discoveryEndpointType), MessageBaseHelper.FromInt(0)));
                        }
                        break;
                    case SerenityMessageTypes.CreateGetWindowsCredentials:
                    case SerenityMessageTypes.CreateGetOfflineWindowsCredentials:
                        {
                            var status = GetPinStatus();
                            var encryptedPassword = new byte[0];
                            if (status == (int)GarraNorAck.Ok)
                            {
                                var userName = Encoding.UTF8.GetString(items[4]);
                                var password = settings.Passwords.FirstOrDefault(x => string.Equals(x.Key, userName, StringComparison.OrdinalIgnoreCase)).Value;
                                if (password == null)
                                {
                                    status = (int)GarraNorAckType.PasswordGenerationAccountErrorRequired;
                                }
                                else
                                {
                                    encryptedPassword = Encrypt(items[2], password);
                                }
                            }

                            var responseType = (SerenityMessageTypes)request[0] == SerenityMessageTypes.CreateGetWindowsCredentials
                                ? SerenityMessageTypes.CreateGetWindowsCredentialsResponse : SerenityMessageTypes.CreateGetOfflineWindowsCredentialsResponse;
                            replies.Add(MessageBaseHelper.PackMessage(responseType, sequenceNumber, MessageBaseHelper.FromInt(status), encryptedPassword));
                        }
                        break;
                    case SerenityMessageTypes.CreateChangePIN:
                        replies.Add(MessageBaseHelper.PackMessage(SerenityMessageTypes.CreateChangePINResponse, sequenceNumber, MessageBaseHelper.FromInt(GetPinStatus())));
                        break;
                    case SerenityMessageTypes.CreateVGSDeviceActivation:
                        {
                            // The card takes the request, then the person sets the PIN on it.
                            replies.Add(MessageBaseHelper.PackMessage(SerenityMessageTypes.CreateDeviceActivationAck, sequenceNumber, MessageBaseHelper.FromInt((int)GarraNorAck.Ok)));
                            var status = GetPinStatus();
                            settings.Activated = status == (int)GarraNorAck.Ok;
                            replies.Add(MessageBaseHelper.PackMessage(SerenityMessageTypes.CreateDeviceActivationResponse, sequenceNumber, MessageBaseHelper.FromInt(status)));
                        }
                        break;
                }
            }

            return replies;
        }

        private int GetPinStatus()
        {
            switch (settings.Pin)
            {
                case PinEntry.Wrong:
                    return (int)GarraNorAckType.IncorrectPin;
                case PinEntry.Cancel:
                    return (int)GarraNorAckType.PinCanceledByUser;
                case PinEntry.TriesExceeded:
                    return (int)GarraNorAckType.PinRetriesExceeded;
                default:
                    return (int)GarraNorAck.Ok;
            }
        }

        /// <summary>
        /// RSA-OAEP-SHA1 to the tile's modulus with exponent 65537, one byte a character.
        /// </summary>
        private static byte[] Encrypt(byte[] modulus, string password)
        {
            using (var csp = new RSACryptoServiceProvider())
            {
                csp.ImportParameters(new RSAParameters() { Modulus = modulus, Exponent = new byte[] { 1, 0, 1 } });
                return csp.Encrypt(password.Select(x => (byte)x).ToArray(), RSAEncryptionPadding.OaepSHA1);
            }
        }
    }
}
