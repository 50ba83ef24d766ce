/*
 * Builds Nitro files in memory for the tests: File puts a 16-byte header in front of sections,
 * Section puts magic and size in front of a body, and Nclr, Ncgr, Nscr and Cebk write the bodies.
 * Reader wraps such bytes for the Glycerin constructors.
 */
using System;
using System.IO;

namespace GlycerinMapViewer.Tests
{
    // Writes the Nitro files that the tests read, as bytes.
    static class NitroBytes
    {
        public static byte[] Write(Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }

        public static BinaryReader Reader(byte[] data)
        {
            return new BinaryReader(new MemoryStream(data));
        }

        public static byte[] Section(string magic, byte[] body)
        {
            // The size counts the 8 header bytes, so a 4-byte body gives 12.
            return Write(w => { w.Write(magic.ToCharArray()); w.Write((uint)(body.Length + 8)); w.Write(body); });
        }

        public static byte[] File(string magic, params byte[][] sections)
        {
            // The size starts at the 16-byte header written below and adds each whole section.
            int size = 0x10;
            foreach (byte[] section in sections)
                size += section.Length;
            return Write(w =>
            {
                w.Write(magic.ToCharArray());
                // Written little-endian as FF FE 00 01.
                w.Write(0x0100FEFFu);
                w.Write(size);
                w.Write((ushort)0x10);
                w.Write((ushort)sections.Length);
                foreach (byte[] section in sections)
                    w.Write(section);
            });
        }

        public static byte[] Nclr(ushort format, ushort[] colours)
        {
            return File("RLCN", Section("TTLP", Write(w =>
            {
                // The 16 is where the colours start in the body: after 2 + 2 + 4 + 4 + 4 header
                // bytes; the size field counts 2 bytes a colour.
                w.Write(format); w.Write((ushort)0); w.Write(0u); w.Write((uint)colours.Length * 2); w.Write(16u);
                foreach (ushort colour in colours)
                    w.Write(colour);
            })));
        }

        public static byte[] Ncgr(uint format, short width, short height, byte[] data)
        {
            return File("RGCN", Section("RAHC", Write(w =>
            {
                // Seven header fields make 24 bytes, so the 0x18 offset points at the data that
                // follows them.
                w.Write(width); w.Write(height); w.Write(format); w.Write(0u); w.Write(0u);
                w.Write((uint)data.Length); w.Write(0x18u); w.Write(data);
            })));
        }

        public static byte[] Nscr(ushort width, ushort height, params ushort[] entries)
        {
            return File("RCSN", Section("NRCS", Write(w =>
            {
                // Width and height are in pixels here, so 16 by 8 with two entries is a row of two
                // tiles.
                w.Write(width); w.Write(height); w.Write(0u); w.Write((uint)entries.Length * 2);
                foreach (ushort entry in entries)
                    w.Write(entry);
            })));
        }

        // A cell bank: each cell a run of OAMs of three attribute words; partitions, if given, a start and a length a cell.
        public static byte[] Cebk(ushort[][] cells, int[] partitions)
        {
            return Section("KBEC", Write(w =>
            {
                int oamBytes = 0;
                foreach (ushort[] cell in cells)
                    oamBytes += cell.Length * 2;
                w.Write((short)cells.Length); w.Write((short)0); w.Write(0x18u); w.Write(0);
                // The cell table starts at 0x18, after this 24-byte header; with 8 bytes a cell
                // entry and the OAM words, the partition data follows at 0x18 + cells × 8 + OAM
                // bytes, or 0 means none.
                w.Write(partitions == null ? 0u : (uint)(0x18 + cells.Length * 8 + oamBytes)); w.Write(0L);
                int offset = 0;
                foreach (ushort[] cell in cells)
                {
                    // Three words make one OAM, and the offset, counted from the first OAM, moves
                    // on 6 bytes an OAM.
                    w.Write((ushort)(cell.Length / 3)); w.Write((ushort)0); w.Write(offset);
                    offset += cell.Length * 2;
                }
                foreach (ushort[] cell in cells)
                    foreach (ushort attribute in cell)
                        w.Write(attribute);
                if (partitions == null)
                    return;
                // The start and length pairs follow these two words, 8 bytes into the partition
                // data.
                w.Write(0u); w.Write(8u);
                foreach (int value in partitions)
                    w.Write(value);
            }));
        }
    }
}
