/*
 * Builds a viewer window for a Nitro tile map or cell bank from the paths on the command line.
 * Main needs at least three arguments, runs the window from CreateWindow and turns any exception
 * into its message on the console and exit code 1. CreateWindow reads tiles and palette, then the
 * map, and picks the panel kind with NSCR.IsNSCR on the map path.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Glycerin;
using Glycerin.Graphics2D;

namespace GlycerinMapViewer
{
	static class Program
	{
		[STAThread]
		static int Main( string[] args )
		{
			if( args.Length < 3 )
			{
				Console.WriteLine( "Usage: GlycerinMapViewer MAP TILES PALETTE [PALETTE_INDEX [IMAGE_MODE [COLUMNS [PANEL_SIZE]]]]" );
				return 1;
			}
			try
			{
				Application.Run( CreateWindow( args ) );
				return 0;
			}
			catch( Exception e )
			{
				Console.WriteLine( e.Message );
				return 1;
			}
		}

		// MAP is an NSCR tile map or an NCER cell bank; the optional arguments are for the cell bank.
		internal static Form CreateWindow( string[] args )
		{
			NCGR ncgr;
			NCLR nclr;
			ImagePanel panel;
			using( BinaryReader reader = new BinaryReader( File.OpenRead( args[1] ) ) )
				ncgr = new NCGR( reader );
			using( BinaryReader reader = new BinaryReader( File.OpenRead( args[2] ) ) )
				nclr = new NCLR( reader );
			using( BinaryReader reader = new BinaryReader( File.OpenRead( args[0] ) ) )
			{
				// The optional arguments go in as panel size (args[6], default 64), palette index
				// (default 0), image mode parsed by enum name (default AUTO) and columns (default
				// 8).
				if( NSCR.IsNSCR( args[0] ) )
					panel = new NSCRPanel( new NSCR( reader ), ncgr, nclr );
				else
					panel = new NCERPanel( new NCER( reader ), ncgr, nclr,
						args.Length > 6 ? int.Parse( args[6] ) : 64,
						args.Length > 3 ? int.Parse( args[3] ) : 0,
						args.Length > 4 ? (ImageMode) Enum.Parse( typeof( ImageMode ), args[4] ) : ImageMode.AUTO,
						args.Length > 5 ? int.Parse( args[5] ) : 8 );
			}

			Form window = new Form();
			window.Text			= Path.GetFileName( args[0] );
			window.AutoScroll	= true;
			// The panel makes its bitmap when it gets a parent, and AutoSize then sizes it, so
			// panel.Size is read only after this Add; MaximumSize caps the window and AutoScroll
			// scrolls the rest.
			window.Controls.Add( panel );
			window.MaximumSize	= Screen.PrimaryScreen.WorkingArea.Size;
			window.ClientSize	= panel.Size;
			return window;
		}
	}
}
