/*
 * Result of a password request: the status flags start false, and Password has no initializer, so
 * it stays null until assigned.
 */
namespace SerenityCredentialProvider.NET.Models
{
    public class GetPinResponse
    {
        public bool Cancelled { get; set; } = false;
        public bool UpdateRequired { get; set; } = false;
        public bool FirmwareUpdate { get; set; } = false;
        public bool DorlaDexConnectionRequired { get; set; } = false;
        public string Password { get; set; }
        public GetPinResponse() { }
    }
}
