using System.IO;

namespace Hi.Milling.Engagements
{
    /// <summary>
    /// The engagement of the cutter per axial layer in a step. Binary form: layer count (int32), then per
    /// layer its height, entry angle and exit angle (doubles).
    /// </summary>
    public sealed class LayerMillingEngagement
    {
        public LayerMillingEngagement(double[] layerZ_mm, double[] entryAngles_rad, double[] exitAngles_rad)
        {
            LayerZ_mm = layerZ_mm;
            EntryAngles_rad = entryAngles_rad;
            ExitAngles_rad = exitAngles_rad;
        }

        public LayerMillingEngagement(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            if (count < 0) throw new InvalidDataException($"engagement layer count {count} is negative.");
            LayerZ_mm = new double[count];
            EntryAngles_rad = new double[count];
            ExitAngles_rad = new double[count];
            for (int i = 0; i < count; i++)
            {
                LayerZ_mm[i] = reader.ReadDouble();
                EntryAngles_rad[i] = reader.ReadDouble();
                ExitAngles_rad[i] = reader.ReadDouble();
            }
        }

        public double[] LayerZ_mm { get; }
        public double[] EntryAngles_rad { get; }
        public double[] ExitAngles_rad { get; }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(LayerZ_mm.Length);
            for (int i = 0; i < LayerZ_mm.Length; i++)
            {
                writer.Write(LayerZ_mm[i]);
                writer.Write(EntryAngles_rad[i]);
                writer.Write(ExitAngles_rad[i]);
            }
        }
    }
}
