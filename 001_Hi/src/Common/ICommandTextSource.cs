namespace Hi.Common;

/// <summary>
/// Texts of one culture, looked up by their English text; a missing entry gives null.
/// </summary>
public interface ICommandTextSource
{
    string this[string english] { get; }
}
