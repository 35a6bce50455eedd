using System.Collections.Generic;
using System.IO;
using Hi.Common;

namespace Hi.Milling.Engagements
{
    /// <summary>
    /// The engagement of the cutter in a step, by layer: the bottom layers and the side layers, each
    /// keyed by its position on the cutter. Binary form: the radial interval (double), then the bottom
    /// and the side layers, each as a count (int32) and per layer its key (double) and its
    /// <see cref="EngagementLayer"/>.
    /// </summary>
    public sealed class LayerMillingEngagement
    {
        public LayerMillingEngagement() { }

        public LayerMillingEngagement(BinaryReader reader)
        {
            RInterval = reader.ReadDouble();
            BottomEngagements = ReadLayers(reader);
            SideEngagements = ReadLayers(reader);
        }

        public double RInterval { get; set; }
        public SortedList<double, EngagementLayer> BottomEngagements { get; set; }
        public SortedList<double, EngagementLayer> SideEngagements { get; set; }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(RInterval);
            WriteLayers(writer, BottomEngagements);
            WriteLayers(writer, SideEngagements);
        }

        static SortedList<double, EngagementLayer> ReadLayers(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var layers = new SortedList<double, EngagementLayer>(count);
            for (int i = 0; i < count; i++)
                layers.Add(reader.ReadDouble(), new EngagementLayer(reader));
            return layers;
        }

        static void WriteLayers(BinaryWriter writer, SortedList<double, EngagementLayer> layers)
        {
            writer.Write(layers.Count);
            foreach (var (key, layer) in layers)
            {
                writer.Write(key);
                layer.WriteBin(writer);
            }
        }
    }

    /// <summary>
    /// One layer of an engagement: its thickness and the angle ranges (rad) over which the cutter
    /// engages. Binary form: the thickness (double), the range count (int32), then each range's min and
    /// max (doubles).
    /// </summary>
    public sealed class EngagementLayer
    {
        public EngagementLayer() { }

        public EngagementLayer(BinaryReader reader)
        {
            Dv = reader.ReadDouble();
            int count = reader.ReadInt32();
            Ranges = new List<Range<double>>(count);
            for (int i = 0; i < count; i++)
                Ranges.Add(new Range<double>(reader.ReadDouble(), reader.ReadDouble()));
        }

        public double Dv { get; set; }
        public List<Range<double>> Ranges { get; set; }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(Dv);
            writer.Write(Ranges.Count);
            foreach (var range in Ranges)
            {
                writer.Write(range.Min);
                writer.Write(range.Max);
            }
        }
    }
}
