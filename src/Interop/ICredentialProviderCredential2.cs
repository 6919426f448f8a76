/*
 * Declares the second version of the tile interface for COM interop. COM interop lays out only the
 * methods a [ComImport] interface itself declares, so each inherited method is declared again with
 * new, in the base order, to keep its vtable slot. GetUserSid then takes the next slot.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The tile with the user's SID: the methods of ICredentialProviderCredential, then GetUserSid.
    /// </summary>
    [ComImport]
    [Guid("FD672C54-40EA-4D6E-9B49-CFB1A7507BD7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential2 : ICredentialProviderCredential
    {
        /// <summary>
        /// These declarations must stay first and in the same order as in
        /// ICredentialProviderCredential. Moving or dropping any one of them shifts every later
        /// slot.
        /// </summary>
        [PreserveSig]
        new int Advise([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        [PreserveSig]
        new int UnAdvise();

        [PreserveSig]
        new int SetSelected(out int pbAutoLogon);

        [PreserveSig]
        new int SetDeselected();

        [PreserveSig]
        new int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        [PreserveSig]
        new int GetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        [PreserveSig]
        new int GetBitmapValue(uint dwFieldID, out IntPtr phbmp);

        [PreserveSig]
        new int GetCheckboxValue(uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        [PreserveSig]
        new int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo);

        [PreserveSig]
        new int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

        [PreserveSig]
        new int GetComboBoxValueAt(uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        [PreserveSig]
        new int SetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string psz);

        [PreserveSig]
        new int SetCheckboxValue(uint dwFieldID, int bChecked);

        [PreserveSig]
        new int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem);

        [PreserveSig]
        new int CommandLinkClicked(uint dwFieldID);

        /// <summary>
        /// Same signature and marshaling as the base declaration, so both slots behave alike.
        /// </summary>
        [PreserveSig]
        new int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        /// <summary>
        /// The last inherited slot; GetUserSid must come after it.
        /// </summary>
        [PreserveSig]
        new int ReportResult(int ntsStatus, int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        /// <summary>
        /// Returns, as a string, the SID of the user the tile belongs to. It is the only method
        /// beyond the base interface.
        /// </summary>
        [PreserveSig]
        int GetUserSid([MarshalAs(UnmanagedType.LPWStr)] out string sid);
    }
}
