namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Numbers go unchanged to the logon interface to pick the tile's status icon; zero shows none.
    /// </summary>
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "SerenityCredentialProvider.NET.Interop._CREDENTIAL_PROVIDER_STATUS_ICON")]
    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        CPSI_NONE = 0,

        CPSI_ERROR = 1,

        CPSI_WARNING = 2,

        CPSI_SUCCESS = 3
    }
}
