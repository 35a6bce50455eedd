namespace Hi.Common.XmlUtils;

public static class XmlUtility
{
    /// <summary>
    /// A C# type name as an XML element name: generic brackets and separators, which XML names
    /// cannot hold, become underscores ("List&lt;int&gt;" gives "List_int_").
    /// </summary>
    public static string TypeNameFromCSharpToXml(string name)
        => name == null ? null : string.Concat(name.Select(c => c is '<' or '>' or ',' or ' ' or '`' ? '_' : c));
}
