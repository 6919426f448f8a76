namespace SerenityCredentialProvider.NET
{
    /// <summary>
    /// Win32 error codes that the credential APIs leave as the last error.
    /// </summary>
    public enum CredUIReturnCodes
    {
        ERROR_INSUFFICIENT_BUFFER = 122
    }
}
