using System;
using System.IO;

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
    }
}
