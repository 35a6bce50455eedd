using System;
using System.Collections.Generic;
using System.IO;

namespace Hi.MachiningSteps
{
    /// <summary>One machining step. Other parts of the library add their members in their own files.</summary>
    public partial class MachiningStep
    {
        /// <summary>A pair of keys that collided during the step.</summary>
        public readonly record struct CollidedKeyPair(long KeyA, long KeyB)
        {
            /// <summary>Writes the count (0 for none) and then each pair.</summary>
            public static void WriteBin(BinaryWriter writer, IReadOnlyList<CollidedKeyPair> pairs)
            {
                int count = pairs?.Count ?? 0;
                writer.Write(count);
                for (int i = 0; i < count; i++)
                {
                    writer.Write(pairs[i].KeyA);
                    writer.Write(pairs[i].KeyB);
                }
            }

            /// <summary>Reads what <see cref="WriteBin"/> wrote; null when there is no pair.</summary>
            public static CollidedKeyPair[] ReadBin(BinaryReader reader)
            {
                int count = reader.ReadInt32();
                if (count < 0) throw new InvalidDataException($"collided key pair count {count} is negative.");
                if (count == 0) return null;
                var pairs = new CollidedKeyPair[count];
                for (int i = 0; i < count; i++)
                    pairs[i] = new CollidedKeyPair(reader.ReadInt64(), reader.ReadInt64());
                return pairs;
            }
        }
    }
}
