namespace Hi.MachiningProcs;

/// <summary>
/// A step colour tree registered under a key: the tree and its compiled form, recompiled when the
/// absent step keys change (see <see cref="NamedStepColorTree"/>).
/// </summary>
internal sealed class StepColorTreeRegistration
{
    private readonly NamedStepColorTree named;

    public StepColorTreeRegistration(string key, StepColorTree tree, CompiledStepColorTree compiled, Func<IReadOnlySet<string>> absentKeys)
    {
        named = new NamedStepColorTree(key, tree, compiled, absentKeys);
    }

    public string GetKey() => named.Name;

    public StepColorTree GetTree() => named.Tree;

    public CompiledStepColorTree GetCompiled() => named.Compiled;

    public void Update(StepColorTree tree, CompiledStepColorTree compiled) => named.Update(tree, compiled);
}
