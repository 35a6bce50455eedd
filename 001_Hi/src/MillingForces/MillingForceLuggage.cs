using System;
using System.IO;
using Hi.Common;
using Hi.Geom;

namespace Hi.MillingForces
{
    /// <summary>
    /// The per-sample milling forces of a step. Binary form: step index and sample count (int32 each),
    /// then per sample three vectors of three doubles (72 bytes).
    /// </summary>
    public sealed class MillingForceLuggage
    {
        public MillingForceLuggage(int stepIndex, vec3d_t[] forcesToTool_N, vec3d_t[] momentsToTool_Nm, vec3d_t[] forcesToWorkpiece_N)
        {
            StepIndex = stepIndex;
            CuttingForcesToToolOnToolRunningCoordinate_N = forcesToTool_N;
            MomentsToToolOnToolRunningCoordinate_Nm = momentsToTool_Nm;
            CuttingForcesToWorkpieceOnProgramCoordinate_N = forcesToWorkpiece_N;
        }

        public MillingForceLuggage(BinaryReader reader)
        {
            StepIndex = reader.ReadInt32();
            int count = reader.ReadInt32();
            // A negative count is refused before any allocation, but a large count is not bounded.
            if (count < 0) throw new InvalidDataException($"milling force luggage sample count {count} is negative.");
            CuttingForcesToToolOnToolRunningCoordinate_N = new vec3d_t[count];
            MomentsToToolOnToolRunningCoordinate_Nm = new vec3d_t[count];
            CuttingForcesToWorkpieceOnProgramCoordinate_N = new vec3d_t[count];
            // The three vectors of a sample are interleaved, in the same order WriteBin uses.
            for (int i = 0; i < count; i++)
            {
                CuttingForcesToToolOnToolRunningCoordinate_N[i] = BinIoUtil.ReadVec3d(reader);
                MomentsToToolOnToolRunningCoordinate_Nm[i] = BinIoUtil.ReadVec3d(reader);
                CuttingForcesToWorkpieceOnProgramCoordinate_N[i] = BinIoUtil.ReadVec3d(reader);
            }
        }

        /// <summary>A luggage of <paramref name="count"/> zero samples, for a step that cut nothing.</summary>
        public static MillingForceLuggage NoCut(int count) => new(0, new vec3d_t[count], new vec3d_t[count], new vec3d_t[count]);

        public int StepIndex { get; set; }
        public vec3d_t[] CuttingForcesToToolOnToolRunningCoordinate_N { get; }
        public vec3d_t[] MomentsToToolOnToolRunningCoordinate_Nm { get; }
        public vec3d_t[] CuttingForcesToWorkpieceOnProgramCoordinate_N { get; }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(StepIndex);
            // The count comes from the first array, so the other two must be at least that long or
            // indexing throws. For example, 10 samples take 8 + 10 × 72 = 728 bytes.
            writer.Write(CuttingForcesToToolOnToolRunningCoordinate_N.Length);
            for (int i = 0; i < CuttingForcesToToolOnToolRunningCoordinate_N.Length; i++)
            {
                BinIoUtil.WriteVec3d(writer, CuttingForcesToToolOnToolRunningCoordinate_N[i]);
                BinIoUtil.WriteVec3d(writer, MomentsToToolOnToolRunningCoordinate_Nm[i]);
                BinIoUtil.WriteVec3d(writer, CuttingForcesToWorkpieceOnProgramCoordinate_N[i]);
            }
        }
    }
}
