/*
 * Carries the user, domain and computer a PIN is requested for; Offline defaults to false.
 */
namespace SerenityCredentialProvider.NET.Models
{
    public class GetPinRequest
    {
        public string UserName { get; set; }
        public string DomainName { get; set; }
        public string ComputerName { get; set; }
        public bool Offline { get; set; }
        public GetPinRequest() { }
    }
}
