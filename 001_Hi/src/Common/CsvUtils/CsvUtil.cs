using System.Xml;

namespace Hi.Common.CsvUtils;

public static class CsvUtil
{
    /// <summary>
    /// Reads the column <paramref name="key"/> as a number (XML text form) when the row has it,
    /// and takes the column out of the row when <paramref name="remove"/> is set.
    /// </summary>
    public static bool TryTakeDouble(Dictionary<string, string> row, string key, bool remove, out double value)
    {
        value = double.NaN;
        if (!row.TryGetValue(key, out var text))
            return false;
        value = XmlConvert.ToDouble(text);
        if (remove)
            row.Remove(key);
        return true;
    }
}
