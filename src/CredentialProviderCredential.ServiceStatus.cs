using System.Threading.Tasks;

namespace SerenityCredentialProvider.NET
{
    public partial class CredentialProviderCredential
    {
        /// <summary>
        /// Takes the transport from the resolver the first time, keeps it active, and checks
        /// again every second while the tile is shown and the user is not idle.
        /// </summary>
        private Task CheckServiceStatus()
        {
            CheckServiceStatusTimer.Stop();

            if (transferService == null)
            {
                transferService = serviceResolver();
                transferService.DeviceNotification += DeviceNotification;
                transferService.PacketNotification += PacketNotification;
                Logger.Info("CheckServiceStatus transferService resolved");
            }

            transferService.IsActive = true;

            if (CredentialProviderActive && !userIsIdle)
            {
                CheckServiceStatusTimer.Start();
            }

            return Task.CompletedTask;
        }
    }
}
