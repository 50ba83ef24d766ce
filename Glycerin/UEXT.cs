/*
 * Reads a section holding one 32-bit value, then moves the reader to the section's end using its
 * declared size.
 */
using System.IO;

namespace Glycerin
{
    public class UEXT : NitroSection
    {
        uint value;
        public uint Value
        {
            get { return value; }
        }

        public UEXT(BinaryReader reader)
            : base(reader, "TXEU")
        {
            long pos = reader.BaseStream.Position - 8;
            value = reader.ReadUInt32();
            reader.BaseStream.Position = pos + SectionSize;
        }
    }
}
