using System;
using System.IO;

namespace GARSALIA.Core
{
    /// <summary>
    /// Names a type that crosses the host/add-in boundary through a BlurSerializer, with the
    /// version of its layout.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class BlurAttribute : Attribute
    {
        public string Name { get; }
        public int Version { get; }

        public BlurAttribute(string name, int version)
        {
            Name = name;
            Version = version;
        }
    }

    /// <summary>
    /// A type that writes itself into a BlurSerializer; it reads itself back through a
    /// constructor that takes the serializer.
    /// </summary>
    public interface IBlurSerializable
    {
        void Serialize(BlurSerializer s);
    }

    /// <summary>
    /// Writes and reads values in a compact binary form over a stream. Arrays are written as
    /// their length followed by their raw elements, so only arrays of primitive types are
    /// accepted.
    /// </summary>
    public class BlurSerializer
    {
        private readonly Stream stream;

        public BlurSerializer(Stream stream)
        {
            this.stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public void Write<T>(T[] values) where T : struct
        {
            var writer = new BinaryWriter(stream);
            if (values == null)
            {
                writer.Write(-1);
                return;
            }
            var bytes = new byte[Buffer.ByteLength(values)];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            writer.Write(values.Length);
            writer.Write(bytes);
            writer.Flush();
        }

        public T[] ReadArray<T>() where T : struct
        {
            var reader = new BinaryReader(stream);
            int length = reader.ReadInt32();
            if (length < 0)
            {
                return null;
            }
            var values = new T[length];
            int byteLength = Buffer.ByteLength(values);
            byte[] bytes = reader.ReadBytes(byteLength);
            if (bytes.Length != byteLength)
            {
                throw new EndOfStreamException("The stream ended inside an array of " + length + " " + typeof(T).Name + " values.");
            }
            Buffer.BlockCopy(bytes, 0, values, 0, byteLength);
            return values;
        }
    }
}
