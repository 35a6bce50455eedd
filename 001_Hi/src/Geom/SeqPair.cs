namespace Hi.Geom;

/// <summary>A value before (<see cref="pre"/>) and after (<see cref="cur"/>) a step.</summary>
public class SeqPair<T>(T pre, T cur)
{
    public T pre = pre;
    public T cur = cur;
}
