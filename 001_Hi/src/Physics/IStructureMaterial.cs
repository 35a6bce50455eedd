using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.Physics;

/// <summary>A material a solid part (shank, flute, coating, workpiece) is made of.</summary>
public interface IStructureMaterial : INameNote, IMakeXmlSource
{
}
