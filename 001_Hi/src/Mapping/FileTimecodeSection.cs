namespace Hi.Mapping;

/// <summary>A span of time in a measured-shot file.</summary>
public interface IFileTimeSection
{
    string RelFile { get; }
}

/// <summary>The shots of <paramref name="RelFile"/> from <paramref name="Begin"/> to <paramref name="End"/>.</summary>
public sealed record FileTimecodeSection(string RelFile, TimeSpan Begin, TimeSpan End) : IFileTimeSection;
