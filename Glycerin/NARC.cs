/*
 * Reads a NARC archive by parsing its sections in a fixed order: BTAF supplies the file table,
 * BTNF builds the directory tree, and GMIF receives both to locate file data. Afterwards the
 * reader is left at the end of GMIF.
 */
namespace Glycerin {
	using System;
	using System.IO;

	internal class NARC : NitroFile {
		private BTAF btaf;
		private BTNF btnf;
		private GMIF gmif;

		private NDirectory dirStructure;

		public BTAF BTAF { get { return btaf; } }
		public BTNF BTNF { get { return btnf; } }
		public GMIF GMIF { get { return gmif; } }
		public NDirectory DirStructure { get { return dirStructure; } }

		public NARC (BinaryReader reader) : base(reader) {
			this.btaf = new BTAF(reader);
			this.btnf = new BTNF(reader, out dirStructure);
			this.gmif = new GMIF(reader, dirStructure, btaf.FAT);
			
			reader.BaseStream.Position = gmif.GMIFEnd;
		}
		
		/// <summary>
		/// Dumps every file listed in BTNF; if BTNF names none, it dumps the root directory's
		/// contents instead.
		/// </summary>
		public void Dump (string rootDir) {
			if (this.BTNF.Files.Count > 0) {
				foreach (NFile file in this.BTNF.Files) {
					file.Dump(rootDir);
				}
			} else {
				Console.WriteLine("Archive without filenames.");
				foreach (NFile file in dirStructure.Contents) {
					file.Dump(rootDir);
				}
			}
		}
	}
}
