namespace Hi.Numerical;

/// <summary>How the coolant is applied during a step.</summary>
public enum CoolantMode
{
    Off,
    Completely,
}
