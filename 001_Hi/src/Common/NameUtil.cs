using System.Text;

namespace Hi.Common;

public static class NameUtil
{
    /// <summary>
    /// "MachiningMotionResolution" becomes "Machining Motion Resolution"; a run of capitals
    /// ("NCFile") stays together up to the last capital before a small letter ("NC File").
    /// </summary>
    public static string SpacePascalWords(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;
        var sb = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (i > 0 && char.IsUpper(c) && name[i - 1] != ' ' &&
                (!char.IsUpper(name[i - 1]) || i + 1 < name.Length && char.IsLower(name[i + 1])))
                sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }
}
