namespace Hi.MillingForces.Fittings;

/// <summary>
/// Signal channels of a training sample or a measured shot, as bit flags. Bits 0 to 2 are the
/// forces and bits 3 to 5 the moments; the other names are the roles those channels play in the
/// training and setup-angle paths.
/// </summary>
[Flags]
public enum SampleFlag
{
    None = 0,
    ForceX = 1,
    ForceY = 2,
    ForceZ = 4,
    MomentX = 8,
    MomentY = 16,
    MomentZ = 32,
    Fx = ForceX,
    Fy = ForceY,
    Fz = ForceZ,
    Mx = MomentX,
    My = MomentY,
    Mz = MomentZ,
    /// <summary>Force pair that phase grouping aligns when no moment pair is given.</summary>
    Prec = ForceX,
    Load = ForceY,
    /// <summary>Bending-moment pair (bits 3 and 4) whose sign flips by half a turn on two flutes.</summary>
    EHR = MomentX,
    EOHR = MomentY,
    /// <summary>In-phase and out-of-phase force channels of the low-signal check.</summary>
    InPost = ForceX,
    OutPost = ForceY,
    /// <summary>Lateral channel of the setup-angle fit: YRipple is carried by MX, XRipple by MY.</summary>
    YRipple = MomentX,
    XRipple = MomentY,
    /// <summary>Setup-angle legs: end face (MX), neck (MY) and the spindle torque (MZ).</summary>
    End = MomentX,
    Neck = MomentY,
    SSA = MomentZ,
    /// <summary>A shot whose channel is not classified; it never enters training.</summary>
    Unknown = 64,
}
