using System;
using System.Text;

namespace SerenityCredentialProvider.NET
{
    public class ManagedHelpers
    {
        /// <summary>
        /// KERB_LOGON_SUBMIT_TYPE values.
        /// </summary>
        private const int KerbInteractiveLogon = 2;
        private const int KerbWorkstationUnlockLogon = 7;

        /// <summary>
        /// Packs a KERB_INTERACTIVE_UNLOCK_LOGON for the given credentials: the structure, then the
        /// domain, user and password strings, each UNICODE_STRING buffer being its string's offset
        /// from the start of the block. The block's size is written through <paramref name="size"/>.
        /// </summary>
        /// <param name="cpus">The usage scenario; unlock packs KerbWorkstationUnlockLogon, the rest
        /// KerbInteractiveLogon.</param>
        public unsafe void KerbInteractiveUnlockLogonInit(string domain, string user, string password, int cpus, ref byte[] serialization, uint* size)
        {
            var pointerSize = IntPtr.Size;
            // MessageType is padded to pointer alignment; a UNICODE_STRING is two USHORTs, padding
            // and the buffer pointer; the LUID (LogonId) closes the structure.
            var unicodeStringSize = 2 * pointerSize;
            var structureSize = pointerSize + 3 * unicodeStringSize + 8;
            var strings = new[] { domain ?? "", user ?? "", password ?? "" };

            var block = new byte[structureSize + (strings[0].Length + strings[1].Length + strings[2].Length) * 2];
            var messageType = cpus == (int)Interop._CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION ? KerbWorkstationUnlockLogon : KerbInteractiveLogon;
            BitConverter.GetBytes(messageType).CopyTo(block, 0);

            var stringOffset = structureSize;
            for (var i = 0; i < strings.Length; i++)
            {
                var position = pointerSize + i * unicodeStringSize;
                var bytes = Encoding.Unicode.GetBytes(strings[i]);
                BitConverter.GetBytes((ushort)bytes.Length).CopyTo(block, position);
                BitConverter.GetBytes((ushort)bytes.Length).CopyTo(block, position + 2);
                var offsetBytes = pointerSize == 8 ? BitConverter.GetBytes((long)stringOffset) : BitConverter.GetBytes(stringOffset);
                offsetBytes.CopyTo(block, position + pointerSize);
                bytes.CopyTo(block, stringOffset);
                stringOffset += bytes.Length;
            }

            serialization = block;
            *size = (uint)block.Length;
        }
    }
}
