// Class for NTR Color/plt data
using System;
using System.IO;

using Glycerin.Interfaces;

namespace Glycerin {
	/// <summary>
	/// Palette file with a required PLTT section of colors and an optional PCMP section, read when
	/// the section count is 2; the indexers forward to PLTT.
	/// </summary>
	public class NCLR : NitroFile, IPalette {
		private PLTT pltt;
		private PCMP pcmp;
		
		public int this[int palnr, int index] { get { return pltt[palnr, index]; } }
		public int this[int index] { get { return pltt[index]; } }
		public int PaletteCount { get { return pltt.PaletteCount; } }
		public int GetColorCount (int index) { return pltt.GetColorCount(index); }
		
		public NCLR (BinaryReader reader) : base (reader) {
			Utils.AssertIDE(MagicHeader == "RLCN", "Magic header of NCLR file is not RLCN, but {0:s}", MagicHeader);
			Utils.AssertIDE(SectionCount == 2 || SectionCount == 1, "Amount of sections in NCLR is not 2 or 1 but {0:g}", SectionCount);
			
			pltt = new PLTT(reader);
			
			if (SectionCount == 2)
				pcmp = new PCMP(reader);
		}
		
		public class PLTT : NitroSection, IPalette {
			private ushort format;      // 0x03 = 16 colors, 0x04 = 256 colors
			private ushort unknown1;
			private uint unknown;
			private uint dataLength;
			private uint sixteen;
			
			private int[] data;
			
			/// <summary>
			/// Palettes are consecutive runs of 256 colors in format 4 and of 16 otherwise, so [2,
			/// 5] in format 3 reads data[37]. On failure, the message tells whether the palette
			/// number or only the color index was out of range.
			/// </summary>
			public int this[int palnr, int index] {
				get {
					int stepSize = (format == 4) ? 256 : 16;
					try {
						return this[palnr * stepSize + index];
					} catch (IndexOutOfRangeException e) {
						if (palnr * stepSize >= data.Length)
							throw new IndexOutOfRangeException(String.Format("Palette index ({0:d}) out of range", palnr), e);
						else
							throw new IndexOutOfRangeException(String.Format("Color index ({0:d}) out of range for palette #{1:d}", index, palnr), e);
					}
				}
			}
			
			public int this[int index] {
				get {
					try {
						return data[index];
					} catch (IndexOutOfRangeException e) {
						throw new IndexOutOfRangeException(String.Format("Palette index ({0:d}) out of range", index), e);
					}
				}
			}
			
			/// <summary>
			/// A color table shorter than one palette still counts as one palette; otherwise the
			/// count is data.Length divided by the step, rounded down.
			/// </summary>
			public int PaletteCount {
				get {
					int stepSize = (format == 4) ? 256 : 16;
					return (data.Length < stepSize) ? 1 : (data.Length / stepSize);
				}
			}
			
			/// <summary>
			/// Every palette reports the same count, whatever index is passed.
			/// </summary>
			public int GetColorCount (int index) {
				return (this.format == 4) ? 256 : 16;
			}
			
			public ushort Format { get { return format; } }
			
			public PLTT (BinaryReader reader) : base(reader) {
				long start = reader.BaseStream.Position - 8;
				
				format = reader.ReadUInt16();
				Utils.AssertIDE(Format == 3 || Format == 4, "Unkown PLTT format: 0x{0:x}", Format);
				
				unknown1 = reader.ReadUInt16();
				unknown = reader.ReadUInt32();
				Utils.AssertIDE(unknown <= 1, "Unexpected unknown value 0 or 1 at at 0xC in PLTT, 0x{0:x}", unknown);
				
				dataLength = reader.ReadUInt32();
				sixteen = reader.ReadUInt32();
				Utils.AssertIDE(sixteen == 16, "Last value of PLTT header is not 0x10 but 0x{0:x}", sixteen);
				
				// The header's length field is replaced by SectionSize - 0x18, the bytes after the
				// 24-byte section header, and each 2-byte BGR color becomes one ARGB int;
				// SectionSize 0x218 gives 0x200 bytes, or 256 colors.
				dataLength = SectionSize - 0x18;
				
				data = new int[dataLength / 2];
				for (int i = 0; i < data.Length; i++)
					data[i] = Utils.Bgr2Argb(reader.ReadUInt16());
				
				reader.BaseStream.Position = start + SectionSize;
			}
		}
		
		/// <summary>
		/// Reads idxCount 16-bit entries after two header values that are asserted to be 0xBEEF and
		/// 8.
		/// </summary>
		public class PCMP : NitroSection {
			private ushort idxCount;
			private ushort beef;
			private uint eight;
			
			private ushort[] indices;
			
			public ushort BeefMagic { get { return beef; } }
			public uint Eight { get { return eight; } }
			
			public ushort this[int index] { get { return indices[index]; } }
			public int IndexCount { get { return indices.Length; } }
			
			public PCMP (BinaryReader reader) : base(reader) {
				long start = reader.BaseStream.Position - 8;
				
				Utils.AssertIDE(MagicHeader == "PMCP", "Magic header op PCMP section is not PMCP but {0:s}", MagicHeader);
				
				idxCount = reader.ReadUInt16();
				beef = reader.ReadUInt16();
				Utils.AssertIDE(beef == 0xBEEF, "BEEF value in PCMP section is not 0xBEEF, but 0x{0:X}", beef);
				eight = reader.ReadUInt32();
				Utils.AssertIDE(eight == 8, "eight value in PCMP section is not 0x00000008, but 0x{0:X}", eight);
				
				indices = new ushort[idxCount];
				for (int i = 0; i < IndexCount; i++)
					indices[i] = reader.ReadUInt16();
				
				// Seeking to start + SectionSize skips anything left after the entries.
				reader.BaseStream.Position = start + SectionSize;
			}
		}
	}
}
