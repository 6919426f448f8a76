/*
 * Fills a service configuration from the local machine's Serenity Login registry key and from
 * constants, extending the shared base config so it can be passed as IServiceConfig. Construction
 * triggers the load, and ConfigReady turns true only after every assignment has run.
 */
using Microsoft.Win32;
using System.Text;
using TransferService.Core.Interfaces;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;

namespace SerenityCredentialProvider.NET
{
    public class ServiceConfig : DorlaDex.Common.TransferService.Core.Models.ServiceConfig, IServiceConfig
    {
        public bool ConfigReady { get; set; } = false;
        public string PingEndpoint { get; set; }
        public string UpdateEndpoint { get; set; }

        public ServiceConfig() 
        {
            PopulateConfig();
        }

        /// <summary>
        /// Calling this again rereads the registry and overwrites every value it sets.
        /// </summary>
        public void PopulateConfig()
        {
            UpdateEndpoint = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\DorlaDex Systems\\Serenity Login", "UpdateInfo");
            // Registry value names differ from property names: PingEndpoint is read from
            // TerminalServiceInfo, and the next two properties belong to the base class.
            PingEndpoint = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\DorlaDex Systems\\Serenity Login", "TerminalServiceInfo");
            TerminalServiceEndpoint = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\DorlaDex Systems\\Serenity Login", "TerminalServiceEndpoint");
            TerminalActivateServiceEndpoint = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\DorlaDex Systems\\Serenity Login", "ActivateServiceEndpoint");
            TXDelayMS = Constants.TXDelay;
            SendGetTransactionStateMessageOnConnect = Constants.SendGetTransactionStateMessageOnConnect;
            ConfigReady = true;
        }
    }

}
