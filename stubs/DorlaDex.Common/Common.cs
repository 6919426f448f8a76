// Replacement of the maker's common library: hex, time, logger and the base ServiceConfig; Keys is a stand-in for the service's terminal key.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TransferService.Core.Interfaces;

namespace DorlaDex.Common
{
    public static class ByteArray
    {
        /// <summary>
        /// Two upper-case hex digits a byte; null gives empty text.
        /// </summary>
        public static string ByteArrayToString(byte[] bytes)
        {
            return bytes == null ? "" : string.Concat(bytes.Select(x => x.ToString("X2")));
        }
    }

    public static class DateTimeHelper
    {
        public static string GetCurrentLocalTimeFormatted()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }

    /// <summary>
    /// Stand-in for the service's terminal public key, which only its maker holds: a key made
    /// for this process when first asked for.
    /// </summary>
    public static class Keys
    {
        private static readonly Lazy<RSAParameters> terminalRSAKey = new Lazy<RSAParameters>(() =>
        {
            using (var csp = new RSACryptoServiceProvider(1536))
            {
                return csp.ExportParameters(false);
            }
        });

        public static RSAParameters TerminalRSAKey => terminalRSAKey.Value;
    }

    /// <summary>
    /// Appends each line, with its time and level, to one file. A line that cannot be written is
    /// dropped, so logging never stops the caller.
    /// </summary>
    public class FileLogger : ILogger
    {
        private readonly string path;
        private readonly object fileLock = new object();

        public FileLogger(string path)
        {
            this.path = path;
        }

        public void Info(object message) => Write("INFO", message);
        public void Debug(object message) => Write("DEBUG", message);
        public void Error(object message) => Write("ERROR", message);

        private void Write(string level, object message)
        {
            try
            {
                lock (fileLock)
                {
                    File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
                }
            }
            catch (Exception)
            {
            }
        }
    }
}

namespace DorlaDex.Common.TransferService.Core.Models
{
    public class ServiceConfig
    {
        public string TerminalServiceEndpoint { get; set; }
        public string TerminalActivateServiceEndpoint { get; set; }
        public int TXDelayMS { get; set; }
        public bool SendGetTransactionStateMessageOnConnect { get; set; }
    }
}
