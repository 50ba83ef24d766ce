using System;
using System.IO;

using Glycerin.Interfaces;

namespace Glycerin.Graphics2D
{
    /// <summary>
    /// An NCER file is a [resource container] (in this case concretely 'animation container', or 'screen animation')
    /// It includes a KBEC (called `CEBK', it's the bank of cells), used to address certain parts of the LBAL (LaBeLs)
    /// 
    /// Empirically it may include a TXEU (EXtendedUser), whose purpose is unknown.
    /// </summary>
    public class NCER : NitroFile
    {
        CEBK cellBank;
        LABL labels;
        UEXT extension;
        
        /// <summary>
        /// Gets the NCER's cell bank. Might be null.
        /// </summary>
        public CEBK Cebk { get { return cellBank; } }
        
        /// <summary>
        /// Gets the NCER's labels. Might be null.
        /// </summary>
        public LABL Labl { get { return labels; } }
        
        /// <summary>
        /// The NCER extension. Unknown purpose. Might be null.
        /// </summary>
        public UEXT Uext { get { return extension; } }
        
        /// <summary>
        /// Sections may come in any order and are identified by their magic. A duplicate replaces
        /// the earlier one with a warning, and an unknown magic throws.
        /// </summary>
        public NCER (BinaryReader reader) : base (reader, "RECN")
        {
            for (int i = 0; i < SectionCount; i++)
            {
                String magic = new String (reader.ReadChars(4));
                // Rewind so each section constructor reads its own magic.
                reader.BaseStream.Position -= 4;
                long start = reader.BaseStream.Position;
                // go through, using the first four bytes to detect the type of section
                // and set the position of the stream to the end of the section
                NitroSection section;
                switch (magic)
                {
                    // CEBK one
                    case "KBEC":
                        if (cellBank != null)
                            Utils.Warning("NCER file has multiple CEBK sections. Ignoring all but the last one.");
                        section = cellBank = new CEBK (reader);
                        break;
                    // LABL:
                    case "LBAL":
                        if (labels != null)
                            Utils.Warning("NCER file has multiple LABL sections. Ignoring all but the last one.");
                        section = labels = new LABL (reader);
                        break;
                    // and UEXT...
                    case "TXEU":
                        if (extension != null)
                            Utils.Warning("NCER file has multiple UEXT sections. Ignoring all but the last one.");
                        section = extension = new UEXT (reader);
                        break;
                    default:
                        throw new InvalidDataException ("Unknown section present in NCER file with magic stamp " + magic + ".");
                }
                // reset reader to the position just after the current section.
                reader.BaseStream.Position = start + section.SectionSize;
            }
        }
        
        
        
/**
         * A CEBK is the bank of cells: it contains a bunch of CellData,
         * each referring to a number of OAM entries.
         */
        public class CEBK : NitroSection
        {
            CellData[] cells;
            PartitionData[] partitions;
            bool extendedCells;
            int flags;
            
            /// <summary>
            /// The bank of cells, as used by NCGR (the bank of character arrays) which we're making something out of.
            /// </summary>
            public CellData this[int index]
            {
                get { return cells[index]; }
                private set { cells[index] = value; }
            }

            /// <summary>
            /// Whether the subimage flag (bit 2 of the flags) is set.
            /// </summary>
            public bool SubImages { get; private set; }
            
            /// <summary>
            /// The number of left-bitshifts
            /// </summary>
            public int LeftShift { get; private set; }
            
            /// <summary>
            /// The number of cells in this bank.
            /// </summary>
            public int CellCount { get { return cells.Length; } }
            
            /// <summary>
            /// Gets information on different cells' sprites
            /// </summary>
            public PartitionData[] Partitions { get { return partitions; } }

            internal CEBK (BinaryReader reader) : base (reader, "KBEC")
            {
                // offsets in the section are relative to the end of the section header
                long start = reader.BaseStream.Position;
                int cellCount = reader.ReadInt16 ();
                int extendedIndicator = reader.ReadInt16 ();
                // Any other value only warns and leaves extendedCells false, so cells are read in
                // the plain 8-byte layout.
                if (extendedIndicator == 0)
                    extendedCells = false;
                else if (extendedIndicator == 1)
                    extendedCells = true;
                else
                    Utils.Warning ("Extended Cells indicator is not 0 or 1, but 0x{0:X}", extendedIndicator);
                
                uint cellDataOffset = reader.ReadUInt32 ();
                flags = reader.ReadInt32 ();
                // Bits 0-1 give LeftShift (0..3) and bit 2 gives SubImages. Any higher bit makes
                // flags exceed 7 and warns.
                LeftShift = flags & 3;
                SubImages = (flags & 4) > 0;
                if (flags > 7)
                    Utils.Warning ("u32 `flags' in CEBK has unused bits set to 1. full value: 0x{0:X8}", flags);
                
                uint partitionOffset = reader.ReadUInt32 ();
                // Any nonzero byte throws InvalidDataException.
                Utils.AssertPadding (reader.ReadBytes (8), "Two padding u32's in CEBK are not paddding.");
                
                reader.BaseStream.Position = start + cellDataOffset;
                cells = new CellData[cellCount];
                // Plain cells take 8 bytes and extended cells 16, read back to back, so the reader
                // ends up at the first OAM entry.
                if (extendedCells)
                {
                    for (int i = 0; i < cellCount; i++)
                        this[i] = new CellDataEX (reader);
                }
                else
                {
                    for (int i = 0; i < cellCount; i++)
                        this[i] = new CellData (reader);
                }
                
                // the OAM data follows the cell data; each cell's OAM offset is relative to its start
                long oamStart = reader.BaseStream.Position;
                for (int i = 0; i < cellCount; i++)
                {
                    // Every cell seeks from the same base, and its own offset is added in
                    // ReadOAMs.
                    reader.BaseStream.Position = oamStart;
                    this[i].ReadOAMs (reader);
                }
                
                partitions = new PartitionData[cellCount];
                // Without a partition block every cell covers the whole tile array, with start 0
                // and length -1.
                if (partitionOffset == 0)
                {
                    for (int i = 0; i < cellCount; i++)
                        partitions[i] = new PartitionData (0, -1);
                    return;
                }
                
                reader.BaseStream.Position = start + partitionOffset;
                // The first u32 of the partition block is skipped. The second is the data offset,
                // relative to the block start.
                reader.ReadUInt32 ();
                uint partitionDataOffset = reader.ReadUInt32 ();
                reader.BaseStream.Position = start + partitionOffset + partitionDataOffset;
                // There is one 8-byte start/length pair per cell, in cell order.
                for (int i = 0; i < cellCount; i++)
                    partitions[i] = new PartitionData (reader);
            }

            /// <summary>
            /// An 8-byte record holding the OAM count, a u16 kept but not used, and the first OAM's
            /// offset.
            /// </summary>
            public class CellData
            {
                OAMData[] oams;
                int unknownValue;
                uint firstOAMOffset;
                
                /// <summary>
                /// The total number of OAM Data entries
                /// </summary>
                public int OAMCount { get; private set; }
                
                /// <summary>
                /// An indexer to get the OAM Data... y'know.
                /// </summary>
                public OAMData this[int index]
                {
                    get { return oams[index]; }
                    private set { oams[index] = value; }
                }
                
                internal CellData (BinaryReader reader)
                {
                    OAMCount = reader.ReadUInt16 ();
                    unknownValue = reader.ReadUInt16 ();
                    // offset of this cell's first OAM, relative to the start of the OAM data
                    firstOAMOffset = reader.ReadUInt32 ();
                }

                /// <summary>
                /// Gets the minimum and maximum x and y offsets given by this CellData's OAM tiles.
                /// </summary>
                /// <param name="xMin">Minimum x coordinate touched by OAM tile rectangle backgrounds (ignoring transparency)</param>
                /// <param name="xMax">Maximum x coordinate touched by OAM tile rectangle backgrounds</param>
                /// <param name="yMin">Minimum y coordinate touched by OAM tile rectangle backgrounds</param>
                /// <param name="yMax">Maximum y coordinate touched by OAM tile rectangle backgrounds</param>
                /// <remarks>The minimum and maximum coordinates are meant to be used in conjunction with overlaying a cell with its clone-cell(s) that use different OAM data</remarks>
                public virtual void GetBounds (out int xMin, out int xMax, out int yMin, out int yMax)
                {
                    // With no OAMs the bounds stay at int.MaxValue and int.MinValue, so each
                    // minimum exceeds its maximum.
                    xMin = int.MaxValue;
                    xMax = int.MinValue;
                    yMin = int.MaxValue;
                    yMax = int.MinValue;
                    for (int i = 0; i < OAMCount; i++)
                    {
                        xMin = Math.Min (xMin, this[i].X);
                        // The maximum is the far edge: X -8 with Width 16 gives xMin -8 and xMax
                        // 8.
                        xMax = Math.Max (xMax, this[i].X + this[i].Width);
                        yMin = Math.Min (yMin, this[i].Y);
                        yMax = Math.Max (yMax, this[i].Y + this[i].Height);
                    }
                }
                
                internal void ReadOAMs(BinaryReader reader)
                {
                    // The position must be at the start of the OAM data. The offset counts bytes,
                    // so 12 selects the third 6-byte entry.
                    reader.BaseStream.Position += firstOAMOffset;
                    oams = new OAMData[OAMCount];
                    for (int i = 0; i < OAMCount; i++)
                        this[i] = new OAMData (reader);
                }
            }
            
            /// <summary>
            /// The 'extended' version of the CellData, which stores its own bounds.
            /// </summary>
            public class CellDataEX : CellData
            {
                public int XMax { get; private set; }
                public int XMin { get; private set; }
                public int YMax { get; private set; }
                public int YMin { get; private set; }

                internal CellDataEX (BinaryReader reader)
                    : base(reader)
                {
                    // After the base 8 bytes the stored order is XMax, YMax, XMin, YMin.
                    XMax = reader.ReadInt16();
                    YMax = reader.ReadInt16();
                    XMin = reader.ReadInt16();
                    YMin = reader.ReadInt16();
                }
  
                /// <summary>
                /// Returns the stored bounds without looking at the OAMs.
                /// </summary>
                public override void GetBounds (out int xMin, out int xMax, out int yMin, out int yMax)
                {
                    xMin = XMin;
                    xMax = XMax;
                    yMin = YMin;
                    yMax = YMax;
                }
            }
            
            /// <summary>
            /// Contains information on where the sprite should go, color index, etc.
            /// </summary>
            /// <remarks>
            /// Although a sprite OAM data tile can rotate, the cell's data can only: move the sprite, and flip the tile. Sadly.
            /// </remarks>
            public class OAMData
            {
                /// <summary>
                /// The x-coordinate of the top-left corner of the OAM Tile, relative to the basis of the cell.
                /// Usually, the cell center is at x=0
                /// </summary>
                public int X { get; private set; }
                /// <summary>
                /// The y-coordinate of the top-left corner of the OAM Tile, relative to the basis of the cell.
                /// Usually, the cell center is at y=0
                /// </summary>
                public int Y { get; private set; }
                /// <summary>
                /// The width, in pixels, of the OAM Tile.
                /// </summary>
                public int Width { get; private set; }
                /// <summary>
                /// The height, in pixels, of the OAM Tile.
                /// </summary>
                public int Height { get; private set; }
                /// <summary>
                /// The index into the palette that the OAM tile uses. Expected to be 0 if the OAM Data's color depth is not 4 bits per pixel.
                /// </summary>
                public int PaletteIndex { get; private set; }
                /// <summary>
                /// The index into the tile array which holds the tiles for this OAM Data.
                /// </summary>
                public int TileIndex { get; private set; }
                /// <summary>
                /// A boolean to indicate whether the OAM data is meant to be flipped horizontally
                /// </summary>
                public bool FlipH { get; private set; }
                /// <summary>
                /// A boolean to indicate whether the OAM data is meant to be flipped vertically
                /// </summary>
                public bool FlipV { get; private set; }
                
                internal OAMData (BinaryReader reader)
                {
                    // Three u16 attributes make 6 bytes per entry, and exactly that is consumed.
                    ushort first = reader.ReadUInt16 ();
                    ushort second = reader.ReadUInt16 ();
                    ushort third = reader.ReadUInt16 ();
                    Y = first & 0xFF;
                    // Treat the low 8 bits as signed, so 200 becomes -56.
                    if (Y >= 128) Y -= 256; // see comment in X
                    bool isRotOrScale = (first & 256) > 0;
                    int mode = (first >> 10) & 3;
                    switch (mode)
                    {
                        case 1: Utils.Warning ("OAM mode is not 00 (Normal) but 01 (Semi-Transparent)");     break;
                        case 2: Utils.Warning ("OAM mode is not 00 (Normal) but 10 (OBJ Window)");           break;
                        case 0: break;
                        // Mode 3 lands here and is treated as normal.
                        default: Utils.Warning ("OAM has invalid mode {0}. Defaulting to 00 (Normal).", mode); mode = 0; break;
                    }
                    bool hasMosaic = (first & 0x1000) > 0;
                    
                    if (hasMosaic) Utils.Warning ("OAM has Mosaic flag set.");
                    
                    // BGRA4 (Attribute16)?
                    int colorDepth = (first & 0x2000) > 0 ? 4 : 3;
                    
                    int shapeType = first >> 14;
                    // AssertIDE throws, so shape 3 never reaches the size table below.
                    Utils.AssertIDE (shapeType != 3, "OAM has invalid shape type 3");
                    
                    // the x coordinate needs only nine bits for 512 pixels (e.g.  half of 1024)
                    // and since the representation is to be interpreted as a negative number
                    X = second & 0x1FF;
                    // here we "simulate" the sign bit
                    if (X >= 256) X -= 512;
                    
                    // With rotation or scaling, bits 9-13 select a parameter set and there are no
                    // flip bits, so both flips stay false.
                    if (isRotOrScale)
                    {
                        // parameter selection
                        // used by the sprite for rotation or scale
                        // which we don't care about because we're dealing with cells here
                        int parSelect = (second >> 9) & 31;
                        if (parSelect != 0)
                            Utils.Warning ("OAM has nonzero R/S parameter selection; {0}", parSelect);
                        FlipH = FlipV = false;
                    }
                    else
                    {
                        // Otherwise bits 9-11 are unused, bit 12 flips horizontally and bit 13
                        // vertically.
                        int unused = (second >> 9) & 7;
                        if (unused != 0) Utils.Warning ("OAM has bits set in the unused area");
                        FlipH = (second & 0x1000) > 0;
                        FlipV = (second & 0x2000) > 0;
                    }
                    
                    // Shape from the first attribute and size from these two bits pick the
                    // dimensions. Shape 1 with size 2 gives 32x16.
                    int size = second >> 14; // at this point only the top two bits remain
                    switch (shapeType)
                    {
                        case 0:
                            switch (size)
                            {
                                case 0: Width =  8; Height =  8; break;
                                case 1: Width = 16; Height = 16; break;
                                case 2: Width = 32; Height = 32; break;
                                case 3: Width = 64; Height = 64; break;
                                default: throw new Exception ("Impossible OAM Size");
                            }
                            break;
                        case 1:
                            switch (size)
                            {
                                case 0: Width = 16; Height =  8; break;
                                case 1: Width = 32; Height =  8; break;
                                case 2: Width = 32; Height = 16; break;
                                case 3: Width = 64; Height = 32; break;
                                default: throw new Exception ("Impossible OAM Size");
                            }
                            break;
                        case 2:
                            switch (size)
                            {
                                case 0: Width =  8; Height = 16; break;
                                case 1: Width =  8; Height = 32; break;
                                case 2: Width = 16; Height = 32; break;
                                case 3: Width = 32; Height = 64; break;
                                default: throw new Exception ("Impossible OAM Size");
                            }
                            break;
                        default: throw new Exception ("Impossible OAM shape.");
                    }
                    
                    
                    // Bits 0-9 are the tile index and bits 12-15 the palette index. Bits 10-11 are
                    // not read.
                    TileIndex = third & 0x3FF;
                    PaletteIndex = third >> 12;
                    
                    if (PaletteIndex > 0 && colorDepth == 4)
                        Utils.Warning ("OAM has nonzero palette index with color depth 4 (index {0})", PaletteIndex);
                }
            }
            
            /// <summary>
            /// I'm saying these _could_ be partitions. The partition offset can also be 0 (read by the CEBK constructor), in
            /// which case there _are no_ subimages.
            /// the 'Start' parameter just means that the begin is at 'Start' in the sub-array of the whole tile array.
            /// A length of -1 means "the rest of the array" after start.
            /// </summary>
            public class PartitionData
            {
                public int Start { get; private set; }
                public int Length { get; private set; }
                
                /// <summary>
                /// C# evaluates arguments left to right, so start is read before length, matching
                /// stream order.
                /// </summary>
                internal PartitionData (BinaryReader reader) : this (reader.ReadInt32(), reader.ReadInt32())
                {
                }

                internal PartitionData (int start, int length)
                {
                    Start = start;
                    Utils.AssertIDE(start >= 0, "Partition start is negative ({0} == 0x{0:X8})", start);
                    Length = length;
                    Utils.AssertIDE(length >= -1, "Partition length is negative and not -1 ({0} == x{0:X8}", length);
                }
            }
        }
    }
}
