using System;
using System.IO;

using Glycerin.Interfaces;

namespace Glycerin
{
    public abstract class NitroFile
    {
        public string MagicHeader { get { return magicHeader; } }
        /// <summary>
        /// Nitro files are little endian, so no making use of the 'magic number' indicating endianness here :(
        /// </summary>
        public uint VersionStamp { get { return versionStamp; } }
        public uint FileSize { get { return fileSize; } }
        public uint HeaderSize { get { return headerSize; } }
        public uint SectionCount { get { return numSections; } }
        
        /// <summary>
        /// The chained constructor reads the whole header before the magic is compared.
        /// </summary>
        protected NitroFile (BinaryReader reader, String requiredMagic) : this(reader)
        {
            Utils.AssertIDE(magicHeader == requiredMagic, "Required Magic Header '{0:s}' not found. ('{1:s}')", requiredMagic, magicHeader);
        }
        
        protected NitroFile (BinaryReader reader)
        {
            // The fixed header is 16 bytes: 4 magic chars, two uint32 and two uint16. That is the
            // size the 0x10 check expects.
            magicHeader = new String (reader.ReadChars(4));
            versionStamp = reader.ReadUInt32 ();
            fileSize = reader.ReadUInt32 ();
            headerSize = reader.ReadUInt16 ();
            numSections = reader.ReadUInt16 ();
            
            Utils.AssertIDE (HeaderSize == 0x10, "Nitro file header size should be 0x10, but is 0x{0:x}", HeaderSize);
        }
        
        string magicHeader;
        uint versionStamp;
        uint fileSize;
        ushort headerSize;
        ushort numSections;
    }
    
    
    
    public class NSCR : NitroFile, ITileMap
    {
        SCRN scrn;
        
        public int Width { get { return scrn.Width; } }
        public int Height { get { return scrn.Height; } }
        
        /**
         * The collection of data that may be derived or gleaned from the GetData method (getting a tile's index into the character array, what palette it uses, etc.)
         */
        public void GetData (int index, out int tileIdx, out int palNr, out bool flipX, out bool flipY)
        {
            // The index is not checked here. An out-of-range index fails on the SCRN data array.
            scrn.GetData (index, out tileIdx, out palNr, out flipX, out flipY); // no need to check the conditions here.
        }
        
        /// <summary>
        /// Only the first four characters are read. A shorter file yields fewer characters, so the
        /// comparison fails.
        /// </summary>
        public static bool IsNSCR (String filename)
        {
            BinaryReader reader = new BinaryReader (File.OpenRead (filename));
            // if we're dealing with a NSCR file, [0:4].ToString() == "RCSN"
            var s = new String (reader.ReadChars (4));
            reader.BaseStream.Position -= 4;
            reader.Close ();
            return s == "RCSN";
            
        }

        public NSCR(BinaryReader reader) : base (reader)
        {
            Utils.AssertIDE (MagicHeader == "RCSN", "Magic header for NSCR is not RCSN but {0:s}", MagicHeader);
            // With a single section, SCRN is read straight after the 16-byte file header.
            Utils.AssertIDE (SectionCount == 1, "Section count for NSCR is not 1");
            
            scrn = new SCRN (reader);
        }
        
        public class SCRN : NitroSection, ITileMap
        {
            ushort width;
            ushort height;
            ushort one;
            ushort type;
            uint dataLength;
            int[] data;
            
            public int Width { get { return width; } }
            
            public int Height { get { return height; } }
            
            /**
            * The collection of data that may be derived or gleaned from the GetData method (getting a tile's index into the character array, what palette it uses, etc.)
            */
            public void GetData (int index, out int tileIdx, out int palNr, out bool flipX, out bool flipY)
            {
                // format of one SCRN data int16
                // bits  0~9 denote index in character array
                // bits 12~15 denote index in palette array
                // bit     10 indicates a horizontal flip
                // bit     11 indicates a vertical flip
                
                int dat = data[index];
    
                // Example: 0x5C03 gives tileIdx 3 and palNr 5, with both flips set because bits 10
                // and 11 fall in 0xC00.
                tileIdx = dat & 0x3FF;
        
                // Entries come from ReadUInt16, so the shift leaves only bits 12 to 15, a value
                // from 0 to 15.
                palNr = dat >> 12;
        
                flipX = (dat & 0x400) > 0;
                flipY = (dat & 0x800) > 0;
            }
            
            public SCRN (BinaryReader reader) : base (reader)
            {
                //start at -8, cause we read the header already
                long start = reader.BaseStream.Position - 0x8;
                
                width = reader.ReadUInt16();
                height = reader.ReadUInt16();
                one = reader.ReadUInt16();
                type = reader.ReadUInt16();
                dataLength = reader.ReadUInt32();
                
                // assert one must be 1 or 2
                Utils.AssertIDE (one <= 2, "Unknown value in SCRN is not 1 or 2 but 0x{0:x}", one);
                // again, I don't know what they're used for (yet) and don't have enough data to check.
                Utils.AssertIDE (type == 0, "BG type is not 0 but 0x{0:x}", type);
                
                unsafe
                {
                    // dataLength counts bytes, and each entry is one 16-bit value. An odd trailing
                    // byte is dropped here and skipped by the seek below.
                    data = new Int32[dataLength/2];
                    fixed (Int32* pdata = &data[0])
                    {
                        // I somehow doubt this loop is faster than the already built in .net functions
                        for (int i = 0; i < data.Length; i++)
                            pdata[i] = reader.ReadUInt16();
                    }
                }
                
                // remove all leftover data, including padding
                reader.BaseStream.Position = start + SectionSize;
            }
        }
    }
    
    public abstract class NitroSection
    {
        public String MagicHeader { get { return magicHeader; } }
        public uint SectionSize { get { return sectionSize; } }
        
        protected NitroSection (BinaryReader reader, String requiredMagic) : this(reader)
        {
            Utils.Assert(magicHeader == requiredMagic, "Required Magic Header '{0:s}' not found. ('{1:s}')", requiredMagic, magicHeader);
        }
        
        protected NitroSection (BinaryReader reader)
        {
            magicHeader = new String (reader.ReadChars(4));
            sectionSize = reader.ReadUInt32 ();
        }
        
        String magicHeader;
        uint sectionSize;
    }
}
