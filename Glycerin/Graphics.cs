// Common graphics code
namespace Glycerin {
	using System;
	using System.IO;
	
	using Glycerin.Interfaces;
	
	/// <summary>
	/// Character-graphics file whose first section is always read as CHAR, with an optional CPOS
	/// section after it; every pixel accessor here forwards to the CHAR section.
	/// </summary>
	public class NCGR : NitroFile, IGraphics {
		private CHAR charSection;
		private CPOS cpos;
		
		public int Width { get { return charSection.Width; } }
		public int Height { get { return charSection.Height; } }
		public uint Format { get { return charSection.Format; } }
		public byte[] GetTile (int index) { return charSection.GetTile(index); }
		public void GetTile (byte[] outdata, int offset, int tileidx, int scanWidth) { charSection.GetTile(outdata, offset, tileidx, scanWidth); }
		public void GetData (byte[] outdata, int outOffset, int inOffset, int length) { charSection.GetData(outdata, outOffset, inOffset, length); }
		public void GetSubImage (byte[] outdata, int outoffset, int inOffset, int width, int height) {
			charSection.GetSubImage(outdata, outoffset, inOffset, width, height);
		}
		
		public CHAR Char { get { return charSection; } }
		
		public NCGR (BinaryReader reader) : base(reader, "RGCN") {
			// Only one or two sections are accepted; with two, the second is read as CPOS, and its
			// X and Y are asserted to be zero.
			Utils.AssertIDE(SectionCount == 1 || SectionCount == 2, "Section count in NCGR file is not 1 or 2, but {0:g}", SectionCount);
			
			charSection = new CHAR(reader);
			
			if (SectionCount > 1) {
				cpos = new CPOS(reader);
				Utils.AssertIDE(cpos.X == 0 && cpos.Y == 0, "CPOS X and Y are nonzero");
			}
		}
		
		/// <summary>
		/// Pixel data is kept as one byte per pixel in indices, whatever the stored depth, so every
		/// accessor addresses pixels by plain byte offset; a tile is 64 consecutive bytes, an 8×8
		/// block.
		/// </summary>
		public class CHAR : NitroSection, IGraphics {
			private short width;
			private short height;
			private uint format;
			private ushort flags1;
			private ushort unknown1b;
			private uint unknown2;
			private uint dataLength;
			private uint twentyfour;
			
			private byte[] indices;
			
			public uint Format { get { return format; } }
			public ushort Flags1 { get { return flags1; } }
			public ushort Unknown1B { get { return unknown1b; } }
			public uint Unknown2 { get { return unknown2; } }
			
			public int Width { get { return width; } }
			public int Height { get { return height; } }
			
			/// <summary>
			/// Copies the 64 bytes starting at tilenr * 64 into a new array, so tile 3 covers
			/// indices[192..255]; an out-of-range start index is rethrown with the tile number in
			/// the message.
			/// </summary>
			public byte[] GetTile (int tilenr) {
				byte[] data = new byte[64];
				
				unsafe {
					try {
						fixed (byte* _indices = &this.indices[tilenr * 64], _data = &data[0]) {
							byte* indices = _indices, data_p = _data;
							
							for (int idx = 0; idx < 64; idx++)
								*data_p++ = *indices++;
						}
					} catch (IndexOutOfRangeException e) {
						throw new IndexOutOfRangeException(String.Format("Tile index ({0:d}) out of range", tilenr), e);
					}
				}
				
				return data;
			}
			
			/// <summary>
			/// Writes one 8×8 tile into a larger buffer whose row stride is scanWidth: after each 8
			/// pixels the output pointer skips scanWidth - 8 bytes, so with scanWidth 32 tile row y
			/// lands at offset + y * 32.
			/// </summary>
			public void GetTile (byte[] outdata, int offset, int tilenr, int scanWidth) {
				unsafe {
					try {
						fixed (byte* _outdata = &outdata[offset], _indices = &this.indices[tilenr * 64]) {
							byte* outdata_p = _outdata, indices = _indices;
							
							for (int y = 0; y < 8; y++) {
								for (int x = 0; x < 8; x++) {
									*outdata_p++ = *indices++;
								}
								outdata_p += scanWidth - 8;
							}
						}
					} catch (IndexOutOfRangeException e) {
						throw new IndexOutOfRangeException(String.Format("Tile index ({0:d}) out of range", tilenr), e);
					}
				}
			}
			
			/// <summary>
			/// Plain byte-for-byte copy of length pixels from indices[inOffset] to
			/// outdata[outOffset].
			/// </summary>
			public void GetData (byte[] outdata, int outOffset, int inOffset, int length) {
				unsafe {
					try {
						fixed (byte* _out = &outdata[outOffset], _in = &this.indices[inOffset]) {
							byte* @out = _out, @in = _in;
							for (int i = 0; i < length; i++)
								*@out++ = *@in++;
						}
					} catch (IndexOutOfRangeException e) {
						throw new IndexOutOfRangeException(String.Format("Pixel index ({0:d}) out of range", inOffset), e);
					}
				}
			}
			
			/// <summary>
			/// Copies a width×height block row by row; after each row the source skips this.height
			/// * 8 - width bytes, so source rows are this.height * 8 apart, e.g. 32 bytes when
			/// this.height is 4. A stored width of -1 makes the call do nothing.
			/// </summary>
			public void GetSubImage (byte[] outdata, int outoffset, int inOffset, int width, int height) {
				if (this.width == -1)
					return;
				
				unsafe {
					try {
						fixed (byte* _out = &outdata[outoffset], _in = &this.indices[inOffset]) {
							byte* @out = _out, @in = _in;
							for (int y = 0; y < height; y++) {
								for (int x = 0; x < width; x++) {
									*@out++ = *@in++;
								}
								@in += (this.height * 8 - width);
							}
						}
					} catch (IndexOutOfRangeException e) {
						throw new IndexOutOfRangeException(String.Format("Pixel index ({0:d}) out of range", inOffset), e);
					}
				}
			}
			
			public CHAR (BinaryReader reader) : base(reader, "RAHC") {
				// start points 8 bytes back, at the beginning of the section, so that adding
				// SectionSize later lands on the section's end.
				long start = reader.BaseStream.Position - 8;
				
				width = reader.ReadInt16();
				height = reader.ReadInt16();
				format = reader.ReadUInt32();
				Utils.AssertIDE(format == 3 || format == 4, "Unhandled graphics format {0:g}", format);
				
				flags1 = reader.ReadUInt16();
				unknown1b = reader.ReadUInt16();
				unknown2 = reader.ReadUInt32();
				Utils.AssertIDE((flags1 & 0xFFE9) == 0, "Unknown value 1 in CHAR is not as expected");
				
				dataLength = reader.ReadUInt32();
				twentyfour = reader.ReadUInt32();
				Utils.AssertIDE(twentyfour == 0x18, "Last value of CHAR header is not 0x18 but 0x{0:x}", twentyfour);
				
				// Format 3 packs two 4-bit pixels per byte, so indices gets two entries per data
				// byte, low nibble first: byte 0x5A becomes 0x0A, then 0x05.
				if (format == 3) {
					// 16 color, need to convert to byte repr
					indices = new byte[dataLength * 2];
					unsafe {
						fixed (byte* _ptr = &indices[0]) {
							byte* ptr = _ptr;
							for (int i = 0; i < dataLength; i++) {
								// Low nibble first
								byte b = reader.ReadByte();
								*ptr++ = (byte)(b & 0xF);
								*ptr++ = (byte)(b >> 4);
							}
						}
					}
				} else {
					// Format 4 already stores one byte per pixel and is read as is.
					indices = reader.ReadBytes((int)dataLength);
				}
				
				// Seeking to the section end skips any trailing bytes, so the next section is read
				// from its own start.
				reader.BaseStream.Position = start + SectionSize;
			}
		}
		
		public class CPOS : NitroSection {
			private short x;
			private short y;
			private short width;
			private short height;
			
			public short X { get { return x; } }
			public short Y { get { return y; } }
			public short Width { get { return width; } }
			public short Height { get { return height; } }
			
			public CPOS (BinaryReader reader) : base(reader, "SOPC") {
				long start = reader.BaseStream.Position - 8;
				
				x = reader.ReadInt16();
				y = reader.ReadInt16();
				// In the stream, height is stored before width.
				height = reader.ReadInt16();
				width = reader.ReadInt16();
				
				reader.BaseStream.Position = start + SectionSize;
			}
		}
	}
}
