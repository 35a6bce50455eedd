namespace Hi.MillingForces;

/// <summary>The milling force of a step.</summary>
public class MillingForce
{
}

public interface IMillingForceAccessor
{
    MillingForce MillingForce { get; set; }
}

public interface IGetMillingForce
{
    MillingForce GetMillingForce();
}
