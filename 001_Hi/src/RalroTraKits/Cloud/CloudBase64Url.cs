/*
 * Converts bytes to and from unpadded base64url text and makes random tokens from
 * RandomNumberGenerator bytes.
 */
using System;
using System.Security.Cryptography;

namespace Hi.RalroTraKits.Cloud;

public static class CloudBase64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes)
    {
        return Convert.ToBase64String(bytes, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static byte[] TryDecode(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        var raw = text.TrimEnd('=');
        // An unpadded base64url length is never 1 mod 4, so such input fails here instead of in
        // the decoder.
        if (raw.Length % 4 == 1)
        {
            return null;
        }

        var standard = raw.Replace('-', '+').Replace('_', '/');
        // Pads back to a multiple of four, so 6 characters gain two '=', 7 gain one and 8 gain
        // none.
        standard += new string('=', (4 - standard.Length % 4) % 4);

        try
        {
            return Convert.FromBase64String(standard);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static string NewRandom(int byteCount)
    {
        return Encode(RandomNumberGenerator.GetBytes(byteCount));
    }
}
