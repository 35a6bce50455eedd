namespace Hi.NcParsers;

/// <summary>The command an act was played from.</summary>
public interface ISentenceCarrier
{
}
