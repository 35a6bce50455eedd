using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace Hi.Common;

/// <summary>
/// The paths are relative and use forward slashes. They are const, so callers compile the values
/// in.
/// </summary>
public static class ResourceUtil
{
  public const string ResourceFolder
    = "Resource";

  public const string CoatingMaterialFolder
    = $"{ResourceFolder}/CoatingMaterial";

  public const string CuttingParameterFolder
    = $"{ResourceFolder}/CuttingParameter";

  public const string WorkpieceMaterialFolder
    = $"{ResourceFolder}/WorkpieceMaterial";

  public const string StructureMaterialFolder
    = $"{ResourceFolder}/StructureMaterial";

  public const string CutterFolder
    = $"{ResourceFolder}/Cutter";

  public const string HolderFolder
    = $"{ResourceFolder}/Holder";

  public const string MachineToolFolder
    = $"{ResourceFolder}/MachineTool";

  public const string SpindleCapabilityFolder
    = $"{ResourceFolder}/SpindleCapability";

  /// <summary>
  /// The texts that <paramref name="type"/> carries for <paramref name="culture"/> in its
  /// <see cref="CultureTextAttribute"/>s, on the type and on its properties and fields (enum
  /// members included), keyed by their English text. A culture also takes the texts of its parent
  /// cultures ("zh-TW" those of "zh-Hant"); the nearer culture wins. A missing entry gives null.
  /// </summary>
  public static ICommandTextSource GenTextSource(CultureInfo culture, Type type)
  {
    var members = new List<(MemberInfo Member, string English)>
    {
      (type, type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? NameUtil.SpacePascalWords(type.Name))
    };
    const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    foreach (MemberInfo m in type.GetProperties(all).Cast<MemberInfo>().Concat(type.GetFields(all)))
      members.Add((m, m.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? NameUtil.SpacePascalWords(m.Name)));

    var texts = new Dictionary<string, string>();
    for (var c = culture; !string.IsNullOrEmpty(c?.Name); c = c.Parent)
      foreach (var (member, english) in members)
        foreach (var a in member.GetCustomAttributes<CultureTextAttribute>())
          if (string.Equals(a.Culture, c.Name, StringComparison.OrdinalIgnoreCase))
            texts.TryAdd(a.Key ?? english, a.Text);
    return new DictionaryTextSource(texts);
  }

  sealed class DictionaryTextSource(Dictionary<string, string> texts) : ICommandTextSource
  {
    public string this[string english]
      => english != null && texts.TryGetValue(english, out var text) ? text : null;
  }
}
