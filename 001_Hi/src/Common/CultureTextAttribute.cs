namespace Hi.Common;

/// <summary>
/// A translated text for one culture. Without <see cref="Key"/>, the key is the English name of
/// the member it stands on (its <c>DisplayName</c>, else its name with spaces between the words).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field,
    AllowMultiple = true)]
public sealed class CultureTextAttribute(string culture, string text) : Attribute
{
    /// <summary>Culture name, such as "ja" or "zh-Hant".</summary>
    public string Culture { get; } = culture;
    /// <summary>The translated text.</summary>
    public string Text { get; } = text;
    /// <summary>The English text this translates; null takes the member's English name.</summary>
    public string Key { get; set; }
}
