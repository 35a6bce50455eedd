namespace Hi.Mech.Topo;

/// <summary>A named frame of the machine's topology (for example a workpiece's program zero).</summary>
public partial class Anchor
{
    public Anchor() { }

    public Anchor(string name)
    {
        Name = name;
    }

    public string Name { get; set; }

    public override string ToString() => Name;
}
