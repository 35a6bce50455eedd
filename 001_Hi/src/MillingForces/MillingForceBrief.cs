using System.IO;

namespace Hi.MillingForces
{
    /// <summary>The milling force of a step in brief.</summary>
    public sealed class MillingForceBrief
    {
        /// <summary><see cref="Tag"/> of a step that cut nothing.</summary>
        public const byte NoCutTag = 1;
        /// <summary><see cref="Tag"/> of a step that cut.</summary>
        public const byte CutTag = 2;

        public MillingForceBrief(byte tag, double maxForce_N, double meanPower_W)
        {
            Tag = tag;
            MaxForce_N = maxForce_N;
            MeanPower_W = meanPower_W;
        }

        /// <summary>Kind of the brief; the same value stands in the step's substraction brief.</summary>
        public byte Tag { get; }
        public double MaxForce_N { get; }
        public double MeanPower_W { get; }
        public bool IsNoCut => Tag == NoCutTag;

        /// <summary>Writes a presence byte and the tag (both 0 for null), then the values.</summary>
        public static void WriteBin(BinaryWriter writer, MillingForceBrief brief)
        {
            writer.Write(brief != null);
            writer.Write(brief?.Tag ?? (byte)0);
            if (brief == null) return;
            writer.Write(brief.MaxForce_N);
            writer.Write(brief.MeanPower_W);
        }

        public static MillingForceBrief ReadBin(BinaryReader reader)
        {
            bool present = reader.ReadBoolean();
            byte tag = reader.ReadByte();
            return present ? new MillingForceBrief(tag, reader.ReadDouble(), reader.ReadDouble()) : null;
        }
    }
}
