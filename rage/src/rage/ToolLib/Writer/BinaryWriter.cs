/*
 * Writes numbers to a stream in a byte order fixed at construction. Each 16- or 32-bit value is
 * encoded into a fresh array by BinaryPrimitives and goes out through Write(byte[]). Signed values
 * and floats are reinterpreted as the unsigned type of the same width, so their bits are written
 * unchanged. Tell and Seek work directly on the stream's position.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace rage.ToolLib.Writer
{
    /// <summary>
    /// Writes numbers in the platform's byte order: big endian when asked, else little endian.
    /// </summary>
    public class BinaryWriter : IWriter
    {
        private readonly Stream m_stream;
        private readonly bool m_bigEndian;

        public BinaryWriter(Stream stream, bool bigEndian)
        {
            m_stream = stream;
            m_bigEndian = bigEndian;
        }

        public void Write(byte value)
        {
            m_stream.WriteByte(value);
        }

        public void Write(sbyte value)
        {
            m_stream.WriteByte((byte)value);
        }

        public void Write(ushort value)
        {
            // Example: 0x1234 is written as bytes 12 34 in big endian and as 34 12 in little
            // endian.
            byte[] bytes = new byte[2];
            if (m_bigEndian)
                BinaryPrimitives.WriteUInt16BigEndian(bytes, value);
            else
                BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
            Write(bytes);
        }

        public void Write(short value)
        {
            // This cast keeps the bits, so -2 is written as 0xFFFE.
            Write((ushort)value);
        }

        public void Write(uint value)
        {
            byte[] bytes = new byte[4];
            if (m_bigEndian)
                BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            else
                BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
            Write(bytes);
        }

        public void Write(int value)
        {
            Write((uint)value);
        }

        public void Write(float value)
        {
            // Writes the IEEE 754 bit pattern, so 1.0f goes out as 0x3F800000 in the chosen order.
            Write(BitConverter.SingleToUInt32Bits(value));
        }

        public void Write(byte[] bytes)
        {
            m_stream.Write(bytes, 0, bytes.Length);
        }

        public uint Tell()
        {
            // A position above uint.MaxValue does not fit in the result and wraps.
            return (uint)m_stream.Position;
        }

        public void Seek(long offset, SeekOrigin origin)
        {
            m_stream.Seek(offset, origin);
        }

        public void Dispose()
        {
            // Disposing this writer also disposes the stream it was given.
            m_stream.Dispose();
        }
    }
}
