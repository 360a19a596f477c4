using System.Security.Cryptography;

namespace Plataforma.Updates.Chunking;

/// <summary>El id de un chunk: el SHA-256 de sus bytes en hexadecimal minúscula.</summary>
public static class ChunkId
{
    public const int Length = 64;

    public static bool IsValid(ReadOnlySpan<char> id)
    {
        if (id.Length != Length)
        {
            return false;
        }

        foreach (char c in id)
        {
            if (!char.IsBetween(c, '0', '9') && !char.IsBetween(c, 'a', 'f'))
            {
                return false;
            }
        }

        return true;
    }

    public static string Compute(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));
}
