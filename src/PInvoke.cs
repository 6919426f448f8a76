/*
 * Declares Win32 credential, LSA and input functions and wraps two of them. GetLastInputTime turns
 * the last input tick into idle seconds. RetrieveNegotiateAuthPackage opens an untrusted LSA
 * connection, looks up the Negotiate package's id and closes the connection again.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SerenityCredentialProvider.NET
{
    /// <summary>
    /// Windows credential, LSA and input functions, with their Windows signatures.
    /// </summary>
    public static class PInvoke
    {
        /// <summary>
        /// Values match the native CRED_PROTECTION_TYPE numbering.
        /// </summary>
        public enum CRED_PROTECTION_TYPE
        {
            CredUnprotected = 0,
            CredUserProtection = 1,
            CredTrustedProtection = 2,
            CredForSystemProtection = 3
        }

        /// <summary>
        /// cbSize must hold the structure's size before the call. dwTime is a GetTickCount value in
        /// milliseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        /// <summary>
        /// A counted ANSI string for LSA. Length excludes the terminator and MaximumLength includes
        /// it, both in bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("kernel32.dll")]
        private static extern uint GetTickCount();

        [DllImport("advapi32.dll", EntryPoint = "CredIsProtectedW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredIsProtected(string pszProtectedCredentials, out CRED_PROTECTION_TYPE pProtectionType);

        [DllImport("advapi32.dll", EntryPoint = "CredProtectW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredProtect(bool fAsSelf, string pszCredentials, uint cchCredentials, StringBuilder pszProtectedCredentials, ref uint pcchMaxChars, out CRED_PROTECTION_TYPE ProtectionType);

        /// <summary>
        /// pcbPackedCredentials is both in and out. When the buffer is too small, the call fails
        /// with ERROR_INSUFFICIENT_BUFFER and writes the needed size.
        /// </summary>
        [DllImport("credui.dll", EntryPoint = "CredPackAuthenticationBufferW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredPackAuthenticationBuffer(int dwFlags, string pszUserName, string pszPassword, IntPtr pPackedCredentials, ref uint pcbPackedCredentials);

        /// <summary>
        /// The three counts are in characters and come back as the lengths written.
        /// </summary>
        [DllImport("credui.dll", EntryPoint = "CredUnPackAuthenticationBufferW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredUnPackAuthenticationBuffer(int dwFlags, IntPtr pAuthBuffer, uint cbAuthBuffer, StringBuilder pszUserName, ref int pcchMaxUserName, StringBuilder pszDomainName, ref int pcchMaxDomainName, StringBuilder pszPassword, ref int pcchMaxPassword);

        [DllImport("secur32.dll")]
        private static extern int LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll")]
        private static extern int LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LSA_STRING packageName, out uint authenticationPackage);

        [DllImport("secur32.dll")]
        private static extern int LsaDeregisterLogonProcess(IntPtr lsaHandle);

        /// <summary>
        /// Seconds since the last keyboard or mouse input.
        /// </summary>
        public static uint GetLastInputTime()
        {
            var lastInputInfo = new LASTINPUTINFO();
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
            if (!GetLastInputInfo(ref lastInputInfo))
            {
                // A failed query reads as 0 seconds, the same as input made just now.
                return 0;
            }

            // Unsigned subtraction stays correct when the tick count wraps: with dwTime 4294966296
            // and a tick of 1000, the result is 2000 ms, which gives 2 seconds.
            return (GetTickCount() - lastInputInfo.dwTime) / 1000;
        }

        /// <summary>
        /// Looks up the Negotiate package's id through an untrusted LSA connection; returns the
        /// NTSTATUS of the lookup.
        /// </summary>
        public static int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            authPackage = 0;
            // Any status other than success is returned as is, with authPackage left at 0.
            var status = LsaConnectUntrusted(out var lsaHandle);
            if (status != CredentialStatus.STATUS_SUCCESS)
            {
                return status;
            }

            var name = "Negotiate";
            // For "Negotiate", Length is 9 and MaximumLength is 10. StringToHGlobalAnsi writes the
            // terminator that MaximumLength counts.
            var packageName = new LSA_STRING() { Length = (ushort)name.Length, MaximumLength = (ushort)(name.Length + 1), Buffer = Marshal.StringToHGlobalAnsi(name) };
            try
            {
                status = LsaLookupAuthenticationPackage(lsaHandle, ref packageName, out authPackage);
            }
            finally
            {
                // Frees the string and closes the LSA handle even if the lookup throws.
                Marshal.FreeHGlobal(packageName.Buffer);
                LsaDeregisterLogonProcess(lsaHandle);
            }

            // authPackage holds a valid id only when this status is STATUS_SUCCESS.
            return status;
        }
    }
}
