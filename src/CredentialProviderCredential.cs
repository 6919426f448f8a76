/*
 * Implements one sign-in tile for the Windows credential provider interfaces, where the password
 * comes either from the keyboard or from a Bluetooth Low Energy device. LogonUI drives the tile
 * through Advise, SetSelected, the field getters and setters, GetSerialization and ReportResult.
 * Selecting the tile starts System.Timers timers that poll the adapter, rescan and list devices,
 * and test the ping and update endpoints; deselecting it or UnAdvise stops them. A device login
 * runs in GetSerialization, which blocks on HandleLoginRequest while ConnectToDevice and
 * PacketNotification exchange discovery, transaction-state and credential messages over
 * transferService, reporting back only through shared fields such as pinEntered, loginCancelled,
 * encryptedPassword and garraNorResponseCodeType. The returned password is decrypted with a
 * per-request RSA key and packed for Kerberos logon or CredUI, and activation and PIN change reuse
 * the same connect-and-poll path.
 */
using EntityLibrary;
using Microsoft.Win32;
using Newtonsoft.Json;
using SerenityCompanion.Models.Models;
using SerenityCredentialProvider.NET.Enum;
using SerenityCredentialProvider.NET.Interop;
using SerenityCredentialProvider.NET.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using TransferService.Core.Enum;
using TransferService.Core.Interfaces;
using TransferService.Core.Models;
using DorlaDex.Common;
using DorlaDex.Common.TransferService.Core.Enum;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;
using DiscoveryEndpointType = TransferService.Core.Enum.DiscoveryEndpointType;
using Timer = System.Timers.Timer;
using Utils = DorlaDex.Common.TransferService.Core.Utils;

namespace SerenityCredentialProvider.NET
{
    public partial class CredentialProviderCredential : ICredentialProviderCredential2
    {
        /// <summary>
        /// Transaction-state code for "server needed". It has its own case in the handler and is
        /// not a GarraNorAckType.
        /// </summary>
        private const byte TransactionStateServerConnectionRequired = 3;

        private ILogger Logger;
        private CredentialProvider.ServiceResolver serviceResolver;
        private readonly CredentialView view;

        /// <summary>
        /// Device transport used for every scan, connect and send. UnAdvise removes its
        /// DeviceNotification and PacketNotification handlers and sets it to null. Several of the
        /// timer-driven methods check it for null before using it.
        /// </summary>
        private ITransferService transferService;
        /// <summary>
        /// Set from the IServiceConfig argument by an as-cast. TestWebService and CheckForUpdates
        /// poll its ConfigReady every 500 ms before they read PingEndpoint or UpdateEndpoint.
        /// </summary>
        private ServiceConfig serviceConfig;

        /// <summary>
        /// Each counter goes up around a GET and down in its finally block. Its only use is a log
        /// line when a new check starts while one is still counted.
        /// </summary>
        private int testWebServiceRequest = 0;
        private int checkUpdatesWebServiceRequest = 0;
        /// <summary>
        /// Last adapter state seen by CheckAdapterStatus. The ready text is set only when the
        /// enabled flag changes from false to true. GetSerialization needs both flags to be true
        /// before it starts a device login.
        /// </summary>
        private bool bluetoothAdapterEnabled = false;
        private bool bluetoothAdapterSupported = false;
        /// <summary>
        /// Kept by IdleTimer_Elapsed from seconds since the last input: userIsIdle above 30 s and
        /// userIsIdleLong above 60 s. idleTimeSeconds holds the last reading taken while idle, so
        /// on the user's return it tells how long the idle spell lasted.
        /// </summary>
        private bool userIsIdle = false;
        private bool userIsIdleLong = false;
        private uint idleTimeSeconds = 0;

        /// <summary>
        /// One-shot timers (AutoReset false) only fire again when their handler or another method
        /// restarts them. IdleTimer and UpdateAvailableDevicesTimer repeat, but
        /// UpdateAvailableDevices still stops and restarts its timer around each run.
        /// </summary>
        private Timer IdleTimer;
        private Timer CheckServiceStatusTimer;
        private Timer CheckBluetoothAdapterStatusTimer;
        private Timer StartScanningTimer;
        private Timer UpdateAvailableDevicesTimer;
        private Timer RetryTestWebServiceTimer;
        private Timer CheckForUpdatesTimer;

        /// <summary>
        /// Watchdogs for device replies. Each is started when a request goes out and stopped in
        /// PacketNotification when the matching ack arrives; if it fires first, its handler sends
        /// the request again.
        /// </summary>
        private Timer getTransactionStateTimer;
        private Timer getDiscoveryEndpointTimer;
        /// <summary>
        /// Counts adapter queries. On every sixth query CheckAdapterStatus resets it to 0 and calls
        /// ResetAdapterStatus.
        /// </summary>
        private int checkBluetoothAdapterStatusCount = 0;
        /// <summary>
        /// Start times of the current watchdog waits, used only to log how long a reply took.
        /// </summary>
        private DateTime getTransactionStateTimerStarted;
        private DateTime getDiscoveryEndpointTimerStarted;
        /// <summary>
        /// Discovery requests the watchdog has sent for the current connect; each Handle*Request
        /// resets it. After maxDiscoveryEndpointTries resends without an ack, the device is
        /// disconnected.
        /// </summary>
        private int discoveryEndpointTries = 0;
        private int maxDiscoveryEndpointTries = 5;

        /// <summary>
        /// WebServiceAvailable is true only after a ping returned HTTP 200, or from Init when
        /// UseVirtualChannel is set. WebServiceChecked tells whether any test has finished, so
        /// "unavailable" is shown as offline only after a real test.
        /// </summary>
        private bool WebServiceAvailable = false;
        private bool WebServiceChecked = false;
        /// <summary>
        /// True while the status line shows an error. The connection-test and adapter code check it
        /// so their routine texts do not cover an error. SetStatusMessage sets it from its second
        /// argument.
        /// </summary>
        private bool IsErrorMessage = false;
        /// <summary>
        /// Credentials used in the last GetSerialization call. When different credentials are
        /// typed, ForceOnlineLogin is cleared.
        /// </summary>
        private string LastEnteredCredentials = "";
        /// <summary>
        /// Outcome of the previous device login. When ForceOnlineLogin is set, either flag turns an
        /// attempt that would be offline back into an online one.
        /// </summary>
        private bool LastPasswordRetrieved = false;
        private bool PinRetriesExceeded = false;
        /// <summary>
        /// Set after a failure while the web service is reachable but the domain is not on a joined
        /// machine. The next attempt with the same credentials then goes online.
        /// </summary>
        private bool ForceOnlineLogin = false;
        /// <summary>
        /// light indicating tile was selected to show different ui
        /// </summary>
        private bool WasDeselected = true;
        /// <summary>
        /// Start time of the latest ping or update check. On a repeated selection, SetSelected
        /// retests the connection only when this is more than 60 s old.
        /// </summary>
        private DateTime LastConnectionTest = DateTime.MinValue;
        /// <summary>
        /// if credential provider is shown use this for showing different ui
        /// as sometimes executions move through both select calls
        /// </summary>
        private bool CredentialProviderActive = false;
        /// <summary>
        /// retry flag when there is a connection test error
        /// </summary>
        private bool RetryConnectionTestOnError = false;
        /// <summary>
        /// Address of the device in the current exchange; 0 means none. DisconnectDevice sets it
        /// back to 0. HandleLoginRequest compares it with the new selection so it can drop a
        /// connection to a different device.
        /// </summary>
        private ulong deviceAddress = 0;
        /// <summary>
        /// Tells the shared packet handler which flow it is serving. The on-display and error
        /// branches in PacketNotification act differently for password, activation and PIN change.
        /// </summary>
        private GarranorCommandType garranorCommandType = GarranorCommandType.GetPassword;
        /// <summary>
        /// Hex text of the password ciphertext from the latest Ok credentials response, or empty
        /// after a response that was not Ok. HandleLoginRequest copies it into
        /// GetPinResponse.Password.
        /// </summary>
        private string encryptedPassword = "";
        /// <summary>
        /// Device combo index as last set by LogonUI or by this class. It indexes
        /// listAvailableDevices, so the combo items must stay in the same order as that list.
        /// </summary>
        private uint comboBoxSelectedIndex = 0;
        /// <summary>
        /// Set when this class needs LogonUI to show comboBoxSelectedIndex again. The next
        /// SetComboBoxSelectedValue call then sends the stored index back instead of taking the one
        /// it was given.
        /// </summary>
        private bool comboBoxChanged = false;
        /// <summary>
        /// User, domain, computer and offline flag for the pending login. It is sent when the
        /// device first reports its display page, then set to null so a later display-page state
        /// does not send it again.
        /// </summary>
        private GetPinRequest getPinRequest;
        /// <summary>
        /// Private RSA key made for the latest credentials request. Its modulus goes to the device,
        /// GetSerialization decrypts the reply with it, and GetSerialization clears D and Modulus
        /// in its finally block.
        /// </summary>
        private RSAParameters windowsCredentialsRsa;
        /// <summary>
        /// Set by PacketNotification when the password flow ends with a result or with a missing
        /// endpoint. It ends the wait loop in HandleLoginRequest.
        /// </summary>
        private bool pinEntered = false;
        /// <summary>
        /// Status from the device's latest response message; GetSerialization and
        /// CommandLinkClicked turn it into status text through GetStatusMessageForType. Each
        /// Handle*Request puts in a start value before connecting so a code from an earlier request
        /// is not reused.
        /// </summary>
        private int garraNorResponseCodeType = 99;
        /// <summary>
        /// Wait limits in seconds: one shared by login and PIN change, one for activation.
        /// ExtendMaxWaitTime raises the current limits from the defaults, and timeWaitedSeconds
        /// counts loop turns against them.
        /// </summary>
        private int defaultMaxWaitTimeSeconds = 45;
        private int maxWaitTimeSeconds = 45;
        private int timeWaitedSeconds = 0;
        private int defaultMaxWaitTimeActivationSeconds = 180;
        private int maxWaitTimeActivationSeconds = 180;
        /// <summary>
        /// Ends any of the three wait loops early. It is set on a lost connection, a failed
        /// connect, or a device state that rules out the request.
        /// </summary>
        private bool loginCancelled = false;
        /// <summary>
        /// Set by HandleLoginRequest for its 2-second wait after a failed login. The device is
        /// disconnected at the end of that wait only if the flag is still set.
        /// </summary>
        private bool disconnectAfterCancel = false;
        /// <summary>
        /// Connect timeout passed to transferService.ConnectToDevice.
        /// </summary>
        private int deviceConnectWaitTimeSeconds = 30;
        /// <summary>
        /// Reasons a login ended without a password, set from the transaction-state progress. They
        /// are copied into GetPinResponse so GetSerialization can pick a status text.
        /// </summary>
        private bool updateRequired = false;
        private bool firmwareUpdate = false;
        private bool dorlaDexConnectionRequired = false;
        /// <summary>
        /// Server mode sent in discovery requests. Each connect starts it as DirectServer; it moves
        /// to VeroserveWithDirectServer when the device reports that a server is needed and the web
        /// service is reachable.
        /// </summary>
        private DiscoveryEndpointType discoveryEndpointType = DiscoveryEndpointType.DirectServer;
        /// <summary>
        /// pinChanged ends the PIN-change wait. deviceActivationComplete marks an Ok activation
        /// response, after which the next display-page state sets deviceActivated.
        /// deviceActivationRequired keeps HandleLoginRequest from disconnecting after a failed
        /// login.
        /// </summary>
        private bool pinChanged = false;
        private bool deviceActivationRequired = false;
        private bool deviceActivationComplete = false;
        private bool deviceActivated = false;
        /// <summary>
        /// Field the submit button sits next to. The manual-password and device-list links switch
        /// it between Password and GarraNorList.
        /// </summary>
        private Constants.CredentialProviderFields submitButtonAdjacentField = Constants.CredentialProviderFields.GarraNorList;
        /// <summary>
        /// Event sink stored by Advise. While it is null, SetFieldString, SetFieldState,
        /// SetFieldInteractiveState and the field enable helpers do nothing.
        /// </summary>
        private ICredentialProviderCredentialEvents credentialProviderCredentialEvents;
        /// <summary>
        /// Pointer from Marshal.GetIUnknownForObject, kept only so UnAdvise can release it.
        /// </summary>
        private IntPtr credentialProviderCredentialEventsUnknown;
        /// <summary>
        /// Manifest from the last successful update fetch. CommandLinkClicked opens its download
        /// links.
        /// </summary>
        private UpdateManifest updateManifest;
        private bool UpdateAvailable = false;
        /// <summary>
        /// Guards GetSerialization against reentry, and while set it stops idle, status and
        /// scanning changes. Every GetSerialization exit clears it, and so do ReportResult,
        /// OnDeselected and UnAdvise.
        /// </summary>
        private bool loginInProgress = false;
        /// <summary>
        /// deviceWasConnected is set once a transaction-state ack arrives; after that, a disconnect
        /// notification cancels the wait. deviceWasConnectedErrorMessage picks between the two
        /// default failure texts in GetSerialization.
        /// </summary>
        private bool deviceWasConnected = false;
        private bool deviceWasConnectedErrorMessage = false;
        /// <summary>
        /// Online value the device last reported, seeded with the discovery mode number. A change
        /// to 0 between acks is read as a dropped server link.
        /// </summary>
        private int deviceTransactionStateOnline = 0;
        /// <summary>
        /// Static registry switches set by every constructor, so all instances in the process share
        /// them.
        /// </summary>
        private static bool CredUIOnly = false;
        private static bool CredUIChangePIN = false;
        private static bool UseVirtualChannel = false;
        /// <summary>
        /// When true, UnAdvise leaves the device connected, and the server-needed branch ends the
        /// wait with an update or instruction text instead of polling. OnDeselected and UnAdvise
        /// clear it.
        /// </summary>
        private bool useSerenityCompanion { get; set; }

        /// <summary>
        /// Tile bitmap loaded once from the embedded resource and reused for every GetBitmapValue
        /// call.
        /// </summary>
        private Bitmap tileIcon = null;
        /// <summary>
        /// False after Advise, so the next UpdateAvailableDevices run reloads the remembered device
        /// and username from the registry once.
        /// </summary>
        private bool lastSelectedDevicePopulated = false;
        private DeviceInfo lastSelectedDevice = null;
        /// <summary>
        /// Lock that UpdateAvailableDevices holds during its merge, so a timer run and an
        /// OnSelected run do not change listAvailableDevices and the combo box at the same time.
        /// </summary>
        private object availableDevicesLock = new object();
        /// <summary>
        /// Devices in combo order: the remembered device first when there is one, then scanned
        /// devices in the order they were first seen.
        /// </summary>
        private List<DeviceInfo> listAvailableDevices = new List<DeviceInfo>();
        /// <summary>
        /// Snapshot of "Name_Id_Status" strings from the last network check.
        /// </summary>
        private List<string> listPreviousNetworkInterfaceStatus = new List<string>();
        /// <summary>
        /// True while the scanning placeholder is combo item 0. GetSerialization refuses a device
        /// login while it is shown.
        /// </summary>
        private bool tempComboboxItem;
        private HttpClient httpClient { get; }
        /// <summary>
        /// Sources of the latest ping and update requests, kept so CancelHttpRequests can abort
        /// them.
        /// </summary>
        private CancellationTokenSource ctsTestWebService { get; set; } = null;
        private CancellationTokenSource ctsCheckUpdates { get; set; } = null;

        /// <summary>
        /// Messages for ReportResult, matched on the exact status and substatus pair.
        /// </summary>
        private List<REPORT_RESULT_STATUS_INFO> s_rgLogonStatusInfo = new List<REPORT_RESULT_STATUS_INFO>()
        {
            new REPORT_RESULT_STATUS_INFO()
            {
            ntsStatus = CredentialStatus.STATUS_LOGON_FAILURE,
            ntsSubstatus = 0,
            pwzMessage = "Incorrect password or username.",
            cpsi = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR
            },
            new REPORT_RESULT_STATUS_INFO()
            {
            ntsStatus = CredentialStatus.STATUS_ACCOUNT_RESTRICTION,
            ntsSubstatus = CredentialStatus.STATUS_ACCOUNT_DISABLED,
            pwzMessage = "The account is disabled.",
            cpsi = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_WARNING,
            },
        };

        /// <summary>
        /// Creates the timers with their intervals and handlers but starts none of them;
        /// SetSelected, Advise and the handlers start them later. The registry flags are read after
        /// the timers, and Init runs last.
        /// </summary>
        public CredentialProviderCredential(CredentialView view, CredentialProvider.ServiceResolver serviceResolver, ILogger logger, IServiceConfig serviceConfig)
        {
            this.view = view;
            this.serviceResolver = serviceResolver;
            this.Logger = logger;
            // The as-cast gives null for any IServiceConfig that is not a ServiceConfig.
            this.serviceConfig = serviceConfig as ServiceConfig;
            // SerenityMessage.Logger is static, so the logger of the most recently built instance
            // is the one it uses.
            SerenityMessage.Logger = logger;

            // Repeating 1-second idle check, started by OnSelected.
            IdleTimer = new Timer(1000);
            IdleTimer.AutoReset = true;
            IdleTimer.Elapsed += IdleTimer_Elapsed;

            CheckServiceStatusTimer = new Timer(1000);
            CheckServiceStatusTimer.AutoReset = false;
            CheckServiceStatusTimer.Elapsed += CheckServiceStatusTimer_Elapsed;

            CheckBluetoothAdapterStatusTimer = new Timer(1000);
            CheckBluetoothAdapterStatusTimer.AutoReset = false;
            CheckBluetoothAdapterStatusTimer.Elapsed += CheckBluetoothAdapterStatusTimer_Elapsed;

            StartScanningTimer = new Timer(500);
            StartScanningTimer.AutoReset = false;
            StartScanningTimer.Elapsed += StartScanningTimer_Elapsed;

            UpdateAvailableDevicesTimer = new Timer(2000);
            UpdateAvailableDevicesTimer.AutoReset = true;
            UpdateAvailableDevicesTimer.Elapsed += UpdateAvailableDevicesTimer_Elapsed;

            RetryTestWebServiceTimer = new Timer(2000);
            RetryTestWebServiceTimer.AutoReset = false;
            RetryTestWebServiceTimer.Elapsed += RetryTestWebServiceTimer_Elapsed;

            // One minute between update checks. CheckForUpdates rearms this timer only while no
            // update has been found.
            CheckForUpdatesTimer = new Timer(60000);
            CheckForUpdatesTimer.AutoReset = false;
            CheckForUpdatesTimer.Elapsed += CheckForUpdatesTimer_Elapsed;

            // 5-second watchdog for a transaction-state reply; the one below is a 2-second
            // watchdog for a discovery reply.
            getTransactionStateTimer = new Timer(5000);
            getTransactionStateTimer.AutoReset = false;
            getTransactionStateTimer.Elapsed += GetTransactionStateTimer_Elapsed;

            getDiscoveryEndpointTimer = new Timer(2000);
            getDiscoveryEndpointTimer.AutoReset = false;
            getDiscoveryEndpointTimer.Elapsed += GetDiscoveryEndpointTimer_Elapsed;

            // Each flag is read in its own try, so a missing key or value leaves that flag
            // unchanged and does not stop the others. The flags are static, so "unchanged" means
            // false unless an earlier instance set them. Only a value of exactly 1 turns a flag
            // on.
            try
            {
                CredUIOnly = RegistryHelper.GetInt64(Registry.LocalMachine,
                               "SOFTWARE\\DorlaDex Systems\\Serenity Login", "CredUIOnly") == 1;
            }
            catch (Exception)
            {

            }
            try
            {
                CredUIChangePIN = RegistryHelper.GetInt64(Registry.LocalMachine,
                                "SOFTWARE\\DorlaDex Systems\\Serenity Login", "CredUIChangePIN") == 1;
            }
            catch (Exception)
            {

            }
            try
            {
                UseVirtualChannel = RegistryHelper.GetInt64(Registry.LocalMachine,
                                 "SOFTWARE\\DorlaDex Systems\\Serenity Login", "UseVirtualChannel") == 1;
            }
            catch (Exception)
            {

            }

            httpClient = new HttpClient();
            // Init is not awaited. It contains no await, so it runs to its end here, and any
            // exception it throws is stored in the returned task instead of reaching the
            // constructor.
            Init();
        }

        private void CheckServiceStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckServiceStatus();
        }

        /// <summary>
        /// Records domain membership for the domain rules in GetSerialization and sets the
        /// process-wide ServicePointManager protocol to TLS 1.2. Without a virtual channel it
        /// subscribes to network changes and takes the first interface snapshot. With one, the web
        /// service is counted as reachable and no ping is started from here.
        /// </summary>
        private async Task Init()
        {
            Constants.DomainJoined = SystemInfoHelper.IsDomainJoined();
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            if (UseVirtualChannel == false)
            {
                // Both events only lead to a new snapshot comparison.
                NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
                NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
                CheckNetworkInterfaceStatus();
            }
            else
            {
                WebServiceAvailable = true;
                WebServiceChecked = true;
            }
        }

        private void NetworkChange_NetworkAvailabilityChanged(object sender, EventArgs e)
        {
            Logger.Info("NetworkChange_NetworkAvailabilityChanged");
            CheckNetworkInterfaceStatus();
        }

        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            Logger.Info("NetworkChange_NetworkAddressChanged");
            CheckNetworkInterfaceStatus();
        }

        /// <summary>
        /// Builds one string per interface, Name_Id_OperationalStatus, and compares it with the
        /// previous snapshot. Only old entries that are missing from the new snapshot count. If an
        /// interface goes from Up to Down, its old "…_Up" string disappears and a web-service test
        /// runs. An interface that only appears in the new snapshot does not count. The first call
        /// has an empty old snapshot, so it never runs a test.
        /// </summary>
        private void CheckNetworkInterfaceStatus()
        {
            Logger.Debug("CheckNetworkInterface Begin");

            var listNetworkInterfaceStatus = new List<string>();

            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    listNetworkInterfaceStatus.Add($"{ni.Name}_{ni.Id}_{ni.OperationalStatus}");
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }

            var changedStatus = listPreviousNetworkInterfaceStatus.Where(x => listNetworkInterfaceStatus.Any(y => x == y) == false).ToList();
            if (changedStatus.Count > 0)
            {
                // Clearing the error flag lets the test's status texts replace an earlier error.
                IsErrorMessage = false;
                TestWebService();
            }

            foreach (var cs in changedStatus)
            {
                Logger.Info($"{cs ?? ""}");
            }

            // If enumeration threw, this stores an empty or partial snapshot, and the next call
            // compares against that.
            listPreviousNetworkInterfaceStatus = listNetworkInterfaceStatus;

            Logger.Debug("CheckNetworkInterface End");
        }

        /// <summary>
        /// Runs every second. Going idle (more than 30 s without input) happens once per idle
        /// spell: scanning stops unless a login is running, and the service-status timer stops.
        /// Coming back reverses this. After more than 120 s idle the error flag is cleared so fresh
        /// status can show. Unless a login is running, it retests the web service if it was down,
        /// rechecks for updates if none was found, and restarts scanning with a cleared list.
        /// </summary>
        private void IdleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Seconds since the last user input, as returned by PInvoke.GetLastInputTime.
            var lastInputTimeSeconds = PInvoke.GetLastInputTime();
            userIsIdleLong = lastInputTimeSeconds > 60;

            if (lastInputTimeSeconds > 30)
            {
                idleTimeSeconds = lastInputTimeSeconds;
                if (userIsIdle == false)
                {
                    userIsIdle = true;
                    Logger.Debug("Idle");

                    if (loginInProgress == false)
                    {
                        StopScanningDevices();
                    }

                    CheckServiceStatusTimer.Stop();
                }
            }
            else if (userIsIdle == true)
            {
                userIsIdle = false;
                Logger.Debug("Active");

                // Example: a last idle reading of 150 s clears the error flag; one of 45 s keeps
                // the current error on screen.
                if (idleTimeSeconds > 120)
                {
                    IsErrorMessage = false;
                }

                if (loginInProgress == false)
                {
                    if (WebServiceAvailable == false)
                    {
                        TestWebService();
                    }

                    if (UpdateAvailable == false)
                    {
                        CheckForUpdates();
                    }

                    StartScanningDevices(true);
                    UpdateAvailableDevices();
                }

                CheckServiceStatusTimer.Start();
            }
        }

        private void CheckBluetoothAdapterStatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckAdapterStatus();
        }

        private void StartScanningTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StartScanningDevices();
        }

        /// <summary>
        /// Refreshes the combo box only while the tile is selected, input came within the last 60
        /// s, and no login is running. The timer keeps repeating either way.
        /// </summary>
        private void UpdateAvailableDevicesTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!userIsIdleLong && !loginInProgress && !WasDeselected)
            {
                UpdateAvailableDevices();
            }
        }

        private void RetryTestWebServiceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TestWebService();
        }

        private void CheckForUpdatesTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CheckForUpdates();
        }

        /// <summary>
        /// Fires when no transaction-state ack arrived within 5 s of the last request. While
        /// transferService still knows the device, it rearms itself and sends the request again, so
        /// polling goes on until an ack handler stops the timer. Once the device is unknown, the
        /// polling stops.
        /// </summary>
        private async void GetTransactionStateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var transactionStateElapsed = (DateTime.Now - getTransactionStateTimerStarted).TotalMilliseconds;
            Logger.Info($"GetTransactionStateTimer_Elapsed: {transactionStateElapsed}ms");

            var deviceInfo = transferService?.GetDeviceInfoFromAddress(deviceAddress);
            if (deviceInfo != null)
            {
                getTransactionStateTimer.Start();
                getTransactionStateTimerStarted = DateTime.Now;

                var packet = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateGetTransactionState(), true);
                await transferService.SendCommand(deviceAddress, packet);
            }
        }

        /// <summary>
        /// Resend loop for the discovery request, every 2 s until the ack handler stops the timer.
        /// Tries 1 to 3 send the normal request and tries 4 and 5 send the
        /// CreateGetDiscoveryEndpoint1000 form; the sixth firing gives up and disconnects. The mode
        /// becomes VeroserveWithDirectServer whenever the web service is up.
        /// deviceTransactionStateOnline is reseeded with that mode so the next ack's Online value
        /// is compared against it.
        /// </summary>
        private async void GetDiscoveryEndpointTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var discoveryEndpointElapsed = (DateTime.Now - getDiscoveryEndpointTimerStarted).TotalMilliseconds;
            Logger.Info($"GetDiscoveryEndpointTimer_Elapsed: {discoveryEndpointElapsed}ms");
            discoveryEndpointTries++;
            if (discoveryEndpointTries <= maxDiscoveryEndpointTries)
            {
                var is1000ms = discoveryEndpointTries > 3;

                getDiscoveryEndpointTimer.Start();
                getDiscoveryEndpointTimerStarted = DateTime.Now;

                discoveryEndpointType = WebServiceAvailable ? DiscoveryEndpointType.VeroserveWithDirectServer : DiscoveryEndpointType.DirectServer;
                deviceTransactionStateOnline = (int)discoveryEndpointType;

                var packet = transferService.GetPacket(DeviceEndpointType.DiscoveryEndpoint, SerenityMessage.CreateGetDiscoveryEndpoint((int)discoveryEndpointType), true);
                if (is1000ms)
                {
                    packet = transferService.GetPacket(DeviceEndpointType.DiscoveryEndpoint, SerenityMessage.CreateGetDiscoveryEndpoint1000((int)discoveryEndpointType), true);
                }

                await transferService.SendCommand(deviceAddress, packet);
            }
            else
            {
                getDiscoveryEndpointTimer.Stop();
                DisconnectDevice(deviceAddress);
            }
        }

        /// <summary>
        /// Stores the LogonUI event sink and marks the tile active. Except in the change-password
        /// scenario, it then empties both the device combo box and listAvailableDevices and adds
        /// the scanning placeholder as item 0. Each advise therefore starts from an empty list, and
        /// the next UpdateAvailableDevices run reloads the remembered device.
        /// </summary>
        public virtual int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            Logger.Info("");
            Logger.Info($"Advise listAvailableDevices {listAvailableDevices.Count}");
            if (pcpce != null)
            {
                credentialProviderCredentialEvents = pcpce;
                // Holds the COM reference that GetIUnknownForObject adds on the events sink while
                // it is held. UnAdvise releases it.
                credentialProviderCredentialEventsUnknown = Marshal.GetIUnknownForObject(pcpce);
                Logger.Info($"pcpce is ICredentialProviderCredentialEvents2");
                CredentialProviderActive = true;

                if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
                {
                    return Constants.HRESULT.S_OK;
                }

                try
                {
                    // Deletes from the highest index down, so each deletion leaves the lower
                    // indices unchanged. The count comes from listAvailableDevices, so the combo
                    // box is expected to hold exactly those items.
                    for (var i = listAvailableDevices.Count - 1; i >= 0; i--)
                    {
                        Logger.Debug($"Removing combobox item {i}");
                        credentialProviderCredentialEvents.DeleteFieldComboBoxItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, (uint)i);
                        Logger.Debug($"Removed combobox item {i}");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Error removing combobox item " + e.Message);
                }

                // The old index would point into the list that is about to be replaced.
                comboBoxSelectedIndex = 0;

                //required so won't show for second device
                listAvailableDevices = new List<DeviceInfo>();
                lastSelectedDevicePopulated = false;
                //added temporarily on advise for the first time
                tempComboboxItem = true;
                credentialProviderCredentialEvents.AppendFieldComboBoxItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, "Scanning for GarraNors...");
            }

            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Polls the Bluetooth adapter about once a second: it stops its one-shot timer on entry
        /// and starts it again on exit, whether or not any work ran. Work happens only while the
        /// tile is selected, the user is not long idle and no login is running. When the adapter is
        /// enabled and LE-capable, fields are enabled and the ready or offline text appears, but
        /// only on the change from not ready. In any other state, every tick shows an error and
        /// disables the fields.
        /// </summary>
        private async Task CheckAdapterStatus()
        {
            CheckBluetoothAdapterStatusTimer.Stop();

            if (loginInProgress == false && userIsIdleLong == false && WasDeselected == false)
            {
                bool adapterStatusQueried = false;
                var adapterEnabled = false;
                var adapterSupportsBLE = false;

                if (transferService != null)
                {
                    adapterStatusQueried = true;

                    // Example: queries 1 to 5 only read the status. The sixth resets the counter
                    // to 0 and first asks transferService to reset its cached adapter state.
                    checkBluetoothAdapterStatusCount++;
                    if (checkBluetoothAdapterStatusCount > 5)
                    {
                        checkBluetoothAdapterStatusCount = 0;
                        transferService.ResetAdapterStatus();
                    }

                    adapterEnabled = await transferService.GetAdapterStatus();
                    adapterSupportsBLE = await transferService.IsBluetoothLowEnergySupported();
                }

                if (adapterEnabled != bluetoothAdapterEnabled)
                {
                    Logger.Info($"CheckAdapterStatus Changed Enabled {adapterEnabled} LE Support {adapterSupportsBLE}");
                }

                if (adapterEnabled && adapterSupportsBLE)
                {
                    if (bluetoothAdapterEnabled == false)
                    {
                        if (WebServiceAvailable)
                        {
                            SetStatusMessage("Status: Ready to Login", false);
                        }
                        else if (WebServiceChecked)
                        {
                            SetStatusMessage("Status: DorlaDex Unavailable - Offline Login available. Please check your network connection.", false);
                        }

                        EnableFields();
                        SetFieldState((uint)Constants.CredentialProviderFields.BluetoothRestrictedWarning, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    }
                }
                else
                {
                    var errorMsg = "Status: Bluetooth Unavailable, please enable Bluetooth";
                    if (adapterEnabled == true && adapterSupportsBLE == false)
                    {
                        errorMsg = "Status: Bluetooth Unsupported";
                    }

                    // With no transferService nothing was queried, so both flags are false and the
                    // text says Getting Ready instead of blaming Bluetooth.
                    if (!adapterStatusQueried)
                    {
                        errorMsg = "Status: Getting Ready";
                    }

                    SetStatusMessage(errorMsg, true);
                    DisableFields();
                    SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Username, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
                    SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Password, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
                    SetFieldInteractiveState((uint)Constants.CredentialProviderFields.EnterPasswordManuallyLink, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);

                    // In this branch, LE support means the adapter is off, so the clickable
                    // warning is shown. Clicking it runs EnableBluetooth from CommandLinkClicked.
                    if (adapterSupportsBLE == true)
                    {
                        SetFieldState((uint)Constants.CredentialProviderFields.BluetoothRestrictedWarning, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                    }
                }

                // Stored after the UI step, so the next tick treats this state as the previous
                // one.
                bluetoothAdapterEnabled = adapterEnabled;
                bluetoothAdapterSupported = adapterSupportsBLE;
            }

            CheckBluetoothAdapterStatusTimer.Start();
        }

        /// <summary>
        /// async void, so callers do not wait for it. It polls ConfigReady every 500 ms, then
        /// starts the URL overload, which is also not awaited.
        /// </summary>
        private async void CheckForUpdates()
        {
            // Waits until the config is ready, then checks the configured update endpoint.
            while (serviceConfig.ConfigReady == false)
            {
                await Task.Delay(500);
            }

            CheckForUpdates(serviceConfig.UpdateEndpoint);
        }

        /// <summary>
        /// Downloads the update manifest as JSON with a 15-second limit and compares its Version
        /// with Constants.Version; for example, "2.1.0" against 2.0.5 makes UpdateAvailable true. A
        /// failed fetch leaves any earlier manifest in place, and that manifest is compared again.
        /// An empty URL, or a failed fetch with no earlier manifest, gives false. The method then
        /// shows or hides the update field and rearms the one-minute timer only while nothing was
        /// found, the tile is active and the user is not idle.
        /// </summary>
        private async void CheckForUpdates(string requestUrl)
        {
            Logger.Info("CheckForUpdates");
            var connectionTestStartTime = DateTime.Now;

            bool updateAvailable = false;

            // Counts as a connection test for the 60-second rule in SetSelected.
            LastConnectionTest = connectionTestStartTime;

            if (!string.IsNullOrEmpty(requestUrl))
            {
                if (checkUpdatesWebServiceRequest > 0)
                {
                    Logger.Info("CheckForUpdates already in progress");
                }

                // The source is stored so CancelHttpRequests can abort this request. CancelAfter
                // aborts it after 15 s, and the inner catch turns that cancellation into a logged
                // failure.
                CancellationTokenSource cts = new CancellationTokenSource();
                ctsCheckUpdates = cts;
                cts.CancelAfter(15000);
                CancellationToken ctsToken = cts.Token;

                try
                {
                    if (Uri.TryCreate(requestUrl, UriKind.Absolute, out var uri))
                    {
                        var responseString = "";

                        try
                        {
                            checkUpdatesWebServiceRequest++;
                            var response = await httpClient.GetAsync(uri, ctsToken);
                            responseString = await response.Content.ReadAsStringAsync();

                            updateManifest = JsonConvert.DeserializeObject<UpdateManifest>(responseString);
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e);
                        }
                        finally
                        {
                            checkUpdatesWebServiceRequest--;
                        }

                        if (updateManifest != null)
                        {
                            try
                            {
                                // new Version throws on a null or malformed string such as "v2",
                                // and the catch leaves updateAvailable false.
                                var remoteVersion = new Version(updateManifest.Version);
                                if (remoteVersion != null && Constants.Version != null)
                                {
                                    updateAvailable = remoteVersion > Constants.Version;
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error(e);
                            }
                        }

                        Logger.Info($"CheckForUpdates {requestUrl} updateAvailable {updateAvailable}");
                    }
                }
                catch (WebException e)
                {
                    Logger.Error($"CheckForUpdates {requestUrl} Exception {e}");
                }
            }

            UpdateAvailable = updateAvailable;
            SetFieldState((uint)Constants.CredentialProviderFields.UpdateAvailable, UpdateAvailable ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
            // Stopping first makes the next start count a full 60 s instead of continuing an
            // earlier countdown.
            CheckForUpdatesTimer.Stop();

            if (!UpdateAvailable && CredentialProviderActive && !userIsIdle)
            {
                CheckForUpdatesTimer.Start();
            }
        }

        /// <summary>
        /// Waits for the configuration, then tests the ping endpoint unless a login is running. A
        /// network change during a login therefore does not rewrite the status line.
        /// </summary>
        private async void TestWebService()
        {
            while (serviceConfig.ConfigReady == false)
            {
                await Task.Delay(500);
            }

            if (!loginInProgress)
            {
                TestWebService(serviceConfig.PingEndpoint);
            }
        }

        /// <summary>
        /// Pings the endpoint with a 15-second limit and counts only HTTP 200 as available. Any
        /// other status, an invalid URL, a timeout or an exception leaves it unavailable, because
        /// httpStatusCode starts as NotFound. A failure result is held until at least 5 s have
        /// passed since the start: a failure after 1.2 s waits 3.8 s more. Then, if the tile is
        /// active, retry is allowed and the user is not idle, the 2-second retry timer starts the
        /// next test.
        /// </summary>
        private async void TestWebService(string requestUrl)
        {
            Logger.Info("TestWebService");
            var webServiceOk = false;
            var connectionTestStartTime = DateTime.Now;
            HttpStatusCode httpStatusCode = HttpStatusCode.NotFound;

            LastConnectionTest = connectionTestStartTime;

            if (!string.IsNullOrEmpty(requestUrl))
            {
                if (testWebServiceRequest > 0)
                {
                    Logger.Info("TestWebService already in progress");
                }

                // The checking text appears only when it would not cover an error, no good
                // connection is known, and no login is running.
                if (!IsErrorMessage && WebServiceAvailable == false && !loginInProgress)
                {
                    SetStatusMessage("Status: Checking Connection to DorlaDex", false);
                }

                CancellationTokenSource cts = new CancellationTokenSource();
                ctsTestWebService = cts;
                cts.CancelAfter(15000);
                CancellationToken ctsToken = cts.Token;

                try
                {
                    if (Uri.TryCreate(requestUrl, UriKind.Absolute, out var uri))
                    {
                        try
                        {
                            testWebServiceRequest++;
                            var response = await httpClient.GetAsync(uri, ctsToken);
                            httpStatusCode = response.StatusCode;
                        }
                        catch (Exception e)
                        {
                            Logger.Error(e);
                        }
                        finally
                        {
                            testWebServiceRequest--;
                        }

                        Logger.Info($"TestWebService {requestUrl} response {httpStatusCode}");
                        webServiceOk = httpStatusCode == HttpStatusCode.OK;
                    }
                }
                catch (WebException e)
                {
                    Logger.Error($"TestWebService {requestUrl} Exception {e}");
                }
            }

            // Set before the padding delay, so other code already sees the new result while the
            // status text still shows the old one.
            WebServiceAvailable = webServiceOk;
            WebServiceChecked = true;

            var minimumTime = 5000;
            var connectionTestElapsedTime = (int)(DateTime.Now - connectionTestStartTime).TotalMilliseconds;
            RetryTestWebServiceTimer.Stop();
            Logger.Info($"this.WebServiceAvailable {WebServiceAvailable}");

            if (WebServiceAvailable == false && connectionTestElapsedTime < minimumTime)
            {
                await Task.Delay(minimumTime - connectionTestElapsedTime);
            }

            // Status texts are skipped while an error is showing or a login is running; the retry
            // below still happens after a failure.
            if (WebServiceAvailable == true)
            {
                if (!IsErrorMessage && !loginInProgress)
                {
                    SetStatusMessage("Status: Ready to Login", false);
                }
            }
            else
            {
                if (!IsErrorMessage && !loginInProgress)
                {
                    SetStatusMessage("Status: DorlaDex Unavailable - Offline Login available. Please check your network connection.", false);
                }

                if (CredentialProviderActive && RetryConnectionTestOnError && !userIsIdle)
                {
                    RetryTestWebServiceTimer.Start();
                }
            }
        }

        /// <summary>
        /// Cancels the latest ping and update requests if they are still running. Each cancelled
        /// GetAsync throws into its method's inner catch, and that method then follows its normal
        /// failure path. Each cancel has its own try, so a failure in one does not skip the other.
        /// </summary>
        private void CancelHttpRequests()
        {
            try
            {
                Logger.Info("Abort Web Service Test");
                if (ctsTestWebService != null && !ctsTestWebService.IsCancellationRequested)
                {
                    ctsTestWebService.Cancel();
                }
            }
            catch (Exception e)
            {
                Logger.Info("Error Aborting Web Service Request " + e.Message);
            }

            try
            {
                Logger.Info("Abort Check for Updates");
                if (ctsCheckUpdates != null && !ctsCheckUpdates.IsCancellationRequested)
                {
                    ctsCheckUpdates.Cancel();
                }
            }
            catch (Exception e)
            {
                Logger.Info("Error Aborting Check for Updates Request " + e.Message);
            }
        }

        /// <summary>
        /// Drops the event sink first, so the field helpers ignore UI calls made during teardown.
        /// Outside the change-password scenario it also disconnects the device unless
        /// useSerenityCompanion is set. It then stops scanning and the periodic timers, resets the
        /// login and retry flags, cancels HTTP requests and detaches from transferService. Once
        /// transferService is null, StartScanningDevices only keeps arming its 500 ms retry timer.
        /// </summary>
        public virtual int UnAdvise()
        {
            // Released only when Advise stored a sink. The release pairs with the reference
            // GetIUnknownForObject added there.
            if (credentialProviderCredentialEvents != null)
            {
                Marshal.Release(credentialProviderCredentialEventsUnknown);
                credentialProviderCredentialEvents = null;
            }

            if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
            {
                return Constants.HRESULT.S_OK;
            }

            if (useSerenityCompanion == false)
            {
                DisconnectDevice(deviceAddress);
            }

            StopScanningDevices();
            CheckServiceStatusTimer.Stop();
            CheckBluetoothAdapterStatusTimer.Stop();
            UpdateAvailableDevicesTimer.Stop();
            CredentialProviderActive = false;
            IsErrorMessage = false;
            RetryConnectionTestOnError = false;
            RetryTestWebServiceTimer.Stop();
            CheckForUpdatesTimer.Stop();
            loginInProgress = false;
            useSerenityCompanion = false;
            CancelHttpRequests();

            // Clearing IsActive and removing the handlers keep packet and connection events from
            // reaching this instance after it leaves the screen.
            if (transferService != null)
            {
                transferService.IsActive = false;
                Logger.Info($"UnAdvise transferService.IsActive {transferService.IsActive}");
                transferService.DeviceNotification -= DeviceNotification;
                transferService.PacketNotification -= PacketNotification;
                transferService = null;
            }

            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Never requests auto logon. The first selection after a deselection runs the full
        /// OnSelected start-up; this includes the very first selection, since WasDeselected starts
        /// true. A repeated SetSelected only retests the web service, and only when the last test
        /// or update check started more than 60 s ago.
        /// </summary>
        public virtual int SetSelected(out int pbAutoLogon)
        {
            Logger.Info($"SetSelected listAvailableDevices {listAvailableDevices.Count}");

            pbAutoLogon = 0;

            if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
            {
                return Constants.HRESULT.S_OK;
            }

            if (WasDeselected)
            {
                WasDeselected = false;
                OnSelected();
            }
            else
            {
                if ((DateTime.Now - LastConnectionTest).TotalSeconds > 60)
                {
                    RetryConnectionTestOnError = true;
                    TestWebService();
                }
            }

            Logger.Info("SetSelected S_OK");
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// The yield lets SetSelected return without waiting for the steps below. Each step is
        /// waited on for at most 5 s and keeps running in the background if it takes longer. Order
        /// matters: WasDeselected is already false and userIsIdleLong is cleared before
        /// CheckAdapterStatus and UpdateAvailableDevices run, since both skip their work otherwise.
        /// The web flags are set to false before the new test so the checking text can appear.
        /// </summary>
        private async void OnSelected()
        {
            await Task.Yield();

            CheckServiceStatus().Wait(5000);

            IdleTimer.Stop();
            IdleTimer.Start();
            userIsIdleLong = false;
            CheckAdapterStatus().Wait(5000);
            StartScanningDevices().Wait(5000);
            UpdateAvailableDevices().Wait(5000);
            SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Username, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
            WebServiceAvailable = false;
            WebServiceChecked = false;
            RetryConnectionTestOnError = true;
            TestWebService();
            UpdateAvailable = false;
            CheckForUpdates();
        }

        /// <summary>
        /// Sets WasDeselected at once, so timer callbacks already see the new state, and leaves the
        /// rest of the teardown to OnDeselected.
        /// </summary>
        public virtual int SetDeselected()
        {
            Logger.Info("SetDeselected");
            WasDeselected = true;
            OnDeselected();

            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Same teardown as UnAdvise, except that the event sink, transferService and any device
        /// connection are kept, so a later SetSelected can start again without a new Advise.
        /// IdleTimer is not stopped here.
        /// </summary>
        private async void OnDeselected()
        {
            await Task.Yield();

            StopScanningDevices();
            CheckServiceStatusTimer.Stop();
            CheckBluetoothAdapterStatusTimer.Stop();
            UpdateAvailableDevicesTimer.Stop();
            CredentialProviderActive = false;
            IsErrorMessage = false;
            RetryConnectionTestOnError = false;
            RetryTestWebServiceTimer.Stop();
            CheckForUpdatesTimer.Stop();
            loginInProgress = false;
            useSerenityCompanion = false;
            CancelHttpRequests();
        }

        /// <summary>
        /// view holds the field layout and states; this only passes the lookup on.
        /// </summary>
        public virtual int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            view.GetFieldState((int)dwFieldID, out pcpfs, out pcpfis);
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Gets the string value for a given field.
        /// </summary>
        /// <param name="dwFieldID">The field identifier.</param>
        /// <param name="ppsz">The PPSZ.</param>
        /// <returns></returns>
        public virtual int GetStringValue(uint dwFieldID, out string ppsz)
        {
            // Returns whatever view holds. The Set* helpers in this class update view only while
            // an event sink exists.
            ppsz = view.GetValue((int)dwFieldID);
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Loads the tile image on first use and returns a new GDI bitmap handle from it on each
        /// call. If the embedded resource is missing, the Bitmap constructor throws; the error is
        /// logged, IntPtr.Zero is returned, and the load is tried again on the next call.
        /// </summary>
        public virtual int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            try
            {
                TryLoadUserIcon();
            }
            catch (Exception e)
            {
                Logger.Info("Error: " + e);
            }

            phbmp = tileIcon == null ? IntPtr.Zero : tileIcon.GetHbitmap();
            return Constants.HRESULT.S_OK;
        }

        private void TryLoadUserIcon()
        {
            if (tileIcon == null)
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // The resource name is the assembly name followed by ".Images.tileimage.bmp".
                Stream tileImageBitmapStream = asm.GetManifestResourceStream(asm.GetName().Name + ".Images.tileimage.bmp");
                tileIcon = new Bitmap(tileImageBitmapStream);
            }
        }

        /// <summary>
        /// Not supported; the tile has no checkbox.
        /// </summary>
        public virtual int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            pbChecked = 0;
            ppszLabel = "";
            return Constants.HRESULT.E_NOTIMPL;
        }

        public virtual int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            pdwAdjacentTo = (uint)submitButtonAdjacentField;

            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Reports an empty list. Combo items are added and removed at run time through the event
        /// sink's AppendFieldComboBoxItem and DeleteFieldComboBoxItem.
        /// </summary>
        public virtual int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            pcItems = 0;
            pdwSelectedItem = 0;

            return Constants.HRESULT.S_OK;
        }

        public virtual int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            ppszItem = "";
            return Constants.HRESULT.S_OK;
        }

        public virtual int SetStringValue(uint dwFieldID, string psz)
        {
            view.SetValue((int)dwFieldID, psz);

            if (dwFieldID == (int)Constants.CredentialProviderFields.Username)
            {
                var domainName = GetDomainNameFromEnteredCredentials(psz);
                if (string.IsNullOrEmpty(domainName) && psz.StartsWith("\\") == false)
                {
                    domainName = SystemInfoHelper.GetDomainName();
                }

                if (domainName == ".")
                {
                    domainName = SystemInfoHelper.GetComputerName();
                }

                var domainStatus = $"Domain: {domainName}";
                SetFieldString((uint)Constants.CredentialProviderFields.DomainName, domainStatus);
            }

            return Constants.HRESULT.S_OK;
        }

        public virtual int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            return Constants.HRESULT.E_NOTIMPL;
        }

        /// <summary>
        /// Called by LogonUI when the user picks a device, and by this class to resync. For the
        /// device list it puts the tile back in device mode: the PIN code link is hidden and the
        /// change-PIN and manual links are shown. When comboBoxChanged is set, the stored index
        /// wins and is sent back to LogonUI; otherwise the given index is stored.
        /// </summary>
        public virtual int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            if (dwFieldID == (uint)Constants.CredentialProviderFields.GarraNorList)
            {
                SetFieldState((uint)Constants.CredentialProviderFields.PinCode, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);

                // Change PIN is hidden only in CredUI with the CredUIChangePIN registry flag off;
                // CommandLinkClicked uses the same rule.
                SetFieldState((uint)Constants.CredentialProviderFields.ChangePin, (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI) && (CredUIChangePIN == false) ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);

                SetFieldState((uint)Constants.CredentialProviderFields.EnterPasswordManuallyLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                if (WebServiceChecked)
                {
                    // This text does not check IsErrorMessage, so picking a device replaces an
                    // error with the connection state once a test has run.
                    SetStatusMessage(WebServiceAvailable ? "Status: Ready to Login" : "Status: DorlaDex Unavailable - Offline Login available. Please check your network connection.", false);
                }

                if (comboBoxChanged)
                {
                    comboBoxChanged = false;
                    if (credentialProviderCredentialEvents != null)
                    {
                        credentialProviderCredentialEvents.SetFieldComboBoxSelectedItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, comboBoxSelectedIndex);
                    }
                }
                else if (dwSelectedItem != uint.MaxValue)
                {
                    // uint.MaxValue is -1 read as a uint and is not stored as an index.
                    comboBoxSelectedIndex = dwSelectedItem;
                }
            }

            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// All status text goes through here, so IsErrorMessage describes the last text written;
        /// other code checks it before writing routine status.
        /// </summary>
        private void SetStatusMessage(string statusMessage, bool isErrorMessage)
        {
            IsErrorMessage = isErrorMessage;
            Logger.Debug("SetStatusMessage: " + statusMessage);
            SetFieldString((uint)Constants.CredentialProviderFields.CurrentUserInStatusText, statusMessage);
        }

        /// <summary>
        /// Writes to LogonUI and to view together. With no sink neither changes, so view misses any
        /// value set while the tile is not advised.
        /// </summary>
        private void SetFieldString(uint dwFieldId, string statusMessage)
        {
            if (credentialProviderCredentialEvents != null)
            {
                credentialProviderCredentialEvents.SetFieldString(this, dwFieldId, statusMessage);
                view.SetValue((int)dwFieldId, statusMessage);
            }
            else
            {
                Logger.Info("SetFieldString credentialProviderCredentialEvents is null");
            }
        }

        public void SetFieldState(uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs)
        {
            if (credentialProviderCredentialEvents != null)
            {
                credentialProviderCredentialEvents.SetFieldState(this, dwFieldId, pcpfs);
                view.SetFieldState((int)dwFieldId, pcpfs);
            }
        }

        public void SetFieldInteractiveState(uint dwFieldId, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            if (credentialProviderCredentialEvents != null)
            {
                credentialProviderCredentialEvents.SetFieldInteractiveState(this, dwFieldId, pcpfis);
                view.SetFieldInteractiveState((int)dwFieldId, pcpfis);
            }
        }

        /// <summary>
        /// Handles a clicked link by field. The activation and change-PIN links run their device
        /// flows on this thread and block until they finish, with scanning paused meanwhile. The
        /// manual-password and device-list links swap the visible input and move the submit button.
        /// The update link opens the manifest's links, and the Bluetooth warning asks the adapter
        /// to turn on.
        /// </summary>
        public virtual int CommandLinkClicked(uint dwFieldID)
        {
            Logger.Debug($"CommandLinkClicked: {dwFieldID}");
            if (dwFieldID == (uint)Constants.CredentialProviderFields.UpdateAvailable)
            {
                Logger.Debug("Update Available");
                if (updateManifest != null)
                {
                    if (!string.IsNullOrEmpty(updateManifest.DownloadPage))
                    {
                        // Only absolute http or https addresses are opened; any other entry, such
                        // as a local file path, is logged instead.
                        if (IsWebUrl(updateManifest.DownloadPage))
                        {
                            Process.Start(updateManifest.DownloadPage);
                        }
                        else
                        {
                            Logger.Error("Update download page is not a web address");
                        }
                    }

                    // The download file is opened only in the CredUI scenario.
                    if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI && !string.IsNullOrEmpty(updateManifest.DownloadFile))
                    {
                        if (IsWebUrl(updateManifest.DownloadFile))
                        {
                            Process.Start(updateManifest.DownloadFile);
                        }
                        else
                        {
                            Logger.Error("Update download file is not a web address");
                        }
                    }
                }
            }
            else if (dwFieldID == (uint)Constants.CredentialProviderFields.PinCode)
            {
                StopScanningDevices();
                // Activation needs both the web service and the domain; without either it only
                // shows the connection-required error. The result text comes from
                // garraNorResponseCodeType rather than the returned flag, because
                // HandleActivationRequest also returns true after a failed activation response.
                var isActivated = false;
                var deviceInfo = GetSelectedDevice();
                if (deviceInfo != null)
                {
                    var defaultStatusMessage = "See GarraNor for Activation Status";
                    SetStatusMessage(defaultStatusMessage, false);
                    var serenityCompanionOk = true;
                    var domainAvailable = SystemInfoHelper.IsDomainAvailable();
                    Logger.Info($"WebServiceAvailable {WebServiceAvailable} domainAvailable {domainAvailable}");
                    if (!WebServiceAvailable || !domainAvailable)
                    {
                        serenityCompanionOk = false;
                    }

                    if (serenityCompanionOk)
                    {
                        DisableFields();
                        // Blocks here for up to maxWaitTimeActivationSeconds, a limit that grows
                        // while packets keep arriving.
                        isActivated = HandleActivationRequest(deviceInfo);
                        defaultStatusMessage = "";

                        var fail = (garraNorResponseCodeType != (int)GarraNorAck.Ok);
                        if (!fail)
                        {
                            defaultStatusMessage = "Activation Complete";
                        }
                        else
                        {
                            defaultStatusMessage = GetStatusMessageForType(garraNorResponseCodeType, "Activation Unsuccessful, please try again");
                        }

                        SetStatusMessage(defaultStatusMessage, fail);
                        SetFieldState((uint)Constants.CredentialProviderFields.PinCode, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                        SetFieldState((uint)Constants.CredentialProviderFields.ChangePin, (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI) && (CredUIChangePIN == false) ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                        EnableFields();
                    }
                    else
                    {
                        defaultStatusMessage = "Connection to DorlaDex required. Please check your network and try again";
                        SetStatusMessage(defaultStatusMessage, true);
                    }

                    Logger.Info($"fullUsername: {isActivated}");
                }

                // Scanning restarts whether or not a device was selected and whatever the outcome.
                StartScanningDevices();
            }
            else if (dwFieldID == (uint)Constants.CredentialProviderFields.ChangePin)
            {
                Logger.Debug("Change Pin");
                StopScanningDevices();
                var changePinResponse = new ChangePinResponse();
                var deviceInfo = GetSelectedDevice();
                if (deviceInfo != null)
                {
                    DisableFields();

                    var serenityCompanionOk = true;
                    Logger.Debug("check domainavailable");
                    var domainAvailable = SystemInfoHelper.IsDomainAvailable();
                    Logger.Info($"WebServiceAvailable {WebServiceAvailable} domainAvailable {domainAvailable}");
                    if (!WebServiceAvailable || !domainAvailable)
                    {
                        serenityCompanionOk = false;
                    }

                    // A cancelled flow shows no result text here, so the text set while it ran,
                    // such as a lost connection, stays on screen.
                    if (serenityCompanionOk)
                    {
                        SetStatusMessage("See GarraNor for Change PIN Instructions", false);
                        changePinResponse = HandleChangePINRequest(deviceInfo);
                        if (!changePinResponse.Cancelled)
                        {
                            var statusMessage = "";

                            var success = (garraNorResponseCodeType == (int)GarraNorAck.Ok);
                            if (success)
                            {
                                statusMessage = "PIN Changed Successfully";
                            }
                            else
                            {
                                statusMessage = GetStatusMessageForType(garraNorResponseCodeType, "PIN Change Unsuccessful, please try again");
                            }

                            SetStatusMessage(statusMessage, (!success));
                        }
                    }
                    else
                    {
                        var errorMessage = "Connection to DorlaDex required. Please check your network and try again";
                        SetStatusMessage(errorMessage, true);
                    }

                    EnableFields();
                }

                StartScanningDevices();
            }
            else if (dwFieldID == (uint)Constants.CredentialProviderFields.EnterPasswordManuallyLink)
            {
                // Manual mode shows the password box, hides the device list and the change-PIN
                // link, and moves the submit button next to the password. Later, IsPasswordEntry
                // reads the password field's state so GetSerialization takes the typed-password
                // path.
                Logger.Debug("Enter Password Manually");
                SetFieldState((uint)Constants.CredentialProviderFields.GarraNorList, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                SetFieldState((uint)Constants.CredentialProviderFields.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                SetFieldState((uint)Constants.CredentialProviderFields.EnterPasswordManuallyLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                SetFieldState((uint)Constants.CredentialProviderFields.SelectGarranorListLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                SetFieldState((uint)Constants.CredentialProviderFields.ChangePin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);

                submitButtonAdjacentField = Constants.CredentialProviderFields.Password;
                credentialProviderCredentialEvents.SetFieldSubmitButton(this, (uint)Constants.CredentialProviderFields.SubmitButton, (uint)submitButtonAdjacentField);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Password, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
            }
            else if (dwFieldID == (uint)Constants.CredentialProviderFields.SelectGarranorListLink)
            {
                // Undoes the manual-mode change and puts the submit button back next to the device
                // list.
                Logger.Debug("Select Garranor");

                SetFieldState((uint)Constants.CredentialProviderFields.GarraNorList, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                SetFieldState((uint)Constants.CredentialProviderFields.Password, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                SetFieldState((uint)Constants.CredentialProviderFields.EnterPasswordManuallyLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                SetFieldState((uint)Constants.CredentialProviderFields.SelectGarranorListLink, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                SetFieldState((uint)Constants.CredentialProviderFields.ChangePin, (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI) && (CredUIChangePIN == false) ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);

                submitButtonAdjacentField = Constants.CredentialProviderFields.GarraNorList;
                credentialProviderCredentialEvents.SetFieldSubmitButton(this, (uint)Constants.CredentialProviderFields.SubmitButton, (uint)submitButtonAdjacentField);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.GarraNorList, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
            }
            else if (dwFieldID == (uint)Constants.CredentialProviderFields.BluetoothRestrictedWarning)
            {
                // Not awaited; CheckAdapterStatus picks up the new adapter state on its next tick.
                EnableBluetooth();
            }

            return Constants.HRESULT.S_OK;
        }

        private static bool IsWebUrl(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The status read after enabling is discarded; the UI updates from CheckAdapterStatus.
        /// </summary>
        public async void EnableBluetooth()
        {
            await transferService.EnableAdapter();
            await transferService.GetAdapterStatus();
        }

        private void EncryptPassword(string password)
        {
            string s = new string(password.ToCharArray());
            byte[] dataToEncrypt = Encoding.Default.GetBytes(s);
            RSAParameters parameters = new RSAParameters();
            parameters.Exponent = Keys.TerminalRSAKey.Exponent;
            parameters.Modulus = Keys.TerminalRSAKey.Modulus;

            try
            {
                using (var csp = new RSACryptoServiceProvider(1536))
                {
                    csp.ImportParameters(parameters);

                    var encryptedPassword = csp.Encrypt(dataToEncrypt, RSAEncryptionPadding.OaepSHA1);
                    var encryptedPasswordHex = Utils.ByteArrayToString(encryptedPassword);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"EncryptPassword Exception {e}");
            }
        }

        /// <summary>
        /// Returns the XML text, or logs and returns an empty string when XmlSerializer fails, for
        /// example on a type without a parameterless constructor.
        /// </summary>
        public string Serialize<T>(T dataToSerialize)
        {
            string xmlText = "";
            try
            {
                using (StringWriter stringwriter = new System.IO.StringWriter())
                {
                    var serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(stringwriter, dataToSerialize);
                    xmlText = stringwriter.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Serialize Exception {e}");
            }

            return xmlText;
        }

        /// <summary>
        /// Logs and returns default(T) when the text is not valid XML for T.
        /// </summary>
        public T Deserialize<T>(string xmlText)
        {
            T deserializedObject = default(T);

            try
            {
                using (StringReader stringReader = new StringReader(xmlText))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    deserializedObject = (T)serializer.Deserialize(stringReader);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Deserialize Exception {e}");
            }

            return deserializedObject;
        }

        /// <summary>
        /// Sample will take domain\username and give you the domain
        /// </summary>
        /// <param name="enteredCredentials"></param>
        /// <returns></returns>
        private string GetDomainNameFromEnteredCredentials(string enteredCredentials)
        {
            string domainName = "";

            if (!string.IsNullOrEmpty(enteredCredentials))
            {
                var splitUserName = enteredCredentials.Split('\\').ToList();
                if (splitUserName.Count > 1)
                {
                    domainName = splitUserName.First();
                }
                else
                {
                    splitUserName = enteredCredentials.Split('@').ToList();
                    if (splitUserName.Count > 1)
                    {
                        domainName = splitUserName.Last();
                    }
                }
            }

            return domainName;
        }

        private string GetUserNameFromEnteredCredentials(string enteredCredentials)
        {
            string userName = "";

            if (!string.IsNullOrEmpty(enteredCredentials))
            {
                var splitUserName = enteredCredentials.Split('\\').ToList();
                if (splitUserName.Count > 0)
                {
                    if (splitUserName.Count == 1)
                    {
                        splitUserName = enteredCredentials.Split('@').ToList();
                        userName = splitUserName.First();
                    }
                    else
                    {
                        userName = splitUserName.Last();
                    }
                }
            }

            return userName;
        }

        /// <summary>
        /// Reads the raw username field through GetStringValue, so it returns exactly what view
        /// holds.
        /// </summary>
        private string GetEnteredCredentials()
        {
            string enteredCredentials = "";

            GetStringValue((uint)Constants.CredentialProviderFields.Username, out enteredCredentials);

            return enteredCredentials;
        }

        /// <summary>
        /// Returns the password unchanged for CredUI, which packs it with
        /// CredPackAuthenticationBuffer, and also when CredIsProtected reports it as already
        /// protected. Otherwise it protects the password with CredProtect. Null or empty input
        /// gives an empty string.
        /// </summary>
        private string ProtectIfNecessaryAndCopyPassword(string pwzPassword, _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus)
        {
            string passwordToProtect = string.Empty;
            if (!string.IsNullOrEmpty(pwzPassword))
            {
                bool alreadyProtected = false;
                PInvoke.CRED_PROTECTION_TYPE protectionType;
                if (PInvoke.CredIsProtected(pwzPassword, out protectionType))
                {
                    if (protectionType != PInvoke.CRED_PROTECTION_TYPE.CredUnprotected)
                    {
                        alreadyProtected = true;
                    }
                }

                if (_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI == cpus || alreadyProtected)
                {
                    passwordToProtect = pwzPassword;
                }
                else
                {
                    passwordToProtect = _ProtectAndCopyString(pwzPassword);
                }
            }

            return passwordToProtect;
        }

        /// <summary>
        /// Uses the Win32 size-query pattern. The first CredProtect call passes no buffer and a
        /// size of 0, and is expected to fail with ERROR_INSUFFICIENT_BUFFER while writing the size
        /// it needs. The second call fills a buffer of that size. The length passed is Length + 1,
        /// counting the terminating null. If either call fails, the input string is returned as is.
        /// </summary>
        private static string _ProtectAndCopyString(string pwzToProtect)
        {
            string pwzProtected = string.Empty;

            StringBuilder protectedPassword = new StringBuilder();
            uint cchProtectedPassword = 0;
            PInvoke.CRED_PROTECTION_TYPE protectionType;
            if (!PInvoke.CredProtect(false,
                           pwzToProtect,
                           (uint)pwzToProtect.Length + 1,
                           null,
                           ref cchProtectedPassword,
                           out protectionType))
            {
                if (Marshal.GetLastWin32Error() == (int)CredUIReturnCodes.ERROR_INSUFFICIENT_BUFFER && cchProtectedPassword > 0)
                {
                    protectedPassword = new StringBuilder((int)cchProtectedPassword);
                    if (PInvoke.CredProtect(false,
                                   pwzToProtect,
                                   (uint)pwzToProtect.Length + 1,
                                   protectedPassword,
                                   ref cchProtectedPassword,
                                   out protectionType))
                    {
                        pwzProtected = protectedPassword.ToString();
                    }
                    else
                    {
                        Marshal.GetLastWin32Error();
                    }
                }
            }

            if (string.IsNullOrEmpty(pwzProtected))
            {
                pwzProtected = pwzToProtect;
            }

            return pwzProtected;
        }

        /// <summary>
        /// Returns the device at comboBoxSelectedIndex, or null. When the index is past the end,
        /// for example 3 with two devices, it logs, sets the index to 0 and sets comboBoxChanged so
        /// SetComboBoxSelectedValue sends index 0 back to LogonUI.
        /// </summary>
        private DeviceInfo GetSelectedDevice()
        {
            DeviceInfo deviceInfo = null;

            if (comboBoxSelectedIndex >= 0 && comboBoxSelectedIndex < listAvailableDevices.Count)
            {
                deviceInfo = listAvailableDevices[(int)comboBoxSelectedIndex];
            }
            else
            {
                Logger.Error($"Combobox Index out of range {comboBoxSelectedIndex} AvailableDevices Count {listAvailableDevices.Count}");
                comboBoxSelectedIndex = 0;
                comboBoxChanged = true;
                SetComboBoxSelectedValue((uint)Constants.CredentialProviderFields.GarraNorList, comboBoxSelectedIndex);
            }

            return deviceInfo;
        }

        /// <summary>
        /// Called by LogonUI on submit. It works out the domain and user name and decides between
        /// online and offline. The password comes from the password field (manual entry or
        /// SetSerialization auto logon) or from the device through a blocking HandleLoginRequest.
        /// With a password it returns a Kerberos logon buffer for logon and unlock, or a packed
        /// buffer for CredUI. Without one it sets a failure status and returns
        /// CPGSR_NO_CREDENTIAL_NOT_FINISHED, so the tile stays up.
        /// </summary>
        public virtual unsafe int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Logger.Info($"GetSerialization {loginInProgress}");
            // A submit that arrives while a login is running gets an empty not-finished answer
            // instead of a second device exchange.
            if (loginInProgress == false)
            {
                loginInProgress = true;

                var isPasswordEntry = false;
                var hasPassword = false;
                var securePassword = "";

                try
                {
                    DisableFields();

                    // Default for the success paths; every other exit replaces it with
                    // CPGSR_NO_CREDENTIAL_NOT_FINISHED.
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();

                    uint serializationSize = 0;
                    // No block until a path packs the credentials. The CredUI path's first pack
                    // call takes the null pointer and only returns the size it needs.
                    IntPtr outSerialization = IntPtr.Zero;

                    var enteredCredentials = GetEnteredCredentials();
                    Logger.Info("raw enteredCredentials - " + enteredCredentials);

                    // A forced online login carries over only to a retry with the same
                    // credentials.
                    if (ForceOnlineLogin && enteredCredentials != LastEnteredCredentials)
                    {
                        ForceOnlineLogin = false;
                    }

                    LastEnteredCredentials = enteredCredentials;
                    if (view.usageScenario != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                    {
                        if (!string.IsNullOrEmpty(view.m_setSerializationUserName) && string.IsNullOrEmpty(enteredCredentials))
                        {
                            enteredCredentials = view.m_setSerializationUserName;
                            if (!string.IsNullOrEmpty(view.m_setSerializationDomainName))
                            {
                                enteredCredentials = view.m_setSerializationDomainName + @"\" + view.m_setSerializationUserName;
                            }
                        }
                    }

                    Logger.Info("enteredCredentials - " + enteredCredentials);

                    var computerName = SystemInfoHelper.GetComputerName();
                    Logger.Info("computerName - " + computerName);

                    var domainNameFromEnteredCredentials = GetDomainNameFromEnteredCredentials(enteredCredentials);
                    Logger.Info("domainNameFromEnteredCredentials - " + domainNameFromEnteredCredentials);

                    // Domain rules for a domain-joined machine. In CredUI, a typed domain equal to
                    // Environment.UserDomainName is replaced by SystemInfoHelper.GetDomainName,
                    // and a bare name with no SetSerialization domain also gets that domain. In
                    // other scenarios, any domain other than the computer name, including an empty
                    // one, becomes the machine's domain. "OTHER\alice" therefore uses the machine
                    // domain, while "PC01\alice" on PC01 stays local.
                    if (Constants.DomainJoined)
                    {
                        if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                        {
                            var userDomainName = Environment.UserDomainName;
                            if (!string.IsNullOrEmpty(domainNameFromEnteredCredentials) && domainNameFromEnteredCredentials
                                    .Equals(userDomainName, StringComparison.InvariantCultureIgnoreCase))
                            {
                                domainNameFromEnteredCredentials = SystemInfoHelper.GetDomainName();
                            }

                            // A name typed as "\alice" keeps an empty domain here and gets the
                            // computer name below.
                            if (string.IsNullOrEmpty(domainNameFromEnteredCredentials) && (string.IsNullOrEmpty(enteredCredentials) || !enteredCredentials.StartsWith("\\")) && string.IsNullOrEmpty(view.m_setSerializationDomainName))
                            {
                                domainNameFromEnteredCredentials = SystemInfoHelper.GetDomainName();
                            }
                        }
                        else if (string.IsNullOrEmpty(domainNameFromEnteredCredentials) ||
                           !domainNameFromEnteredCredentials
                               .Equals(computerName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            domainNameFromEnteredCredentials = SystemInfoHelper.GetDomainName();
                        }
                    }

                    Logger.Info("domainName - " + domainNameFromEnteredCredentials);

                    // Fallback order: the SetSerialization domain, then the computer name for an
                    // empty domain or ".". For example, ".\alice" on a workgroup machine PC01
                    // becomes PC01\alice.
                    if (string.IsNullOrEmpty(domainNameFromEnteredCredentials) && !string.IsNullOrEmpty(view.m_setSerializationDomainName))
                    {
                        domainNameFromEnteredCredentials = view.m_setSerializationDomainName;
                    }

                    if (string.IsNullOrEmpty(domainNameFromEnteredCredentials) || domainNameFromEnteredCredentials == ".")
                    {
                        domainNameFromEnteredCredentials = computerName;
                    }

                    Logger.Info("updated domainName - " + domainNameFromEnteredCredentials);

                    var offline = false;
                    var domainAvailable = SystemInfoHelper.IsDomainAvailable();
                    Logger.Info($"WebServiceAvailable {WebServiceAvailable} domainAvailable {domainAvailable}");
                    // Offline when the ping failed, or when a joined machine cannot reach its
                    // domain and CredUIOnly is off. A forced online login switches offline back
                    // off, but only after the previous attempt got a password from the device or
                    // hit the PIN retry limit.
                    if (!WebServiceAvailable || (!domainAvailable && Constants.DomainJoined && !CredUIOnly))
                    {
                        offline = true;
                    }

                    if (offline && ForceOnlineLogin)
                    {
                        if (LastPasswordRetrieved || PinRetriesExceeded)
                        {
                            offline = false;
                        }
                    }

                    var userName = GetUserNameFromEnteredCredentials(enteredCredentials);
                    var pinResponse = new GetPinResponse();
                    Logger.Info("userName - " + userName);

                    // Manual mode is read from whether the password field is currently displayed.
                    isPasswordEntry = IsPasswordEntry();

                    var fullUsername = domainNameFromEnteredCredentials + @"\" + userName;
                    Logger.Info("updatedUserName - " + fullUsername);

                    // Auto logon applies when SetSerialization supplied a password and
                    // autoLogonWithDefault is 1. The supplied password then replaces whatever is
                    // in the password field.
                    var hasAutoLogonPassword = !string.IsNullOrEmpty(view.m_setSerializationPassword) && view.autoLogonWithDefault == 1;

                    if (isPasswordEntry || hasAutoLogonPassword)
                    {
                        GetStringValue((uint)Constants.CredentialProviderFields.Password, out securePassword);
                        if (string.IsNullOrEmpty(securePassword))
                        {
                            securePassword = "";
                        }

                        if (!string.IsNullOrEmpty(view.m_setSerializationPassword))
                        {
                            securePassword = view.m_setSerializationPassword;
                        }

                        hasPassword = true;

                        //cleanup
                        view.m_setSerializationDomainName = "";
                        view.m_setSerializationUserName = "";
                        view.m_setSerializationPassword = "";

                        if (credentialProviderCredentialEvents != null)
                        {
                            SetStatusMessage("Please Wait", false);
                        }
                    }
                    else
                    {
                        // No device login while only the placeholder is listed or the adapter is
                        // off or lacks LE. The finally block still re-enables the fields after
                        // this return.
                        if (tempComboboxItem || !bluetoothAdapterEnabled || !bluetoothAdapterSupported)
                        {
                            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                            ppszOptionalStatusText = "Failed to login";
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                            loginInProgress = false;
                            return Constants.HRESULT.S_OK;
                        }

                        // Scanning stops before connecting. It restarts on the failure path below,
                        // or in ReportResult after a failed logon.
                        StopScanningDevices();

                        var deviceInfo = GetSelectedDevice();

                        if (deviceInfo != null)
                        {

                            if (string.IsNullOrEmpty(enteredCredentials))
                            {
                                enteredCredentials = "";
                            }

                            //LastSelectedGarraNorAddress
                            var registryHive = Registry.LocalMachine;
                            // The last choice is saved per machine for LogonUI and per user for
                            // CredUI. UpdateAvailableDevices reads both and, in CredUI, prefers
                            // the one with the later LastLoginAttempt.
                            if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                            {
                                registryHive = Registry.CurrentUser;
                            }

                            Logger.Debug($"Updating registry key {registryHive} for username {enteredCredentials} for selected garranor {deviceInfo.Name}");
                            RegistryHelper.SetRegistryValue(registryHive, @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedGarraNorAddress", deviceInfo.Address);
                            RegistryHelper.SetRegistryValue(registryHive, @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedGarraNorName", deviceInfo.Name);
                            RegistryHelper.SetRegistryValue(registryHive, @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedFullUserName", enteredCredentials);
                            // Stored as UTC ticks so the values from the two hives can be compared
                            // as numbers.
                            RegistryHelper.SetRegistryValue(registryHive, @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastLoginAttempt", DateTime.UtcNow.Ticks);

                            if (credentialProviderCredentialEvents != null)
                            {
                                var defaultStatusMessage = "See GarraNor for Sign-in Instructions";
                                SetStatusMessage(defaultStatusMessage, false);
                            }

                            // .Result blocks this call until the device exchange ends, which can
                            // take maxWaitTimeSeconds plus the disconnect waits.
                            pinResponse = HandleLoginRequest(domainNameFromEnteredCredentials, userName, computerName, offline, deviceInfo).Result;

                            Logger.Info("fullUsername: " + enteredCredentials);
                            // The device sends hex text. An empty result, from a timeout, cancel
                            // or error, skips decryption and leaves hasPassword false.
                            var encryptedPassword = Utils.StringToByteArray(pinResponse.Password);
                            var decryptedPassword = new byte[] { };
                            try
                            {
                                if (encryptedPassword.Length > 0)
                                {
                                    // D is null unless SendCommandGetPin made a key after the last
                                    // GetSerialization ended, because the finally block clears it
                                    // on every exit.
                                    if (windowsCredentialsRsa.D != null)
                                    {
                                        using (var csp = new RSACryptoServiceProvider(1536))
                                        {
                                            csp.ImportParameters(windowsCredentialsRsa);

                                            // OAEP with SHA-1 and a 1536-bit key. Any mismatch
                                            // throws, the error is logged, and the password stays
                                            // empty.
                                            decryptedPassword = csp.Decrypt(encryptedPassword, RSAEncryptionPadding.OaepSHA1);

                                            hasPassword = decryptedPassword.Length > 0;
                                        }
                                    }
                                }
                                else
                                {
                                    Logger.Error("Encrypted password is empty");
                                }
                            }
                            catch (Exception e)
                            {
                                Logger.Error($"Decrypt Password Exception {e}");
                            }

                            securePassword = "";
                            // Each byte becomes the char with the same code, so 0x61 becomes 'a',
                            // and each byte is zeroed as soon as it is used.
                            for (var i = 0; i < decryptedPassword.Length; i++)
                            {
                                securePassword += ((char)decryptedPassword[i]).ToString();
                                decryptedPassword[i] = 0;
                            }
                        }
                    }

                    // Kept for the ForceOnlineLogin rule on the next attempt; a typed password
                    // does not count as a device password.
                    LastPasswordRetrieved = hasPassword && isPasswordEntry == false;
                    PinRetriesExceeded = garraNorResponseCodeType == (int)GarraNorAckType.PinRetriesExceeded;

                    if (hasPassword)
                    {
                        // Logon and unlock use a Kerberos interactive unlock logon buffer from
                        // ManagedHelpers. It is copied into CoTaskMem memory, as the credential
                        // serialization expects for rgbSerialization, and sent with the Negotiate
                        // package id.
                        if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON ||
                            view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)
                        {
                            ManagedHelpers managedHelpers = new ManagedHelpers();
                            var password = ProtectIfNecessaryAndCopyPassword(securePassword, view.usageScenario);
                            // The plain copy is cleared once the protected form exists.
                            securePassword = "";

                            byte[] serialization = new byte[] { };
                            managedHelpers.KerbInteractiveUnlockLogonInit(domainNameFromEnteredCredentials, userName, password, (int)view.usageScenario, ref serialization, &serializationSize);
                            outSerialization = Marshal.AllocCoTaskMem(serialization.Length);
                            Marshal.Copy(serialization, 0, outSerialization, serialization.Length);

                            ppszOptionalStatusText = string.Empty;
                            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                            pcpcs.clsidCredentialProvider = Guid.Parse(Constants.CredentialProviderUID);
                            pcpcs.rgbSerialization = outSerialization;
                            pcpcs.cbSerialization = serializationSize;
                            uint inAuthPackage;
                            PInvoke.RetrieveNegotiateAuthPackage(out inAuthPackage);
                            pcpcs.ulAuthenticationPackage = inAuthPackage;

                            loginInProgress = false;
                            return Constants.HRESULT.S_OK;
                        }
                        else if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                        {
                            int dwAuthFlags = 0;
                            // first pass get buffer length
                            if (!PInvoke.CredPackAuthenticationBuffer(dwAuthFlags, fullUsername, securePassword, outSerialization, ref serializationSize))
                            {
                                // FreeCoTaskMem ignores IntPtr.Zero, which is the value here after
                                // the size query.
                                Marshal.FreeCoTaskMem(outSerialization);
                                outSerialization = Marshal.AllocCoTaskMem((int)serializationSize);

                                // second pass actually fill output buffer
                                if (PInvoke.CredPackAuthenticationBuffer(dwAuthFlags, fullUsername, securePassword, outSerialization, ref serializationSize))
                                {
                                    ppszOptionalStatusText = string.Empty;
                                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                                    pcpcs.clsidCredentialProvider = Guid.Parse(Constants.CredentialProviderUID);
                                    pcpcs.rgbSerialization = outSerialization;
                                    pcpcs.cbSerialization = serializationSize;
                                    uint inAuthPackage;
                                    PInvoke.RetrieveNegotiateAuthPackage(out inAuthPackage);
                                    pcpcs.ulAuthenticationPackage = inAuthPackage;

                                    loginInProgress = false;
                                    return Constants.HRESULT.S_OK;
                                }
                                else
                                {
                                    Marshal.FreeCoTaskMem(outSerialization);
                                    var error = "Failed to pack credentials";
                                    ppszOptionalStatusText = error;
                                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                                    loginInProgress = false;
                                    return Constants.HRESULT.E_FAIL;
                                }
                            }

                        }
                    }
                    else
                    {
                        if (credentialProviderCredentialEvents != null && pinResponse.Cancelled == false)
                        {
                            // The default text depends on whether any transaction-state ack
                            // arrived in this attempt: login unsuccessful if the device answered,
                            // unable to connect if it never did. A device status with its own text
                            // replaces that default, and the update and connection flags replace
                            // both.
                            var defaultStatusMessage = GetStatusMessageForType(garraNorResponseCodeType, deviceWasConnectedErrorMessage ? "Login Unsuccessful, please try again" : "Unable to connect to GarraNor, please try again");
                            if (pinResponse.UpdateRequired)
                            {
                                defaultStatusMessage = "Firmware update required. See GarraNor for Instructions";
                            }
                            else if (pinResponse.FirmwareUpdate)
                            {
                                defaultStatusMessage = "Firmware update in progress. Please place GarraNor on charger";
                            }
                            else if (pinResponse.DorlaDexConnectionRequired)
                            {
                                defaultStatusMessage = "See GarraNor for Instructions";
                            }

                            // With the web service up but the domain down on a joined machine,
                            // reaching the PIN limit sets ForceOnlineLogin, so the next try with
                            // the same credentials goes online.
                            if (WebServiceAvailable && !domainAvailable && Constants.DomainJoined)
                            {
                                if (PinRetriesExceeded)
                                {
                                    ForceOnlineLogin = true;
                                    defaultStatusMessage = "PIN Tries Exceeded, please try again to sync with DorlaDex";
                                }
                            }

                            SetStatusMessage(defaultStatusMessage, true);

                            // After an offline failure the 2-second retry restarts, so the tile
                            // notices when the web service comes back.
                            RetryTestWebServiceTimer.Stop();
                            if (offline)
                            {
                                RetryTestWebServiceTimer.Start();
                            }
                        }

                        StartScanningDevices();
                    }

                    Logger.Info("CPGSR_NO_CREDENTIAL_NOT_FINISHED");
                    // Reached when no password was obtained, and also when a password was obtained
                    // in a scenario that has no serialization branch above.
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                    ppszOptionalStatusText = string.Empty;
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                    loginInProgress = false;
                    return Constants.HRESULT.S_OK;
                }
                catch (Exception e)
                {
                    // Any exception, including one thrown through HandleLoginRequest(...).Result,
                    // ends as a generic failure with the tile still open.
                    Logger.Error($"Failed to login {e}");
                    pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                    pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                    ppszOptionalStatusText = "Failed to login";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                    loginInProgress = false;
                    return Constants.HRESULT.S_OK;
                }
                finally
                {
                    EnableFields();

                    securePassword = "";
                    // Once the private key is dropped, a reply to an old request cannot be
                    // decrypted on a later attempt.
                    windowsCredentialsRsa.D = null;
                    windowsCredentialsRsa.Modulus = null;
                }
            }
            else
            {
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
                ppszOptionalStatusText = string.Empty;
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            }

            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// True when the password field is displayed in the selected tile. An error during the
        /// lookup counts as device mode.
        /// </summary>
        private bool IsPasswordEntry()
        {
            bool isPasswordEntry = false;
            try
            {
                _CREDENTIAL_PROVIDER_FIELD_STATE fieldState;
                _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE interactiveState;
                GetFieldState((uint)Constants.CredentialProviderFields.Password, out fieldState, out interactiveState);
                isPasswordEntry = fieldState == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
            }
            catch (Exception e)
            {
                Logger.Info(e);
            }

            return isPasswordEntry;
        }

        /// <summary>
        /// Disables every input and link, submit included, during device exchanges; does nothing
        /// without an event sink.
        /// </summary>
        private void DisableFields()
        {
            if (credentialProviderCredentialEvents != null)
            {
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Username, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Password, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.GarraNorList, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.PinCode, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.ChangePin, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.EnterPasswordManuallyLink, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.SelectGarranorListLink, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.SubmitButton, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED);
            }
        }

        /// <summary>
        /// Re-enables all inputs, focuses the password in manual mode or the username otherwise,
        /// and re-enables submit last.
        /// </summary>
        private void EnableFields()
        {
            if (credentialProviderCredentialEvents != null)
            {
                var isPasswordEntry = IsPasswordEntry();

                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Username, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.PinCode, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.ChangePin, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.EnterPasswordManuallyLink, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.SelectGarranorListLink, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.GarraNorList, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);

                if (isPasswordEntry)
                {
                    SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Password, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                }
                else
                {
                    SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Password, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
                    SetFieldInteractiveState((uint)Constants.CredentialProviderFields.Username, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_FOCUSED);
                }

                SetFieldInteractiveState((uint)Constants.CredentialProviderFields.SubmitButton, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE);
            }
        }

        /// <summary>
        /// Maps device status codes to user text; any code without a case returns defaultMessage.
        /// PasswordNotSupported and PasswordGenerationFailed share the connection-required text.
        /// </summary>
        private string GetStatusMessageForType(int statusType, string defaultMessage)
        {
            var statusMessage = defaultMessage;

            switch (statusType)
            {
                case (int)GarraNorAckType.NetworkInactivityDetected:
                    statusMessage = "Timeout, User Response not received";
                    break;
                case (int)GarraNorAckType.PinCanceledByUser:
                    statusMessage = "Login Cancelled by User";
                    break;
                case (int)GarraNorAckType.IncorrectPin:
                    statusMessage = "Incorrect PIN. Please try again";
                    break;
                case (int)GarraNorAckType.PinRetriesExceeded:
                    statusMessage = "PIN Tries Exceeded";
                    break;
                case (int)GarraNorAckType.PasswordNotSupported:
                    statusMessage = "Connection to DorlaDex required. Please check your network and try again";
                    break;
                case (int)GarraNorAckType.PasswordGenerationFailed:
                    statusMessage = "Connection to DorlaDex required. Please check your network and try again";
                    break;
                case (int)GarraNorAckType.PasswordGenerationVGWSFirmwareUpdateRequired:
                    statusMessage = "Firmware Update Required. See GarraNor for Instructions";
                    break;
                case (int)GarraNorAckType.PasswordGenerationPinResetRequired:
                    statusMessage = "New PIN Required";
                    break;
                case (int)GarraNorAckType.PasswordGenerationAccountErrorRequired:
                    statusMessage = "Account Error, please try again. If the issue persists contact support";
                    break;
                case (int)GarraNorAckType.PasswordGenerationReplacementCardRequired:
                    statusMessage = "Replacement GarraNor Needed. Please contact support";
                    break;
                case (int)GarraNorAckType.RequestTimeout:
                    statusMessage = "DorlaDex Timeout, please try again";
                    break;

            }

            return statusMessage;
        }

        /// <summary>
        /// Called by LogonUI with the logon result. Only exact status and substatus pairs from
        /// s_rgLogonStatusInfo get a text: STATUS_LOGON_FAILURE with substatus 0 shows the
        /// wrong-password text and an error icon, while a logon failure with another substatus
        /// shows nothing. A matched failure while the web service works but the domain does not
        /// sets ForceOnlineLogin. Any result other than success restarts scanning, and
        /// loginInProgress is cleared in every case.
        /// </summary>
        public virtual int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            Logger.Info($"ntsStatus: {ntsStatus}; ntsSubstatus: {ntsSubstatus}");
            ppszOptionalStatusText = "";
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;

            var index = -1;
            for (int i = 0; i < s_rgLogonStatusInfo.Count; i++)
            {
                if ((s_rgLogonStatusInfo[i].ntsStatus == ntsStatus) && (s_rgLogonStatusInfo[i].ntsSubstatus == ntsSubstatus))
                {
                    index = i;
                    break;
                }
            }

            if (index != -1)
            {
                if (credentialProviderCredentialEvents != null)
                {
                    SetStatusMessage(s_rgLogonStatusInfo[index].pwzMessage, true);
                }

                pcpsiOptionalStatusIcon = s_rgLogonStatusInfo[index].cpsi;

                var domainAvailable = SystemInfoHelper.IsDomainAvailable();
                if (WebServiceAvailable && !domainAvailable && Constants.DomainJoined)
                {
                    ForceOnlineLogin = true;
                    SetStatusMessage("Login failed, please try again to sync with DorlaDex", true);
                }
            }

            if (ntsStatus != CredentialStatus.STATUS_SUCCESS)
            {
                StartScanningDevices();
            }

            loginInProgress = false;
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Returns the SID of the identity this process runs as. Each claim is logged with its type
        /// cut after the last slash, so a URI type ending in /name is logged as name.
        /// </summary>
        public virtual int GetUserSid(out string sid)
        {
            WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
            // Returns S_FALSE when there is no signed-in user, such as the system account at the
            // logon screen.
            if (!currentIdentity.IsAuthenticated || currentIdentity.IsSystem)
            {
                sid = null;
                return Constants.HRESULT.S_FALSE;
            }
            else
            {
                sid = currentIdentity.User.ToString();

                Logger.Info("Identity: " + currentIdentity.Name);
                foreach (Claim claim in currentIdentity.Claims)
                {
                    var typeString = claim.Type;
                    if (claim.Type.LastIndexOf('/') >= 0)
                    {
                        typeString = claim.Type.Substring(claim.Type.LastIndexOf('/') + 1);
                    }

                    Logger.Info(typeString + ": " + claim.Value);
                }
            }

            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Starts scanning and passes clear to the transfer service. Without a transfer service it
        /// arms the 500 ms one-shot timer, whose handler calls this again, so the attempt repeats
        /// until a service exists.
        /// </summary>
        private async Task StartScanningDevices(bool clear = false)
        {
            StartScanningTimer.Stop();

            if (transferService != null)
            {
                await transferService.StartScanning(clear);
            }
            else
            {
                StartScanningTimer.Start();
            }
        }

        /// <summary>
        /// Does nothing without a transfer service.
        /// </summary>
        private void StopScanningDevices()
        {
            transferService?.StopScanning();
        }

        /// <summary>
        /// Merges the transfer service's device list into listAvailableDevices and the combo box,
        /// keeping both in the same order. The first run after Advise also adds the remembered
        /// device from the registry as the first entry and fills an empty username. Known addresses
        /// are updated in place and new ones appended; a name change rebuilds the whole combo box
        /// and restores the selection. The timer is stopped on entry and started on exit, so the
        /// next run begins 2 s after this one ends.
        /// </summary>
        private async Task UpdateAvailableDevices()
        {
            UpdateAvailableDevicesTimer.Stop();
            var selectedIndex = comboBoxSelectedIndex;

            //remember last selected device
            ulong lastSelectedDeviceAddress = 0;
            string lastSelectedDeviceName = "";
            string lastSelectedFullUserName = "";
            long lastLoginAttempt = 0;
            if (lastSelectedDevicePopulated == false)
            {
                lastSelectedDeviceAddress = RegistryHelper.GetUInt64(Registry.LocalMachine,
                    @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedGarraNorAddress");
                lastSelectedDeviceName = RegistryHelper.GetString(Registry.LocalMachine,
                    @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedGarraNorName");
                lastSelectedFullUserName = RegistryHelper.GetString(Registry.LocalMachine,
                    @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedFullUserName");
                lastLoginAttempt = RegistryHelper.GetInt64(Registry.LocalMachine,
                    @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastLoginAttempt");

                if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                {
                    var lastSelectedDeviceAddressUser = RegistryHelper.GetUInt64(Registry.CurrentUser, @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedGarraNorAddress");
                    var lastSelectedDeviceNameUser = RegistryHelper.GetString(Registry.CurrentUser, @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedGarraNorName");
                    var lastSelectedFullUserNameUser = RegistryHelper.GetString(Registry.CurrentUser, @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastSelectedFullUserName");
                    var lastLoginAttemptUser = RegistryHelper.GetInt64(Registry.CurrentUser, @"SOFTWARE\DorlaDex Systems\Serenity Login", "LastLoginAttempt");

                    var lastLoginLocalMachine = new DateTime(lastLoginAttempt);
                    var lastLoginCurrentUser = new DateTime(lastLoginAttemptUser);

                    // Example: an older HKLM tick value and a newer HKCU one pick the HKCU device.
                    // The remembered username still comes from HKLM.
                    if (lastLoginCurrentUser > lastLoginLocalMachine)
                    {
                        lastSelectedDeviceAddress = lastSelectedDeviceAddressUser;
                        lastSelectedDeviceName = lastSelectedDeviceNameUser;
                    }
                }
            }

            var deviceInfos = new List<DeviceInfo>();
            if (transferService != null)
            {
                deviceInfos = await transferService.GetAvailableDevices();
            }


            lock (availableDevicesLock)
            {
                if (credentialProviderCredentialEvents != null)
                {
                    if (!lastSelectedDevicePopulated)
                    {
                        lastSelectedDevicePopulated = true;

                        // The remembered device is used only when both a name and a non-zero
                        // address were read.
                        if (!string.IsNullOrEmpty(lastSelectedDeviceName) && lastSelectedDeviceAddress > 0)
                        {
                            lastSelectedDevice = new DeviceInfo() { Address = lastSelectedDeviceAddress, Name = lastSelectedDeviceName };
                            listAvailableDevices.Add(lastSelectedDevice);

                            if (credentialProviderCredentialEvents != null)
                            {
                                credentialProviderCredentialEvents.AppendFieldComboBoxItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, lastSelectedDeviceName);
                            }
                        }

                        try
                        {
                            string value = "";
                            GetStringValue((uint)Constants.CredentialProviderFields.Username, out value);

                            Logger.Debug("CredentialProviderFields.Username " + value);

                            // The username is filled only when it is empty. CredUI uses the
                            // current Windows identity unless CREDUIWIN_ENUMERATE_ADMINS is
                            // requested. Other scenarios use the last full username saved by
                            // GetSerialization, and when there is none, the enumerated user name
                            // from view is shown.
                            if (string.IsNullOrEmpty(value))
                            {
                                if (view.usageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
                                {
                                    var userName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                                    if ((view.usageFlags & CredentialFlag.CREDUIWIN_ENUMERATE_ADMINS) != CredentialFlag.CREDUIWIN_ENUMERATE_ADMINS)
                                    {
                                        if (!string.IsNullOrEmpty(userName))
                                        {
                                            Logger.Debug($"Setting Username to {userName} from logged on user");
                                            // SetStringValue updates view and the domain label;
                                            // SetFieldString then sends the same text to LogonUI.
                                            SetStringValue((uint)Constants.CredentialProviderFields.Username, userName);

                                            if (credentialProviderCredentialEvents != null)
                                            {
                                                SetFieldString((uint)Constants.CredentialProviderFields.Username, userName);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logger.Debug($"Skip setting username to {userName} as usageFlags are {CredentialFlag.CREDUIWIN_ENUMERATE_ADMINS}");
                                    }
                                }
                                else if (!string.IsNullOrEmpty(lastSelectedFullUserName))
                                {
                                    Logger.Debug($"Setting Username to {lastSelectedFullUserName} from registry");
                                    SetStringValue((uint)Constants.CredentialProviderFields.Username, lastSelectedFullUserName);

                                    if (credentialProviderCredentialEvents != null)
                                    {
                                        SetFieldString((uint)Constants.CredentialProviderFields.Username, lastSelectedFullUserName);
                                    }
                                }
                                else
                                {
                                    Logger.Info($"Skip setting username from registry as it has not been set yet");
                                    if (!string.IsNullOrEmpty(view.EnumeratedUserName))
                                    {
                                        SetFieldString((uint)Constants.CredentialProviderFields.Username, view.EnumeratedUserName);
                                    }
                                }
                            }
                            else
                            {
                                Logger.Debug($"Username already set to {value}");
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Error($"Exception: {e.ToString()}");
                        }
                    }

                    // The placeholder is removed only once the scan returns at least one device;
                    // this deletes combo item 0, where Advise put it.
                    if (tempComboboxItem && deviceInfos.Count > 0)
                    {
                        credentialProviderCredentialEvents.DeleteFieldComboBoxItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, 0);
                        tempComboboxItem = false;
                    }

                    var listChanged = false;
                    foreach (var device in deviceInfos)
                    {
                        // Devices without a name are skipped, so they never get a combo index.
                        if (!string.IsNullOrEmpty(device.Name))
                        {
                            var deviceCount = device.Count;
                            // Devices are matched by address, so a renamed device keeps its place
                            // but triggers the rebuild below.
                            var foundDevice = listAvailableDevices.FirstOrDefault(x => x.Address == device.Address);
                            if (foundDevice != null)
                            {
                                if (foundDevice.Name != device.Name)
                                {
                                    listChanged = true;
                                }

                                foundDevice.Address = device.Address;
                                foundDevice.Name = device.Name;
                                foundDevice.SignalStrength = device.SignalStrength;
                                foundDevice.IsPaired = device.IsPaired;
                                foundDevice.Count = deviceCount;
                            }
                            else
                            {
                                listAvailableDevices.Add(device);

                                // When the user has moved off the first item, comboBoxChanged
                                // makes the next SetComboBoxSelectedValue call send the stored
                                // index back to LogonUI.
                                if (comboBoxSelectedIndex > 0)
                                {
                                    comboBoxChanged = true;
                                }
                                credentialProviderCredentialEvents.AppendFieldComboBoxItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, device.Name);
                            }
                        }
                    }

                    if (listChanged)
                    {
                        selectedIndex = comboBoxSelectedIndex;

                        // Deletes every item from the last index down, then appends the list again
                        // in order, which also writes the new names.
                        for (var i = (listAvailableDevices.Count - 1); i >= 0; i--)
                        {
                            Logger.Debug($"Removing combobox item {i}");
                            credentialProviderCredentialEvents.DeleteFieldComboBoxItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, (uint)i);
                            Logger.Debug($"Removed combobox item {i}");
                        }

                        foreach (var device in listAvailableDevices)
                        {
                            Logger.Debug($"Adding combobox item {device.Name}");
                            credentialProviderCredentialEvents.AppendFieldComboBoxItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, device.Name);
                            Logger.Debug($"Added combobox item {device.Name}");
                        }

                        // Runs 100 ms later on the thread pool, outside the lock. A selection of 0
                        // is not reapplied.
                        Task.Run(async () =>
                        {
                            await Task.Delay(100);

                            if (selectedIndex != 0)
                            {
                                comboBoxChanged = true;
                                comboBoxSelectedIndex = selectedIndex;
                                SetComboBoxSelectedValue((uint)Constants.CredentialProviderFields.GarraNorList, selectedIndex);
                            }
                        });
                    }

                    // An empty list with no placeholder gets the placeholder back, which again
                    // blocks device logins in GetSerialization.
                    if (!tempComboboxItem && listAvailableDevices.Count == 0)
                    {
                        //added temporarily on advise for the first time
                        tempComboboxItem = true;
                        credentialProviderCredentialEvents.AppendFieldComboBoxItem(this, (uint)Constants.CredentialProviderFields.GarraNorList, "Scanning for GarraNors...");
                    }
                }
            }

            UpdateAvailableDevicesTimer.Start();
        }

        /// <summary>
        /// Handles the login request.
        /// </summary>
        /// <param name="domainName">Name of the domain.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="computerName">Name of the computer.</param>
        /// <param name="offline">if set to <c>true</c> login has been requested offline.</param>
        /// <returns></returns>
        public async Task<GetPinResponse> HandleLoginRequest(string domainName, string userName, string computerName, bool offline, DeviceInfo selectedDevice)
        {
            // Runs one password request. It drops a connection to a different device, resets the
            // shared flags, and starts ConnectToDevice without waiting. It then polls every second
            // until PacketNotification sets pinEntered or loginCancelled, or maxWaitTimeSeconds
            // passes. ExtendMaxWaitTime can raise that limit while the loop runs.
            var getPinResponse = new GetPinResponse();

            Logger.Debug($"Selected Device Id: {selectedDevice.Address} Name: {selectedDevice.Name}");
            if (deviceAddress > 0 && deviceAddress != selectedDevice.Address)
            {
                //added the disconnect call here as we were seeing the device disconnect at the end of the 3 secs rather than just after the new request came in
                var isConnected = transferService.IsConnected(deviceAddress);
                Logger.Debug($"isConnected {isConnected}");
                if (isConnected)
                {
                    DisconnectDevice(deviceAddress);
                }
            }

            deviceAddress = selectedDevice.Address;
            pinEntered = false;
            loginCancelled = false;
            disconnectAfterCancel = false;
            updateRequired = false;
            firmwareUpdate = false;
            dorlaDexConnectionRequired = false;
            timeWaitedSeconds = 0;
            deviceActivationRequired = false;
            discoveryEndpointTries = 0;
            garraNorResponseCodeType = 99;
            // Held until the device reports its display page; PacketNotification then sends it and
            // clears it.
            getPinRequest = new GetPinRequest()
            {
                UserName = userName,
                DomainName = domainName,
                ComputerName = computerName,
                Offline = offline
            };

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            garranorCommandType = GarranorCommandType.GetPassword;
            // ConnectToDevice is async void, so it runs alongside the loop below and reports only
            // through shared fields.
            ConnectToDevice(deviceAddress, deviceConnectWaitTimeSeconds, cancellationToken);

            while (pinEntered == false && loginCancelled == false && timeWaitedSeconds < maxWaitTimeSeconds)
            {
                await Task.Delay(1000);
                timeWaitedSeconds++;
            }

            // Once the wait is over, cancelling the token stops a connect attempt that is still
            // running.
            cancellationTokenSource.Cancel();

            var password = "";
            if (pinEntered)
            {
                Logger.Debug($"pinEnteredAndVerified {pinEntered} timeWaitedSeconds {timeWaitedSeconds}");
                password = encryptedPassword;

                //wait for pinentry to hide
                if (updateRequired == false && firmwareUpdate == false && dorlaDexConnectionRequired == false)
                {
                    // With an update or connection-required state, the device is left connected.
                    await UpdateTerminalTimeAndDisconnect();
                }
            }
            else
            {
                Logger.Debug($"pinEnteredAndVerified {pinEntered} loginCancelled {loginCancelled} updateRequired {updateRequired} firmwareUpdate {firmwareUpdate} dorlaDexConnectionRequired {dorlaDexConnectionRequired} timeWaitedSeconds {timeWaitedSeconds}");
                password = "";
                // After a plain failure with the device still connected, it waits 2 s and then
                // disconnects, unless disconnectAfterCancel was cleared in the meantime.
                if (updateRequired == false && firmwareUpdate == false && dorlaDexConnectionRequired == false && deviceActivationRequired == false && transferService.IsConnected(deviceAddress))
                {
                    disconnectAfterCancel = true;

                    //wait for cancel to be processed
                    var cancelWait = 0;
                    while (cancelWait < 2)
                    {
                        await Task.Delay(1000);
                        cancelWait++;
                    }

                    if (disconnectAfterCancel)
                    {
                        DisconnectDevice(deviceAddress);
                        disconnectAfterCancel = false;
                    }
                }
            }

            getPinResponse.Password = password;
            getPinResponse.Cancelled = loginCancelled;
            getPinResponse.UpdateRequired = updateRequired;
            getPinResponse.FirmwareUpdate = firmwareUpdate;
            getPinResponse.DorlaDexConnectionRequired = dorlaDexConnectionRequired;

            // Cleared after copying, so the next request starts from false.
            pinEntered = false;
            loginCancelled = false;
            updateRequired = false;
            firmwareUpdate = false;
            dorlaDexConnectionRequired = false;

            return getPinResponse;
        }

        /// <summary>
        /// Sends the current time to the device, waits 500 ms, disconnects, and waits 500 ms more.
        /// A send error is logged and the disconnect still happens.
        /// </summary>
        private async Task UpdateTerminalTimeAndDisconnect()
        {
            try
            {
                var packet = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateSetTime(), true);
                await transferService.SendCommand(deviceAddress, packet);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
            }

            await Task.Delay(500);
            DisconnectDevice(deviceAddress);
            await Task.Delay(500);
        }

        /// <summary>
        /// Activation version of HandleLoginRequest that blocks its thread with Thread.Sleep
        /// instead of awaiting. It waits up to maxWaitTimeActivationSeconds for deviceActivated.
        /// PacketNotification sets that flag on the display-page state after an Ok activation
        /// response and also on a non-Ok activation response, so true only means the flow ended;
        /// the status code gives the result. This method does not disconnect the device itself.
        /// </summary>
        public bool HandleActivationRequest(DeviceInfo selectedDevice)
        {
            Logger.Debug($"Selected Device Address: {selectedDevice.Address} Name: {selectedDevice.Name}");

            deviceAddress = selectedDevice.Address;
            deviceActivated = false;
            deviceActivationComplete = false;
            loginCancelled = false;
            timeWaitedSeconds = 0;
            discoveryEndpointTries = 0;
            garraNorResponseCodeType = 99;

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            garranorCommandType = GarranorCommandType.Activation;
            ConnectToDevice(deviceAddress, deviceConnectWaitTimeSeconds, cancellationToken);

            while (deviceActivated == false && loginCancelled == false && timeWaitedSeconds < maxWaitTimeActivationSeconds)
            {
                Thread.Sleep(1000);
                timeWaitedSeconds++;
            }

            cancellationTokenSource.Cancel();

            var success = false;
            if (deviceActivated)
            {
                Logger.Debug($"deviceActivated {deviceActivated} timeWaitedSeconds {timeWaitedSeconds}");
                success = true;
            }
            else
            {
                Logger.Debug($"deviceActivated {deviceActivated} loginCancelled {loginCancelled} timeWaitedSeconds {timeWaitedSeconds}");
                success = false;
            }

            deviceActivated = false;
            deviceActivationComplete = false;
            loginCancelled = false;

            return success;
        }

        /// <summary>
        /// PIN-change version, which also blocks with Thread.Sleep. The status code starts as
        /// NetworkInactivityDetected, so a wait that ends with no response reports the timeout
        /// text. If no change arrived and the flow was not cancelled, a cancel-transaction message
        /// is sent before disconnecting; a cancelled flow leaves the connection alone.
        /// </summary>
        public ChangePinResponse HandleChangePINRequest(DeviceInfo selectedDevice)
        {
            var changePinResponse = new ChangePinResponse();

            Logger.Debug($"Selected Device Id: {selectedDevice.Address} Name: {selectedDevice.Name}");
            deviceAddress = selectedDevice.Address;
            pinChanged = false;
            loginCancelled = false;
            updateRequired = false;
            firmwareUpdate = false;
            dorlaDexConnectionRequired = false;
            timeWaitedSeconds = 0;
            discoveryEndpointTries = 0;
            garraNorResponseCodeType = (int)GarraNorAckType.NetworkInactivityDetected;

            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = cancellationTokenSource.Token;

            garranorCommandType = GarranorCommandType.ChangePIN;
            ConnectToDevice(deviceAddress, deviceConnectWaitTimeSeconds, cancellationToken);

            while (pinChanged == false && loginCancelled == false && timeWaitedSeconds < maxWaitTimeSeconds)
            {
                Thread.Sleep(1000);
                timeWaitedSeconds++;
            }

            cancellationTokenSource.Cancel();

            if (pinChanged)
            {
                Logger.Debug($"pinChanged {pinChanged} loginCancelled {loginCancelled} updateRequired {updateRequired} firmwareUpdate {firmwareUpdate} dorlaDexConnectionRequired {dorlaDexConnectionRequired} timeWaitedSeconds {timeWaitedSeconds}");
            }
            else
            {
                Logger.Debug($"pinChanged {pinChanged} loginCancelled {loginCancelled} updateRequired {updateRequired} firmwareUpdate {firmwareUpdate} dorlaDexConnectionRequired {dorlaDexConnectionRequired} timeWaitedSeconds {timeWaitedSeconds}");
                if (loginCancelled == false)
                {
                    SendCommandCancelTransaction(deviceAddress);
                }
            }

            if (loginCancelled == false)
            {
                DisconnectDevice(deviceAddress);
            }

            changePinResponse.PinChanged = pinChanged;
            changePinResponse.Cancelled = loginCancelled;
            changePinResponse.UpdateRequired = updateRequired;
            changePinResponse.FirmwareUpdate = firmwareUpdate;
            changePinResponse.DorlaDexConnectionRequired = dorlaDexConnectionRequired;

            pinChanged = false;
            loginCancelled = false;
            updateRequired = false;
            firmwareUpdate = false;
            dorlaDexConnectionRequired = false;

            return changePinResponse;
        }

        /// <summary>
        /// Clears deviceWasConnected first, so the disconnect notification this causes is not
        /// reported as a lost connection. It always sets the field deviceAddress to 0; the
        /// parameter has the same name and hides that field, and a 0 address skips the transfer
        /// call.
        /// </summary>
        private void DisconnectDevice(ulong deviceAddress)
        {
            deviceWasConnected = false;

            if (deviceAddress > 0)
            {
                transferService.DisconnectDevice(deviceAddress);
            }

            this.deviceAddress = 0;
        }

        /// <summary>
        /// Looks the device up in the scan list and asks whether it is already connected. If it is
        /// not, and its scan record is missing or more than 5 s old, it rescans for up to 30 s.
        /// After connecting, it extends the wait, starts the discovery watchdog (except with a
        /// virtual channel) and sends a DirectServer discovery request, whose ack
        /// PacketNotification handles. A failed connect that was not cancelled, or any exception,
        /// cancels the login and shows a lost connection.
        /// </summary>
        private async void ConnectToDevice(ulong deviceAddress, int maxWaitTimeSeconds, CancellationToken cancellationToken)
        {
            Logger.Debug("ConnectToDevice");
            try
            {
                deviceWasConnected = false;
                deviceWasConnectedErrorMessage = false;

                var listDeviceInfos = await transferService.GetAvailableDevices();
                var selectedDevice = listDeviceInfos.FirstOrDefault(x => x.Address == deviceAddress);

                Logger.Debug($"selectedDevice {selectedDevice?.Address}");
                var connected = transferService.IsConnected(deviceAddress);
                Logger.Debug($"connected {connected}");
                if (connected == false)
                {
                    var isDeviceConnected = await transferService.IsDeviceConnected(deviceAddress);
                    connected = isDeviceConnected;
                    Logger.Debug($"IsDeviceConnected {isDeviceConnected}");

                    if (isDeviceConnected)
                    {
                        selectedDevice = await transferService.GetConnectedDeviceInfo(deviceAddress);
                        Logger.Debug($"selectedDevice {selectedDevice?.Address}");
                    }
                }

                Logger.Info($"Connected: {connected} LastUpdated: {selectedDevice?.SecondsLastUpdated}");
                if (!connected && (selectedDevice == null || selectedDevice.SecondsLastUpdated > 5))
                {
                    await Task.Delay(250);
                    await ScanForDevice(deviceAddress);
                }

                await transferService.ConnectToDevice(deviceAddress, maxWaitTimeSeconds, false, cancellationToken, false);
                connected = transferService.IsConnected(deviceAddress);
                if (connected)
                {
                    ExtendMaxWaitTime();
                    if (CredentialProviderCredential.UseVirtualChannel == false)
                    {
                        getDiscoveryEndpointTimer.Start();
                    }

                    getDiscoveryEndpointTimerStarted = DateTime.Now;
                    var endpointsToDiscover = new List<byte>() { (byte)DeviceEndpointType.Serenity };
                    if (WebServiceAvailable)
                    {
                        endpointsToDiscover.Add((byte)DeviceEndpointType.ServerConnectivity);
                    }
                    discoveryEndpointType = DiscoveryEndpointType.DirectServer;
                    deviceTransactionStateOnline = (int)discoveryEndpointType;
                    var packetDiscovery = transferService.GetPacket(DeviceEndpointType.DiscoveryEndpoint, SerenityMessage.CreateGetDiscoveryEndpoint((int)discoveryEndpointType), true);
                    await transferService.SendCommand(deviceAddress, packetDiscovery);
                }
                else
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        loginCancelled = true;
                        SetStatusMessage("GarraNor Connection Lost", true);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error($"ConnectToDevice {deviceAddress} Exception {e.Message}");
                loginCancelled = true;
                SetStatusMessage("GarraNor Connection Lost", true);
            }
        }

        /// <summary>
        /// Restarts scanning with a cleared list and polls once a second, for up to 30 s, until the
        /// address appears; finding it extends the wait limits. Scanning is stopped afterwards
        /// unless an exception skipped that step.
        /// </summary>
        private async Task ScanForDevice(ulong deviceAddress)
        {
            if (deviceAddress > 0)
            {
                var foundDevice = false;
                try
                {
                    var scanWaitTimeMaxSeconds = 30;
                    var scanWaitTimeSeconds = 0;
                    await transferService.StartScanning(true);

                    while (foundDevice == false && scanWaitTimeSeconds < scanWaitTimeMaxSeconds)
                    {
                        var availableDevices = await transferService.GetAvailableDevices();
                        var device = availableDevices.FirstOrDefault(x => x.Address == deviceAddress);
                        if (device != null)
                        {
                            foundDevice = true;
                            ExtendMaxWaitTime();
                            break;
                        }

                        await Task.Delay(1000);
                        scanWaitTimeSeconds++;
                    }

                    Logger.Info($"Scanned devices for {scanWaitTimeSeconds}s");
                    transferService.StopScanning();
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
            }
        }

        /// <summary>
        /// Moves each deadline to timeWaitedSeconds plus its default, since max + default − (max −
        /// waited) equals waited + default. Example: max 45 with 10 waited gives 45 + 45 − 35 = 55,
        /// which is 45 s from now. When waited exceeds max, the remainder counts as 0 and max grows
        /// by the full default. Only limits below 120 (login) or 240 (activation) change, and a
        /// result can pass those values: 110 with 100 waited becomes 145.
        /// </summary>
        private void ExtendMaxWaitTime()
        {
            if (maxWaitTimeSeconds < 120)
            {
                var remainingWaitTime = maxWaitTimeSeconds - timeWaitedSeconds;
                if (remainingWaitTime < 0)
                {
                    remainingWaitTime = 0;
                }

                maxWaitTimeSeconds += defaultMaxWaitTimeSeconds - remainingWaitTime;
            }

            if (maxWaitTimeActivationSeconds < 240)
            {
                var remainingWaitTime = maxWaitTimeActivationSeconds - timeWaitedSeconds;
                if (remainingWaitTime < 0)
                {
                    remainingWaitTime = 0;
                }

                maxWaitTimeActivationSeconds += defaultMaxWaitTimeActivationSeconds - remainingWaitTime;
            }

            Logger.Info($"ExtendMaxWaitTime maxWaitTimeSeconds {maxWaitTimeSeconds}s, maxWaitTimeActivationSeconds {maxWaitTimeActivationSeconds}s");
        }

        /// <summary>
        /// Passes connection events from transferService on; other notification types are ignored.
        /// </summary>
        private void DeviceNotification(NotificationArgs notificationArgs)
        {
            var deviceAddress = notificationArgs.DeviceAddress;

            switch (notificationArgs.NotificationType)
            {
                case NotificationType.Connected:
                    {
                        OnDeviceConnected(deviceAddress);
                    }
                    break;
                case NotificationType.Disconnected:
                    {
                        OnDeviceDisconnected(deviceAddress);
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles every packet from the device. It rebuilds the payload, then acts by endpoint.
        /// Discovery acks decide whether a transaction can start. Message replies advance the
        /// current command's flow by setting the shared fields that the Handle*Request loops poll.
        /// Every packet, even one that is dropped, extends the wait limits.
        /// </summary>
        private async void PacketNotification(PacketReceivedArgs e)
        {
            var packet = e.Packet;
            var deviceAddress = e.DeviceAddress;

            ExtendMaxWaitTime();

            switch (packet?.ControlFrameHeader?.EndpointType)
            {
                case DeviceEndpointType.DiscoveryEndpoint:
                    {
                        // Frames are joined in FrameId order and cut to PacketLength, dropping any
                        // bytes past the declared length.
                        var dataBytes = packet.ListFrames.OrderBy(x => x.FrameId)
                            .SelectMany(x => x.FrameData).Take((int)packet.ControlFrameHeader.PacketLength).ToList();
                        var msg = MessageBaseHelper.UnpackMessage<MessageBase>(dataBytes.ToArray());
                        Logger.Info($"Message Type: {msg?.MessageType}");
                        if (msg != null)
                        {
                            switch (msg.MessageType)
                            {
                                case SerenityMessageTypes.CreateGetDiscoveryEndpointAck:
                                    {
                                        getDiscoveryEndpointTimer.Stop();
                                        var discoveryEndpointElapsed = (DateTime.Now - getDiscoveryEndpointTimerStarted).TotalMilliseconds;
                                        var getDiscoveryEndpointAck = MessageBaseHelper.UnpackMessage<GetDiscoveryEndpointAck>(dataBytes.ToArray());
                                        Logger.Info($"Get Discovery Endpoint: {discoveryEndpointElapsed}ms");
                                        if (getDiscoveryEndpointAck != null)
                                        {
                                            var listEndpoints = getDiscoveryEndpointAck.GetListEndpoints(dataBytes.ToArray());
                                            // If the device lacks either the Serenity or the
                                            // ServerConnectivity endpoint, this sets pinEntered,
                                            // which ends the HandleLoginRequest wait; otherwise
                                            // transaction-state polling starts.
                                            if (!listEndpoints.Contains((int)DeviceEndpointType.Serenity) || !listEndpoints.Contains((int)DeviceEndpointType.ServerConnectivity))
                                            {
                                                pinEntered = true;
                                            }
                                            else
                                            {
                                                if (UseVirtualChannel == false)
                                                {
                                                    getTransactionStateTimer.Start();
                                                }

                                                getTransactionStateTimerStarted = DateTime.Now;
                                                var packetGetTransactionState = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateGetTransactionState(), true);
                                                await transferService.SendCommand(deviceAddress, packetGetTransactionState);
                                            }
                                        }
                                    }
                                    break;
                                // Same handling for the ack form that also carries a version.
                                case SerenityMessageTypes.CreateGetDiscoveryEndpointVersionAck:
                                    {
                                        getDiscoveryEndpointTimer.Stop();
                                        var discoveryEndpointElapsed = (DateTime.Now - getDiscoveryEndpointTimerStarted).TotalMilliseconds;
                                        var getDiscoveryEndpointVersionAck = MessageBaseHelper.UnpackMessage<GetDiscoveryEndpointVersionAck>(dataBytes.ToArray());

                                        Logger.Info($"Get Discovery Endpoint with Version: {discoveryEndpointElapsed}ms");

                                        if (getDiscoveryEndpointVersionAck != null)
                                        {
                                            var listEndpoints = getDiscoveryEndpointVersionAck.GetListEndpoints(dataBytes.ToArray());
                                            if (!listEndpoints.Contains((int)DeviceEndpointType.Serenity) || !listEndpoints.Contains((int)DeviceEndpointType.ServerConnectivity))
                                            {
                                                pinEntered = true;
                                            }
                                            else
                                            {
                                                if (UseVirtualChannel == false)
                                                {
                                                    getTransactionStateTimer.Start();
                                                }

                                                getTransactionStateTimerStarted = DateTime.Now;
                                                var packetGetTransactionState = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateGetTransactionState(), true);
                                                await transferService.SendCommand(deviceAddress, packetGetTransactionState);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        else
                        {
                            Logger.Error("Unable to unpack discovery message");
                        }
                    }
                    break;
                case DeviceEndpointType.Serenity:
                    {
                        var dataBytes = packet.ListFrames.OrderBy(x => x.FrameId)
                            .SelectMany(x => x.FrameData).Take((int)packet.ControlFrameHeader.PacketLength).ToList();
                        var msg = MessageBaseHelper.UnpackMessage<MessageBase>(dataBytes.ToArray());
                        Logger.Info($"Message Type: {msg?.MessageType}");
                        if (msg != null)
                        {
                            // Replies whose MSeq differs from the current message sequence number
                            // are logged and dropped, so replies to earlier requests cannot change
                            // the current flow.
                            if (msg.MSeq == MessageBaseHelper.MessageSequenceNumber)
                            {
                                switch (msg.MessageType)
                                {
                                    case SerenityMessageTypes.CreateGetTransactionStateAck:
                                        {
                                            getTransactionStateTimer.Stop();
                                            var transactionStateElapsed = (DateTime.Now - getTransactionStateTimerStarted).TotalMilliseconds;
                                            var packetData = MessageBaseHelper.UnpackRawMessage(dataBytes.ToArray());
                                            var getTransactionStateAck = MessageBaseHelper.UnpackMessage<GetTransactionStateAck>(dataBytes.ToArray());
                                            Logger.Info($"Get Transaction State Status: {(GarraNorAckType)getTransactionStateAck.Status} Online: {getTransactionStateAck.Online} Progress: {getTransactionStateAck.Progress} in {transactionStateElapsed}ms");

                                            // Any state other than display page, activity or
                                            // server-needed cancels a password or PIN-change wait.
                                            // Activation waits are not cancelled here and depend
                                            // on the cases below.
                                            if (getTransactionStateAck.Status != (byte)GarraNorAckType.OnDisplayPage && getTransactionStateAck.Status != (byte)GarraNorAckType.ActivityDetected && getTransactionStateAck.Status != TransactionStateServerConnectionRequired)
                                            {
                                                if (garranorCommandType == GarranorCommandType.GetPassword || garranorCommandType == GarranorCommandType.ChangePIN)
                                                {
                                                    loginCancelled = true;
                                                }
                                            }

                                            var deviceTransactionStateOnlineChangedFromSinceLastCheck = false;
                                            // Online is taken as current only when the raw payload
                                            // has 4 entries; the change flag compares it with the
                                            // previous value before storing it.
                                            if (packetData != null && packetData.Count == 4)
                                            {
                                                deviceTransactionStateOnlineChangedFromSinceLastCheck = getTransactionStateAck.Online != deviceTransactionStateOnline;
                                                deviceTransactionStateOnline = getTransactionStateAck.Online;
                                            }

                                            // From here on, a disconnect counts as a lost
                                            // connection and a failure shows the
                                            // login-unsuccessful default.
                                            deviceWasConnected = true;
                                            deviceWasConnectedErrorMessage = true;

                                            switch (getTransactionStateAck.Status)
                                            {
                                                case (byte)GarraNorAckType.OnDisplayPage:
                                                    {
                                                        // Sends the credentials request once; a later
                                                        // display-page state finds getPinRequest null and
                                                        // sends nothing.
                                                        if (garranorCommandType == GarranorCommandType.GetPassword)
                                                        {
                                                            if (getPinRequest != null)
                                                            {
                                                                SendCommandGetPin(deviceAddress, getPinRequest.DomainName, getPinRequest.UserName, getPinRequest.ComputerName, getPinRequest.Offline);
                                                                getPinRequest = null;
                                                            }
                                                        }
                                                        else if (garranorCommandType == GarranorCommandType.Activation)
                                                        {
                                                            if (deviceActivationComplete)
                                                            {
                                                                deviceActivated = true;
                                                            }
                                                        }
                                                        else if (garranorCommandType == GarranorCommandType.ChangePIN)
                                                        {
                                                            SendCommandChangePIN(deviceAddress);
                                                        }
                                                    }
                                                    break;
                                                // An invalid state sends nothing and does not
                                                // restart polling; for password and PIN-change flows
                                                // the check above has already cancelled the wait.
                                                case (byte)GarraNorAckType.InvalidState:
                                                    break;
                                                case (byte)GarraNorAckType.DeviceNotActivated:
                                                    {
                                                        SetStatusMessage("Return GarraNor for Service", true);
                                                        EnableFields();
                                                    }
                                                    break;
                                                // During activation this sends the activation
                                                // request. In the other flows it shows the PIN code
                                                // link, hides change-PIN and shows the
                                                // activation-required text, while the check above
                                                // has already cancelled the wait.
                                                case (byte)GarraNorAckType.DeviceActivationRequired:
                                                    {
                                                        deviceActivationRequired = true;
                                                        if (garranorCommandType == GarranorCommandType.Activation)
                                                        {
                                                            SendCommandDeviceActivation(deviceAddress);
                                                        }
                                                        else
                                                        {
                                                            SetFieldState((uint)Constants.CredentialProviderFields.PinCode, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE);
                                                            SetFieldState((uint)Constants.CredentialProviderFields.ChangePin, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                                                            SetStatusMessage("GarraNor Activation Required", true);
                                                            EnableFields();
                                                        }
                                                    }
                                                    break;
                                                case (byte)GarraNorAckType.NotSystemTimeSet:
                                                    {
                                                        SetStatusMessage("GarraNor Restart Required", true);
                                                        EnableFields();
                                                    }
                                                    break;
                                                // After a 1 s pause, the server-needed branches are
                                                // tried in order. With no web service, the wait is
                                                // cancelled. A first report in DirectServer mode
                                                // retries discovery in VeroserveWithDirectServer
                                                // mode. Online dropping to 0 since the last ack, or
                                                // Online 0 now, cancels with a lost-connection text.
                                                // With the companion or a virtual channel, the wait
                                                // ends with an update or instruction text. Otherwise
                                                // polling continues.
                                                case TransactionStateServerConnectionRequired:
                                                    {
                                                        await Task.Delay(1000);

                                                        if (WebServiceAvailable == false)
                                                        {
                                                            loginCancelled = true;
                                                            SetStatusMessage("Connection to DorlaDex required, please check network connection", true);
                                                            EnableFields();
                                                        }
                                                        else if (discoveryEndpointType == DiscoveryEndpointType.DirectServer)
                                                        {
                                                            discoveryEndpointType = DiscoveryEndpointType.VeroserveWithDirectServer;
                                                            deviceTransactionStateOnline = (int)discoveryEndpointType;
                                                            var packetDiscovery = transferService.GetPacket(DeviceEndpointType.DiscoveryEndpoint, SerenityMessage.CreateGetDiscoveryEndpoint((int)discoveryEndpointType), true);
                                                            await transferService.SendCommand(deviceAddress, packetDiscovery);
                                                        }
                                                        else if (deviceTransactionStateOnlineChangedFromSinceLastCheck && deviceTransactionStateOnline == 0)
                                                        {
                                                            loginCancelled = true;
                                                            SetStatusMessage("Connection to DorlaDex lost, please try again or contact support", true);
                                                            EnableFields();
                                                        }
                                                        else if (getTransactionStateAck.Online == 0)
                                                        {
                                                            updateRequired = false;
                                                            firmwareUpdate = false;
                                                            dorlaDexConnectionRequired = false;
                                                            loginCancelled = true;
                                                            SetStatusMessage("Connection to DorlaDex lost, please try again or contact support", true);
                                                            EnableFields();
                                                        }
                                                        else if (useSerenityCompanion || UseVirtualChannel)
                                                        {
                                                            // Progress −1 sets updateRequired, a value above 0
                                                            // sets firmwareUpdate, and 0 sets the instruction
                                                            // flag. Setting timeWaitedSeconds to 240 then ends
                                                            // the login and PIN-change loops, whose limit stays
                                                            // below that.
                                                            if (getTransactionStateAck.Progress == -1)
                                                            {
                                                                updateRequired = true;
                                                                SetStatusMessage("Firmware update required. See GarraNor for Instructions", true);
                                                            }
                                                            else if (getTransactionStateAck.Progress > 0)
                                                            {
                                                                firmwareUpdate = true;
                                                                SetStatusMessage("Firmware update in progress. Please place GarraNor on charger", true);
                                                            }
                                                            else
                                                            {
                                                                dorlaDexConnectionRequired = true;
                                                                SetStatusMessage("See GarraNor for Instructions", true);
                                                            }

                                                            timeWaitedSeconds = 240;
                                                            EnableFields();
                                                        }
                                                        else
                                                        {
                                                            // Keeps polling. Progress above 0 also flags a
                                                            // firmware update and ends the login wait while
                                                            // polling goes on.
                                                            getTransactionStateTimer.Start();
                                                            getTransactionStateTimerStarted = DateTime.Now;

                                                            if (getTransactionStateAck.Progress > 0)
                                                            {
                                                                firmwareUpdate = true;
                                                                SetStatusMessage("Firmware update in progress. Please place GarraNor on charger", true);
                                                                timeWaitedSeconds = 240;
                                                                EnableFields();
                                                            }

                                                            var packetGetTransactionState = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateGetTransactionState(), true);
                                                            await transferService.SendCommand(deviceAddress, packetGetTransactionState);
                                                        }
                                                    }
                                                    break;
                                                case (byte)GarraNorAckType.ActivityDetected:
                                                // Activity and unrecognized states poll again after
                                                // 1 s.
                                                default:
                                                    {
                                                        await Task.Delay(1000);

                                                        if (UseVirtualChannel == false)
                                                        {
                                                            getTransactionStateTimer.Start();
                                                        }

                                                        getTransactionStateTimerStarted = DateTime.Now;
                                                        var packetGetTransactionState = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateGetTransactionState(), true);
                                                        await transferService.SendCommand(deviceAddress, packetGetTransactionState);
                                                    }
                                                    break;
                                            }
                                        }
                                        break;
                                    case SerenityMessageTypes.CreateGetWindowsCredentialsResponse:
                                    case SerenityMessageTypes.CreateGetOfflineWindowsCredentialsResponse:
                                        {
                                            // The status is kept in garraNorResponseCodeType for
                                            // the caller's text.
                                            var getPinResponse = MessageBaseHelper.UnpackMessage<GetWindowsCredentialsResponse>(dataBytes.ToArray());
                                            garraNorResponseCodeType = getPinResponse.Status;
                                            if (getPinResponse.Status == (int)GarraNorAck.Ok)
                                            {
                                                // Stored as hex text; pinEntered ends the login wait
                                                // so GetSerialization can decrypt it.
                                                encryptedPassword = ByteArray.ByteArrayToString(getPinResponse.EncryptedPassword);
                                                pinEntered = true;
                                            }
                                            else if (getPinResponse.Status == (int)GarraNorAckType.PasswordGenerationPinResetRequired || getPinResponse.Status == (int)GarraNorAckType.PasswordGenerationReplacementCardRequired)
                                            {
                                                // PIN-reset, replacement and firmware-update
                                                // statuses keep polling instead of ending the wait,
                                                // so the next transaction state decides the outcome.
                                                await Task.Delay(1000);

                                                if (UseVirtualChannel == false)
                                                {
                                                    getTransactionStateTimer.Start();
                                                }

                                                getTransactionStateTimerStarted = DateTime.Now;
                                                var packetGetTransactionState = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateGetTransactionState(), true);
                                                await transferService.SendCommand(deviceAddress, packetGetTransactionState);
                                            }
                                            else if (getPinResponse.Status == (int)GarraNorAckType.PasswordGenerationVGWSFirmwareUpdateRequired)
                                            {
                                                await Task.Delay(1000);

                                                if (UseVirtualChannel == false)
                                                {
                                                    getTransactionStateTimer.Start();
                                                }

                                                getTransactionStateTimerStarted = DateTime.Now;
                                                var packetGetTransactionState = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateGetTransactionState(), true);
                                                await transferService.SendCommand(deviceAddress, packetGetTransactionState);
                                            }
                                            else if (getPinResponse.Status == (int)GarraNorAckType.RequestTimeout)
                                            {
                                                //need to set passwordpackage to 0 so proper code handled when LogonUI has time to shut down otherwise might show incorrect code
                                                encryptedPassword = "";
                                                // Marking the web service down makes the next
                                                // attempt's offline check choose offline until a
                                                // ping succeeds again.
                                                pinEntered = true;
                                                WebServiceAvailable = false;
                                            }
                                            else
                                            {
                                                // Any other status ends the wait with no password.
                                                encryptedPassword = "";
                                                pinEntered = true;
                                            }
                                        }
                                        break;
                                    case SerenityMessageTypes.CreateDeviceActivationAck:
                                        {
                                            var acknowledgeResponse = MessageBaseHelper.UnpackMessage<DeviceActivationAck>(dataBytes.ToArray());
                                            garraNorResponseCodeType = acknowledgeResponse.Status;
                                            // Ok only updates the status text; activation
                                            // continues when the activation response arrives.
                                            if (acknowledgeResponse.Status == (int)GarraNorAck.Ok)
                                            {
                                                SetStatusMessage("See GarraNor for instructions to Set PIN", true);
                                            }
                                        }
                                        break;
                                    case SerenityMessageTypes.CreateDeviceActivationResponse:
                                        {
                                            var deviceActivationResponse = MessageBaseHelper.UnpackMessage<DeviceActivationResponse>(dataBytes.ToArray());
                                            garraNorResponseCodeType = deviceActivationResponse.Status;
                                            // Ok marks activation complete and polls until the
                                            // device is back on its display page, which then sets
                                            // deviceActivated. A non-Ok status ends the wait at
                                            // once.
                                            if (deviceActivationResponse.Status == (int)GarraNorAck.Ok)
                                            {
                                                deviceActivationComplete = true;
                                                if (UseVirtualChannel == false)
                                                {
                                                    getTransactionStateTimer.Start();
                                                }

                                                getTransactionStateTimerStarted = DateTime.Now;
                                                var packetGetTransactionState = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateGetTransactionState(), true);
                                                await transferService.SendCommand(deviceAddress, packetGetTransactionState);
                                            }
                                            else
                                            {
                                                deviceActivated = true;
                                            }
                                        }
                                        break;
                                    case SerenityMessageTypes.CreateChangePINResponse:
                                        {
                                            var changePinResponse = MessageBaseHelper.UnpackMessage<ChangePINResponse>(dataBytes.ToArray());
                                            garraNorResponseCodeType = changePinResponse.Status;
                                            if (changePinResponse.Status == (int)GarraNorAck.Ok)
                                            {
                                                pinChanged = true;
                                            }
                                            else
                                            {
                                                // Both outcomes end the wait. Success or failure is
                                                // read later from garraNorResponseCodeType.
                                                pinChanged = true;
                                            }
                                        }
                                        break;
                                }
                            }
                            else
                            {
                                Logger.Error($"Sequence number does not match, expected {MessageBaseHelper.MessageSequenceNumber} but got {msg.MSeq}");
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Makes a new 1536-bit RSA key pair for each request and sends its modulus with the
        /// credentials request; GetSerialization decrypts the reply with the private part. Offline
        /// requests use the offline message, which has no request time. The send is not awaited.
        /// </summary>
        private void SendCommandGetPin(ulong deviceAddress, string domainName, string userName, string computerName, bool offline)
        {
            using (var csp = new RSACryptoServiceProvider(1536))
            {
                //generate rsa key pair here
                windowsCredentialsRsa = csp.ExportParameters(true);
            }

            var getWindowsCredentialsPublicKey = windowsCredentialsRsa.Modulus;

            Logger.Info("Generated rsa key pair");

            var requestTime = DateTimeHelper.GetCurrentLocalTimeFormatted();
            var domain = Constants.WindowsCredentialsResourceName;
            var payload = offline ? SerenityMessage.CreateGetOfflineWindowsCredentials(getWindowsCredentialsPublicKey, domainName, userName, computerName, domain) :
                    SerenityMessage.CreateGetWindowsCredentials(getWindowsCredentialsPublicKey, domainName, userName, computerName, domain, requestTime);

            var packet = transferService.GetPacket(DeviceEndpointType.Serenity, payload, true);
            transferService.SendCommand(deviceAddress, packet);
        }

        private void SendCommandChangePIN(ulong deviceAddress)
        {
            var payload = SerenityMessage.CreateChangePIN();
            var packet = transferService.GetPacket(DeviceEndpointType.Serenity, payload, true);
            transferService.SendCommand(deviceAddress, packet);
        }

        private void SendCommandDeviceActivation(ulong deviceAddress)
        {
            var payload = SerenityMessage.CreateVGSDeviceActivation(true);
            var packet = transferService.GetPacket(DeviceEndpointType.Serenity, payload, true);
            transferService.SendCommand(deviceAddress, packet);
        }

        /// <summary>
        /// Cancels the transaction identified by the current transaction sequence number.
        /// </summary>
        private void SendCommandCancelTransaction(ulong deviceAddress)
        {
            var packet = transferService.GetPacket(DeviceEndpointType.Serenity, SerenityMessage.CreateCancelTransaction(MessageBaseHelper.TransactionSequenceNumber), true);
            transferService.SendCommand(deviceAddress, packet);
        }

        private void OnDeviceConnected(ulong deviceAddress)
        {

        }

        /// <summary>
        /// Reports a lost connection only if the device had answered a transaction-state request;
        /// DisconnectDevice clears that flag first, so disconnects started by this class show
        /// nothing. The wait ends and both watchdogs stop, so neither keeps resending to the
        /// dropped device.
        /// </summary>
        private void OnDeviceDisconnected(ulong deviceAddress)
        {
            if (deviceWasConnected)
            {
                deviceWasConnected = false;
                loginCancelled = true;
                getDiscoveryEndpointTimer.Stop();
                getTransactionStateTimer.Stop();
                SetStatusMessage("GarraNor Connection Lost", true);
            }
        }
    }
}
