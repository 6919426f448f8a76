/*
 * Gives each test a fresh setup: the constructor clears the product's registry keys and the
 * settings-path variable, and reserves a loopback port for the service endpoint. Start creates
 * hosts, each writing to its own StringWriter. The helpers then type, submit and read fields and
 * states through those hosts. Settings reach the provider through the registry (SetSetting) and
 * through a JSON file found by an environment variable (UseGarraNors). The service is started
 * either by UseService or later by StartService. Registry, environment and static state are
 * process-wide, so test parallelization is disabled. Dispose quits every host and undoes the
 * setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorlaDex.Common.TransferService.Core;
using DorlaDex.Common.Utilities;
using LogonUI;
using Microsoft.Win32;
using Newtonsoft.Json;
using SerenityCredentialProvider.NET;
using SerenityCredentialProvider.NET.Interop;
using Xunit;
using Fields = SerenityCredentialProvider.NET.Constants.CredentialProviderFields;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerenityCredentialProvider.Tests
{
    /// <summary>
    /// Drives the provider through the LogonUI stand-in's host, with the registry settings, the
    /// GarraNor settings file and the DorlaDex service stand-in each test sets up. The product's
    /// and LogonUI's registry keys are cleared before and after every test.
    /// </summary>
    public abstract class TileTest : IDisposable
    {
        /// <summary>
        /// Every host started by this test, so that Dispose can send each one "quit".
        /// </summary>
        private readonly List<Host> hosts = new List<Host>();
        /// <summary>
        /// The writer each host prints to; Output reads it back under a lock on that writer.
        /// </summary>
        private readonly Dictionary<Host, StringWriter> outputs = new Dictionary<Host, StringWriter>();
        /// <summary>
        /// Temp file that receives the GarraNor settings JSON; it is deleted in Dispose.
        /// </summary>
        private readonly string settingsPath = Path.GetTempFileName();
        /// <summary>
        /// Stays null until StartService runs, so Dispose disposes it only when one was started.
        /// </summary>
        private DorlaDexService.DorlaDexService service;
        /// <summary>
        /// File whose text the service serves as the update manifest; tests may overwrite it
        /// between hosts.
        /// </summary>
        protected readonly string ManifestPath = Path.GetTempFileName();
        /// <summary>
        /// Base URL ending in '/', so "ping", "update" or "missing" can be appended directly.
        /// </summary>
        protected readonly string PingEndpoint;

        protected TileTest()
        {
            ClearRegistry();
            Environment.SetEnvironmentVariable(GarraNorSettings.PathVariable, null);
            // Port 0 lets the system choose a free loopback port. The listener is stopped right
            // away so the service can bind that port later.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            PingEndpoint = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
        }

        public void Dispose()
        {
            // Hosts are quit before the service is disposed and the registry cleared.
            hosts.ForEach(x => x.Execute("quit"));
            service?.Dispose();
            ClearRegistry();
            Environment.SetEnvironmentVariable(GarraNorSettings.PathVariable, null);
            File.Delete(settingsPath);
            File.Delete(ManifestPath);
        }

        private static void ClearRegistry()
        {
            // Passing false makes each delete a no-op when the key does not exist, so a clean
            // machine does not throw.
            Registry.LocalMachine.DeleteSubKeyTree(Constants.Settings.RegistrySubKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Constants.Settings.RegistrySubKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(Constants.Settings.LogonUIRegistrySubKey, false);
        }

        protected static void SetSetting(string name, object value, RegistryKey hive = null)
        {
            // Settings default to HKLM; callers may pass HKCU, which ClearRegistry also clears.
            RegistryHelper.SetRegistryValue(hive ?? Registry.LocalMachine, Constants.Settings.RegistrySubKey, name, value);
        }

        /// <summary>
        /// Points the ping and update settings at the service stand-in; up starts it.
        /// </summary>
        protected void UseService(bool up, string manifest = null)
        {
            // The endpoints are set even when the service stays down, so the provider reports the
            // service as unavailable until StartService runs.
            SetSetting(Constants.Settings.TerminalServiceInfo, PingEndpoint + "ping");
            SetSetting(Constants.Settings.UpdateInfo, PingEndpoint + "update");
            // A null manifest becomes an empty file.
            File.WriteAllText(ManifestPath, manifest ?? "");
            if (up)
            {
                StartService();
            }
        }

        protected void StartService()
        {
            service = new DorlaDexService.DorlaDexService(PingEndpoint, ManifestPath);
        }

        protected void UseCards(params CardSettings[] cards)
        {
            UseGarraNors(new GarraNorSettings() { Cards = cards.ToList() });
        }

        protected void UseGarraNors(GarraNorSettings settings)
        {
            // The provider locates this file through the environment variable. That variable is
            // cleared in the constructor and in Dispose, so tests that skip this call run without
            // a settings file.
            File.WriteAllText(settingsPath, JsonConvert.SerializeObject(settings));
            Environment.SetEnvironmentVariable(GarraNorSettings.PathVariable, settingsPath);
        }

        /// <summary>
        /// Each card gets its own dictionary holding the same two passwords, for "alice" and "bob".
        /// Unless overridden, the PIN entry is Right and the card is activated.
        /// </summary>
        protected static CardSettings Card(ulong address, string name, PinEntry pin = PinEntry.Right, bool activated = true)
        {
            return new CardSettings()
            {
                Address = address,
                Name = name,
                Pin = pin,
                Activated = activated,
                Passwords = new Dictionary<string, string>() { { "alice", "Alice-Pass1" }, { "bob", "Bob-Pass1" } }
            };
        }

        protected Host Start(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario = _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, uint flags = 0, EnumeratedUser user = null, string serializationUser = null, string serializationPassword = null)
        {
            var output = new StringWriter();
            var host = new Host(output);
            // The host is registered before Start runs, so it is still quit if starting fails.
            hosts.Add(host);
            outputs[host] = output;
            host.Start(scenario, flags, user, serializationUser, serializationPassword);
            return host;
        }

        /// <summary>
        /// What the host has printed so far.
        /// </summary>
        protected string Output(Host host)
        {
            lock (outputs[host])
            {
                return outputs[host].ToString();
            }
        }

        protected static void WaitFor(Func<bool> condition, string what, int seconds = 30)
        {
            // Polls every 100 ms until the condition holds or the wall-clock deadline passes.
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < deadline)
            {
                Thread.Sleep(100);
            }

            // The condition is checked once more, so a condition that turns true at the deadline
            // still passes.
            Assert.True(condition(), $"waited {seconds}s for {what}");
        }

        protected static string Value(Host host, Fields field)
        {
            host.Credential.GetStringValue((uint)field, out var value);
            return value;
        }

        protected static _CREDENTIAL_PROVIDER_FIELD_STATE State(Host host, Fields field)
        {
            host.Credential.GetFieldState((uint)field, out var state, out _);
            return state;
        }

        protected static void WaitForStatus(Host host, string status, int seconds = 30)
        {
            WaitFor(() => Value(host, Fields.CurrentUserInStatusText) == status, $"status '{status}', last '{Value(host, Fields.CurrentUserInStatusText)}'", seconds);
        }

        protected static void WaitForCards(Host host, int count)
        {
            // A count alone is not enough, because the "Scanning for GarraNors..." placeholder is
            // itself a combo box item.
            WaitFor(() => host.ComboBoxItems.Count == count && !host.ComboBoxItems.Contains("Scanning for GarraNors..."), $"{count} cards");
        }

        /// <summary>
        /// Submits as LogonUI does and returns the response with the serialization's bytes.
        /// </summary>
        protected static _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE Submit(Host host, out byte[] block)
        {
            // Same call LogonUI makes on submit; the status text and icon outputs are discarded.
            host.Credential.GetSerialization(out var response, out var serialization, out _, out _);
            block = new byte[serialization.cbSerialization];
            // An empty serialization is skipped, so its pointer is never read.
            if (block.Length > 0)
            {
                System.Runtime.InteropServices.Marshal.Copy(serialization.rgbSerialization, block, 0, block.Length);
            }

            return response;
        }

        /// <summary>
        /// Signs in and returns the logon block read back.
        /// </summary>
        protected static KerbLogon SignIn(Host host)
        {
            // Fails the test unless the credential reports finished, before parsing the bytes.
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED, Submit(host, out var block));
            return KerbLogon.Read(block);
        }

        /// <summary>
        /// The form the Windows API stand-in protects a password in.
        /// </summary>
        protected static string Protected(string password)
        {
            // The prefix "@@D" is followed by four uppercase hex digits per UTF-16 unit, for
            // example "ab" becomes "@@D00610062".
            return "@@D" + string.Concat(password.Select(x => ((int)x).ToString("X4")));
        }

        protected static void TypePassword(Host host, string user, string password)
        {
            // The order matters: the password field stays hidden until the manual-entry link is
            // clicked, so it must be clicked before typing the password.
            host.Execute("type Username " + user);
            host.Execute("click EnterPasswordManuallyLink");
            host.Execute("type Password " + password);
        }
    }
}
