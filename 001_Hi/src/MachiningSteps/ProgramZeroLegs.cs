using Hi.Geom;

namespace Hi.MachiningSteps
{
    /// <summary>The two transforms between the program zero and the workpiece geometry coordinate.</summary>
    public sealed class ProgramZeroLegs
    {
        public ProgramZeroLegs(mat4d_t programZeroToWorkpieceGeomMat4d, mat4d_t workpieceGeomToProgramZeroMat4d)
        {
            ProgramZeroToWorkpieceGeomMat4d = programZeroToWorkpieceGeomMat4d;
            WorkpieceGeomToProgramZeroMat4d = workpieceGeomToProgramZeroMat4d;
        }

        public mat4d_t ProgramZeroToWorkpieceGeomMat4d { get; }

        public mat4d_t WorkpieceGeomToProgramZeroMat4d { get; }
    }
}
