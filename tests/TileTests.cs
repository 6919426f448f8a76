/*
 * Checks what a tile shows and how it reacts. The cases cover the field layout a tile starts with
 * and status text driven by service reachability and the Bluetooth adapter settings. The domain
 * line follows the typed user, and the update link depends on the manifest version. They also
 * cover how the user field is prefilled per scenario, the messages and icons ReportResult
 * produces, and the SID GetUserSid returns. Conditions set on background work are awaited with
 * WaitFor. Where a test expects something not to appear, a fixed sleep comes first, so the absence
 * is not just early timing.
 */
using System;
using System.Linq;
using System.Security.Principal;
using DorlaDex.Common.TransferService.Core;
using DorlaDex.Common.Utilities;
using LogonUI;
using SerenityCredentialProvider.NET;
using SerenityCredentialProvider.NET.Interop;
using Xunit;
using Fields = SerenityCredentialProvider.NET.Constants.CredentialProviderFields;

namespace SerenityCredentialProvider.Tests
{
    public class TileTests : TileTest
    {
        [Fact]
        public void TileLoadsItsFieldsInTheirStartingStates()
        {
            var host = Start();

            Assert.Contains("Tile image: loaded", Output(host));
            // Exactly one field descriptor per member of the fields enum.
            Assert.Equal(Enum.GetNames(typeof(Fields)).Length, host.Descriptors.Count);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX, host.Descriptors[(int)Fields.GarraNorList].cpft);
            Assert.Equal("Enter Password Manually", host.Descriptors[(int)Fields.EnterPasswordManuallyLink].pszLabel);
            // Before any scan completes, the combo box holds only the scanning placeholder.
            Assert.Equal(new[] { "Scanning for GarraNors..." }, host.ComboBoxItems);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(host, Fields.Password));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(host, Fields.UpdateAvailable));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(host, Fields.SelectGarranorListLink));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, State(host, Fields.EnterPasswordManuallyLink));
            Assert.Equal("Domain: " + SystemInfoHelper.GetDomainName(), Value(host, Fields.DomainName));
            // Only the scenarios the provider supports are accepted; PLAP is refused with
            // E_NOTIMPL.
            Assert.Equal(Constants.HRESULT.E_NOTIMPL, new CredentialProvider().SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP, 0));

            // LogonUI may release a tile that was never selected.
            var unselected = new CredentialProvider();
            unselected.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, 0);
            unselected.GetCredentialAt(0, out var credential);
            // Advise with a host that discards its output, then UnAdvise without ever selecting
            // the tile.
            credential.Advise(new Host(System.IO.TextWriter.Null));
            Assert.Equal(Constants.HRESULT.S_OK, credential.UnAdvise());
        }

        [Fact]
        public void StatusFollowsTheServiceAndTurnsReadyWhenItComesUp()
        {
            UseService(false);
            var host = Start();
            // The endpoints are configured but nothing is listening yet, so the status settles on
            // unavailable.
            WaitForStatus(host, Constants.StatusMessage.Unavailable);

            StartService();
            // The status changes without a new host, so the provider keeps checking the endpoint
            // after its first failure.
            WaitForStatus(host, Constants.StatusMessage.ReadyToLogin, 10);
        }

        [Fact]
        public void EndpointThatDoesNotAnswer200CountsAsUnavailable()
        {
            UseService(true);
            // The service is up but asked for a path it does not answer with 200, which still
            // counts as unavailable.
            SetSetting(Constants.Settings.TerminalServiceInfo, PingEndpoint + "missing");
            var host = Start();

            WaitForStatus(host, Constants.StatusMessage.Unavailable);
        }

        [Fact]
        public void EnableBluetoothLinkTurnsTheAdapterOn()
        {
            UseService(true);
            UseGarraNors(new GarraNorSettings() { Adapter = new AdapterSettings() { Enabled = false } });
            var host = Start();
            // With the adapter disabled in settings, the status says Bluetooth is unavailable and
            // the warning link is offered.
            WaitForStatus(host, Constants.StatusMessage.BluetoothUnavailable);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, State(host, Fields.BluetoothRestrictedWarning));

            // Clicking the warning enables the adapter; the status then turns ready and the link
            // is hidden.
            host.Execute("click BluetoothRestrictedWarning");

            WaitForStatus(host, Constants.StatusMessage.ReadyToLogin);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(host, Fields.BluetoothRestrictedWarning));
        }

        [Fact]
        public void AdapterWithoutLowEnergyIsUnsupportedWithNoLink()
        {
            UseGarraNors(new GarraNorSettings() { Adapter = new AdapterSettings() { LowEnergySupported = false } });
            var host = Start();

            WaitForStatus(host, Constants.StatusMessage.BluetoothUnsupported);
            // An adapter without Low Energy support cannot be fixed by enabling it, so no warning
            // link is shown.
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(host, Fields.BluetoothRestrictedWarning));
        }

        [Fact]
        public void DomainLineFollowsTheTypedUser()
        {
            var host = Start();

            host.Execute(@"type Username CONTOSO\alice");
            Assert.Equal("Domain: CONTOSO", Value(host, Fields.DomainName));
            host.Execute("type Username alice@contoso.com");
            Assert.Equal("Domain: contoso.com", Value(host, Fields.DomainName));
            host.Execute(@"type Username .\bob");
            Assert.Equal("Domain: " + Environment.MachineName, Value(host, Fields.DomainName));
            host.Execute("type Username carol");
            Assert.Equal("Domain: " + SystemInfoHelper.GetDomainName(), Value(host, Fields.DomainName));
        }

        [Fact]
        public void UpdateLinkShowsForANewerVersionAndOpensItsPage()
        {
            UseService(true, "{ \"Version\": \"99.0.0.0\", \"DownloadPage\": \"https://downloads.invalid/serenity\" }");
            var host = Start();
            WaitFor(() => State(host, Fields.UpdateAvailable) == _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, "update link");

            // Process.Start is reached; with no browser on this machine, it throws.
            Assert.ThrowsAny<Exception>(() => host.Credential.CommandLinkClicked((uint)Fields.UpdateAvailable));
        }

        [Fact]
        public void UpdateLinkStaysHiddenForAnOlderOrUnreadableManifest()
        {
            // Version 0.1 is older, so the link stays hidden; clicking it then returns S_OK
            // instead of opening the manifest's page.
            UseService(true, "{ \"Version\": \"0.1\", \"DownloadPage\": \"file:///bin/sh\" }");
            var older = Start();
            WaitForStatus(older, Constants.StatusMessage.ReadyToLogin);
            Assert.Equal(Constants.HRESULT.S_OK, older.Credential.CommandLinkClicked((uint)Fields.UpdateAvailable));

            // The manifest is rewritten before the second host starts, so that host reads text
            // that does not parse as JSON.
            System.IO.File.WriteAllText(ManifestPath, "not json");
            var unreadable = Start();
            WaitForStatus(unreadable, Constants.StatusMessage.ReadyToLogin);

            // The hosts reaching ready does not prove the update check has finished; the pause
            // gives it time before checking that the link is still hidden.
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(older, Fields.UpdateAvailable));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(unreadable, Fields.UpdateAvailable));
        }

        [Fact]
        public void EnumeratedUserFillsTheUserFieldAndCredUITakesTheSignedInUser()
        {
            // In the logon scenario, an enumerated user's qualified name fills the user field.
            var logon = Start(user: new EnumeratedUser() { Sid = "S-1-5-21-1-2-3-1001", QualifiedUserName = @"CONTOSO\dave" });
            WaitFor(() => Value(logon, Fields.Username) == @"CONTOSO\dave", "enumerated user");

            var credUI = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI);
            // CredUI without flags fills in the name of the Windows identity running the test.
            WaitFor(() => Value(credUI, Fields.Username) == WindowsIdentity.GetCurrent().Name, "signed-in user");

            var admins = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, (uint)CredentialFlag.CREDUIWIN_ENUMERATE_ADMINS);
            // With the enumerate-admins flag the field must stay empty; the pause keeps that from
            // passing just because nothing has been filled in yet.
            System.Threading.Thread.Sleep(2000);
            Assert.Equal("", Value(admins, Fields.Username));
        }

        [Fact]
        public void ReportedResultShowsItsMessage()
        {
            var host = Start();

            // A logon failure shows the incorrect-credentials message with the error icon.
            host.Credential.ReportResult(CredentialStatus.STATUS_LOGON_FAILURE, 0, out _, out var icon);
            Assert.Equal("Incorrect password or username.", Value(host, Fields.CurrentUserInStatusText));
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, icon);

            // For an account restriction, the substatus picks the message: disabled shows a
            // warning.
            host.Credential.ReportResult(CredentialStatus.STATUS_ACCOUNT_RESTRICTION, CredentialStatus.STATUS_ACCOUNT_DISABLED, out _, out icon);
            Assert.Equal("The account is disabled.", Value(host, Fields.CurrentUserInStatusText));
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_WARNING, icon);

            // The test expects an expired password to leave the previous message in place and
            // return no icon.
            host.Credential.ReportResult(CredentialStatus.STATUS_PASSWORD_EXPIRED, 0, out _, out icon);
            Assert.Equal("The account is disabled.", Value(host, Fields.CurrentUserInStatusText));
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE, icon);
        }

        [Fact]
        public void UserSidIsTheSignedInUsersUnlessSystem()
        {
            var host = Start();
            var identity = WindowsIdentity.GetCurrent();

            var result = host.Credential.GetUserSid(out var sid);

            // Under the SYSTEM account, the call returns S_FALSE and no SID; any other account
            // gets S_OK and its own SID string.
            Assert.Equal(identity.IsSystem ? Constants.HRESULT.S_FALSE : Constants.HRESULT.S_OK, result);
            Assert.Equal(identity.IsSystem ? null : identity.User.Value, sid);
        }
    }
}
