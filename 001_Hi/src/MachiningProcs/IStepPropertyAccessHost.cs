using System.Diagnostics.CodeAnalysis;

namespace Hi.MachiningProcs;

/// <summary>Holds the step properties, among them the step colour trees.</summary>
public interface IStepPropertyAccessHost
{
    /// <summary>True when <paramref name="key"/> names a step colour tree.</summary>
    bool IsStepColorTreeKey(string key);

    /// <summary>The compiled step colour tree under <paramref name="key"/>.</summary>
    bool TryGetStepColorTree(string key, [NotNullWhen(true)] out CompiledStepColorTree? compiled);
}
