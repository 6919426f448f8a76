/*
 * Signs in through the tile's password path and checks the logon packed for each usage scenario.
 * Logon and unlock yield Kerberos logon blocks that KerbLogon reads back. CredUI prints the typed
 * credentials. A serialized user signs in without typing. The domain follows the typed name and
 * the machine's join state. The last test calls the packing helper directly and checks the byte
 * layout it writes.
 */
using System;
using LogonUI;
using SerenityCredentialProvider.NET;
using SerenityCredentialProvider.NET.Interop;
using Xunit;
using Fields = SerenityCredentialProvider.NET.Constants.CredentialProviderFields;

namespace SerenityCredentialProvider.Tests
{
    public class PasswordSignInTests : TileTest
    {
        [Fact]
        public void TypedPasswordSignsInAndSelectGarraNorBringsTheListBack()
        {
            var host = Start();
            TypePassword(host, @"CONTOSO\alice", "Secret-1");

            var logon = SignIn(host);

            // The packed password is not the typed text but its protected form, so the expected
            // value is built with Protected.
            Assert.Equal("KerbInteractiveLogon", logon.MessageType);
            Assert.Equal("CONTOSO", logon.Domain);
            Assert.Equal("alice", logon.User);
            Assert.Equal(Protected("Secret-1"), logon.Password);

            // Clicking the list link leaves password entry: the password field is hidden again and
            // the GarraNor combo box shows in the selected tile.
            host.Execute("click SelectGarranorListLink");
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, State(host, Fields.Password));
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE, State(host, Fields.GarraNorList));
        }

        [Fact]
        public void UnlockPacksAWorkstationUnlockLogon()
        {
            var host = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION);
            TypePassword(host, @"CONTOSO\alice", "Secret-1");

            // Unlock packs the same typed credentials under the workstation unlock message type
            // instead of the interactive one.
            Assert.Equal("KerbWorkstationUnlockLogon", SignIn(host).MessageType);
        }

        [Fact]
        public void CredUIPacksAnAuthenticationBufferOfTheTypedCredentials()
        {
            var host = Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI);
            TypePassword(host, @"CONTOSO\alice", "Secret-1");

            host.Execute("submit");

            // Unlike the logon scenarios, CredUI output carries the password exactly as typed, not
            // in protected form.
            Assert.Contains("GetSerialization: CPGSR_RETURN_CREDENTIAL_FINISHED", Output(host));
            Assert.Contains("domain 'CONTOSO', user 'alice', password 'Secret-1'", Output(host));
        }

        [Fact]
        public void SerializationWithAPasswordSignsInWithoutTyping()
        {
            var host = Start(serializationUser: @"CONTOSO\erin", serializationPassword: "Erin-Pass1");

            // Only the auto-logon flag is checked; a value of 1 asks LogonUI to sign in with the
            // default tile at once, and the output already holds the packed logon.
            host.Provider.GetCredentialCount(out _, out _, out var autoLogon);
            Assert.Equal(1, autoLogon);
            Assert.Contains($"KerbInteractiveLogon, domain 'CONTOSO', user 'erin', password '{Protected("Erin-Pass1")}'", Output(host));
        }

        [Fact]
        public void GetSerializationAppliesTheDomainRules()
        {
            var host = Start();

            // Both the '.\' prefix and a bare user name resolve to the machine name here.
            TypePassword(host, @".\bob", "p");
            Assert.Equal(Environment.MachineName, SignIn(host).Domain);
            host.Execute("type Username bob");
            Assert.Equal(Environment.MachineName, SignIn(host).Domain);

            // A joined machine signs in to its own domain unless the computer is named.
            Constants.DomainJoined = true;
            host.Execute(@"type Username CONTOSO\alice");
            Assert.Equal(DorlaDex.Common.Utilities.SystemInfoHelper.GetDomainName(), SignIn(host).Domain);
            host.Execute($@"type Username {Environment.MachineName.ToLowerInvariant()}\alice");
            Assert.Equal(Environment.MachineName.ToLowerInvariant(), SignIn(host).Domain);
            // Sets the static flag back to the machine's real join state; test parallelization is
            // disabled, so no other test sees the forced value meanwhile.
            Constants.DomainJoined = DorlaDex.Common.Utilities.SystemInfoHelper.IsDomainJoined();
        }

        [Fact]
        public unsafe void KerbLogonHoldsItsStringsAsOffsetsBehindTheStructure()
        {
            var serialization = new byte[0];
            uint size = 0;

            new ManagedHelpers().KerbInteractiveUnlockLogonInit("D", "us", "pwd", (int)_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, ref serialization, &size);

            // Seven pointer-sized slots: the message type padded to one slot, then two slots for
            // each of the three UNICODE_STRINGs, plus an 8-byte logon ID. That is 64 bytes in a
            // 64-bit process.
            var structureSize = 7 * IntPtr.Size + 8;
            // The strings follow as UTF-16 with no terminator, 2 * (1 + 2 + 3) = 12 bytes, so 76
            // bytes in all on 64-bit.
            Assert.Equal((uint)(structureSize + 2 * (1 + 2 + 3)), size);
            Assert.Equal(size, (uint)serialization.Length);
            // Message type 2 is KerbInteractiveLogon, the type used for the logon scenario.
            Assert.Equal(2, BitConverter.ToInt32(serialization, 0));
            // Slot 5 opens the password string: its length and maximum length are both 6 bytes,
            // for the three characters of 'pwd'.
            Assert.Equal(6, BitConverter.ToUInt16(serialization, 5 * IntPtr.Size));
            Assert.Equal(6, BitConverter.ToUInt16(serialization, 5 * IntPtr.Size + 2));
            // The buffer field holds an offset from the block's start, not a pointer. Domain 'D'
            // (2 bytes) and user 'us' (4 bytes) are stored first, so the password starts at
            // structureSize + 6.
            Assert.Equal(structureSize + 2 + 4, BitConverter.ToInt32(serialization, 6 * IntPtr.Size));
            Assert.Equal("pwd", KerbLogon.Read(serialization).Password);
        }
    }
}
