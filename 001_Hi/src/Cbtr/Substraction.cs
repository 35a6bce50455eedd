using System.IO;

namespace Hi.Cbtr
{
    /// <summary>
    /// What a step removed from the cube-tree workpiece. Binary form: step index (int32), kind (byte),
    /// removed volume (double), key count (int32), keys (int32 each).
    /// </summary>
    public sealed class Substraction
    {
        public Substraction(int stepIndex, byte kind, double volume_mm3, int[] keys)
        {
            StepIndex = stepIndex;
            Kind = kind;
            Volume_mm3 = volume_mm3;
            Keys = keys;
        }

        public Substraction(BinaryReader reader)
        {
            StepIndex = reader.ReadInt32();
            Kind = reader.ReadByte();
            Volume_mm3 = reader.ReadDouble();
            int count = reader.ReadInt32();
            if (count < 0) throw new InvalidDataException($"substraction key count {count} is negative.");
            Keys = new int[count];
            for (int i = 0; i < count; i++) Keys[i] = reader.ReadInt32();
        }

        public int StepIndex { get; }
        public byte Kind { get; }
        public double Volume_mm3 { get; }
        public int[] Keys { get; }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(StepIndex);
            writer.Write(Kind);
            writer.Write(Volume_mm3);
            writer.Write(Keys.Length);
            foreach (int key in Keys) writer.Write(key);
        }
    }
}
