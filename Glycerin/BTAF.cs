/*
 * Parses a BTAF section: it checks the four-character tag, reads the section size and a file
 * count, then reads that many FATEntry records in order, leaving the reader just past the table.
 */
namespace Glycerin {
	using System;
	using System.IO;
	
	internal struct BTAF {
		private string magicHeader;
		private uint sectionSize;
		private uint numFiles;

		private FATEntry[] fat;

		public string MagicHeader { get { return this.magicHeader; } }
		public uint SectionSize { get { return this.sectionSize; } }
		public uint NumFiles { get { return this.numFiles; } }

		public FATEntry[] FAT { get { return this.fat; } }

		public BTAF (BinaryReader stream) {
			// Read the magic header
			this.magicHeader = new string(stream.ReadChars(4));

			if (this.magicHeader != "BTAF") {
				// The position minus 4 points back at the start of the tag that was just consumed.
				throw new Exception(String.Format("Unexpected magic header '{0:s}' at 0x{1:x}. Expected 'BTAF'", this.magicHeader, stream.BaseStream.Position - 4));
			}

			this.sectionSize = stream.ReadUInt32();

			// Start reading the FAT
			this.numFiles = stream.ReadUInt32();

			this.fat = new FATEntry[this.numFiles];

			for (uint i = 0; i < this.numFiles; i++) {
				this.fat[i] = new FATEntry(stream);
			}
		}
	}
}
