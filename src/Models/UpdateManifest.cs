/*
 * Describes an available update by file name, version, release date and download locations, all
 * held as plain strings without parsing or validation.
 */
namespace SerenityCredentialProvider.NET.Models
{
    public class UpdateManifest
    {
        public string Filename { get; set; }
        public string Version { get; set; }
        public string ReleaseDate { get; set; }
        public string DownloadPage { get; set; }
        public string DownloadFile { get; set; }
        public UpdateManifest()
        { 
        }
    }
}
