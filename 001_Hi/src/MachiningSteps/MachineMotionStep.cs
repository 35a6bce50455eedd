using System;
using System.IO;
using Hi.Common;
using Hi.Geom;

namespace Hi.MachiningSteps
{
    /// <summary>The machine motion of one step. Its binary core is <see cref="BinSize"/> bytes.</summary>
    public partial class MachineMotionStep
    {
        /// <summary>Bytes written by <see cref="WriteBin"/>.</summary>
        public const int BinSize = 117;

        public MachineMotionStep() { }

        /// <summary>Reads the binary core; the transforms come from the stored legs and the sequence matrices.</summary>
        public MachineMotionStep(BinaryReader reader, ProgramZeroLegs programZeroLegs, ref mat4d_t preOnWorkpiece, ref mat4d_t curOnWorkpiece)
        {
            ToolId = reader.ReadInt32();
            IsRapid = reader.ReadBoolean();
            BeginTimecode = new TimeSpan(reader.ReadInt64());
            EndTimecode = new TimeSpan(reader.ReadInt64());
            Feedrate_mmdmin = reader.ReadDouble();
            SpindleSpeed_rpm = reader.ReadDouble();
            PreProgramXyz = BinIoUtil.ReadVec3d(reader);
            ProgramXyz = BinIoUtil.ReadVec3d(reader);
            ProgramAbc_deg = BinIoUtil.ReadVec3d(reader);
            Distance_mm = reader.ReadDouble();
            ProgramZeroLegs = programZeroLegs;
            SeqOnWorkpieceGeomCoordinate = new SeqPair<mat4d_t>(preOnWorkpiece, curOnWorkpiece);
        }

        public int ToolId { get; set; }
        public bool IsRapid { get; set; }
        public TimeSpan BeginTimecode { get; set; }
        public TimeSpan EndTimecode { get; set; }
        public double Feedrate_mmdmin { get; set; }
        public double SpindleSpeed_rpm { get; set; }
        public vec3d_t PreProgramXyz { get; set; }
        public vec3d_t ProgramXyz { get; set; }
        public vec3d_t ProgramAbc_deg { get; set; }
        public double Distance_mm { get; set; }
        public ProgramZeroLegs ProgramZeroLegs { get; set; }
        /// <summary>Tool transforms on the workpiece geometry coordinate before and after the step; null when unknown.</summary>
        public SeqPair<mat4d_t> SeqOnWorkpieceGeomCoordinate { get; set; }
        /// <summary>Cutter location at the previous tooth pass.</summary>
        public dvec3d_t PreToothGeomCl { get; set; }
        /// <summary>Feed per tooth at the previous tooth pass; not positive when unknown.</summary>
        public double PreToothFeed_mm { get; set; }

        /// <summary>Writes the binary core (<see cref="BinSize"/> bytes).</summary>
        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(ToolId);
            writer.Write(IsRapid);
            writer.Write(BeginTimecode.Ticks);
            writer.Write(EndTimecode.Ticks);
            writer.Write(Feedrate_mmdmin);
            writer.Write(SpindleSpeed_rpm);
            BinIoUtil.WriteVec3d(writer, PreProgramXyz);
            BinIoUtil.WriteVec3d(writer, ProgramXyz);
            BinIoUtil.WriteVec3d(writer, ProgramAbc_deg);
            writer.Write(Distance_mm);
        }
    }
}
