/*
 * Contract for writing bytes, 16- and 32-bit integers and floats to a positioned output, with Tell
 * and Seek to report and move the position.
 */
using System;
using System.IO;

namespace rage.ToolLib.Writer
{
    public interface IWriter : IDisposable
    {
        void Write(byte value);
        void Write(sbyte value);
        void Write(ushort value);
        void Write(short value);
        void Write(uint value);
        void Write(int value);
        void Write(float value);
        void Write(byte[] bytes);
        uint Tell();
        void Seek(long offset, SeekOrigin origin);
    }
}
