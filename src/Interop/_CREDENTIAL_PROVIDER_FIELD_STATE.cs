namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Numbers are passed straight to the logon interface, so keep them unchanged; BOTH equals
    /// SELECTED plus DESELECTED.
    /// </summary>
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "SerenityCredentialProvider.NET.Interop._CREDENTIAL_PROVIDER_FIELD_STATE")]
    public enum _CREDENTIAL_PROVIDER_FIELD_STATE
    {
        CPFS_HIDDEN = 0,

        CPFS_DISPLAY_IN_SELECTED_TILE = 1,

        CPFS_DISPLAY_IN_DESELECTED_TILE = 2,

        CPFS_DISPLAY_IN_BOTH = 3
    }
}
