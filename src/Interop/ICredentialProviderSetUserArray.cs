/*
 * Declares the interface LogonUI calls to hand a provider the array of users it shows.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("095C1484-1C0C-4388-9C6D-500E61BF84BD")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderSetUserArray
    {
        /// <summary>
        /// CredentialProvider.SetUserArray implements this.
        /// </summary>
        [PreserveSig]
        int SetUserArray([MarshalAs(UnmanagedType.Interface)] ICredentialProviderUserArray users);
    }
}
