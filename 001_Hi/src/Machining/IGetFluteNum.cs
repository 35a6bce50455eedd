namespace Hi.Machining;

public interface IGetFluteNum
{
    /// <summary>Number of flutes (teeth); 0 when unknown.</summary>
    int GetFluteNum();
}
