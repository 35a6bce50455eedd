namespace Hi.Coloring;

/// <summary>A guide that colours drawn items.</summary>
public interface IColorGuide
{
}

public interface IColorGuideProperty
{
    IColorGuide ColorGuide { get; set; }
}
