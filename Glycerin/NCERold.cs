// Class for handling Nitro CEll Reader files
namespace Glycerin {
	using System;
	using System.IO;
	using Math=System.Math;
	/// <summary>
	/// Cell file made of a CEBK section of cells, followed, depending on the section count (at most
	/// three), by LABL and/or UEXT.
	/// </summary>
	public class NCERold : NitroFile {
		private CEBK cebk;
		private LABL labl;
		private UEXT uext;
		
		public CEBK Cebk { get { return cebk; } }
		public LABL Labl { get { return labl; } }
		public UEXT Uext { get { return uext; } }
		
		public NCERold (BinaryReader reader) : base(reader, "RECN") {
			Utils.AssertIDE(SectionCount <= 3, "Section count in NCER is not <= 3 but {0:g}", SectionCount);
			
			cebk = new CEBK(reader);
			
			long pos = reader.BaseStream.Position;
			// With two sections the second may be either LABL or UEXT: LABL is tried first, and if
			// it throws AssertionFailedException the reader is rewound to pos and the same bytes
			// are read as UEXT.
			if (SectionCount == 2) {
				// LABL (optional) or UEXT (not optional when LABL is present)
				try {
					labl = new LABL(reader);
				} catch (AssertionFailedException) {
					labl = null;
					reader.BaseStream.Position = pos;
					uext = new UEXT(reader);
				}
			} else if (SectionCount > 2) {
				// 3 sections, LABL and UEXT
				labl = new LABL(reader);
				uext = new UEXT(reader);
			}
		}
		
		/// <summary>
		/// Reads the cell bank in four steps: a fixed header, one record per cell, each cell's OAM
		/// list, and then the partition table if there is one.
		/// </summary>
		public class CEBK : NitroSection {
			private ushort numCells;
			private ushort extendedCells;
			private uint twentyfour;
			private int flags;
			private uint partitionoffset;
			private uint[] padding;
			
			private CellData[] cells;
			private PartitionData[] partitions;
			
			public bool ExtendedCells { get { return extendedCells == 1; } }
			public CellData this[int index] { get { return cells[index]; } }
			public PartitionData[] Partition { get { return partitions; } }
			public int CellCount { get { return cells.Length; } }
			
			/// <summary>
			/// LeftShift is bits 0–1 of flags and SubImages is bit 2; the constructor asserts that
			/// flags is at most 7, so no higher bits are set.
			/// </summary>
			public int LeftShift { get { return flags & 3; } }
			public bool SubImages { get { return (flags & 4) > 0; } }
			
			public CEBK (BinaryReader reader) : base(reader) {
				long start = reader.BaseStream.Position - 8;
				
				// Assert that the magic header is the filetype we expect
				Utils.AssertIDE(MagicHeader == "KBEC", "magic header of CEBK is not KBEC but {0:s}", MagicHeader);
				
				// Read the entire header
				numCells = reader.ReadUInt16();
				extendedCells = reader.ReadUInt16();
				Utils.AssertIDE(extendedCells <= 1, "Value at 0xA in CEBK is not 0 or 1, but 0x{0:X}", extendedCells);
				twentyfour = reader.ReadUInt32();
				Utils.AssertIDE(twentyfour == 24, "Value at 0xC in CEBK is not 0x18 but 0x{0:X}", twentyfour);
				
				flags = reader.ReadInt32();
				Utils.AssertIDE(flags <= 7, "unknown value in CEBK is not <= 7 but 0x{0:X}", flags);
				
				partitionoffset = reader.ReadUInt32();
				
				padding = new uint[2];
				for (int i = 0; i < padding.Length; i++) {
					padding[i] = reader.ReadUInt32();
					Utils.AssertIDE(padding[i] == 0, "Padding in CEBK is not 0");
				}
				
				// All cell records are of one kind: extended records carry four extra 16-bit
				// bounds after the base 8 bytes.
				this.cells = new CellData[numCells];
				if (ExtendedCells) {
					for (int i = 0; i < numCells; i++) {
						this.cells[i] = new CellDataEx(reader);
					}
				} else {
					for (int i = 0; i < numCells; i++) {
						this.cells[i] = new CellData(reader);
					}
				}
				
				// off marks the end of the cell records, and each cell's FirstOAMOffset is
				// relative to it, so a cell with offset 0x18 has its OAMs read from off + 0x18.
				long off = reader.BaseStream.Position;
				for (int i = 0; i < numCells; i++) {
					reader.BaseStream.Position = off + this[i].FirstOAMOffset;
					this[i].Fill(reader);
				}
				
				// The partition entries begin 16 bytes past start + partitionoffset. When
				// partitionoffset is 0 nothing is read and every cell gets a zero partition, so
				// partitions always holds one entry per cell.
				reader.BaseStream.Position = start + this.partitionoffset;
				this.partitions = new PartitionData[numCells];
				reader.BaseStream.Position += 16;
				if (this.partitionoffset != 0) {
					for (int i = 0; i < this.partitions.Length; i++) {
						this.partitions[i] = new PartitionData(reader);
					}
				} else {
					for (int i = 0; i < this.partitions.Length; i++) {
						this.partitions[i] = new PartitionData(0, 0);
					}
				}
				
				// Ends at start + SectionSize, whatever was read before.
				reader.BaseStream.Position = start + SectionSize;
			}
			
			/// <summary>
			/// Base cell record holding an OAM count, a second 16-bit field and the offset of its
			/// OAM list; oams stays null until Fill runs, so the indexer, Width, Height and
			/// GetBounds need Fill first.
			/// </summary>
			public class CellData {
				private ushort numOAMs;
				private ushort something;
				private uint firstOAMOffset;
				
				private OAMData[] oams;
				
				internal uint FirstOAMOffset { get { return this.firstOAMOffset; } }
				public int OAMCount { get { return numOAMs; } }
				public OAMData this[int index] { get { return oams[index]; } }
				
				/// <summary>
				/// Spans from the smallest OAM X to the largest X + Width, plus one: OAMs at X -8
				/// with width 16 and at X 0 with width 8 give 8 - (-8) + 1 = 17.
				/// </summary>
				public virtual int Width {
					get {
						int xMin = int.MaxValue, xMax = int.MinValue;
						
						for (int i = 0; i < OAMCount; i++) {
							xMin = Math.Min(xMin, this[i].X);
							xMax = Math.Max(xMax, this[i].X + this[i].Width);
						}
						
						return (xMax - xMin + 1);
					}
				}
				
				public virtual int Height {
					get {
						int yMin = int.MaxValue, yMax = int.MinValue;
						
						for (int i = 0; i < OAMCount; i++) {
							yMin = Math.Min(yMin, this[i].Y);
							yMax = Math.Max(yMax, this[i].Y + this[i].Height);
						}
						
						return (yMax - yMin + 1);
					}
				}
				
				/// <summary>
				/// Finds the same extents that Width and Height use, but returns the raw minimum
				/// and maximum without the +1; each maximum is X + Width or Y + Height.
				/// </summary>
				public virtual void GetBounds (out int xMin, out int xMax, out int yMin, out int yMax) {
					xMin = int.MaxValue; xMax = int.MinValue;
					yMin = int.MaxValue; yMax = int.MinValue;
					
					for (int i = 0; i < OAMCount; i++) {
						xMin = Math.Min(xMin, this[i].X);
						xMax = Math.Max(xMax, this[i].X + this[i].Width);
						yMin = Math.Min(yMin, this[i].Y);
						yMax = Math.Max(yMax, this[i].Y + this[i].Height);
					}
				}
				
				public CellData (BinaryReader reader) {
					numOAMs = reader.ReadUInt16();
					something = reader.ReadUInt16();
					firstOAMOffset = reader.ReadUInt32();
				}
				
				public override string ToString () {
					return String.Format("Pose: #: {0:g}, ?: 0x{1:x}, offset: 0x{2:x}", numOAMs, something, firstOAMOffset);
				}
				
				public void Fill (BinaryReader reader) {
					oams = new OAMData[numOAMs];
					for (int i = 0; i < numOAMs; i++) {
						oams[i] = new OAMData(reader);
					}
				}
			}
			
			/// <summary>
			/// Extended cell whose bounding box is stored in the file, so Width, Height and
			/// GetBounds return the stored values instead of scanning the OAMs.
			/// </summary>
			public class CellDataEx : CellData {
				private short xmax;
				private short ymax;
				private short xmin;
				private short ymin;

				public short XMax { get { return xmax; } }
				public short YMax { get { return ymax; } }
				public short XMin { get { return xmin; } }
				public short YMin { get { return ymin; } }

				public override int Height { get { return (YMax - YMin + 1); } }
				public override int Width { get { return (XMax - XMin + 1); } }
				
				public override void GetBounds (out int xMin, out int xMax, out int yMin, out int yMax) {
					xMin = xmin;
					xMax = xmax;
					yMin = ymin;
					yMax = ymax;
				}
				
				/// <summary>
				/// The bounds follow the base record's 8 bytes in the order xmax, ymax, xmin, ymin.
				/// </summary>
				public CellDataEx (BinaryReader reader) : base(reader) {
					xmax = reader.ReadInt16();
					ymax = reader.ReadInt16();
					xmin = reader.ReadInt16();
					ymin = reader.ReadInt16();
				}
			}
			
			/// <summary>
			/// One six-byte OAM entry: y, y flags, x, x flags, then a 16-bit tile field.
			/// </summary>
			public class OAMData {
				private sbyte xpos;
				private sbyte ypos;
				private byte yflags;
				private byte xflags;
				private bool flipX;
				private bool flipY;
				private byte[] dimensions;
				private static byte[][][] matrix;
				
				private ushort tidx;
				
				/// <summary>
				/// The first index of matrix comes from bits 6–7 of yflags and the second from bits
				/// 6–7 of xflags; each entry holds a width and a height in pixels.
				/// </summary>
				static OAMData() {
					matrix = new byte[3][][];
					for (int i = 0; i < 3; i++)
						matrix[i] = new byte[4][];

					// { width, height }
					matrix[0][0] = new byte[] { 0x08, 0x08 };
					matrix[0][1] = new byte[] { 0x10, 0x10 };
					matrix[0][2] = new byte[] { 0x20, 0x20 };
					matrix[0][3] = new byte[] { 0x40, 0x40 };
					matrix[1][0] = new byte[] { 0x10, 0x08 };
					matrix[1][1] = new byte[] { 0x20, 0x08 };
					matrix[1][2] = new byte[] { 0x20, 0x10 };
					matrix[1][3] = new byte[] { 0x40, 0x20 };
					matrix[2][0] = new byte[] { 0x08, 0x10 };
					matrix[2][1] = new byte[] { 0x08, 0x20 };
					matrix[2][2] = new byte[] { 0x10, 0x20 };
					matrix[2][3] = new byte[] { 0x20, 0x40 };
				}
				
				public bool FlipX { get { return flipX; } }
				public bool FlipY { get { return flipY; } }
				/// <summary>
				/// The low 11 bits of tidx are the tile index; ToString shows any higher bits
				/// separately as a hex suffix.
				/// </summary>
				public ushort TileIndex { get { return (ushort) (tidx & 0x7FF); } }
				
				public sbyte X { get { return xpos; } }
				public sbyte Y { get { return ypos; } }
				public byte Width { get { return dimensions[0]; } }
				public byte Height { get { return dimensions[1]; } }

				public OAMData (BinaryReader reader) {
					ypos = reader.ReadSByte();
					yflags = reader.ReadByte();
					xpos = reader.ReadSByte();
					xflags = reader.ReadByte();
					tidx = reader.ReadUInt16();
					
					// The flip flags are bits 4 and 5 of xflags.
					flipX = (xflags & 0x10) > 0;
					flipY = (xflags & 0x20) > 0;
					
					try {
						// yflags >> 6 can be 3, which has no row in matrix, so that case is
						// rethrown with a clearer message; xflags >> 6 is at most 3 and always
						// fits. For example, yflags 0x40 with xflags 0x80 selects matrix[1][2],
						// which is 32 wide by 16 high.
						dimensions = matrix[yflags >> 6][xflags >> 6];
					} catch (IndexOutOfRangeException) {
						throw new Exception(String.Format("OAM dimension not as expected; unhandled first index {0}", yflags >> 6));
					}
				}
				
				public override string ToString () {
					return String.Format("OAM @{4,2:x}{7:s}: [x{5:s},y{6:s}] = [{0,3},{1,3}], [w,h] = [{2,2},{3,2}]\t0b{8,8:s}, 0b{9,8:s}",
						X, Y, Width, Height, TileIndex, flipX?"F":"", flipY?"F":"", tidx > 2047 ? String.Format("+{0:X}", (tidx >> 11)) : ""
						, Convert.ToString(yflags, 2), Convert.ToString(xflags, 2));
				}
			}
			
			/// <summary>
			/// Start and length of one cell's partition, either read as two 32-bit values or built
			/// as zeros when the file has no partition table.
			/// </summary>
			public class PartitionData {
				private uint start;
				private uint length;
				
				public uint Start { get { return start; } }
				public uint Length { get { return length; } }
				
				internal PartitionData (BinaryReader reader) {
					start = reader.ReadUInt32();
					length = reader.ReadUInt32();
				}
				
				internal PartitionData (uint start, uint length) {
					this.start = start;
					this.length = length;
				}
				
				public override string ToString () {
					return String.Format("Partition [{0:x}:>{1:x}]", start, length);
				}
			}
		}
	}
}
