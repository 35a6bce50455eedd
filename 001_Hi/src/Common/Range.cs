namespace Hi.Common;

/// <summary>A closed range from <see cref="Min"/> to <see cref="Max"/>.</summary>
public record Range<T>(T Min, T Max);
