namespace Hi.Geom;

/// <summary>Something a triangle mesh can be had from.</summary>
public interface IGetStl
{
    /// <summary>The mesh, or null when there is none.</summary>
    Stl GetStl();
}
