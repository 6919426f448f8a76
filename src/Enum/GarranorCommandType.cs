/*
 * Names the command kinds; Unknown is listed first, so it is the default value.
 */
namespace SerenityCredentialProvider.NET.Enum
{
    public enum GarranorCommandType
    {
        Unknown,
        GetPassword,
        ChangePIN,
        Activation
    }
}
