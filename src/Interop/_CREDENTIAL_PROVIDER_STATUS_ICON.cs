/*
 * Chooses the icon shown with a status message: none, error, warning or success. The values equal
 * the native constants.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        CPSI_NONE = 0,

        CPSI_ERROR = 1,

        CPSI_WARNING = 2,

        CPSI_SUCCESS = 3
    }
}
