namespace Hi.MachiningSteps;

/// <summary>
/// Reads one step property of a <typeparamref name="T"/>: as a quantity, as a non-quantity
/// value, or as a resident quantity kept on the object.
/// </summary>
public class PropertyAccess<T>
{
    public PropertyAccess(PresentAttribute presentAttribute,
        Func<T, double?> getQuantityFunc = null,
        Func<T, object> getNonQuantityFunc = null,
        Func<T, double?> residentQuantityFunc = null)
    {
        PresentAttribute = presentAttribute;
        GetQuantityFunc = getQuantityFunc;
        GetNonQuantityFunc = getNonQuantityFunc;
        ResidentQuantityFunc = residentQuantityFunc;
    }

    public PresentAttribute PresentAttribute { get; set; }
    /// <summary>Reads the value as a quantity; null when the property has none.</summary>
    public Func<T, double?> GetQuantityFunc { get; }
    /// <summary>Reads a value that is no quantity; null when the property is a quantity.</summary>
    public Func<T, object> GetNonQuantityFunc { get; }
    /// <summary>Reads the quantity already held by the object without computing it.</summary>
    public Func<T, double?> ResidentQuantityFunc { get; }
}
