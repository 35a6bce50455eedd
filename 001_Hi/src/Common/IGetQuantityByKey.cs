namespace Hi.Common;

/// <summary>An item whose quantities are read by key; NaN where it has none.</summary>
public interface IGetQuantityByKey
{
    double GetQuantityByKey(string key);
}
