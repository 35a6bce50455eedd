namespace Hi.Common.CsvUtils;

/// <summary>An item written as one CSV row: column name to cell text.</summary>
public interface IGetCsvDictionary
{
    Dictionary<string, string> GetCsvDictionary();
}
