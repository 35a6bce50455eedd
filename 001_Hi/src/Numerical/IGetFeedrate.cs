namespace Hi.Numerical;

public interface IGetFeedrate
{
    /// <summary>Feedrate in mm/s.</summary>
    double GetFeedrate_mmds();
}

public interface IGetSpindleSpeed
{
    /// <summary>Spindle speed in rad/s.</summary>
    double GetSpindleSpeed_radds();
    SpindleDirection GetSpindleDirection();
}
