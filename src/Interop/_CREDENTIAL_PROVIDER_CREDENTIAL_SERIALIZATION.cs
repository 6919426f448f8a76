/*
 * Mirrors the native credential provider serialization record with sequential layout and 4-byte
 * packing, so it can cross the interop boundary to and from native code.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
    {
        public uint ulAuthenticationPackage;
        
        public System.Guid clsidCredentialProvider;
        
        public uint cbSerialization;
        
        /// <summary>
        /// Unmanaged pointer to the serialized bytes; cbSerialization gives its length in bytes.
        /// </summary>
        public System.IntPtr rgbSerialization;
    }
}
