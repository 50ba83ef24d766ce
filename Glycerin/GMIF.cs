/*
 * Reads a section tagged GMIF and copies each file's bytes into the NFile tree, using FAT entries
 * whose FileStart values count from just after the 8-byte tag-and-size header. When the root
 * directory already has entries, files are filled by walking the tree in order. Otherwise one file
 * per FAT entry is created directly under the root, named by its index.
 */
using System;
using System.IO;

namespace Glycerin
{
    struct GMIF
    {
        private long gmifStart;

        private string magicHeader;
        public string MagicHeader
        {
            get { return magicHeader; }
        }
        private uint sectionSize;
        public uint SectionSize
        {
            get { return sectionSize; }
        }
        public long GMIFEnd
        {
            // The saved position minus the 8 header bytes gives the section start, and the size
            // covers the header too; e.g. a header at 0x100 gives gmifStart 0x108, and size 0x50
            // then gives an end of 0x150.
            get { return gmifStart - 8 + sectionSize; }
        }

        public GMIF(BinaryReader stream, NDirectory rootDir, FATEntry[] fat)
        {
            this.magicHeader = new string(stream.ReadChars(4));
            if (magicHeader != "GMIF")
                throw new Exception(String.Format(
                    "Unexpected magic header '{0:s}' at 0x{1:x}. Expected 'GMIF'",
                    magicHeader, stream.BaseStream.Position-4));
            sectionSize = stream.ReadUInt32();
            // Must be set before either fill method runs, since both use it as the base for FAT
            // offsets.
            gmifStart = stream.BaseStream.Position;

            if (rootDir.Contents.Count > 0)
                FillDir(rootDir, fat, stream);
            else
                FillDirWithFAT(rootDir, fat, stream);
        }

        private void FillDirWithFAT(NDirectory dir, FATEntry[] fat, BinaryReader stream)
        {
            for (int i = 0; i < fat.Length; i++)
            {
                stream.BaseStream.Position = gmifStart + fat[i].FileStart;
                string xtypeMagic = new string(stream.ReadChars(4));
                // Rewinds so ReadBytes below starts at the file's first byte.
                stream.BaseStream.Position -= 4;
                string ext = "";
                for (int j = 0; j < 4; j++)
                {
                    if (isValidExtChar(xtypeMagic[j])) 
                        ext+=xtypeMagic[j];
                    else
                        break;
                }
                if (ext.Length == 0)
                    ext = "dat";
                // Since i never has more digits than fat.Length, this yields the plain index: with
                // 12 entries the format is g2, and entry 7 becomes "7".
                string nr = String.Format("{0:g" + ("" + fat.Length).Length + "}", i);
                NFile file = new NFile(nr + "." + ext);
                dir.Add(file);
                file.Data = stream.ReadBytes((int)fat[i].Length);
            }
        }

        private bool isValidExtChar(char c)
        {
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '1' && c <= '9') || c == '0')
                return true;
            return false;
        }

        private void FillDir(NDirectory dir, FATEntry[] fat, BinaryReader stream)
        {
            // Files in a directory take consecutive FAT entries starting at its first index;
            // subdirectories are recursed into and don't advance idx.
            int idx = dir.IdxFirstFilePosInFAT;
            foreach (NFile child in dir.Contents)
            {
                if (child is NDirectory)
                    FillDir(child as NDirectory, fat, stream);
                else
                    FillFile(child, fat[idx++], stream);
            }
        }

        private void FillFile(NFile file, FATEntry fatentry, BinaryReader stream)
        {
            stream.BaseStream.Position = fatentry.FileStart + gmifStart;
            file.Data = stream.ReadBytes((int)fatentry.Length);
        }

    }
}
