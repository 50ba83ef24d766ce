/*
 * Renders a screen map as a bitmap: each map entry picks a tile, palette and flip flags, the
 * tile's 8x8 colour indices come from NCGR and NCLR turns them into ARGB pixels written straight
 * into the locked bitmap memory.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Glycerin;

namespace GlycerinMapViewer
{
	class NSCRPanel : ImagePanel
	{
		private NSCR nscr;

		public NSCRPanel( NSCR nscr, NCGR ncgr, NCLR nclr ) : base( ncgr, nclr )
		{
			this.nscr = nscr;
		}

		protected override unsafe Bitmap GenerateBitmap()
		{
			// Map size in whole tiles; a width of 256 gives 32 columns.
			int width	= nscr.Width/8;
			int height	= nscr.Height/8;

			Bitmap result = new Bitmap( nscr.Width, nscr.Height );
			BitmapData data = result.LockBits( new Rectangle(0,0,result.Width,result.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb );

			int* scan0 = (int*) data.Scan0.ToPointer();

			int chr, pal;
			bool hflip, vflip;

			for( int y=0; y<height; y++ )
			for( int x=0; x<width; x++ )
			{
				// Retrieve tile data first
				nscr.GetData( y*width + x, out chr, out pal, out hflip, out vflip );

				byte[] tile = NCGR.GetTile( chr );
				// Rows step by data.Width ints, since a 32bpp row is Width*4 bytes.
				int* cursor = scan0 + (y*8*data.Width) + (x*8);
				// Render the tile!
				if( vflip )
				{
					if( hflip )
					{
						// Flips are handled by reading the mirrored source index while writing in
						// normal order.
						for( int cy=0; cy<8; cy++ )
						for( int cx=0; cx<8; cx++ )
							(cursor+(cy*data.Width))[cx] = NCLR[ pal, tile[((7-cy)*8) + (7-cx) ] ];
					}
					else
					{
						for( int cy=0; cy<8; cy++ )
						for( int cx=0; cx<8; cx++ )
							(cursor+(cy*data.Width))[cx] = NCLR[ pal, tile[((7-cy)*8) + cx ] ];
					}
				}
				else
				{
					if( hflip )
					{
						for( int cy=0; cy<8; cy++ )
						for( int cx=0; cx<8; cx++ )
							(cursor+(cy*data.Width))[cx] = NCLR[ pal, tile[(cy*8) + (7-cx) ] ];
					}
					else
					{
						for( int cy=0; cy<8; cy++ )
						for( int cx=0; cx<8; cx++ )
							(cursor+(cy*data.Width))[cx] = NCLR[ pal, tile[(cy*8) + cx ] ];
					}
				}
			}

			result.UnlockBits( data );

			return result;
		}
	}
}
