namespace Hi.Mapping;

/// <summary>One measured shot laid onto a machining step.</summary>
public interface ITimeShot
{
}
