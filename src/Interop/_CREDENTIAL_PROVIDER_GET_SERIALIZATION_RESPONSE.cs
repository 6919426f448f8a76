/*
 * Tells the caller whether a serialization attempt produced a credential and whether the attempt
 * is finished. The values are fixed so they marshal as the native integers.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Security.Permissions;

    public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
    {
        CPGSR_NO_CREDENTIAL_NOT_FINISHED = 0,

        CPGSR_NO_CREDENTIAL_FINISHED = 1,

        CPGSR_RETURN_CREDENTIAL_FINISHED = 2,

        CPGSR_RETURN_NO_CREDENTIAL_FINISHED = 3
    }
}
