using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BitMiracle.LibTiff.Classic;
using Xunit;

// Windows Forms on Mono is not thread-safe, so no two tests run at once.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace ProView {
	/// <summary>
	/// A fresh temporary folder and a shown MainForm for each test, and the TIFFs the tests write.
	/// </summary>
	public class TestFolder : IDisposable {

		// The test page: 850×1100, black, with a white block and a one-pixel checkerboard corner.
		public const int W = 850, H = 1100;
		protected readonly string dir = Path.Combine( Path.GetTempPath(), "proview-" + Guid.NewGuid().ToString( "N" ) );
		private MainForm form;

		public TestFolder() {
			Directory.CreateDirectory( dir );
		}
		public void Dispose() {
			if ( form != null )
				form.Dispose();
			Directory.Delete( dir, true );
		}
		protected MainForm Form() {
			form = new MainForm();
			form.Show();
			Application.DoEvents();
			return form;
		}
		/// <summary>
		/// The form with the test page added and shown, as a double-click on its row shows it.
		/// </summary>
		protected MainForm Shown() {
			MainForm f = Form();
			f.AddImage( Page( "a.tif", Photometric.MINISWHITE, 100, 100 ) );
			f.SetCurrentImage( (ImgLoader)f.Sheet["reference", 0].Value );
			Application.DoEvents();
			return f;
		}
		public static bool White( int x, int y ) {
			return ( x >= 300 && x < 550 && y >= 400 && y < 700 ) || ( x < 200 && y < 200 && ( ( x + y ) & 1 ) == 0 );
		}
		protected string Page( string name, Photometric photometric, float xRes, float yRes, int bits = 1, int w = W, int h = H ) {
			string path = Path.Combine( dir, name );
			using ( Tiff tif = Tiff.Open( path, "w" ) ) {
				tif.SetField( TiffTag.IMAGEWIDTH, w );
				tif.SetField( TiffTag.IMAGELENGTH, h );
				tif.SetField( TiffTag.BITSPERSAMPLE, bits );
				tif.SetField( TiffTag.SAMPLESPERPIXEL, 1 );
				tif.SetField( TiffTag.PHOTOMETRIC, photometric );
				tif.SetField( TiffTag.PLANARCONFIG, PlanarConfig.CONTIG );
				tif.SetField( TiffTag.ROWSPERSTRIP, h );
				// A zero resolution writes no resolution tags.
				if ( xRes != 0 ) {
					tif.SetField( TiffTag.XRESOLUTION, xRes );
					tif.SetField( TiffTag.YRESOLUTION, yRes );
					tif.SetField( TiffTag.RESOLUTIONUNIT, ResUnit.INCH );
				}
				byte[] row = new byte[( w * bits + 7 ) / 8];
				for ( int y = 0; y < h; ++y ) {
					Array.Clear( row, 0, row.Length );
					for ( int x = 0; bits == 1 && x < w; ++x )
						if ( White( x, y ) != ( photometric == Photometric.MINISWHITE ) )
							row[x >> 3] |= (byte)( 0x80 >> ( x & 7 ) );
					tif.WriteScanline( row, y );
				}
			}
			return path;
		}
		/// <summary>
		/// Calls one of the panel's protected mouse handlers, as a real mouse event would.
		/// </summary>
		protected static void Mouse( Control c, string handler, MouseButtons button, int x, int y ) {
			typeof( Control ).GetMethod( handler, BindingFlags.NonPublic | BindingFlags.Instance ).Invoke( c, new object[] { new MouseEventArgs( button, 1, x, y, 0 ) } );
			Application.DoEvents();
		}
		protected static Bitmap Drawn( MainForm f ) {
			return (Bitmap)typeof( ImgPanel ).GetField( "buffer", BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( f.Panel );
		}
		/// <summary>
		/// The drawn gray level (0 black, 255 white) of image pixel (x, y) at the current scale and
		/// scroll position.
		/// </summary>
		protected static int DrawnAt( MainForm f, int x, int y ) {
			float scale = f.Panel.Width / (float)W;
			Point view = f.Splitter.Panel1.AutoScrollPosition;
			return Drawn( f ).GetPixel( (int)( x * scale ) + view.X, (int)( y * scale ) + view.Y ).R;
		}
		/// <summary>
		/// A left-drag over the image rectangle (x1, y1)-(x2, y2); panel coordinates are image
		/// coordinates at the current scale, wherever the panel is scrolled.
		/// </summary>
		protected static void Frame( MainForm f, int x1, int y1, int x2, int y2 ) {
			float scale = f.Panel.Width / (float)W;
			Mouse( f.Panel, "OnMouseDown", MouseButtons.Left, (int)( x1 * scale ), (int)( y1 * scale ) );
			Mouse( f.Panel, "OnMouseMove", MouseButtons.Left, (int)( x2 * scale ), (int)( y2 * scale ) );
			Mouse( f.Panel, "OnMouseUp", MouseButtons.Left, (int)( x2 * scale ), (int)( y2 * scale ) );
		}
	}
}
