/*
 * Sets where a field is shown: hidden, on the selected tile, on the deselected tile, or on both.
 * The values must stay equal to the native constants.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    public enum _CREDENTIAL_PROVIDER_FIELD_STATE
    {
        CPFS_HIDDEN = 0,

        CPFS_DISPLAY_IN_SELECTED_TILE = 1,

        CPFS_DISPLAY_IN_DESELECTED_TILE = 2,

        CPFS_DISPLAY_IN_BOTH = 3
    }
}
