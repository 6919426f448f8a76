/*
 * Lists the interactive states of a tile field; the explicit values must match the native
 * constants, because they are passed as plain integers.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
    {
        CPFIS_NONE = 0,

        CPFIS_READONLY = 1,

        CPFIS_DISABLED = 2,

        CPFIS_FOCUSED = 3
    }
}
