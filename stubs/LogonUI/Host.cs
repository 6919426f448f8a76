// Stand-in for LogonUI and CredUI, the Windows programs that load the credential provider. It
// creates CredentialProvider as they do, prints the tile's fields and every change the credential
// reports, and carries out typed commands.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using DorlaDex.Common.Utilities;
using Microsoft.Win32;
using SerenityCredentialProvider.NET;
using SerenityCredentialProvider.NET.Interop;
using Fields = SerenityCredentialProvider.NET.Constants.CredentialProviderFields;

namespace LogonUI
{
    /// <summary>
    /// A user as LogonUI enumerates it.
    /// </summary>
    public class EnumeratedUser : ICredentialProviderUser, ICredentialProviderUserArray
    {
        public string Sid { get; set; }
        public string QualifiedUserName { get; set; }

        public int GetSid(out string sid) { sid = Sid; return 0; }
        /// <summary>
        /// Always reports the local user provider, whatever the account; the users Windows
        /// enumerates report the provider that owns each account.
        /// </summary>
        public int GetProviderID(out Guid providerID) { providerID = Guid.Parse(Constants.Identity_LocalUserProvider); return 0; }
        /// <summary>
        /// The property key is ignored and every property reads as the qualified user name; the
        /// user objects Windows passes in answer each key separately, so a user name or display
        /// name comes back as itself.
        /// </summary>
        public int GetStringValue(ref _tagpropertykey key, out string stringValue) { stringValue = QualifiedUserName; return 0; }
        public int GetValue(ref _tagpropertykey key, IntPtr value) { return Constants.HRESULT.E_NOTIMPL; }

        /// <summary>
        /// As an array, it holds just this user.
        /// </summary>
        public int SetProviderFilter(ref Guid guidProviderToFilterTo) { return 0; }
        public int GetAccountOptions(out int credentialProviderAccountOptions) { credentialProviderAccountOptions = 0; return 0; }
        public int GetCount(out uint userCount) { userCount = 1; return 0; }
        public int GetAt(uint userIndex, out ICredentialProviderUser user) { user = this; return 0; }
    }

    public class Host : ICredentialProviderCredentialEvents
    {
        private readonly TextWriter output;
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario;

        public CredentialProvider Provider { get; } = new CredentialProvider();
        public ICredentialProviderCredential2 Credential { get; private set; }
        public List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> Descriptors { get; } = new List<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>();
        public List<string> ComboBoxItems { get; } = new List<string>();
        public int ComboBoxSelectedItem { get; private set; } = -1;

        public Host(TextWriter output)
        {
            this.output = output;
        }

        /// <summary>
        /// Loads the provider for the scenario and selects its tile, as LogonUI does; with a
        /// serialization that asks for auto logon, submits at once.
        /// </summary>
        public void Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO usageScenario, uint flags = 0, EnumeratedUser user = null, string serializationUser = null, string serializationPassword = null)
        {
            scenario = usageScenario;
            Check(Provider.SetUsageScenario(usageScenario, flags), "SetUsageScenario");
            if (serializationUser != null)
            {
                SetSerialization(serializationUser, serializationPassword ?? "");
            }

            if (user != null)
            {
                // LogonUI keeps the SID of the user it selected.
                RegistryHelper.SetRegistryValue(Registry.LocalMachine, Constants.Settings.LogonUIRegistrySubKey, Constants.Settings.SelectedUserSID, user.Sid);
                Check(Provider.SetUserArray(user), "SetUserArray");
            }

            Provider.GetFieldDescriptorCount(out var count);
            for (uint i = 0; i < count; i++)
            {
                Provider.GetFieldDescriptorAt(i, out var pointer);
                Descriptors.Add(Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(pointer));
                Marshal.DestroyStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(pointer);
                Marshal.FreeCoTaskMem(pointer);
            }

            // Only the default credential is fetched and the count is ignored; LogonUI makes a
            // tile for each credential and selects none when the default is
            // CREDENTIAL_PROVIDER_NO_DEFAULT, while here that value goes straight to
            // GetCredentialAt.
            Provider.GetCredentialCount(out _, out var defaultCredential, out var autoLogon);
            Check(Provider.GetCredentialAt(defaultCredential, out var credential), "GetCredentialAt");
            Credential = (ICredentialProviderCredential2)credential;
            Credential.GetBitmapValue((uint)Fields.TileImage, out var bitmap);
            Write($"Tile image: {(bitmap == IntPtr.Zero ? "none" : "loaded")}");
            Check(Credential.Advise(this), "Advise");
            // The auto logon flag that SetSelected returns is discarded, so selecting the tile
            // never submits here; LogonUI submits at once when a credential sets it on selection.
            Check(Credential.SetSelected(out _), "SetSelected");
            Show();
            if (autoLogon == 1)
            {
                Write("Auto logon with the serialization passed in");
                Submit();
            }
        }

        private void SetSerialization(string userName, string password)
        {
            uint size = 0;
            PInvoke.CredPackAuthenticationBuffer(0, userName, password, IntPtr.Zero, ref size);
            var buffer = Marshal.AllocCoTaskMem((int)size);
            PInvoke.CredPackAuthenticationBuffer(0, userName, password, buffer, ref size);
            var serialization = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION()
            {
                clsidCredentialProvider = Guid.Parse(Constants.CredentialProviderUID),
                cbSerialization = size,
                rgbSerialization = buffer
            };
            Check(Provider.SetSerialization(ref serialization), "SetSerialization");
            Marshal.FreeCoTaskMem(buffer);
        }

        /// <summary>
        /// Carries out one command line; returns false on quit.
        /// </summary>
        public bool Execute(string line)
        {
            var words = (line ?? "quit").Trim().Split(new[] { ' ' }, 2);
            var argument = words.Length > 1 ? words[1] : "";
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "type":
                        {
                            var parts = argument.Split(new[] { ' ' }, 2);
                            Check(Credential.SetStringValue(ParseField(parts[0]), parts.Length > 1 ? parts[1] : ""), "SetStringValue");
                        }
                        break;
                    case "pick":
                        ComboBoxSelectedItem = int.Parse(argument);
                        Check(Credential.SetComboBoxSelectedValue((uint)Fields.GarraNorList, (uint)ComboBoxSelectedItem), "SetComboBoxSelectedValue");
                        break;
                    case "click":
                        Check(Credential.CommandLinkClicked(ParseField(argument)), "CommandLinkClicked");
                        break;
                    case "submit":
                        Submit();
                        break;
                    case "report":
                        {
                            var statuses = argument.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseStatus).ToList();
                            Credential.ReportResult(statuses[0], statuses.Count > 1 ? statuses[1] : 0, out var text, out var icon);
                            Write($"ReportResult: status text '{text}', icon {icon}");
                        }
                        break;
                    case "sid":
                        Write($"GetUserSid: {Credential.GetUserSid(out var sid)} '{sid}'");
                        break;
                    case "show":
                        Show();
                        break;
                    case "quit":
                        Credential.UnAdvise();
                        return false;
                    default:
                        Write("Commands: type FIELD TEXT | pick INDEX | click FIELD | submit | report STATUS [SUBSTATUS] | sid | show | quit");
                        break;
                }
            }
            catch (Exception e)
            {
                Write($"{words[0]} failed: {e.GetType().Name}: {e.Message}");
            }

            return true;
        }

        /// <summary>
        /// Asks for the serialization, as LogonUI does on submit, and prints what came back.
        /// </summary>
        public void Submit()
        {
            // Nothing returned is handed to LSA, and ReportResult is not called afterwards;
            // LogonUI submits a returned serialization for logon and then reports the outcome
            // through ReportResult, which here only the report command does.
            Check(Credential.GetSerialization(out var response, out var serialization, out var text, out var icon), "GetSerialization");
            Write($"GetSerialization: {response}, status text '{text}', icon {icon}");
            if (serialization.cbSerialization == 0)
            {
                return;
            }

            var block = new byte[serialization.cbSerialization];
            Marshal.Copy(serialization.rgbSerialization, block, 0, block.Length);
            if (scenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI)
            {
                int maxUserName = 514, maxDomainName = 257, maxPassword = 257;
                var userName = new StringBuilder(maxUserName);
                var domainName = new StringBuilder(maxDomainName);
                var password = new StringBuilder(maxPassword);
                PInvoke.CredUnPackAuthenticationBuffer(0, serialization.rgbSerialization, serialization.cbSerialization, userName, ref maxUserName, domainName, ref maxDomainName, password, ref maxPassword);
                Write($"CredUI buffer of {block.Length} bytes: domain '{domainName}', user '{userName}', password '{password}', package {serialization.ulAuthenticationPackage}");
            }
            else
            {
                var logon = KerbLogon.Read(block);
                Write($"KERB_INTERACTIVE_UNLOCK_LOGON of {block.Length} bytes: {logon.MessageType}, domain '{logon.Domain}', user '{logon.User}', password '{logon.Password}', package {serialization.ulAuthenticationPackage}");
            }

            Marshal.FreeCoTaskMem(serialization.rgbSerialization);
        }

        public void Show()
        {
            foreach (var descriptor in Descriptors)
            {
                Credential.GetFieldState(descriptor.dwFieldID, out var state, out var interactiveState);
                Credential.GetStringValue(descriptor.dwFieldID, out var value);
                var items = descriptor.cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX ? $" items [{string.Join(", ", ComboBoxItems)}] selected {ComboBoxSelectedItem}" : "";
                Write($"[{descriptor.dwFieldID}] {descriptor.pszLabel} ({descriptor.cpft}) {state} {interactiveState} '{value}'{items}");
            }
        }

        private static uint ParseField(string field)
        {
            return uint.TryParse(field, out var id) ? id : (uint)(Fields)System.Enum.Parse(typeof(Fields), field, true);
        }

        /// <summary>
        /// A CredentialStatus name, or a number in decimal or 0x hex.
        /// </summary>
        private static int ParseStatus(string status)
        {
            var field = typeof(CredentialStatus).GetField(status, BindingFlags.Public | BindingFlags.Static);
            if (field != null)
            {
                return (int)field.GetValue(null);
            }

            return status.StartsWith("0x") ? unchecked((int)Convert.ToUInt32(status.Substring(2), 16)) : int.Parse(status);
        }

        private void Check(int result, string call)
        {
            if (result != Constants.HRESULT.S_OK)
            {
                Write($"{call} returned 0x{result:X8}");
            }
        }

        public void Write(string line)
        {
            // The tests read the output while the credential's threads write to it.
            lock (output)
            {
                output.WriteLine(line);
                output.Flush();
            }
        }

        private string Name(uint dwFieldID)
        {
            return dwFieldID < Descriptors.Count ? $"[{dwFieldID}] {Descriptors[(int)dwFieldID].pszLabel}" : $"[{dwFieldID}]";
        }

        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
        {
            Write($"{Name(dwFieldID)} state {cpfs}");
            return 0;
        }

        public int SetFieldInteractiveState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis)
        {
            Write($"{Name(dwFieldID)} interactive state {cpfis}");
            return 0;
        }

        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
        {
            Write($"{Name(dwFieldID)} text '{psz}'");
            return 0;
        }

        public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel)
        {
            Write($"{Name(dwFieldID)} checkbox {bChecked} '{pszLabel}'");
            return 0;
        }

        public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp)
        {
            // The bitmap handle is ignored; LogonUI draws the new bitmap on the tile.
            Write($"{Name(dwFieldID)} bitmap");
            return 0;
        }

        public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem)
        {
            ComboBoxSelectedItem = (int)dwSelectedItem;
            Write($"{Name(dwFieldID)} selected item {dwSelectedItem}");
            return 0;
        }

        /// <summary>
        /// Like LogonUI's list, the list keeps an item selected while it has any, and tells the
        /// credential when that selection changes.
        /// </summary>
        public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem)
        {
            ComboBoxItems.RemoveAt((int)dwItem);
            Write($"{Name(dwFieldID)} item {dwItem} deleted");
            if (ComboBoxSelectedItem >= ComboBoxItems.Count)
            {
                ComboBoxSelectedItem = -1;
                SelectFirstItem(pcpc, dwFieldID);
            }

            return 0;
        }

        public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem)
        {
            ComboBoxItems.Add(pszItem);
            Write($"{Name(dwFieldID)} item '{pszItem}' appended");
            SelectFirstItem(pcpc, dwFieldID);
            return 0;
        }

        private void SelectFirstItem(ICredentialProviderCredential pcpc, uint dwFieldID)
        {
            if (ComboBoxSelectedItem < 0 && ComboBoxItems.Count > 0)
            {
                ComboBoxSelectedItem = 0;
                pcpc.SetComboBoxSelectedValue(dwFieldID, 0);
            }
        }

        public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo)
        {
            Write($"{Name(dwFieldID)} next to {Name(dwAdjacentTo)}");
            return 0;
        }

        public int OnCreatingWindow(out IntPtr phwndOwner)
        {
            // No owner window is given; LogonUI and CredUI hand the credential their window so it
            // can parent its own dialogs.
            phwndOwner = IntPtr.Zero;
            return 0;
        }
    }

    /// <summary>
    /// A KERB_INTERACTIVE_UNLOCK_LOGON block read back: each UNICODE_STRING's buffer is an offset
    /// from the start of the block.
    /// </summary>
    public class KerbLogon
    {
        public string MessageType { get; set; }
        public string Domain { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public static KerbLogon Read(byte[] block)
        {
            var pointerSize = IntPtr.Size;
            var strings = Enumerable.Range(0, 3).Select(i =>
            {
                var position = pointerSize + i * 2 * pointerSize;
                var offset = pointerSize == 8 ? (int)BitConverter.ToInt64(block, position + pointerSize) : BitConverter.ToInt32(block, position + pointerSize);
                return Encoding.Unicode.GetString(block, offset, BitConverter.ToUInt16(block, position));
            }).ToList();
            var messageType = BitConverter.ToInt32(block, 0);
            return new KerbLogon()
            {
                MessageType = messageType == 2 ? "KerbInteractiveLogon" : messageType == 7 ? "KerbWorkstationUnlockLogon" : messageType.ToString(),
                Domain = strings[0],
                User = strings[1],
                Password = strings[2]
            };
        }
    }
}
