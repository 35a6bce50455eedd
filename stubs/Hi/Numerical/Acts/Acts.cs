// Stand-in for the machining engine's acts (Hi.Numerical.Acts): the instant motions that a session
// plays outside an NC program. The machining-session stand-in carries them out.
using Hi.Geom;

namespace Hi.Numerical.Acts;

/// <summary>One act that a machining session plays.</summary>
public interface IAct
{
}

/// <summary>Puts tool <see cref="ToolId"/> in the spindle without motion.</summary>
public sealed record ActToolingTeleport(int ToolId) : IAct;

/// <summary>Puts the tool at the cutter location <see cref="Cl"/> (point and axis) without motion.</summary>
public sealed record ActClTeleport(dvec3d_t Cl) : IAct;
