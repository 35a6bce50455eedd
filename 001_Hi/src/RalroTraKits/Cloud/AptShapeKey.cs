/*
 * Turns a GeneralApt into a text key and a hash of that key. TryGet reads seven parameters in a
 * fixed order, rejects any value that is not finite or whose size exceeds MaxMagnitude, and joins
 * each value's Normalise form with single spaces. CacheKey then hashes that key.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Hi.Milling.Apts;

namespace Hi.RalroTraKits.Cloud;

public static class AptShapeKey
{
    public const int Scale = 12;

    public const double MaxMagnitude = 1e6;

    public static bool TryGet(
        GeneralApt apt,
        out string aptKey,
        out double[] values,
        out string problem)
    {
        ArgumentNullException.ThrowIfNull(apt);

        values = new[]
        {
            apt.Diameter_mm,
            apt.Rc_mm,
            apt.Rr_mm,
            apt.Rz_mm,
            apt.Alpha_deg,
            apt.Beta_deg,
            apt.FluteHeight_mm,
        };
        var names = new[]
            { "D", "Rc", "Rr", "Rz", "Alpha", "Beta", "Flute" };
        for (var i = 0; i < values.Length; i++)
        {
            // This guard keeps every value inside decimal range, which the cast in Round needs.
            // For example, Rz = NaN fails with a problem naming Rz and no key.
            if (!double.IsFinite(values[i]) ||
                Math.Abs(values[i]) > MaxMagnitude)
            {
                aptKey = null;
                problem =
                    $"GeneralApt 参数 {names[i]} = {values[i]} 不合理（要求有限且 |v| ≤ {MaxMagnitude:G}）。";
                return false;
            }
        }

        // 所有值已有限 ⇒ Round（ToEven）必为有限定点小数，无需再捕获 OverflowException
        var sb = new StringBuilder();
        for (var i = 0; i < values.Length; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }

            sb.Append(Normalise(values[i]));
        }

        aptKey = sb.ToString();
        problem = null;
        return true;
    }

    /// <summary>
    /// 数值口径的唯一来源：<c>Scale</c> 位小数、<c>MidpointRounding.ToEven</c>，
    /// 且把负零归一为 0。入参须落在 <c>decimal</c> 范围内，
    /// 上界守卫见 <see cref="TryGet" />。
    /// </summary>
    public static decimal Round(double value)
    {
        var d = Math.Round((decimal)value, Scale, MidpointRounding.ToEven);
        // Comparing with 0M catches every zero, whatever sign or scale rounding left on it; a tiny
        // 1e-13 rounds to a zero with 12 places. Returning the literal makes every such zero print
        // as "0".
        return d == 0M ? 0M : d;
    }

    /// <summary>
    /// 两侧一致的"值口径"：不变量形式的四舍五入数值。
    /// 这是 AptKey（底层数值货号）的唯一来源。
    /// 负零按无符号处理，避免 AptKey 因 -0.0 与 0.0 分裂。
    /// </summary>
    public static string Normalise(double value)
    {
        return Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string CacheKey(string aptKey)
    {
        ArgumentNullException.ThrowIfNull(aptKey);
        // The result is always 64 lowercase hex characters, the SHA-256 of the key's UTF-8 bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(aptKey)))
            .ToLowerInvariant();
    }
}
