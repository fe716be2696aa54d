using System;
using System.Security.Cryptography;
using System.Text;

namespace ThreadWeaver.Core;

/// <summary>
/// ULIDs (26-char Crockford base32).
/// 48-bit ms timestamp + 80-bit randomness; lexically sortable by creation time.
/// </summary>
public static class Ulid
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

    public static string New(DateTime when)
    {
        // Dates before 1970 clamp to 0. Only the low 48 bits are encoded, so a larger millisecond
        // count would wrap.
        long ms = (long)(when.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        if (ms < 0) ms = 0;

        var bytes = new byte[10];
        // The shared generator is locked so that concurrent calls never overlap their use of it.
        lock (Rng) { Rng.GetBytes(bytes); }

        var sb = new StringBuilder(26);
        // 10 base32 chars encode the 48-bit timestamp (5 bits each, most significant first)
        for (int i = 9; i >= 0; i--)
            sb.Append(Alphabet[(int)((ms >> (i * 5)) & 31)]);
        // 16 base32 chars (80 bits of randomness)
        ulong hi = 0, lo = 0;
        // Each half packs 5 random bytes into 40 bits, which is exactly eight 5-bit characters, so
        // 2 × 8 = 16 characters hold 80 bits.
        for (int i = 0; i < 5; i++) hi = (hi << 8) | bytes[i];
        for (int i = 5; i < 10; i++) lo = (lo << 8) | bytes[i];
        for (int i = 7; i >= 0; i--) sb.Append(Alphabet[(int)((hi >> (i * 5)) & 31)]);
        for (int i = 7; i >= 0; i--) sb.Append(Alphabet[(int)((lo >> (i * 5)) & 31)]);
        return sb.ToString();
    }
}
