/*
 * Names the situation a credential provider is used in, such as logon, unlock, password change or
 * a credential prompt. The values must match native code.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
    {
        CPUS_INVALID = 0,

        CPUS_LOGON = 1,

        CPUS_UNLOCK_WORKSTATION = 2,

        CPUS_CHANGE_PASSWORD = 3,

        CPUS_CREDUI = 4,

        CPUS_PLAP = 5
    }
}
