/*
 * Parses a label section into an indexed string array: a table of 32-bit offsets, followed by
 * zero-terminated strings that the offsets point into.
 */
using System.Collections.Generic;
using System.IO;

namespace Glycerin
{
    public class LABL : NitroSection
    {
        private string[] names;

        public string this[int index]
        {
            get
            {
                return names[index];
            }
        }

        public int Count
        {
            get { return names.Length; }
        }

        public LABL(BinaryReader reader)
            : base(reader, "LBAL")
        {
            long pos = reader.BaseStream.Position - 8;
            List<uint> offsets = new List<uint>();
            uint nextOffset = reader.ReadUInt32();
            // The first value that is not below SectionSize is taken as the start of the strings
            // rather than another offset.
            while (nextOffset < SectionSize)
            {
                offsets.Add(nextOffset);
                nextOffset = reader.ReadUInt32();
            }
            // Steps back over that value so basePos is the start of the string area that all
            // offsets count from.
            reader.BaseStream.Position -= 4;
            names = new string[offsets.Count];
            long basePos = reader.BaseStream.Position;
            for (int i = 0; i < names.Length; i++)
            {
                reader.BaseStream.Position = basePos + offsets[i];
                names[i] = Utils.Read0TerminatedString(reader);
            }
            // pos is 8 bytes before where the base constructor left the reader, so this lands at
            // the end of the section by its declared size.
            reader.BaseStream.Position = pos + SectionSize;
        }

        public override string ToString()
        {
            string labl = "LABL: " + names.Length + " labels;\n";
            foreach (string s in names)
                labl += s + ", ";
            return labl;
        }
    }
}
