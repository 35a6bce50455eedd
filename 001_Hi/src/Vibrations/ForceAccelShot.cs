using Hi.Geom;
using Hi.Mapping;
using Hi.MillingForces.Fittings;

namespace Hi.Vibrations;

/// <summary>
/// One dynamometer and accelerometer shot: forces (N), moments (N·m) and accelerations (g) at
/// its time code, with its channel classification.
/// </summary>
public class ForceAccelShot : ITimeShot
{
    public TimeSpan Timecode { get; set; }
    public double Fx_N { get; set; }
    public double Fy_N { get; set; }
    public double Fz_N { get; set; }
    public double Mx_Nm { get; set; }
    public double My_Nm { get; set; }
    public double Mz_Nm { get; set; }
    public double Ax_g { get; set; }
    public double Ay_g { get; set; }
    public double Az_g { get; set; }
    /// <summary>Probability that the shot survives outlier rejection, in [0, 1].</summary>
    public double SurviveProb { get; set; } = 1;
    /// <summary>Channel classification; <see cref="SampleFlag.Unknown"/> keeps the shot out of training.</summary>
    public SampleFlag SampleFlag { get; set; }
    /// <summary>True when the shot was interpolated rather than measured.</summary>
    public bool IsInterpolated { get; set; }

    public TimeSpan? Time => Timecode;
    public vec3d_t Force_N => new(Fx_N, Fy_N, Fz_N);
    public vec3d_t Moment_Nm => new(Mx_Nm, My_Nm, Mz_Nm);

    /// <summary>Channel-wise sum; with <see cref="Mul"/> it forms the linear interpolation of shots.</summary>
    public static ForceAccelShot Sum(ForceAccelShot a, ForceAccelShot b) => new()
    {
        Timecode = a.Timecode + b.Timecode,
        Fx_N = a.Fx_N + b.Fx_N, Fy_N = a.Fy_N + b.Fy_N, Fz_N = a.Fz_N + b.Fz_N,
        Mx_Nm = a.Mx_Nm + b.Mx_Nm, My_Nm = a.My_Nm + b.My_Nm, Mz_Nm = a.Mz_Nm + b.Mz_Nm,
        Ax_g = a.Ax_g + b.Ax_g, Ay_g = a.Ay_g + b.Ay_g, Az_g = a.Az_g + b.Az_g,
        SurviveProb = a.SurviveProb + b.SurviveProb,
        SampleFlag = a.SampleFlag | b.SampleFlag,
        IsInterpolated = true,
    };

    public static ForceAccelShot Mul(ForceAccelShot a, double s) => new()
    {
        Timecode = a.Timecode * s,
        Fx_N = a.Fx_N * s, Fy_N = a.Fy_N * s, Fz_N = a.Fz_N * s,
        Mx_Nm = a.Mx_Nm * s, My_Nm = a.My_Nm * s, Mz_Nm = a.Mz_Nm * s,
        Ax_g = a.Ax_g * s, Ay_g = a.Ay_g * s, Az_g = a.Az_g * s,
        SurviveProb = a.SurviveProb * s,
        SampleFlag = a.SampleFlag,
        IsInterpolated = true,
    };
}
