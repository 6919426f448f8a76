namespace SerenityCredentialProvider.NET.Interop
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The provider as LogonUI and CredUI call it; methods stay in vtable order.
    /// </summary>
    [ComImport]
    [Guid("D27C3481-5A1C-45B2-8AAA-C20EBBE8229E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProvider
    {
        [PreserveSig]
        int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags);

        [PreserveSig]
        int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);

        [PreserveSig]
        int Advise([MarshalAs(UnmanagedType.Interface)] ICredentialProviderEvents pcpe, ulong upAdviseContext);

        [PreserveSig]
        int UnAdvise();

        [PreserveSig]
        int GetFieldDescriptorCount(out uint pdwCount);

        /// <summary>
        /// Hands out a descriptor allocated with CoTaskMemAlloc, which the caller frees.
        /// </summary>
        [PreserveSig]
        int GetFieldDescriptorAt(uint dwIndex, out IntPtr ppcpfd);

        [PreserveSig]
        int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);

        [PreserveSig]
        int GetCredentialAt(uint dwIndex, [MarshalAs(UnmanagedType.Interface)] out ICredentialProviderCredential ppcpc);
    }
}
