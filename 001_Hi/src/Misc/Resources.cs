namespace Hi.Misc;

/// <summary>Texts of the drawn bars.</summary>
public static class Resources
{
    public const string Mm = "mm";
    public const string Prev = "Prev";
}
