/*
 * Checks the Glycerin readers against byte files that NitroBytes builds in memory: the NDS header
 * printout, NANR frame logging, NCLR colours, NCGR tiles, NSCR entries, NCER sections, OAM
 * attributes and cell partitions, and the refusal of a wrong magic. Tests that print go through
 * CaptureConsole, and the NANR test also writes through the static Logger.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Glycerin;
using Glycerin.Graphics2D;
using Xunit;
using static GlycerinMapViewer.Tests.NitroBytes;

// The tests swap the console and the Logger's settings, which are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GlycerinMapViewer.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Output is collected in a StringWriter, and the old writer comes back in finally, so an
        /// action that throws still leaves the console restored.
        /// </summary>
        static string CaptureConsole(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try { action(); }
            finally { Console.SetOut(console); }
            return captured.ToString();
        }

        [Fact]
        public void NdsPrintsEachHeaderFieldAtItsOffset()
        {
            byte[] rom = new byte[0x200];
            // Four NULs pad the title to 12 bytes, so the game code starts at 0x0C and the maker
            // code at 0x10.
            Encoding.ASCII.GetBytes("GLYCERIN\0\0\0\0AGLE01").CopyTo(rom, 0);
            rom[0x14] = 7;
            rom[0x1E] = 2;
            // Each word from 0x20 to 0xBC holds 0xA000 plus its own offset, so a printed value
            // shows where it was read: 0x6C holds 0xA06C.
            for (int offset = 0x20; offset < 0xC0; offset += 4)
                BitConverter.GetBytes(0xA000 + offset).CopyTo(rom, offset);

            string printed = CaptureConsole(() => new NDS(Reader(rom)).PrintHeader());

            Assert.Contains("0x00 Game Title             GLYCERIN\n", printed);
            Assert.Contains("0x0C Game Code              AGLE\n", printed);
            Assert.Contains("0x10 Maker Code             01\n", printed);
            Assert.Contains("0x14 Device Capacity        0x07 = 128 Mbit\n", printed);
            Assert.Contains("0x1E ROM version            0x02\n", printed);
            // The word at 0x60 is 0xA060, so little-endian its bytes are 60 A0 00 00, followed by
            // the word at 0x64.
            Assert.Contains("0x60 ROM control info 1     60 A0 00 00 64 A0 00 00", printed);
            Assert.Contains("0x6C Secure Area CRC        0xA06C\n", printed);
            // Range(0, 40) gives the 40 offsets 0x20 to 0xBC; each one left must end a line with
            // its value, leading zeros allowed.
            foreach (int offset in Enumerable.Range(0, 40).Select(i => 0x20 + i * 4).Except(new[] { 0x60, 0x64, 0x6C }))
                Assert.Matches(String.Format("\n0x{0:X2} [^\n]* 0x0*{1:X}\n", offset, 0xA000 + offset), printed);
        }

        [Fact]
        public void NanrLogsEachFrameOnTheConsoleAndInTheLogFile()
        {
            byte[] abnk = Write(w =>
            {
                // Three animations and four frame references; the three offsets are relative to
                // the section body: a 16-byte header, three 16-byte animations ending at 0x40, and
                // four 8-byte references ending at 0x60.
                w.Write((ushort)3); w.Write((ushort)4);
                w.Write(0x10u); w.Write(0x40u); w.Write(0x60u);
                // animations: frame count, data type, 1, 2, offset of the first frame reference
                w.Write(2); w.Write((ushort)0); w.Write((ushort)1); w.Write(2u); w.Write(0u);
                // This animation's first frame reference is at 16, the third 8-byte reference,
                // which points to frame data at 8, the type 2 frame.
                w.Write(1); w.Write((ushort)2); w.Write((ushort)1); w.Write(2u); w.Write(16u);
                w.Write(1); w.Write((ushort)1); w.Write((ushort)1); w.Write(2u); w.Write(24u);
                // frame references: offset of the frame data, unknown, BEEF
                foreach (uint offset in new uint[] { 0, 4, 8, 16 })
                {
                    // Frame data offsets 0 and 4 are the two 4-byte type 0 frames, 8 the 8-byte
                    // type 2 frame and 16 the type 1 frame.
                    w.Write(offset); w.Write((ushort)0); w.Write((ushort)0xBEEF);
                }
                // frames: index and a word of type 0, twice; index, BEEF, x and y of type 2; index, transform (4.12 fixed point), x and y of type 1
                w.Write((ushort)3); w.Write((ushort)0x1234);
                w.Write((ushort)4); w.Write((ushort)0x5678);
                w.Write((ushort)5); w.Write((ushort)0xBEEF); w.Write((short)3); w.Write((short)-4);
                // As 4.12 fixed point, 0xF800 is -2048 / 4096 = -0.5 and 0x1800 is 6144 / 4096 =
                // 1.5, as in the expected line.
                w.Write((ushort)6); foreach (ushort value in new ushort[] { 0xF800, 0x1800, 0xF000, 0x1000, 0xFC00 }) w.Write(value); w.Write((short)3); w.Write((short)-4);
            });
            string logfile = Path.GetTempFileName();
            // Logger's settings are static, so they are switched back off in finally; CloseFile
            // runs before the file is read back.
            Logger.logfile = logfile;
            Logger.printConsole = Logger.printFile = true;
            string printed;
            try
            {
                printed = CaptureConsole(() => new NANR(Reader(File("RNAN", Section("KNBA", abnk)))));
                Logger.CloseFile();
            }
            finally
            {
                Logger.printConsole = Logger.printFile = false;
            }

            string[] frames = { "FrameData0: 0003 1234\n", "FrameData0: 0004 5678\n", "FrameData2: 0005 BEEF    3   -4\n",
                "FrameData1: 0006 | F800 1800 F000 1000 FC00    3   -4  (-0.5 | 1.5 | -1 | 1 | -0.25)\n" };
            foreach (string log in new[] { printed, System.IO.File.ReadAllText(logfile) })
                foreach (string frame in frames)
                    Assert.Contains("Glycerin.NANR+ABNK+" + frame, log);
        }

        [Fact]
        public void NclrTurnsBgr555IntoArgbAndIndexesPalettesByTheirSize()
        {
            ushort[] colours = new ushort[32];
            // In BGR555, red is bits 0 to 4, green 5 to 9 and blue 10 to 14; each 5-bit value is
            // shifted up by 3, so 0x001F gives red 0xF8.
            colours[0] = 0x001F;
            colours[1] = 0x03E0;
            colours[16 + 2] = 0x7C00;
            colours[31] = 0x7FFF;
            // Format 3 makes 16 colours a palette, so 32 colours are two palettes and colours[18]
            // is palette 1, colour 2.
            NCLR nclr = new NCLR(Reader(Nclr(3, colours)));
            Assert.Equal(2, nclr.PaletteCount);
            // The indexer gives an int, so the colours are cast to uint to match the constants.
            Assert.Equal(new[] { 0xFFF80000, 0xFF00F800, 0xFF0000F8, 0xFFF8F8F8 },
                new[] { nclr[0, 0], nclr[0, 1], nclr[1, 2], nclr[1, 15] }.Select(c => (uint)c));

            ushort[] wide = new ushort[512];
            wide[256 + 2] = 0x7C00;
            // With format 4 a palette has 256 colours, so wide[258] is palette 1, colour 2.
            Assert.Equal(unchecked((int)0xFF0000F8), new NCLR(Reader(Nclr(4, wide)))[1, 2]);
        }

        [Fact]
        public void NcgrUnpacksFourBitTilesLowNibbleFirstAndReadsEightBitTilesAsTheyAre()
        {
            byte[] data = new byte[64];
            data[0] = 0x21;
            // A 4-bit tile has 64 pixels in 32 bytes, so data[32] begins tile 1; 0x43 unpacks as 3
            // then 4.
            data[32] = 0x43;
            NCGR packed = new NCGR(Reader(Ncgr(3, 1, 2, data)));
            Assert.Equal(new byte[] { 1, 2 }, packed.GetTile(0).Take(2));
            Assert.Equal(new byte[] { 3, 4 }, packed.GetTile(1).Take(2));

            NCGR plain = new NCGR(Reader(Ncgr(4, 1, 1, data)));
            // Format 4 gives 64-byte tiles with a byte per pixel, so 0x21 stays one pixel.
            Assert.Equal(new byte[] { 0x21, 0 }, plain.GetTile(0).Take(2));
        }

        [Fact]
        public void NscrSplitsEntriesIntoTileIndexPaletteAndFlips()
        {
            // 0x1401 sets palette 1 (bits 12 to 15), bit 10 and tile 1; 0xFBFF sets palette 15 and
            // bit 11, clears bit 10 and leaves tile 0x3FF.
            NSCR nscr = new NSCR(Reader(Nscr(16, 8, 0x1401, 0xFBFF)));
            int tile, palette;
            bool flipX, flipY;
            nscr.GetData(0, out tile, out palette, out flipX, out flipY);
            Assert.Equal((1, 1, true, false), (tile, palette, flipX, flipY));
            nscr.GetData(1, out tile, out palette, out flipX, out flipY);
            Assert.Equal((0x3FF, 15, false, true), (tile, palette, flipX, flipY));
        }

        [Fact]
        public void NcerReadsSectionsByTheirMagicAndRefusesAnUnknownOne()
        {
            byte[] cebk = Cebk(new[] { new ushort[] { 0, 0, 0 } }, null);
            // The label section holds two name offsets, 0 and 5, the second just past "walk" and
            // its NUL.
            byte[] labl = Section("LBAL", Write(w => { w.Write(0u); w.Write(5u); w.Write(Encoding.ASCII.GetBytes("walk\0run\0")); }));
            byte[] uext = Section("TXEU", Write(w => w.Write(7u)));

            // The sections come in another order than the reads below, so the reader finds each
            // one by its magic.
            NCER ncer = new NCER(Reader(File("RECN", uext, cebk, labl)));
            Assert.Equal(1, ncer.Cebk.CellCount);
            Assert.Equal(new[] { "walk", "run" }, new[] { ncer.Labl[0], ncer.Labl[1] });
            Assert.Equal(7u, ncer.Uext.Value);
            Assert.Equal(1, new NCERold(Reader(File("RECN", cebk))).Cebk.CellCount);

            // The message must name the unknown magic.
            InvalidDataException e = Assert.Throws<InvalidDataException>(() => new NCER(Reader(File("RECN", cebk, Section("XXXX", new byte[4])))));
            Assert.Contains("XXXX", e.Message);
        }

        [Fact]
        public void OamAttributesGiveShapeSizeSignedPositionFlipsTileAndPalette()
        {
            ushort[] oams =
            {
                0x00F0, 0xC1F8, 0x2005,     // square, size 3 at (-8, -16)
                0x4010, 0x9020, 0x13FF,     // wide, size 2, flipped horizontally
                0x8000, 0x6000, 0x0000,     // tall, size 1, flipped vertically
                0x2100, 0x3000, 0x1000,     // 256 colours, rotated or scaled: those bits select a parameter, not flips
            };
            NCER.CEBK cebk = null;
            string warnings = CaptureConsole(() => cebk = new NCER(Reader(File("RECN", Cebk(new[] { oams }, null)))).Cebk);
            Assert.Equal(new[] { "-8,-16 64x64 False False 5 2", "32,16 32x16 True False 1023 1", "0,0 8x32 False True 0 0", "0,0 8x8 False False 0 1" },
                Enumerable.Range(0, 4).Select(i => cebk[0][i]).Select(o => $"{o.X},{o.Y} {o.Width}x{o.Height} {o.FlipH} {o.FlipV} {o.TileIndex} {o.PaletteIndex}"));
            // only a 256-colour OAM is expected to have no palette of its own
            Assert.Contains("nonzero palette index with color depth 4 (index 1)", warnings);
            Assert.DoesNotContain("(index 2)", warnings);

            // 0xC000 sets shape bits 14 and 15 to 3, which is no shape, and the bank is refused.
            Assert.Throws<InvalidDataException>(() => new NCER(Reader(File("RECN", Cebk(new[] { new ushort[] { 0xC000, 0, 0 } }, null)))));
        }

        [Fact]
        public void CellPartitionsAreReadAtTheirOffsetOrSpanAllTiles()
        {
            ushort[][] cells = { new ushort[] { 0, 0, 0 }, new ushort[] { 0, 0, 0 } };
            // The four values are a start and a length for each of the two cells: 0 and 0x80, then
            // 0x80 and 0x40.
            NCER.CEBK with = new NCER(Reader(File("RECN", Cebk(cells, new[] { 0, 0x80, 0x80, 0x40 })))).Cebk;
            Assert.Equal(new[] { 0, 0x80, 0x80, 0x40 }, with.Partitions.SelectMany(p => new[] { p.Start, p.Length }));

            NCER.CEBK without = new NCER(Reader(File("RECN", Cebk(cells, null)))).Cebk;
            // With no partition data each cell gets start 0 and length -1.
            Assert.Equal(new[] { 0, -1, 0, -1 }, without.Partitions.SelectMany(p => new[] { p.Start, p.Length }));
        }

        [Fact]
        public void AWrongMagicHeaderIsRefused()
        {
            byte[] palette = Nclr(3, new ushort[16]);
            Assert.Throws<InvalidDataException>(() => new NCER(Reader(palette)));
            Assert.Throws<InvalidDataException>(() => new NSCR(Reader(palette)));
            Assert.Throws<InvalidDataException>(() => new NCLR(Reader(Nscr(8, 8, 0))));
            // This header has the right magic but its section is a palette's, and it fails with
            // the library's AssertionFailedException.
            Assert.Throws<AssertionFailedException>(() => new NCGR(Reader(File("RGCN", Section("TTLP", new byte[24])))));
        }
    }
}
