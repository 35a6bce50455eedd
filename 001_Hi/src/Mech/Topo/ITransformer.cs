using Hi.Common.XmlUtils;

namespace Hi.Mech.Topo;

/// <summary>A fixed placement of one part's frame in another's, kept in the project file.</summary>
public interface ITransformer : IMakeXmlSource
{
}
