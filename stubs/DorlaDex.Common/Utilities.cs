// Replacement of the maker's common library: the registry and system information helpers.
using System;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace DorlaDex.Common.Utilities
{
    /// <summary>
    /// Reads and writes single registry values. A missing key or value reads as empty text or 0.
    /// </summary>
    public static class RegistryHelper
    {
        private static object GetValue(RegistryKey hive, string subKey, string name)
        {
            using (var key = hive.OpenSubKey(subKey))
            {
                return key?.GetValue(name);
            }
        }

        public static string GetString(RegistryKey hive, string subKey, string name)
        {
            return GetValue(hive, subKey, name)?.ToString() ?? "";
        }

        public static long GetInt64(RegistryKey hive, string subKey, string name)
        {
            var value = GetValue(hive, subKey, name);
            return value == null ? 0 : Convert.ToInt64(value);
        }

        public static ulong GetUInt64(RegistryKey hive, string subKey, string name)
        {
            var value = GetValue(hive, subKey, name);
            return value == null ? 0 : unchecked((ulong)Convert.ToInt64(value));
        }

        /// <summary>
        /// Stores 64-bit numbers as QWORD and everything else as text.
        /// </summary>
        public static void SetRegistryValue(RegistryKey hive, string subKey, string name, object value)
        {
            using (var key = hive.CreateSubKey(subKey))
            {
                if (value is ulong unsignedValue)
                {
                    value = unchecked((long)unsignedValue);
                }

                if (value is long)
                {
                    key.SetValue(name, value, RegistryValueKind.QWord);
                }
                else
                {
                    key.SetValue(name, value?.ToString() ?? "", RegistryValueKind.String);
                }
            }
        }
    }

    /// <summary>
    /// Facts about this machine. A machine counts as joined when it has a DNS domain.
    /// </summary>
    public static class SystemInfoHelper
    {
        public static bool IsDomainJoined()
        {
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            return !string.IsNullOrEmpty(domainName) && domainName != "(none)";
        }

        /// <summary>
        /// The domain the machine is joined to, else the computer's name.
        /// </summary>
        public static string GetDomainName()
        {
            return IsDomainJoined() ? IPGlobalProperties.GetIPGlobalProperties().DomainName : GetComputerName();
        }

        public static string GetComputerName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// A joined machine reaches its domain when the domain's name resolves; a machine that is
        /// not joined always does.
        /// </summary>
        public static bool IsDomainAvailable()
        {
            if (!IsDomainJoined())
            {
                return true;
            }

            try
            {
                return Dns.GetHostAddresses(GetDomainName()).Length > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
