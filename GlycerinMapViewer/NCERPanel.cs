using System.Drawing;
using System.Drawing.Imaging;
using Glycerin;
using Glycerin.Graphics2D;

namespace GlycerinMapViewer
{
	public enum ImageMode
	{
		AUTO, TILED, LINEAR
	}

	class NCERPanel : ImagePanel
	{
		private NCER ncer;
		private int panelSize;
		private int paletteIndex;
		private ImageMode imageMode;

		// Number of columns in the resulting image.
		private int numCols = 8;

		public NCERPanel( NCER ncer, NCGR ncgr, NCLR nclr, int panelSize, int palidx, ImageMode imageMode, int numCols ) : this( ncer, ncgr, nclr, panelSize, palidx, imageMode )
		{
			this.numCols = numCols;
		}

		public NCERPanel( NCER ncer, NCGR ncgr, NCLR nclr, int panelSize, int palidx, ImageMode imageMode ) : this( ncer, ncgr, nclr, panelSize, palidx )
		{
			this.imageMode = imageMode;
		}

		public NCERPanel( NCER ncer, NCGR ncgr, NCLR nclr, int panelSize, int palidx ) : base( ncgr, nclr )
		{
			this.ncer		= ncer;
			this.panelSize	= panelSize;
			paletteIndex	= palidx;
		}

		// Basically, only converts the tilemap into an image.
		protected override unsafe Bitmap GenerateBitmap()
		{
			int width = numCols;
			// Ceiling division: 3 cells in 2 columns give 2 rows.
			int height = (ncer.Cebk.CellCount/width);
			if( ncer.Cebk.CellCount > (height*width) )
				height++;
			Bitmap result = new Bitmap( (width*panelSize),(height*panelSize) );

			// With 32 bits a pixel, each row is exactly Width ints long, so data.Width serves as
			// the stride in the pointer arithmetic below.
			BitmapData data = result.LockBits( new Rectangle(0,0,result.Width,result.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb );

			// Decide the data layout _only once_.
			bool tiledData = ncer.Cebk.SubImages == false;

			// Or, if explicitly set...
			switch( imageMode )
			{
			case ImageMode.LINEAR:
				tiledData = false;
				break;
			case ImageMode.TILED:
				tiledData = true;
				break;
			}

			for( int i=0; i<ncer.Cebk.CellCount; i++ )
			{
				int x = i%width;
				int y = i/width;

				int* ptr = (int*) data.Scan0.ToPointer();

				//
				// This will point to the top-left corner of the area we will paint to.
				// Nothing painted here must extend beyond the array bounds; else it's simply a bug.
				//
				ptr += (x*panelSize );
				ptr += (y*panelSize)*data.Width;
				// Moves the pointer to the panel's centre, because OAM X and Y are signed offsets
				// from it. A 32-pixel panel centres at (16,16).
				ptr += (data.Width*(panelSize/2) + panelSize/2 );

				int tileStart = ncer.Cebk.Partitions[i].Start / ( NCGR.Format == 3 ? 0x80 : 0x40 );

				RenderCell( ptr, ncer.Cebk[i], tiledData, data.Width, tileStart );
			}

			result.UnlockBits( data );
			return result;
		}

		// Mixed-mode support is provided through the extra parameter "tiledData";
		//	If this is true, OBJ are expected to be ordered as tiles from left to right,
		//	Else, OBJ are expected to be ordered as a linear (single) image.
		private unsafe void RenderCell( int* imageOrigin, NCER.CEBK.CellData cell, bool tiledData, int scanWidth, int baseTile )
		{
			for( int i=0; i < cell.OAMCount; i++ )
			{
				NCER.CEBK.OAMData oam = cell[i];
				// Holds one byte per pixel, laid out row by row with oam.Width bytes to a row.
				byte[] tileData = new byte[ (oam.Width*oam.Height) ];
				int oamTileStart = oam.TileIndex;

				// The tile index is scaled by the bank's shift and halved for format 4.
				oamTileStart <<= ncer.Cebk.LeftShift;
				if( NCGR.Format == 4 )
					oamTileStart >>= 1;

				// This allows us to correctly display the tilemap.
				oamTileStart += baseTile;

				if( ncer.Cebk.SubImages == true )
				{
					int nscrWidth = NCGR.Height;			// Yes, this is correct.
					// NCGR.GetSubImage works in tiles instead of pixels since OBJ must adhere to pixel boundaries anyway
					int xtile = oamTileStart % nscrWidth;
					int ytile = oamTileStart / nscrWidth;

					NCGR.GetSubImage( tileData, 0, ((ytile*8)*(nscrWidth*8)) + (xtile*8), oam.Width, oam.Height );
				}
				else
				{
					if( tiledData )
					{
						// Each 64-byte tile is copied into its 8-pixel-wide slot. For a 16x8 OAM,
						// tileRowLength is 2, so tile 1 starts at byte 8.
						int length = tileData.Length/0x40;
						int tileRowLength = oam.Width/8;
						for( int j=0; j<length; j++ )
							NCGR.GetTile( tileData, ((j/tileRowLength)*(tileRowLength*64)) + ((j%tileRowLength)*8), oamTileStart+j, oam.Width );
					}
					else
						NCGR.GetData( tileData, 0, oamTileStart*0x40, tileData.Length );
				}

				// OAM palettes count from the palette index given on the command line.
				int palette = paletteIndex + oam.PaletteIndex;

				int* dest = imageOrigin + oam.X + (oam.Y*scanWidth);
				fixed( byte* ptr = &tileData[0] )
				{
					byte* index = ptr;
					if( oam.FlipH )
					{
						if( oam.FlipV )
						{
							// A vertical flip starts at the bottom row and walks upward.
							dest += ((oam.Height-1)*scanWidth);
							for( int j=0; j < oam.Height; j++ )
							{
								for( int x=0; x < oam.Width; x++ )
									PaintPixel( dest + (oam.Width-1-x), NCLR[palette,*index++], NCLR[palette,0] );
								dest -= scanWidth;
							}
						}
						else
						{
							// Horizontal flips write each row mirrored without advancing dest, so
							// only a whole scan line is stepped.
							for( int j=0; j < oam.Height; j++ )
							{
								for( int x=0; x < oam.Width; x++ )
									PaintPixel( dest + (oam.Width-1-x), NCLR[palette,*index++], NCLR[palette,0] );
								dest += scanWidth;
							}
						}
					}
					else
					{
						if( oam.FlipV )
						{
							dest += ((oam.Height-1)*scanWidth);
							for( int j=0; j < oam.Height; j++ )
							{
								for( int x=0; x < oam.Width; x++ )
									PaintPixel( dest++, NCLR[palette,*index++], NCLR[palette,0] );
								// dest has advanced one OAM width along the row, so the step back
								// covers that width plus one scan line.
								dest -= (scanWidth+oam.Width);
							}
						}
						else
						{
							for( int j=0; j < oam.Height; j++ )
							{
								for( int x=0; x < oam.Width; x++ )
									PaintPixel( dest++, NCLR[palette,*index++], NCLR[palette,0] );
								dest += (scanWidth-oam.Width);
							}
						}
					}
				}
			}

		}

		/// <summary>
		/// Only pixels that are still zero or hold colour 0 of this OAM's palette are painted. Thus
		/// the first OAM to paint a pixel wins, unless it painted colour 0.
		/// </summary>
		private unsafe void PaintPixel( int* dest, int newpix, int bgcol )
		{
			if( (*dest) != bgcol && (*dest) != 0 )
				return;

			(*dest) = newpix;
		}
	}
}
