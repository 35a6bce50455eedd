using System.Text.RegularExpressions;

namespace Hi.Scripting;

/// <summary>
/// Rewrites the old names of renamed shell members in a script to their current names, so
/// scripts written before a rename keep running.
/// </summary>
public static class ScriptRenameBridge
{
    private static readonly IReadOnlyDictionary<string, string> Renames = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["GetMillingStep"] = "GetMachiningStep",
        ["WriteRuntimeGeom"] = "WriteMeshedGeom",
        ["ReadRuntimeGeom"] = "ReadMeshedGeom",
        ["ExportRuntimeGeomToStl"] = "ExportMeshedGeomToStl",
    };

    private static readonly Regex OldName = new(@"\b(" + string.Join("|", Renames.Keys) + @")\b", RegexOptions.CultureInvariant);

    public static string Apply(string scriptText)
        => scriptText == null ? null : OldName.Replace(scriptText, match => Renames[match.Value]);
}
