/*
 * Declares, for COM interop, the callbacks a tile uses to push field changes to LogonUI. Each
 * method takes the changing credential first, so the host knows which tile to redraw.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// How a tile tells LogonUI that a field changed; methods stay in vtable order.
    /// </summary>
    [ComImport]
    [Guid("FA6FA76B-66B7-4B11-95F1-86171118E816")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredentialEvents
    {
        /// <summary>
        /// Field ids are the dwFieldID values from the descriptors, which are positions in
        /// CredentialView.
        /// </summary>
        [PreserveSig]
        int SetFieldState([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);

        [PreserveSig]
        int SetFieldInteractiveState([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis);

        [PreserveSig]
        int SetFieldString([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string psz);

        [PreserveSig]
        int SetFieldCheckbox([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, [MarshalAs(UnmanagedType.LPWStr)] string pszLabel);

        [PreserveSig]
        int SetFieldBitmap([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp);

        /// <summary>
        /// dwSelectedItem is an index into the combobox's current items.
        /// </summary>
        [PreserveSig]
        int SetFieldComboBoxSelectedItem([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem);

        [PreserveSig]
        int DeleteFieldComboBoxItem([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem);

        [PreserveSig]
        int AppendFieldComboBoxItem([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string pszItem);

        /// <summary>
        /// dwAdjacentTo names the field that the submit button moves next to.
        /// </summary>
        [PreserveSig]
        int SetFieldSubmitButton([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo);

        /// <summary>
        /// Returns the window that should own any dialog the tile opens.
        /// </summary>
        [PreserveSig]
        int OnCreatingWindow(out IntPtr phwndOwner);
    }
}
