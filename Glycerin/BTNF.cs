namespace Glycerin {
	using System;
	using System.IO;
	using System.Collections.Generic;
	
	/// <summary>
	/// One FAT record holds two u32 offsets, start then end. An entry of 0x100..0x180 holds 0x80
	/// bytes.
	/// </summary>
	internal struct FATEntry {
		private long fileStart;
		private long fileEnd;

		public long FileStart { get { return fileStart; } }
		public long FileEnd { get { return fileEnd; } }
		public long Length { get { return FileEnd - FileStart; } }

		public FATEntry (BinaryReader stream) {
			this.fileStart = stream.ReadUInt32();
			this.fileEnd = stream.ReadUInt32();
		}
	}
	
	internal struct BTNF {
		private string magicHeader;
		private uint sectionSize;
		private List<NDirectory> dirs;
		private List<NFile> files;
		
		public string MagicHeader { get { return this.magicHeader; } }
		public uint SectionSize { get { return this.sectionSize; } }
		public List<NDirectory> Dirs { get { return this.dirs; } }
		public List<NFile> Files { get { return this.files; } }
		
		public BTNF (BinaryReader stream, out NDirectory rootDir) {
			// We remember the start oo the btnf structure for later...
			long start = stream.BaseStream.Position;

			// Read the magic header
			this.magicHeader = new string(stream.ReadChars(4));
			if (this.magicHeader != "BTNF") {
				throw new Exception(String.Format("Unexpected magic header '{0:s}' at 0x{1:x}. Expected 'BTNF'", this.magicHeader, stream.BaseStream.Position - 4));
			}

			this.sectionSize = stream.ReadUInt32();

			// Prepare the directory structure
			dirs = new List<NDirectory>();
			files = new List<NFile>();
			
			long directoryDataStart = stream.BaseStream.Position;
			
			
			// Start indexing the directory structure
			dirs.Add(rootDir = new NDirectory(stream, 0));
			// ParentNum of the root dir holds the number of directories
			
			int numberOfDirs = dirs[0].ParentNum;
			NDirectory currentDir;
			
			// Setup the directory structure
			for (int i = 1; i < numberOfDirs; i++) {
				dirs.Add(currentDir = new NDirectory(stream, i));
				rootDir.getDirectory(currentDir.ParentNum).Add (currentDir);
			}
			
			for (int i = 0; i < numberOfDirs; i++) {
				// Start from the root and go on...
				currentDir = dirs[i];
				// Each directory's contents offset is relative to the position right after the
				// 8-byte magic and size, not to the section start.
				stream.BaseStream.Position = directoryDataStart + currentDir.DirContentsOffset;
				
				// Go through every subtable
				while (true) {
					byte l = stream.ReadByte();
					// End of subtable byte
					if (l == 0x0) {
						break;
					}
					
					// Length of the dir/file name
					bool isDir = (l & 0x80) > 0;
					
					string fName = new string(stream.ReadChars(l & 0x7F));
					
					if (isDir) {
						int dirID = stream.ReadUInt16();
						
						// Directory ids carry 0xF in the top nibble, and the low 12 bits index
						// dirs. For example, 0xF003 is directory 3.
						if ((dirID & 0xF000) != 0xF000) {
							throw new Exception("Something went wrong. I think...");
						}
						var subDir = rootDir.getDirectory(dirID & 0xFFF);
						subDir.Name = fName;

						if (!currentDir.Contents.Contains(subDir)) {
							throw new Exception("I might not get the format then...");
						}
						
						if (subDir.DirNum == 0) {
							throw new Exception("Apperently the root directory can also have a name...");
						}
					} else {
						// Create a new file object
						var newFile = new NFile(fName);
						
						currentDir.Add(newFile);
						
						// files keeps the order in which entries are met, directory by directory
						// in index order.
						files.Add(newFile);
					}
				}
			}
			// Skip to the next 4-byte boundary, because the end check below compares against the
			// aligned position.
			while (stream.BaseStream.Position % 4 != 0) {
				stream.BaseStream.Position++;
			}
			// No files in the archive, we do not need to read anything
			if (files.Count == 0) {
				stream.BaseStream.Position = start + SectionSize;
			}
			
			// start is before the magic, so sectionSize includes the 8-byte header.
			if (stream.BaseStream.Position != start + sectionSize) {
				// Some files in the archive and we messed up
				throw new Exception("We forgot something...");
			}
		}
	}
}
