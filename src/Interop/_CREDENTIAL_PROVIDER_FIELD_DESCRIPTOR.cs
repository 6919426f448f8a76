/*
 * Mirrors the native descriptor of one credential tile field: its id, its kind, a label and a type
 * GUID, laid out sequentially with 4-byte packing.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
    {
        public uint dwFieldID;

        public SerenityCredentialProvider.NET.Interop._CREDENTIAL_PROVIDER_FIELD_TYPE cpft;

        /// <summary>
        /// Marshalled as a pointer to a null-terminated UTF-16 string rather than as inline
        /// characters.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszLabel;

        public System.Guid guidFieldType;
    }
}
