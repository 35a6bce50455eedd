using Hi.Common.XmlUtils;

namespace Hi.Geom;

/// <summary>A geometry source that is kept in the project file and gives a mesh.</summary>
public interface IStlSource : IGetStl, IMakeXmlSource
{
}
