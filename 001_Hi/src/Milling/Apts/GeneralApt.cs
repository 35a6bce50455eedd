namespace Hi.Milling.Apts;

/// <summary>
/// A cutter shape given by the seven APT parameters (written here with only the members the cloud
/// lease client and its shape key read; the model issue owns the full type).
/// </summary>
public class GeneralApt
{
    public double Diameter_mm { get; set; }
    public double Rc_mm { get; set; }
    public double Rr_mm { get; set; }
    public double Rz_mm { get; set; }
    public double Alpha_deg { get; set; }
    public double Beta_deg { get; set; }
    public double FluteHeight_mm { get; set; }
}
