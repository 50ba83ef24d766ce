using System;
using System.Drawing;
using System.Windows.Forms;
using Glycerin;

namespace GlycerinMapViewer
{
	// Shows the bitmap that a subclass generates from its tiles and palette.
	abstract class ImagePanel : PictureBox
	{
		protected NCGR NCGR { get; private set; }
		protected NCLR NCLR { get; private set; }

		public ImagePanel( NCGR ncgr, NCLR nclr )
		{
			NCGR		= ncgr;
			NCLR		= nclr;
			// AutoSize makes the panel take the bitmap's size, and CreateWindow sizes the window
			// from that.
			SizeMode	= PictureBoxSizeMode.AutoSize;
		}

		// The subclass sets its fields after this constructor, so the bitmap is made once the panel is placed.
		protected override void OnParentChanged( EventArgs e )
		{
			// The bitmap is made only once, so moving the panel to another parent reuses it.
			if( Image == null )
				Image = GenerateBitmap();
			base.OnParentChanged( e );
		}

		protected abstract Bitmap GenerateBitmap();
	}
}
