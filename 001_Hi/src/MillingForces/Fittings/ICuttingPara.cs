using Hi.Common;
using Hi.Common.XmlUtils;

namespace Hi.MillingForces.Fittings;

/// <summary>
/// A cutting-force model given as a vector of coefficients ("elements"). The fitting code reads
/// and writes the coefficients by index.
/// </summary>
public interface ICuttingPara : INameNote, IMakeXmlSource
{
    /// <summary>Number of coefficients.</summary>
    int ElementNum { get; }

    /// <summary>Number of distinct flute forms the coefficients are given for.</summary>
    int FluteFormNum { get; set; }

    int PhysicsModelVersion { get; set; }

    double GetElementByIndex(int index);

    void SetElementByIndex(int index, double value);

    /// <summary>A parameter of the same type and shape with every coefficient zero.</summary>
    ICuttingPara CloneTemplate();

    /// <summary>One parameter per coefficient, with that coefficient 1 and the others 0.</summary>
    List<ICuttingPara> GenUnitParas();
}
