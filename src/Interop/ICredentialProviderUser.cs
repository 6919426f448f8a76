namespace SerenityCredentialProvider.NET.Interop
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// One user that LogonUI shows; methods stay in vtable order.
    /// </summary>
    [ComImport]
    [Guid("13793285-3EA6-40FD-B420-15F47DA41FBB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderUser
    {
        [PreserveSig]
        int GetSid([MarshalAs(UnmanagedType.LPWStr)] out string sid);

        [PreserveSig]
        int GetProviderID(out Guid providerID);

        [PreserveSig]
        int GetStringValue(ref _tagpropertykey key, [MarshalAs(UnmanagedType.LPWStr)] out string stringValue);

        /// <summary>
        /// Writes a PROPVARIANT at the given address.
        /// </summary>
        [PreserveSig]
        int GetValue(ref _tagpropertykey key, IntPtr value);
    }
}
