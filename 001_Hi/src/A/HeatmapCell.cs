namespace A;

/// <summary>One cell of a <see cref="HeatmapMatrix"/>; the grid holds its cells, nothing reads them yet.</summary>
internal sealed class HeatmapCell
{
}
