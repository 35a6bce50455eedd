using Hi.Common.XmlUtils;

namespace Hi.Machining;

/// <summary>The cutting part of a machining tool (a milling cutter or a freeform remover).</summary>
public interface ICutter : IMakeXmlSource
{
}
