/*
 * Result of a PIN change as independent booleans, all initialised to false, so a new instance
 * reports no outcome until fields are set.
 */
namespace SerenityCredentialProvider.NET.Models
{
    public class ChangePinResponse
    {
        public bool PinChanged { get; set; } = false;
        public bool Cancelled { get; set; } = false;
        public bool UpdateRequired { get; set; } = false;
        public bool FirmwareUpdate { get; set; } = false;
        public bool DorlaDexConnectionRequired { get; set; } = false;
        public ChangePinResponse() { }
    }
}
