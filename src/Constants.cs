/*
 * Holds the shared values for a Windows credential provider: numbered field identifiers, HRESULT
 * and Win32 error codes, credential packing flags, property keys, registry key and value names,
 * user-facing status strings and a few runtime settings. Everything is static, so code reads the
 * same values without creating an instance. Members declared const are fixed at compile time and
 * copied into each caller that uses them. The public static fields are not const, so they can be
 * reassigned at run time and every later reader sees the new value.
 */
using SerenityCredentialProvider.NET.Interop;
using System;
using System.Runtime.InteropServices;

namespace SerenityCredentialProvider.NET
{
    public static class Constants
    {
        /// <summary>
        /// Values are implicit and sequential from zero: TileImage is 0, Password is 5 and
        /// BluetoothRestrictedWarning is 13. Inserting or reordering a member shifts the number of
        /// every member after it, so any stored or compared number changes with it.
        /// </summary>
        public enum CredentialProviderFields : uint
        {
            TileImage,
            Description,
            UpdateAvailable,
            Username,
            GarraNorList,
            Password,
            SubmitButton,
            DomainName,
            CurrentUserInStatusText,
            PinCode,
            ChangePin,
            EnterPasswordManuallyLink,
            SelectGarranorListLink,
            BluetoothRestrictedWarning
        }

        /// <summary>
        /// HRESULT codes with the high bit set exceed int.MaxValue, so each one is written in hex
        /// and wrapped in unchecked to let the cast to int wrap into a negative value instead of
        /// failing to compile.
        /// </summary>
        public static class HRESULT
        {
            public const int S_OK = 0;
            /// <summary>
            /// S_FALSE is 1, a success code that is not zero, so a check for failure must test for
            /// a negative value rather than for anything other than S_OK.
            /// </summary>
            public const int S_FALSE = 1;
            public const int E_ACCESSDENIED = unchecked((int)0x80070005);
            public const int E_FAIL = unchecked((int)0x80004005);
            public const int E_INVALIDARG = unchecked((int)0x80070057);
            public const int E_OUTOFMEMORY = unchecked((int)0x8007000E);
            public const int E_POINTER = unchecked((int)0x80004003);
            public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
            public const int E_ABORT = unchecked((int)0x80004004);
            public const int E_HANDLE = unchecked((int)0x80070006);
            public const int E_NOINTERFACE = unchecked((int)0x80004002);
            public const int E_NOTIMPL = unchecked((int)0x80004001);
        }

        public static class Win32Errors
        {
            /// <summary>
            /// A plain Win32 error number, not an HRESULT, so it is not comparable with the HRESULT
            /// codes above without converting it first.
            /// </summary>
            public const int ERROR_INSUFFICIENT_BUFFER = 122;
        }


        public const string CredentialProviderUID = "C78A97C0-8556-4B81-9E9E-4915308F633D";
        public const string Identity_LocalUserProvider = "a198529b-730f-4089-b646-a12557f5665e";
        /// <summary>
        /// DomainJoined, TXDelay and SendGetTransactionStateMessageOnConnect are mutable statics
        /// that start at these defaults and can be changed at run time for all readers.
        /// </summary>
        public static bool DomainJoined = true;
        public static int TXDelay = 1;
        public static bool SendGetTransactionStateMessageOnConnect = true;
        /// <summary>
        /// A property key is the pair of a format GUID and a property id. Both keys here use pid
        /// 100 and differ only in fmtid. Because these are mutable static struct fields, an
        /// assignment to one of its fields changes the key for every reader.
        /// </summary>
        public static _tagpropertykey PKEY_Identity_QualifiedUserName =
            new _tagpropertykey { fmtid = new Guid("DA520E51-F4E9-4739-AC82-02E0A95C9030"), pid = 100 };
        public static _tagpropertykey PKEY_Identity_UserName = 
            new _tagpropertykey { fmtid = new Guid("C4322503-78CA-49C6-9ACC-A68E2AFD7B6B"), pid = 100 };
        /// <summary>
        /// Stays null until some code assigns it, so readers must allow for null.
        /// </summary>
        public static Version Version = null;

        /// <summary>
        /// Single-bit flags meant to be combined with bitwise OR. For example, 0x1 | 0x4 gives 0x5,
        /// which carries both the protected and the generic credential flags.
        /// </summary>
        public static class AuthFlags
        {
            public const int CRED_PACK_PROTECTED_CREDENTIALS = 0x1;
            public const int CRED_PACK_WOW_BUFFER = 0x2;
            public const int CRED_PACK_GENERIC_CREDENTIALS = 0x4;
            public const int CRED_PACK_ID_PROVIDER_CREDENTIALS = 0x8;
        }

        public static class EnvironmentSettings
        {
            public const string TestDomain = "test.local";
            public const string TestConfig = ".test";
        }

        /// <summary>
        /// Each class holds registry subkey paths followed by value names read under them.
        /// LogonUIRegistrySubKey pairs with the three values after it, and RegistrySubKey pairs
        /// with the rest.
        /// </summary>
        public static class Settings
        {
            public const string LogonUIRegistrySubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
            public const string LastLoggedOnUserSID = "LastLoggedOnUserSID";
            public const string SelectedUserSID = "SelectedUserSID";
            public const string IdleTimeOut = "IdleTimeOut";

            /// <summary>
            /// A verbatim string, so the backslash is taken literally and is not an escape.
            /// </summary>
            public const string RegistrySubKey = @"SOFTWARE\DorlaDex Systems\Serenity Login";
            public const string LastSelectedGarraNorAddress = "LastSelectedGarraNorAddress";
            public const string LastSelectedGarraNorName = "LastSelectedGarraNorName";
            public const string LastSelectedFullUserName = "LastSelectedFullUserName";
            public const string LastLoginAttempt = "LastLoginAttempt";
            public const string UpdateInfo = "UpdateInfo";
            public const string TerminalServiceInfo = "TerminalServiceInfo";
            public const string TerminalServiceEndpoint = "TerminalServiceEndpoint";
            public const string ActivateServiceEndpoint = "ActivateServiceEndpoint";
            public const string CredUIOnly = "CredUIOnly";
            public const string CredUIChangePIN = "CredUIChangePIN";
            public const string UseVirtualChannel = "UseVirtualChannel";
        }

        /// <summary>
        /// Text shown to the user. Two entries nearly repeat each other: UpdatedNeeded and
        /// UpdateRequired differ only in capitalisation, so an exact string comparison must choose
        /// the right one.
        /// </summary>
        public static class StatusMessage
        {
            public const string ContactAdministrator = "Please contact support";
            public const string CheckingConnection = "Status: Checking Connection to DorlaDex";
            public const string ReadyToLogin = "Status: Ready to Login";
            public const string BluetoothUnavailable = "Status: Bluetooth Unavailable, please enable Bluetooth";
            public const string BluetoothUnsupported = "Status: Bluetooth Unsupported";
            public const string BluetoothChecking = "Status: Getting Ready";
            public const string AttemptingLoginPW = "Please Wait";
            public const string AttemptingLoginDevice = "See GarraNor for Sign-in Instructions";
            public const string AttemptingChangePINDevice = "See GarraNor for Change PIN Instructions";
            public const string AttemptingActivateDevice = "See GarraNor for Activation Status";
            public const string ActivateDeviceRequired = "GarraNor Activation Required";
            public const string DeviceRestartRequired = "GarraNor Restart Required";
            public const string ReturnDeviceForService = "Return GarraNor for Service";
            public const string Unavailable = "Status: DorlaDex Unavailable - Offline Login available. Please check your network connection.";
            public const string UserTimeout = "Timeout, User Response not received";
            public const string UserCancelled = "Login Cancelled by User";
            public const string IncorrectPIN = "Incorrect PIN. Please try again";
            public const string PINTriesExceeded = "PIN Tries Exceeded";
            public const string UpdatedNeeded = "Firmware Update Required. See GarraNor for Instructions";
            public const string UpdatedNeededOffline = "Connection to DorlaDex required, please check network connection";
            public const string SetPINNeeded = "New PIN Required";
            public const string AccountError = "Account Error, please try again. If the issue persists contact support";
            public const string ReplacementNeeded = "Replacement GarraNor Needed. Please contact support";
            public const string DorladexTimeout = "DorlaDex Timeout, please try again";
            public const string FailedToGetPassword = "Login Unsuccessful, please try again";
            public const string FailedToChangePIN = "PIN Change Unsuccessful, please try again";
            public const string FailedToActivate = "Activation Unsuccessful, please try again";
            public const string ChangePINSuccessful = "PIN Changed Successfully";
            public const string ActivationSuccessful = "Activation Complete";
            public const string ConnectionRequired = "Connection to DorlaDex required. Please check your network and try again";
            public const string ConnectionError = "Connection to DorlaDex lost, please try again or contact support";
            public const string UpdateRequired = "Firmware update required. See GarraNor for Instructions";
            public const string FirmwareUpdate = "Firmware update in progress. Please place GarraNor on charger";
            public const string DorlaDexMessage = "See GarraNor for Instructions";
            public const string SetPinRequired = "See GarraNor for instructions to Set PIN";
            /// <summary>
            /// A composite format string with one placeholder. For example,
            /// string.Format(DomainName, "test.local") yields "Domain: test.local".
            /// </summary>
            public const string DomainName = "Domain: {0}";
            public const string ConnectionLost = "GarraNor Connection Lost";
            public const string UnableToConnect = "Unable to connect to GarraNor, please try again";
            public const string SyncPassword = "Login failed, please try again to sync with DorlaDex";
            public const string SyncPINTriesExceeded = "PIN Tries Exceeded, please try again to sync with DorlaDex";
        }

        /// <summary>
        /// From here on the fields are public static fields, not const. Unlike the const strings
        /// above, they are read at run time, so a reassignment takes effect everywhere.
        /// </summary>
        public static string WindowsCredentialsResourceName = "ad";

        public static string SerenityCompanionServiceName = "SerenityCompanion";
        public static string SerenityCompanionBaseUri = "http://localhost:5000/";
        /// <summary>
        /// A mutable default of 5. Its unit comes only from the name, and nothing in this class
        /// applies it.
        /// </summary>
        public static int HttpClientTimeoutSeconds = 5;
    }
}
