namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Layout must match the native property key: a format GUID followed by a property number.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "SerenityCredentialProvider.NET.Interop._tagpropertykey")]
    public struct _tagpropertykey
    {
        public System.Guid fmtid;

        public uint pid;
    }
}
