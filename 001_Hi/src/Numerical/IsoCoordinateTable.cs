namespace Hi.Numerical;

/// <summary>The ISO work coordinate offsets: 1 to 6 are G54 to G59, 7 and on are G54.1 P1 and on.</summary>
public class IsoCoordinateTable : Vec3dTable
{
    public IsoCoordinateTable() : base(Enumerable.Range(1, 6)) { }

    /// <summary>The NC word that selects the offset under <paramref name="index"/>.</summary>
    public string GetCoordinateString(int index)
        => index switch
        {
            >= 1 and <= 6 => $"G{53 + index}",
            > 6 => $"G54.1 P{index - 6}",
            _ => index.ToString(),
        };
}
