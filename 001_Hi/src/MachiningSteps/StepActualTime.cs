using System;
using System.IO;

namespace Hi.MachiningSteps
{
    /// <summary>The measured time span of a step. Its binary form is <see cref="BinSize"/> bytes.</summary>
    public sealed class StepActualTime
    {
        public const int BinSize = 20;
        /// <summary>First byte of the binary form.</summary>
        public const byte BinMarker = 1;

        public StepActualTime(TimeSpan begin, TimeSpan end, byte source = 0, ushort sampleCount = 0)
        {
            Begin = begin;
            End = end;
            Source = source;
            SampleCount = sampleCount;
        }

        public StepActualTime(BinaryReader reader)
        {
            byte marker = reader.ReadByte();
            if (marker != BinMarker) throw new InvalidDataException($"actual time marker {marker} is not {BinMarker}.");
            Source = reader.ReadByte();
            SampleCount = reader.ReadUInt16();
            Begin = new TimeSpan(reader.ReadInt64());
            End = new TimeSpan(reader.ReadInt64());
        }

        public TimeSpan Begin { get; }
        public TimeSpan End { get; }
        /// <summary>Where the time came from (0 unknown).</summary>
        public byte Source { get; }
        /// <summary>Number of measured samples the time rests on.</summary>
        public ushort SampleCount { get; }

        public void WriteBin(BinaryWriter writer)
        {
            writer.Write(BinMarker);
            writer.Write(Source);
            writer.Write(SampleCount);
            writer.Write(Begin.Ticks);
            writer.Write(End.Ticks);
        }
    }
}
