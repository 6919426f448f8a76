using System;
using DorlaDex.Common.TransferService.Core;
using DorlaDex.Common.Utilities;
using Microsoft.Win32;
using SerenityCredentialProvider.NET;
using SerenityCredentialProvider.NET.Interop;
using Xunit;
using Fields = SerenityCredentialProvider.NET.Constants.CredentialProviderFields;

namespace SerenityCredentialProvider.Tests
{
    public class GarraNorTests : TileTest
    {
        [Fact]
        public void ListShowsTheCardsAndRemembersTheLastCardAndUser()
        {
            UseCards(Card(1, "GarraNor One"), Card(2, "GarraNor Two"));
            var first = Start();
            WaitForCards(first, 2);
            // Index 1 is GarraNor Two, the card that the second host below must list first.
            first.Execute("pick 1");
            first.Execute("type Username alice");

            Assert.Equal(Protected("Alice-Pass1"), SignIn(first).Password);

            var next = Start();
            // No type command goes to the second host, so the user name can only come from the
            // first sign-in.
            WaitFor(() => Value(next, Fields.Username) == "alice", "remembered user");
            WaitForCards(next, 2);
            Assert.Equal("GarraNor Two", next.ComboBoxItems[0]);
        }

        [Fact]
        public void SignsInOnlineWithThePasswordTheCardHolds()
        {
            UseService(true);
            UseCards(Card(1, "GarraNor One"));
            var host = Start();
            WaitForStatus(host, Constants.StatusMessage.ReadyToLogin);
            WaitForCards(host, 1);
            host.Execute("type Username bob");

            var logon = SignIn(host);

            // The expected domain is whatever SystemInfoHelper.GetDomainName gives on the test
            // machine, not a fixed name.
            Assert.Equal(SystemInfoHelper.GetDomainName(), logon.Domain);
            Assert.Equal("bob", logon.User);
            Assert.Equal(Protected("Bob-Pass1"), logon.Password);
        }

        [Fact]
        public void EachCardAnswerShowsItsMessage()
        {
            var noServer = Card(4, "No Server");
            noServer.ServerConnectivity = false;
            // The loop relies on the list keeping this order, so pick i selects the i-th card:
            // wrong PIN, cancelled entry, too many tries, no server connectivity, and last a card
            // with no PinEntry given.
            UseCards(Card(1, "Wrong", PinEntry.Wrong), Card(2, "Cancel", PinEntry.Cancel), Card(3, "Exceeded", PinEntry.TriesExceeded), noServer, Card(5, "Right"));
            var host = Start();
            WaitForCards(host, 5);
            var expected = new[]
            {
                Constants.StatusMessage.IncorrectPIN,
                Constants.StatusMessage.UserCancelled,
                Constants.StatusMessage.PINTriesExceeded,
                Constants.StatusMessage.UnableToConnect,
                Constants.StatusMessage.AccountError
            };

            for (var i = 0; i < expected.Length; i++)
            {
                host.Execute($"pick {i}");
                // Only the last round types zed instead of alice, and that round expects
                // AccountError rather than a PIN or connection message.
                host.Execute(i == 4 ? "type Username zed" : "type Username alice");
                // Every round must leave the tile unfinished, so the same host can take the next
                // pick.
                Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, Submit(host, out _));
                Assert.Equal(expected[i], Value(host, Fields.CurrentUserInStatusText));
            }
        }

        [Fact]
        public void ChangePinNeedsTheServiceAndThenSucceeds()
        {
            UseService(false);
            UseCards(Card(1, "GarraNor One"));
            var host = Start();
            WaitForStatus(host, Constants.StatusMessage.Unavailable);
            WaitForCards(host, 1);

            host.Execute("click ChangePin");
            Assert.Equal(Constants.StatusMessage.ConnectionRequired, Value(host, Fields.CurrentUserInStatusText));

            // Picking the card again shows the current connection status.
            StartService();
            // Execute returns true for pick, so the condition turns on the status text alone, and
            // pick 0 is sent again each time WaitFor tests it.
            WaitFor(() => host.Execute("pick 0") && Value(host, Fields.CurrentUserInStatusText) == Constants.StatusMessage.ReadyToLogin, "service", 10);
            host.Execute("click ChangePin");
            Assert.Equal(Constants.StatusMessage.ChangePINSuccessful, Value(host, Fields.CurrentUserInStatusText));
        }

        [Fact]
        public void NewCardIsActivatedAndThenSignsIn()
        {
            UseService(true);
            UseCards(Card(1, "GarraNor New", activated: false));
            var host = Start();
            WaitForStatus(host, Constants.StatusMessage.ReadyToLogin);
            WaitForCards(host, 1);
            host.Execute("type Username bob");

            // A card made with activated: false stops the first submit with ActivateDeviceRequired
            // and shows the PinCode field.
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, Submit(host, out _));
            Assert.Equal(Constants.StatusMessage.ActivateDeviceRequired, Value(host, Fields.CurrentUserInStatusText));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, State(host, Fields.PinCode));

            // Clicking PinCode activates the card and hides the field again, after which the same
            // card and user sign in.
            host.Execute("click PinCode");
            Assert.Equal(Constants.StatusMessage.ActivationSuccessful, Value(host, Fields.CurrentUserInStatusText));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(host, Fields.PinCode));

            Assert.Equal(Protected("Bob-Pass1"), SignIn(host).Password);
        }

        [Fact]
        public void CredUIKeepsItsLastCardPerUserAndTheNewerChoiceWins()
        {
            UseCards(Card(1, "GarraNor One"), Card(2, "GarraNor Two"));
            var credUI = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI);
            WaitForCards(credUI, 2);
            credUI.Execute("pick 1");
            credUI.Execute("type Username alice");
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED, Submit(credUI, out _));
            // The CredUI choice is stored under CurrentUser only; the empty LocalMachine value can
            // also mean a missing value, which RegistryHelper.GetString reads as empty text.
            Assert.Equal("GarraNor Two", RegistryHelper.GetString(Registry.CurrentUser, Constants.Settings.RegistrySubKey, Constants.Settings.LastSelectedGarraNorName));
            Assert.Equal("", RegistryHelper.GetString(Registry.LocalMachine, Constants.Settings.RegistrySubKey, Constants.Settings.LastSelectedGarraNorName));

            // These settings name GarraNor One, and LastLoginAttempt decides which choice leads
            // the list: set a day in the past, the CredUI choice GarraNor Two is newer; set a day
            // ahead, GarraNor One wins.
            SetSetting(Constants.Settings.LastSelectedGarraNorAddress, 1UL);
            SetSetting(Constants.Settings.LastSelectedGarraNorName, "GarraNor One");
            SetSetting(Constants.Settings.LastLoginAttempt, DateTime.UtcNow.AddDays(-1).Ticks);
            var userNewer = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI);
            WaitForCards(userNewer, 2);
            Assert.Equal("GarraNor Two", userNewer.ComboBoxItems[0]);

            SetSetting(Constants.Settings.LastLoginAttempt, DateTime.UtcNow.AddDays(1).Ticks);
            var machineNewer = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI);
            WaitForCards(machineNewer, 2);
            Assert.Equal("GarraNor One", machineNewer.ComboBoxItems[0]);
        }

        [Fact]
        public void CredUIShowsChangePinOnlyWhenTheSettingAllowsIt()
        {
            // This host relies on CredUIChangePIN not being 1 when the test begins; a host started
            // after it is set to 1 shows the ChangePin field.
            var hidden = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(hidden, Fields.ChangePin));

            SetSetting(Constants.Settings.CredUIChangePIN, 1L);
            var shown = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, State(shown, Fields.ChangePin));
        }
    }
}
