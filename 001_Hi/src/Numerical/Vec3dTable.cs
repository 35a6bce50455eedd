using System.Xml;
using System.Xml.Linq;
using Hi.Geom;

namespace Hi.Numerical;

/// <summary>A table of vectors by number, written as one element per row.</summary>
public class Vec3dTable : Dictionary<int, Vec3d>
{
    const string RowElement = "Row";
    const string IdAttribute = "Id";

    /// <summary>A table with zero vectors under <paramref name="ids"/>.</summary>
    public Vec3dTable(IEnumerable<int> ids)
    {
        foreach (var id in ids)
            this[id] = new Vec3d(0, 0, 0);
    }

    /// <summary>Reads the rows of <paramref name="src"/>; they replace the table's rows.</summary>
    public void Read(XElement src)
    {
        Clear();
        foreach (var e in src.Elements(RowElement))
            this[XmlConvert.ToInt32(e.Attribute(IdAttribute).Value)] = Machining.ModelXml.Vec(e);
    }

    public XElement ToXml(string name)
        => new(name, this.OrderBy(x => x.Key).Select(x =>
            new XElement(RowElement, new XAttribute(IdAttribute, x.Key), Machining.ModelXml.Vec(RowElement, x.Value).Attributes())));
}
