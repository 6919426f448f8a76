/*
 * Declares the callback a provider uses to ask LogonUI to enumerate its credentials again.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System.Runtime.InteropServices;

    [ComImport]
    [Guid("34201E5A-A787-41A3-A5A4-BD6DCF2A854E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderEvents
    {
        /// <summary>
        /// upAdviseContext is the value that Advise received.
        /// </summary>
        [PreserveSig]
        int CredentialsChanged(ulong upAdviseContext);
    }
}
