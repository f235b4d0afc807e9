/*
 * Adds a ComputeHashAsync extension to HashAlgorithm that reads the stream in 1 MiB blocks and
 * feeds each one to TransformBlock. It then finishes with an empty final block and returns the
 * hash.
 */
using System.Security.Cryptography;

namespace WowLauncher;

/// <summary>HashAlgorithm.ComputeHashAsync arrived after .NET Framework: the same, read in blocks.</summary>
internal static class HashCompat
{
    public static async Task<byte[]> ComputeHashAsync(this HashAlgorithm hash, Stream stream, CancellationToken ct)
    {
        byte[] buf = new byte[1024 * 1024];
        int n;
        while ((n = await stream.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
            hash.TransformBlock(buf, 0, n, null, 0);
        hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return hash.Hash!;
    }
}
