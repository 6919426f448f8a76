namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Values are fixed by the native interface; renumbering breaks how the logon interface reads
    /// field focus and editability.
    /// </summary>
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "SerenityCredentialProvider.NET.Interop._CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE")]
    public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
    {
        CPFIS_NONE = 0,

        CPFIS_READONLY = 1,

        CPFIS_DISABLED = 2,

        CPFIS_FOCUSED = 3
    }
}
