namespace SerenityCredentialProvider.NET.Interop
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The users LogonUI shows; methods stay in vtable order.
    /// </summary>
    [ComImport]
    [Guid("90C119AE-0F18-4520-A1F1-114366A40FE8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderUserArray
    {
        [PreserveSig]
        int SetProviderFilter(ref Guid guidProviderToFilterTo);

        /// <summary>
        /// Writes a CREDENTIAL_PROVIDER_ACCOUNT_OPTIONS value.
        /// </summary>
        [PreserveSig]
        int GetAccountOptions(out int credentialProviderAccountOptions);

        [PreserveSig]
        int GetCount(out uint userCount);

        [PreserveSig]
        int GetAt(uint userIndex, [MarshalAs(UnmanagedType.Interface)] out ICredentialProviderUser user);
    }
}
