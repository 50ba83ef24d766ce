/*
 * Parses the fixed-layout header at the start of a DS ROM image and prints its fields. The
 * constructor reads every field in one forward pass from the reader's current position, so the
 * reader must sit on the header's first byte. The values are kept in private fields, and
 * PrintHeader later writes them to the console, each labelled with the byte offset it was read
 * from. Most values are stored raw; only the nine reserved bytes are checked, and a nonzero byte
 * there throws InvalidDataException.
 */
using System;
using System.IO;

namespace Glycerin
{
    /// <summary>
    /// Keeps no reference to the reader, so once constructed the header values stay fixed and can
    /// be printed any number of times.
    /// </summary>
    public class NDS
    {
        /// <summary>
        /// Consumes exactly 0x200 bytes: the named fields and both CRCs end at 0x160, and the
        /// trailing 160-byte block brings the total to 512. A stream shorter than that fails with
        /// the reader's own end-of-stream exception partway through.
        /// </summary>
        public NDS (BinaryReader reader)
        {
            // save reader position to restore it after nds boot segment has been parsed
            long start = reader.BaseStream.Position;
            
            // ReadString stops collecting at the first zero character but then skips ahead so the
            // whole 12-byte field is consumed; with single-byte characters a 10-character title
            // leaves 2 bytes skipped, and the next read starts at 0x0C.
            gameTitle = Utils.ReadString (reader, 12);
            // Read as exactly four characters with no zero check, so any zero bytes in the code
            // stay inside the string.
            gameCode = new String (reader.ReadChars(4));
            // Uses the same fixed-width read as the title, so the field always ends at 0x12 even
            // when the code is shorter.
            makerCode = Utils.ReadString (reader, 2);
            unitCode = reader.ReadByte ();
            deviceType = reader.ReadByte ();
            deviceCapacity = reader.ReadByte ();
            reserved1 = reader.ReadBytes (9);
            // The nine bytes cover 0x15 through 0x1D; a single nonzero byte aborts construction
            // with InvalidDataException.
            Utils.AssertPadding(reserved1,                       "Padding:0x8 at 0x15 is not 0");
            romVersion = reader.ReadByte ();
            reserved2 = reader.ReadByte ();
            
            
            // Four little-endian uint32s at 0x20 to 0x2F, matching the offsets PrintHeader shows
            // for the ARM9 block.
            arm9Offset = reader.ReadUInt32 ();
            arm9EntryAddress = reader.ReadUInt32 ();
            arm9RAMAddress = reader.ReadUInt32 ();
            arm9CodeSize = reader.ReadUInt32 ();
            
            arm7Offset = reader.ReadUInt32 ();
            arm7EntryAddress = reader.ReadUInt32 ();
            arm7RAMAddress = reader.ReadUInt32 ();
            arm7CodeSize = reader.ReadUInt32 ();
            
            // as far as I can tell, the first two are intended to tell the DS where the libraries and headers that are loaded
            // are saved in the ROM, but since it probably wouldn't be extraction of only the ROM  otherwise, that may not
            // be true... needs more research. The Size parameter should always be 0x1000 since this data is copied *after* the game has been loaded
            // into memory - after the code, bitmaps, table adresses, etc.
            FNTOffset = reader.ReadUInt32 ();
            FNTSize = reader.ReadUInt32 ();
            FATOffset = reader.ReadUInt32 ();
            FATSize = reader.ReadUInt32 ();
            
            // i'm entirely uncertain what these (probably) important values are used for, given the ISNITRO comment in the official specs
            arm9OverlayOffset = reader.ReadUInt32 ();
            arm9OverlaySize = reader.ReadUInt32 ();
            arm7OverlayOffset = reader.ReadUInt32 ();
            arm7OverlaySize = reader.ReadUInt32 ();
            
            // Eight bytes kept raw at 0x60; PrintHeader dumps them byte by byte rather than as a
            // number.
            romCtrlInfo1 = reader.ReadBytes (8);   // dunno precisely what this is for
            
            icon_titleOffset = reader.ReadUInt32 ();
            secureCRC = reader.ReadUInt16 ();
            
            romCtrlInfo2 = reader.ReadUInt16 ();     // dunno precisely what this is for
            
            // Each of these is named after the offset it is read from; the four words span 0x70 to
            // 0x7F.
            offset_0x70 = reader.ReadUInt32 ();
            offset_0x74 = reader.ReadUInt32 ();
            offset_0x78 = reader.ReadUInt32 ();
            offset_0x7C = reader.ReadUInt32 ();
            
            applicationEndOffset = reader.ReadUInt32 ();
            romHeaderSize = reader.ReadUInt32 ();
            
            // no idea what these are used for either
            offset_0x88 = reader.ReadUInt32 ();
            offset_0x8C = reader.ReadUInt32 ();
            offset_0x90 = reader.ReadUInt32 ();
            offset_0x94 = reader.ReadUInt32 ();
            offset_0x98 = reader.ReadUInt32 ();
            offset_0x9C = reader.ReadUInt32 ();
            offset_0xA0 = reader.ReadUInt32 ();
            offset_0xA4 = reader.ReadUInt32 ();
            offset_0xA8 = reader.ReadUInt32 ();
            offset_0xAC = reader.ReadUInt32 ();
            offset_0xB0 = reader.ReadUInt32 ();
            offset_0xB4 = reader.ReadUInt32 ();
            offset_0xB8 = reader.ReadUInt32 ();
            // This last unnamed word ends at 0xC0, where the logo bytes begin.
            offset_0xBC = reader.ReadUInt32 ();
            
            // The 156 logo bytes end at 0x15C, followed by the logo CRC and then the header CRC at
            // 0x15E; neither CRC is recomputed or compared here.
            nintendoLogo = reader.ReadBytes (156);
            nintendoLogoCRC = reader.ReadUInt16 ();
            headerCRC = reader.ReadUInt16 ();
            
            // These 160 bytes run from 0x160 to 0x200, leaving the reader just past the 512-byte
            // header.
            padding4 = reader.ReadBytes (160);
            
            // Runs on every construction, separately from PrintHeader, using lowercase hex with no
            // digit padding.
            Console.WriteLine("FNT Offset: 0x{0:x}\nFNT Size: 0x{1:x}\nFAT Offset: 0x{2:x}\nFAT Size: 0x{3:x}", FNTOffset, FNTSize, FATOffset, FATSize);
        }
        
        /// <summary>
        /// Output only: needs a constructed instance and reads no stream, so it can be called after
        /// the reader is closed.
        /// </summary>
        public void PrintHeader ()
        {
            Console.WriteLine ("0x00 Game Title             {0:s}", gameTitle);
            Console.WriteLine ("0x0C Game Code              {0:s}", gameCode);
            Console.WriteLine ("0x10 Maker Code             {0:s}", makerCode);
            Console.WriteLine ("0x12 Unit Code              0x{0:X2}", unitCode);
            Console.WriteLine ("0x13 Device Type            0x{0:X2}", deviceType);
            // Capacity is shown as a power of two, so a stored value of 7 prints as 128 Mbit.
            Console.WriteLine ("0x14 Device Capacity        0x{0:X2} = {1:d} Mbit", deviceCapacity, (1 << deviceCapacity));
            Console.Write   ("0x15 Reserved 1             ");
            // Each reserved byte prints as two hex digits followed by a space, on one line with no
            // trailing newline until the next call.
            foreach (var b in reserved1) Console.Write ("{0:X2} ", b);
            
            Console.WriteLine ();
            Console.WriteLine ("0x1E ROM version            0x{0:X2}", romVersion);
            Console.WriteLine ("0x1F Reserved 2             0x{0:X2}", reserved2);
            Console.WriteLine ();
            
            Console.WriteLine ("0x20 ARM9 Offset            0x{0:X}", arm9Offset);
            Console.WriteLine ("0x24 ARM9 Entry Address     0x{0:X}", arm9EntryAddress);
            Console.WriteLine ("0x28 ARM9 RAM Address       0x{0:X}", arm9RAMAddress);
            Console.WriteLine ("0x2C ARM9 Code Size         0x{0:X}", arm9CodeSize);
            Console.WriteLine ();
            Console.WriteLine ("0x30 ARM7 Offset            0x{0:X}", arm7Offset);
            Console.WriteLine ("0x34 ARM7 Entry Address     0x{0:X}", arm7EntryAddress);
            Console.WriteLine ("0x38 ARM7 RAM Address       0x{0:X}", arm7RAMAddress);
            Console.WriteLine ("0x3C ARM7 Code Size         0x{0:X}", arm7CodeSize);
            Console.WriteLine ();
            Console.WriteLine ("0x40 FNT Offset             0x{0:X}", FNTOffset);
            Console.WriteLine ("0x44 FNT Size               0x{0:X}", FNTSize);
            Console.WriteLine ("0x48 FAT Offset             0x{0:X}", FATOffset);
            Console.WriteLine ("0x4C FAT Size               0x{0:X}", FATSize);
            Console.WriteLine ();
            Console.WriteLine ("0x50 ARM9 Overlay Offset    0x{0:X}", arm9OverlayOffset);
            Console.WriteLine ("0x54 ARM9 Overlay Size      0x{0:X}", arm9OverlaySize);
            Console.WriteLine ();
            Console.WriteLine ("0x58 ARM7 Overlay Offset    0x{0:X}", arm7OverlayOffset);
            Console.WriteLine ("0x5C ARM7 Overlay Size      0x{0:X}", arm7OverlaySize);
            Console.WriteLine ();
            
            
            Console.Write ("0x60 ROM control info 1     ");
            foreach (var b in romCtrlInfo1) Console.Write ("{0:X2} ", b);
            Console.WriteLine ();
            
            
            Console.WriteLine ();
            Console.WriteLine ("0x68 Icon/Title offset      0x{0:X}", icon_titleOffset);
            Console.WriteLine ("0x6C Secure Area CRC        0x{0:X4}", secureCRC);
            Console.WriteLine ("0x6E ROM Control info 2     0x{0:X4}", romCtrlInfo2);
            Console.WriteLine ();
            
            // X8 pads each unknown word to eight hex digits so the column lines up; a value of
            // 0x1A prints as 0x0000001A.
            Console.WriteLine ("0x70 ???                    0x{0:X8}", offset_0x70);
            Console.WriteLine ("0x74 ???                    0x{0:X8}", offset_0x74);
            Console.WriteLine ("0x78 ???                    0x{0:X8}", offset_0x78);
            Console.WriteLine ("0x7C ???                    0x{0:X8}", offset_0x7C);
            
            Console.WriteLine ();
            // The word at 0x80 is stored as applicationEndOffset but labelled as the unpadded ROM
            // size.
            Console.WriteLine ("0x80 Unpadded ROM Size      0x{0:X}", applicationEndOffset);
            Console.WriteLine ("0x84 ROM Header Size        0x{0:X}", romHeaderSize);
            Console.WriteLine ();
            
            Console.WriteLine ("0x88 ???                    0x{0:X8}", offset_0x88);
            Console.WriteLine ("0x8C ???                    0x{0:X8}", offset_0x8C);
            Console.WriteLine ("0x90 ???                    0x{0:X8}", offset_0x90);
            Console.WriteLine ("0x94 ???                    0x{0:X8}", offset_0x94);
            Console.WriteLine ("0x98 ???                    0x{0:X8}", offset_0x98);
            Console.WriteLine ("0x9C ???                    0x{0:X8}", offset_0x9C);
            Console.WriteLine ("0xA0 ???                    0x{0:X8}", offset_0xA0);
            Console.WriteLine ("0xA4 ???                    0x{0:X8}", offset_0xA4);
            Console.WriteLine ("0xA8 ???                    0x{0:X8}", offset_0xA8);
            Console.WriteLine ("0xAC ???                    0x{0:X8}", offset_0xAC);
            Console.WriteLine ("0xB0 ???                    0x{0:X8}", offset_0xB0);
            Console.WriteLine ("0xB4 ???                    0x{0:X8}", offset_0xB4);
            Console.WriteLine ("0xB8 ???                    0x{0:X8}", offset_0xB8);
            Console.WriteLine ("0xBC ???                    0x{0:X8}", offset_0xBC);
        }
        
        /// <summary>
        /// Assigned only in the constructor and read only by PrintHeader; the declaration order
        /// follows the header layout.
        /// </summary>
        string gameTitle;
        string gameCode;
        string makerCode;
        
        byte unitCode;
        byte deviceType;
        byte deviceCapacity;
        
        byte[] reserved1;
        
        byte romVersion;
        byte reserved2;
        
        uint arm9Offset;
        uint arm9EntryAddress;
        uint arm9RAMAddress;
        uint arm9CodeSize;
        
        uint arm7Offset;
        uint arm7EntryAddress;
        uint arm7RAMAddress;
        uint arm7CodeSize;
        
        /// <summary>
        /// These four are also echoed to the console as soon as the constructor finishes reading.
        /// </summary>
        uint FNTOffset;
        uint FNTSize;
        uint FATOffset;
        uint FATSize;
        
        uint arm9OverlayOffset;
        uint arm9OverlaySize;
        uint arm7OverlayOffset;
        uint arm7OverlaySize;
        
        byte[] romCtrlInfo1;
        
        uint icon_titleOffset;
        ushort secureCRC;
        
        ushort romCtrlInfo2;
        
        uint offset_0x70;
        uint offset_0x74;
        uint offset_0x78;
        uint offset_0x7C;
        
        uint applicationEndOffset;
        uint romHeaderSize;
        
        uint offset_0x88;
        uint offset_0x8C;
        uint offset_0x90;
        uint offset_0x94;
        uint offset_0x98;
        uint offset_0x9C;
        uint offset_0xA0;
        uint offset_0xA4;
        uint offset_0xA8;
        uint offset_0xAC;
        uint offset_0xB0;
        uint offset_0xB4;
        uint offset_0xB8;
        uint offset_0xBC;
        
        byte[] nintendoLogo;
        ushort nintendoLogoCRC;
        ushort headerCRC;
        
        /// <summary>
        /// Held as a raw array; it is neither checked nor printed.
        /// </summary>
        byte[] padding4;
    }
}
