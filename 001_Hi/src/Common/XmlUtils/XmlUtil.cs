using System.Globalization;
using System.Xml.Linq;

namespace Hi.Common.XmlUtils;

public static class XmlUtil
{
    /// <summary>Writes <paramref name="src"/>'s XML to <paramref name="file"/>, creating its folder.</summary>
    public static void MakeXmlSourceFile(IMakeXmlSource src, string file, bool exhibitionOnly = false)
    {
        var full = Path.GetFullPath(file);
        var dir = Path.GetDirectoryName(full);
        Directory.CreateDirectory(dir);
        new XDocument(src.MakeXmlSource(dir, Path.GetFileName(full), exhibitionOnly)).Save(full);
    }

    /// <summary>
    /// Reads an invariant-culture number into <paramref name="value"/>; on failure the value is
    /// left as it was.
    /// </summary>
    public static bool TryToDouble(string text, ref double value)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            return false;
        value = v;
        return true;
    }
}
