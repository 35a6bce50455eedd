using System.Xml.Linq;
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>A named material; its files carry the extension <see cref="XName"/>.</summary>
public class WorkpieceMaterial : StructureMaterial
{
    /// <summary>
    /// The new XName and Reg hide the base members, so the static type used at the call decides
    /// which name is registered.
    /// </summary>
    public static new string XName => nameof(WorkpieceMaterial);

    public static new void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (c, d, e, f, g) => new WorkpieceMaterial(c, d));
    }

    public WorkpieceMaterial() { }

    public WorkpieceMaterial(XElement src, string baseDirectory) : base(src, baseDirectory) { }

    /// <summary>
    /// Instances report this name instead of StructureMaterial's.
    /// </summary>
    protected override string ElementName => XName;
}
