/*
 * Declares, for COM interop, the tile interface that LogonUI and CredUI call on the provider's
 * credential. [PreserveSig] makes each method return its HRESULT as an int instead of throwing,
 * and out strings are returned in COM task memory that the native caller frees.
 */
namespace SerenityCredentialProvider.NET.Interop
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// One tile as LogonUI and CredUI call it; methods stay in vtable order.
    /// </summary>
    [ComImport]
    [Guid("63913A93-40C1-481A-818D-4072FF8C70CC")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ICredentialProviderCredential
    {
        /// <summary>
        /// The events sink passed here is how the tile later pushes field changes to LogonUI.
        /// </summary>
        [PreserveSig]
        int Advise([MarshalAs(UnmanagedType.Interface)] ICredentialProviderCredentialEvents pcpce);

        [PreserveSig]
        int UnAdvise();

        /// <summary>
        /// A nonzero pbAutoLogon asks the host to call GetSerialization at once.
        /// </summary>
        [PreserveSig]
        int SetSelected(out int pbAutoLogon);

        [PreserveSig]
        int SetDeselected();

        [PreserveSig]
        int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);

        [PreserveSig]
        int GetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] out string ppsz);

        [PreserveSig]
        int GetBitmapValue(uint dwFieldID, out IntPtr phbmp);

        [PreserveSig]
        int GetCheckboxValue(uint dwFieldID, out int pbChecked, [MarshalAs(UnmanagedType.LPWStr)] out string ppszLabel);

        /// <summary>
        /// pdwAdjacentTo is the id of the field the submit button is drawn next to.
        /// </summary>
        [PreserveSig]
        int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo);

        [PreserveSig]
        int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);

        [PreserveSig]
        int GetComboBoxValueAt(uint dwFieldID, uint dwItem, [MarshalAs(UnmanagedType.LPWStr)] out string ppszItem);

        [PreserveSig]
        int SetStringValue(uint dwFieldID, [MarshalAs(UnmanagedType.LPWStr)] string psz);

        [PreserveSig]
        int SetCheckboxValue(uint dwFieldID, int bChecked);

        [PreserveSig]
        int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem);

        [PreserveSig]
        int CommandLinkClicked(uint dwFieldID);

        /// <summary>
        /// Returns the packed logon data and, in pcpgsr, whether it is ready, not finished or
        /// failed.
        /// </summary>
        [PreserveSig]
        int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);

        /// <summary>
        /// ntsStatus and ntsSubstatus are the NTSTATUS values of the logon attempt.
        /// </summary>
        [PreserveSig]
        int ReportResult(int ntsStatus, int ntsSubstatus, [MarshalAs(UnmanagedType.LPWStr)] out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
    }
}
