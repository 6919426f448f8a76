using System.Drawing.Design;

namespace SerenityCredentialProvider.NET
{
    /// <summary>
    /// NTSTATUS codes stored as signed ints. Negative decimals equal the hex forms: -1073741715 is
    /// 0xC000006D.
    /// </summary>
    public static class CredentialStatus
    {
        /// <summary>
        /// The operation was successful.
        /// </summary>
        public const int STATUS_SUCCESS = 0x00000000;
        public const int STATUS_LOGON_FAILURE = -1073741715;
        public const int STATUS_WRONG_PASSWORD = -1073741718;
        /// <summary>
        /// The specified account's password has expired.
        /// </summary>
        public const int STATUS_PASSWORD_EXPIRED = -1073741711;
        public const int STATUS_PASSWORD_MUST_CHANGE = -1073741276;
        public const int STATUS_ACCESS_DENIED = -1073741790;
        public const int STATUS_DOWNGRADE_DETECTED = -1073740920;
        /// <summary>
        /// unchecked is needed because values from 0x80000000 up exceed int.MaxValue and would not
        /// compile as int constants.
        /// </summary>
        public const int STATUS_AUTHENTICATION_FIREWALL_FAILED = unchecked((int)0xC0000413);

        /// <summary>
        /// The referenced account is currently disabled and can not be logged on to. 
        /// </summary>
        public const int STATUS_ACCOUNT_DISABLED = unchecked((int)0xC0000072);

        /// <summary>
        /// Logon failure: user account restriction. Possible reasons are blank passwords not allowed, logon hour restrictions, or a policy restriction has been enforced.
        /// </summary>
        public const int STATUS_ACCOUNT_RESTRICTION = unchecked((int)0xC000006E);

        /// <summary>
        /// The user account has been automatically locked because too many invalid logon attempts or password change attempts have been requested. 
        /// </summary>
        public const int STATUS_ACCOUNT_LOCKED_OUT = unchecked((int)0XC0000234);

        /// <summary>
        /// The user's account has expired.
        /// </summary>
        public const int STATUS_ACCOUNT_EXPIRED = unchecked((int)0XC0000193);

        /// <summary>
        /// The user has not been granted the requested logon type at this machine. 
        /// </summary>
        public const int STATUS_LOGON_TYPE_NOT_GRANTED = unchecked((int)0XC000015B);

        /// <summary>
        /// If the NTStatus code from GetSerialization() is STATUS_NO_SUCH_LOGON_SESSION (0XC000005F), it will most likely mean the user's account was deleted during logon.
        /// </summary>
        public const int STATUS_NO_SUCH_LOGON_SESSION = unchecked((int)0xC000005F);

        /// <summary>
        /// Decimal -1073741724 is 0xC0000064.
        /// </summary>
        public const int STATUS_NO_SUCH_USER = -1073741724;
    }

    /// <summary>
    /// Holds the status, substatus, message text and icon reported back for one sign-in result.
    /// </summary>
    struct REPORT_RESULT_STATUS_INFO
    {
        /// <summary>
        /// Both status fields use the CredentialStatus codes' signed form.
        /// </summary>
        internal int ntsStatus;
        internal int ntsSubstatus;
        internal string pwzMessage;
        internal Interop._CREDENTIAL_PROVIDER_STATUS_ICON cpsi;
    }
}
