using System.Globalization;
using System.Xml.Linq;
using Hi.Common.XmlUtils;
using Hi.Machining;

namespace Hi.MillingForces.Fittings;

/// <summary>
/// The shared body of the cutting parameters: <see cref="ElementsPerForm"/> coefficients for
/// each of <see cref="FluteFormNum"/> flute forms, with a name and a note.
/// </summary>
public abstract class CoefficientCuttingPara : ICuttingPara
{
    protected CoefficientCuttingPara()
    {
        Elements = new double[ElementsPerForm];
    }

    /// <summary>Reads the common elements; <paramref name="src"/> may be null.</summary>
    protected CoefficientCuttingPara(XElement src) : this()
    {
        if (src == null)
            return;
        Name = ModelXml.Str(src, nameof(Name), Name);
        Note = ModelXml.Str(src, nameof(Note), Note);
        PhysicsModelVersion = ModelXml.Int(src, nameof(PhysicsModelVersion), PhysicsModelVersion);
        FluteFormNum = ModelXml.Int(src, nameof(FluteFormNum), FluteFormNum);
        if (src.Element(nameof(Elements)) is { } e)
        {
            var values = e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            Array.Copy(values, Elements, Math.Min(values.Length, Elements.Length));
        }
    }

    /// <summary>The element name of the concrete type.</summary>
    protected abstract string ElementName { get; }

    /// <summary>Coefficients per flute form.</summary>
    protected abstract int ElementsPerForm { get; }

    /// <summary>A new parameter of the same type and shape with zero coefficients.</summary>
    protected abstract CoefficientCuttingPara NewEmpty();

    public virtual XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new(ElementName,
            ModelXml.Text(nameof(Name), Name),
            ModelXml.Text(nameof(Note), Note),
            new XElement(nameof(PhysicsModelVersion), PhysicsModelVersion),
            new XElement(nameof(FluteFormNum), FluteFormNum),
            new XElement(nameof(Elements), string.Join(" ", Elements.Select(v => v.ToString("R", CultureInfo.InvariantCulture)))));

    public string Name { get; set; }
    public string Note { get; set; }
    public int PhysicsModelVersion { get; set; } = 1;

    /// <summary>Changing the form count keeps the leading coefficients and zero-fills the rest.</summary>
    public int FluteFormNum
    {
        get => fluteFormNum;
        set
        {
            fluteFormNum = Math.Max(1, value);
            var elements = Elements;
            Array.Resize(ref elements, fluteFormNum * ElementsPerForm);
            Elements = elements;
        }
    }
    int fluteFormNum = 1;

    public double[] Elements { get; private set; }

    public int ElementNum => Elements.Length;

    public double GetElementByIndex(int index) => Elements[index];

    public void SetElementByIndex(int index, double value) => Elements[index] = value;

    public ICuttingPara CloneTemplate()
    {
        var dst = NewEmpty();
        dst.FluteFormNum = FluteFormNum;
        dst.PhysicsModelVersion = PhysicsModelVersion;
        return dst;
    }

    public List<ICuttingPara> GenUnitParas()
    {
        var list = new List<ICuttingPara>(ElementNum);
        for (int i = 0; i < ElementNum; i++)
        {
            var p = CloneTemplate();
            p.SetElementByIndex(i, 1);
            list.Add(p);
        }
        return list;
    }

    public override string ToString() => Name ?? ElementName;
}
