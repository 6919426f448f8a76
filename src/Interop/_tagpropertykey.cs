/*
 * Mirrors the native property key: a format GUID paired with a property id, laid out sequentially
 * with 4-byte packing.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct _tagpropertykey
    {
        public System.Guid fmtid;

        public uint pid;
    }
}
