/*
 * Implements the provider object that LogonUI and CredUI create. SetUsageScenario accepts four
 * scenarios, lays out the tile's fields in a CredentialView and creates the single credential, so
 * it must run before descriptors or the credential are asked for. SetSerialization and
 * SetUserArray write unpacked credentials and the selected user's name into that same view, which
 * the credential also holds. The credential gets its transport through a resolver that builds one
 * BluetoothTransferService on first use and caches it in this object. Each field descriptor is
 * copied into COM task memory for the caller.
 */
using DorlaDex.Common;
using DorlaDex.Common.TransferService.Core;
using DorlaDex.Common.Utilities;
using Microsoft.Win32;
using SerenityCredentialProvider.NET.Interop;
using SerenityCredentialProvider.NET.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using TransferService.Core.Interfaces;

namespace SerenityCredentialProvider.NET
{
    /// <summary>
    /// The COM class that LogonUI and CredUI create. It builds the tile's fields for the usage
    /// scenario and hands out the one credential.
    /// </summary>
    [ComVisible(true)]
    [Guid(Constants.CredentialProviderUID)]
    [ClassInterface(ClassInterfaceType.None)]
    public class CredentialProvider : ICredentialProvider, ICredentialProviderSetUserArray
    {
        /// <summary>
        /// Hands the credential its transport when it first needs one.
        /// </summary>
        public delegate ITransferService ServiceResolver();

        /// <summary>
        /// Log lines go to a file in the temp directory of the process's user.
        /// </summary>
        private readonly ILogger Logger = new FileLogger(Path.Combine(Path.GetTempPath(), "SerenityCredentialProvider.log"));
        /// <summary>
        /// Shared with the credential, so what LogonUI hands the provider and the field states set
        /// here are seen by both.
        /// </summary>
        private readonly CredentialView view = new CredentialView();
        private readonly List<User> users = new List<User>();
        /// <summary>
        /// Stays null until the resolver given to the credential first runs.
        /// </summary>
        private ITransferService transferService;
        /// <summary>
        /// Null until SetUsageScenario accepts a scenario; until then GetCredentialAt returns
        /// E_INVALIDARG.
        /// </summary>
        private CredentialProviderCredential credential;
        /// <summary>
        /// Set by Advise and cleared by UnAdvise.
        /// </summary>
        private ICredentialProviderEvents credentialProviderEvents;

        public virtual int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            Logger.Info($"SetUsageScenario {cpus} {dwFlags}");

            // Any scenario other than logon, unlock, change password and CredUI gets E_NOTIMPL, so
            // the host leaves this provider out, and the view is left unchanged.
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    break;
                default:
                    return Constants.HRESULT.E_NOTIMPL;
            }

            view.usageScenario = cpus;
            // The raw flags are kept cast to CredentialFlag.
            view.usageFlags = (CredentialFlag)dwFlags;

            // In CredentialProviderFields order. Password stays hidden so the GarraNor list is the
            // default, and each link stays hidden until the credential shows it.
            var hidden = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
            var selectedTile = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE;
            // AddField uses each field's position as its id, so this order fixes the ids: image 0,
            // title 1, update link 2, username 3, GarraNor combobox 4, password 5, and so on to
            // the Enable Bluetooth link at 13, giving 14 descriptors. Reordering these lines
            // renumbers every field.
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, "Image", _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT, "Serenity Login", _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH, value: "Serenity Login");
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, "Update Available", hidden, value: "Update Available");
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT, "Username", selectedTile);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX, "GarraNor", selectedTile);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, "Password", hidden);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON, "Submit", selectedTile);
            // The domain name is formatted into the status template once, when the field is
            // created.
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, "Domain", selectedTile, value: string.Format(Constants.StatusMessage.DomainName, SystemInfoHelper.GetDomainName()));
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT, "Status", selectedTile, value: Constants.StatusMessage.BluetoothChecking);
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, "Activate GarraNor", hidden, value: "Activate GarraNor");
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, "Change PIN", hidden, value: "Change PIN");
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, "Enter Password Manually", hidden, value: "Enter Password Manually");
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, "Select GarraNor", hidden, value: "Select GarraNor");
            view.AddField(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMMAND_LINK, "Enable Bluetooth", hidden, value: "Enable Bluetooth");

            Constants.Version = Assembly.GetExecutingAssembly().GetName().Version;

            // The lambda builds the transport only on its first call and stores it in
            // transferService, so later calls return the same instance.
            credential = new CredentialProviderCredential(view, () => transferService ?? (transferService = new BluetoothTransferService()), Logger, new ServiceConfig());
            return Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Unpacks a serialization of this provider, such as CredUI passes in; with a password in
        /// it the tile signs in without typing.
        /// </summary>
        public virtual int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            Logger.Info($"SetSerialization {pcpcs.cbSerialization}");
            // Rejects a serialization made for another provider, or one with no bytes.
            if (pcpcs.clsidCredentialProvider != Guid.Parse(Constants.CredentialProviderUID) || pcpcs.cbSerialization == 0)
            {
                return Constants.HRESULT.E_INVALIDARG;
            }

            // Sizes are in characters. They go in as buffer capacities and the API writes back the
            // lengths it used.
            int maxUserName = 514, maxDomainName = 257, maxPassword = 257;
            var userName = new StringBuilder(maxUserName);
            var domainName = new StringBuilder(maxDomainName);
            var password = new StringBuilder(maxPassword);
            if (!PInvoke.CredUnPackAuthenticationBuffer(Constants.AuthFlags.CRED_PACK_PROTECTED_CREDENTIALS, pcpcs.rgbSerialization, pcpcs.cbSerialization,
                userName, ref maxUserName, domainName, ref maxDomainName, password, ref maxPassword))
            {
                // The import sets SetLastError, so this reads the error of the failed unpack.
                Logger.Error($"CredUnPackAuthenticationBuffer failed {Marshal.GetLastWin32Error()}");
                return Constants.HRESULT.E_FAIL;
            }

            view.m_setSerializationUserName = userName.ToString();
            view.m_setSerializationDomainName = domainName.ToString();
            view.m_setSerializationPassword = password.ToString();
            // An empty password leaves autoLogonWithDefault unchanged, so the user still signs in
            // by hand.
            if (password.Length > 0)
            {
                view.autoLogonWithDefault = 1;
            }

            return Constants.HRESULT.S_OK;
        }

        public virtual int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            credentialProviderEvents = pcpe;
            return Constants.HRESULT.S_OK;
        }

        public virtual int UnAdvise()
        {
            credentialProviderEvents = null;
            return Constants.HRESULT.S_OK;
        }

        public virtual int GetFieldDescriptorCount(out uint pdwCount)
        {
            pdwCount = (uint)view.DescriptorCount;
            return Constants.HRESULT.S_OK;
        }

        public virtual int GetFieldDescriptorAt(uint dwIndex, out IntPtr ppcpfd)
        {
            ppcpfd = IntPtr.Zero;
            // An index at or past the count gets E_INVALIDARG and a null pointer.
            if (dwIndex >= view.DescriptorCount)
            {
                return Constants.HRESULT.E_INVALIDARG;
            }

            var descriptor = view.GetFieldDescriptor((int)dwIndex);
            // Memory comes from the COM task allocator because the caller frees it. StructureToPtr
            // gets false because the block is new and holds nothing to release.
            ppcpfd = Marshal.AllocCoTaskMem(Marshal.SizeOf(descriptor));
            Marshal.StructureToPtr(descriptor, ppcpfd, false);
            return Constants.HRESULT.S_OK;
        }

        public virtual int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            // Exactly one credential, at index 0, which is also the default.
            pdwCount = 1;
            pdwDefault = 0;
            pbAutoLogonWithDefault = view.autoLogonWithDefault;
            return Constants.HRESULT.S_OK;
        }

        public virtual int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            // Any index other than 0 gets E_INVALIDARG. So does a call made before
            // SetUsageScenario, while credential is still null.
            ppcpc = dwIndex == 0 ? credential : null;
            return ppcpc == null ? Constants.HRESULT.E_INVALIDARG : Constants.HRESULT.S_OK;
        }

        /// <summary>
        /// Keeps the users LogonUI shows and puts the name of the one it last selected into the
        /// view.
        /// </summary>
        public virtual int SetUserArray(ICredentialProviderUserArray users)
        {
            // Copies each user's SID, provider id and qualified name into this.users.
            users.GetCount(out var count);
            for (uint i = 0; i < count; i++)
            {
                users.GetAt(i, out var user);
                user.GetSid(out var sid);
                user.GetProviderID(out var providerId);
                var key = Constants.PKEY_Identity_QualifiedUserName;
                user.GetStringValue(ref key, out var qualifiedUserName);
                this.users.Add(new User() { QualifiedUserName = qualifiedUserName, ProviderId = providerId, Sid = sid });
            }

            // The selected user's SID is read from LogonUI's key under HKLM. A null or empty value
            // falls back to the last logged-on user's SID.
            var selectedSid = RegistryHelper.GetString(Registry.LocalMachine, Constants.Settings.LogonUIRegistrySubKey, Constants.Settings.SelectedUserSID);
            if (string.IsNullOrEmpty(selectedSid))
            {
                selectedSid = RegistryHelper.GetString(Registry.LocalMachine, Constants.Settings.LogonUIRegistrySubKey, Constants.Settings.LastLoggedOnUserSID);
            }

            // SIDs are compared as exact strings. If no enumerated user matches, the name is
            // empty.
            view.EnumeratedUserName = this.users.FirstOrDefault(x => x.Sid == selectedSid)?.QualifiedUserName ?? "";
            Logger.Info($"SetUserArray {count} users, selected {view.EnumeratedUserName}");
            return Constants.HRESULT.S_OK;
        }
    }
}
