using System.IO;

namespace Hi.MachiningSteps
{
    /// <summary>What the step removed from the workpiece, in brief.</summary>
    public struct SubstractionBrief
    {
        /// <summary>First byte of the binary form.</summary>
        public const byte BinMarker = 2;

        public SubstractionBrief(BinaryReader reader)
        {
            byte marker = reader.ReadByte();
            if (marker != BinMarker) throw new InvalidDataException($"substraction brief marker {marker} is not {BinMarker}.");
            IsTouched = reader.ReadBoolean();
            MillingForceBriefTag = reader.ReadByte();
            RemovalVolume_mm3 = reader.ReadDouble();
        }

        public bool IsTouched { get; set; }
        /// <summary>The <see cref="Hi.MillingForces.MillingForceBrief.Tag"/> of the step's brief.</summary>
        public byte MillingForceBriefTag { get; set; }
        public double RemovalVolume_mm3 { get; set; }

        /// <summary>Writes marker, touched flag, brief tag and removal volume.</summary>
        public readonly void WriteBin(BinaryWriter writer)
        {
            writer.Write(BinMarker);
            writer.Write(IsTouched);
            writer.Write(MillingForceBriefTag);
            writer.Write(RemovalVolume_mm3);
        }
    }
}
