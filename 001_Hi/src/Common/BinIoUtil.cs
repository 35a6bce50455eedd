using System;
using System.IO;
using Hi.Geom;

namespace Hi.Common
{
    /// <summary>Binary reading and writing helpers.</summary>
    public static class BinIoUtil
    {
        /// <summary>Reads an object from <paramref name="data"/> with a binary reader.</summary>
        public static T GetWithReader<T>(Func<BinaryReader, T> read, byte[] data)
        {
            using var stream = new MemoryStream(data, false);
            using var reader = new BinaryReader(stream);
            return read(reader);
        }

        /// <summary>Writes with a binary writer and returns the bytes written.</summary>
        public static byte[] GetBytes(Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream))
                write(writer);
            return stream.ToArray();
        }

        /// <summary>Reads a vector written by <see cref="WriteVec3d"/>: x, y, z as doubles.</summary>
        public static vec3d_t ReadVec3d(BinaryReader reader) => new(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());

        public static void WriteVec3d(BinaryWriter writer, vec3d_t v)
        {
            writer.Write(v.x);
            writer.Write(v.y);
            writer.Write(v.z);
        }
    }
}
