namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    /// <summary>
    /// Numbering is fixed natively; zero marks an invalid scenario, so an unset field never reads
    /// as logon.
    /// </summary>
    [TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "SerenityCredentialProvider.NET.Interop._CREDENTIAL_PROVIDER_USAGE_SCENARIO")]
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
