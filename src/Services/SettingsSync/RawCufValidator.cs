using System;
using System.Buffers.Binary;

namespace WowLauncher.Services.SettingsSync
{
    /// Shape check of a raw CUF settings file: a saved-profile count of at
    /// most five, then that many profiles, each a fixed header plus its name,
    /// with nothing left over.
    public static class RawCufValidator
    {
        // Largest file accepted.
        public const int PacketMaxBytes = 2048;

        public const int MaxProfiles = 5;

        // Fixed part of each profile; its first byte carries the name length.
        public const int ProfileHeaderBytes = 19;

        public static bool Validate(ReadOnlySpan<byte> bytes, int maxBytes)
        {
            // At least the 4-byte count; the size is capped by both the fixed maximum and the
            // descriptor's own maximum.
            if (bytes.Length < sizeof(uint) || bytes.Length > PacketMaxBytes || bytes.Length > maxBytes)
                return false;
            var saved = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            if (saved > MaxProfiles) return false;
            var offset = sizeof(uint);
            for (uint profile = 0; profile < saved; profile++)
            {
                // The fixed header must fit before its length byte is read.
                if (offset + ProfileHeaderBytes > bytes.Length) return false;
                // Name length lives in bits 1+, so the real length is half of
                // it, and the record ends right after the name.
                offset += ProfileHeaderBytes + (bytes[offset] >> 1);
                if (offset > bytes.Length) return false;
            }
            // Trailing bytes after the last profile fail the check.
            return offset == bytes.Length;
        }
    }
}
