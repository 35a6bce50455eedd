using Hi.MachiningSteps;

namespace Hi.Coloring;

/// <summary>Colour guides by step-property key, one of them selected for drawing.</summary>
public class DictionaryColorGuide
{
    public Dictionary<string, object> KeyToColorGuide { get; set; } = new();

    public string SelectedKey { get; set; }

    public object SelectedColorGuide { get; private set; }

    /// <summary>Takes the guide of <see cref="SelectedKey"/> from the dictionary again.</summary>
    public void RefreshSelectedColorGuide()
        => SelectedColorGuide = SelectedKey != null && KeyToColorGuide.TryGetValue(SelectedKey, out var guide) ? guide : null;
}

/// <summary>Colours a step by the category that a function gives it, one hue per category id.</summary>
public class FuncDiscreteColorGuide(Func<MachiningStep, string, int?> getCategory, IReadOnlyDictionary<int, double> idHues)
{
    /// <summary>The category of a step under a step-property key.</summary>
    public Func<MachiningStep, string, int?> GetCategory { get; } = getCategory;

    /// <summary>Hue (0 to 1) by category id.</summary>
    public IReadOnlyDictionary<int, double> IdHues { get; } = idHues;
}
