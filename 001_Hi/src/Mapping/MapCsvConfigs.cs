using System.Reflection;
using System.Xml.Linq;

namespace Hi.Mapping;

/// <summary>
/// Column names of a CSV file of measured values, written to XML as elements of their property
/// names; a missing element keeps the default.
/// </summary>
public abstract class MapCsvConfig
{
    protected void ReadFrom(XElement src)
    {
        foreach (var property in TagProperties)
            if (src?.Element(property.Name) is { } element)
                property.SetValue(this, element.Value);
    }

    protected XElement MakeXmlSource(string xName)
        => new(xName, TagProperties.Select(p => new XElement(p.Name, p.GetValue(this))));

    private PropertyInfo[] TagProperties => GetType().GetProperties()
        .Where(p => p.PropertyType == typeof(string) && p.CanWrite).ToArray();
}

/// <summary>Columns of a CSV file that holds one value set per step (file, line, times).</summary>
public class MapSingleCsvConfig : MapCsvConfig
{
    public static string XName => nameof(MapSingleCsvConfig);

    public MapSingleCsvConfig() { }

    public MapSingleCsvConfig(XElement src) => ReadFrom(src);

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => MakeXmlSource(XName);

    public string FileNoTag { get; set; } = "FileNo";
    public string LineNoTag { get; set; } = "LineNo";
    public string ActualTimeTag { get; set; } = "ActualTime";
    public string ActualTimecodeTag { get; set; } = "ActualTimecode";
    public string ActualDateTimeTag { get; set; } = "ActualDateTime";
    public string SimTimeTag { get; set; } = "SimTime";
    public string MachineCoordinatePrefix { get; set; } = "Mc";
}

/// <summary>Columns of a CSV file that holds a time series of forces, moments and accelerations.</summary>
public class MapSeriesCsvConfig : MapCsvConfig
{
    public static string XName => nameof(MapSeriesCsvConfig);

    public MapSeriesCsvConfig() { }

    public MapSeriesCsvConfig(XElement src) => ReadFrom(src);

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => MakeXmlSource(XName);

    public string TimeTag { get; set; } = "Time";
    public string FxTag { get; set; } = "Fx";
    public string FyTag { get; set; } = "Fy";
    public string FzTag { get; set; } = "Fz";
    public string MxTag { get; set; } = "Mx";
    public string MyTag { get; set; } = "My";
    public string MzTag { get; set; } = "Mz";
    public string AxTag { get; set; } = "Ax";
    public string AyTag { get; set; } = "Ay";
    public string AzTag { get; set; } = "Az";
}
