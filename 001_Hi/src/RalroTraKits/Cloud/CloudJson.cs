using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hi.RalroTraKits.Cloud;

/// <summary>
/// The two serializer settings used by the cloud client: one for the wire and
/// one for files.
/// </summary>
/// <remarks>
/// Both use the web defaults, and both leave out null-valued properties
/// instead of writing them as null.
/// </remarks>
public static class CloudJson
{
    /// <summary>Pairs that omit null values; used to assemble one request body.</summary>
    internal static IReadOnlyDictionary<string, object> Fields(params (string Name, object? Value)[] fields)
    {
        // Sized for the worst case where no value is null.
        var o = new Dictionary<string, object>(fields.Length);
        foreach (var (c, v) in fields)
        {
            // Only null is dropped. False, zero and empty strings are kept.
            if (v is not null)
            {
                // Add throws on a repeated name, so each name may be given once.
                o.Add(c, v);
            }
        }

        return o;
    }

    /// <summary>Outgoing: absent where null.</summary>
    public static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Files: indented, absent where null.</summary>
    public static readonly JsonSerializerOptions File = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented          = true,
    };
}
