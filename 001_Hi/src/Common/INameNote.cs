namespace Hi.Common;

/// <summary>An object that carries a display name and a free note.</summary>
public interface INameNote
{
    string Name { get; set; }
    string Note { get; set; }
}
